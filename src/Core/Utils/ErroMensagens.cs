using System;

namespace BelviLor.Core.Utils
{
    /// <summary>
    /// Mensagens de erro exibidas ao usuário. Textos de segurança não são dados do usuário,
    /// por isso ficam centralizados aqui (alterar em um único lugar).
    /// </summary>
    public static class ErroMensagens
    {
        /// <summary>
        /// These are const fields, so their text is copied into the assemblies that use them.
        /// Changing a message requires rebuilding those callers.
        /// </summary>
        public const string ArquivoFalhaSeguranca = "Arquivo com falha de segurança";
        /// <summary>Falha ao criar sessão no backend (ex.: rede ou 401/403).</summary>
        public const string NaoFoiPossivelCriarSessao = "Não foi possível criar sessão.";
        /// <summary>Falha ao conectar o WebSocket dedicado da sessão.</summary>
        public const string NaoFoiPossivelConectarWebSocket = "Não foi possível conectar WebSocket dedicado para esta sessão.";
        /// <summary>Arquivo inacessível, corrompido ou falha ao ler no envio/prévia.</summary>
        public const string ArquivoNaoEncontradoOuNaoLegivel = "Arquivo não encontrado ou não legível.";
        /// <summary>Falha no upload para o backend (rede ou resposta não OK).</summary>
        public const string ErroNoUpload = "Erro no upload.";
        public const string FalhaAoCarregarDados = "Houve uma falha ao carregar seus dados. Por favor, tente novamente mais tarde.";
        /// <summary>Quando o assistente não responde a tempo à verificação de segurança do arquivo.</summary>
        public const string TimeoutVerificacaoSeguranca = "Tempo esgotado aguardando a verificação de segurança do arquivo. Tente novamente.";

        /// <summary>
        /// Mostrado quando o CefSharp navega mas o front-end não sinaliza prontidão em tempo hábil
        /// (ex.: bloqueio de rede, conteúdo remoto inalcançável, scripts do assistente travados).
        /// </summary>
        public const string AssistenteNaoFicouPronto = "O assistente demorou para iniciar e os dados necessários não foram carregados. Feche e abra o assistente novamente.";

        /// <summary>
        /// O Partner IaaS recusou o token do cliente (401) ou restringiu o escopo do aplicativo (403).
        /// Distinto de "ainda carregando": a sessão do cliente precisa ser renovada (fechar e reabrir o Domínio)
        /// ou o suporte precisa liberar o aplicativo na TRIA. {0} = código de status retornado.
        /// </summary>
        public const string IaAcessoNaoAutorizado = "Não foi autorizado o acesso ao assistente de IA. Feche e abra o Domínio para renovar sua sessão; se continuar, o suporte precisa liberar o assistente para este ambiente. (código {0} · partner-token)";

        /// <summary>Erro de rede/tempo esgotado ao pedir o token (sem que o TRIA tenha recusado). Pode tentar de novo.</summary>
        public const string IaAutenticacaoSemResposta = "O serviço de autenticação do assistente de IA não respondeu. Tente novamente em alguns instantes. (código: tempo esgotado · partner-token)";

        /// <summary>
        /// Falha no caminho do Partner IaaS mas que não é do acesso do cliente — resposta sem credenciais
        /// sendo aceita pelo TRIA, exceção na inicialização do CEF, ou retry esgotado. {0} = código (ou descrição).
        /// </summary>
        public const string IaServicoIndisponivel = "O assistente de IA está indisponível: o serviço de autenticação não respondeu corretamente. Isso é do ambiente, não do seu acesso — tente novamente em alguns minutos e avise o suporte se persistir. (código {0} · partner-token)";

        /// <summary>Limite de consumo atingido, sem prazo de recarga identificado.</summary>
        public const string IaLimiteDeConsumoSemPrazo = "O limite de consumo de IA da sua empresa foi atingido.\nSe precisar aumentar o limite, entre em contato com a sua unidade de negócios.";

        /// <summary>
        /// Limite de consumo de IA atingido. Quando o prazo de liberação é conhecido, ele é informado;
        /// quando não, a mensagem segue a orientação sem prazo em vez de inventar um.
        /// </summary>
        public static string IaLimiteDeConsumo(int? segundosParaLiberar)
        {
            // Null, zero and negative waits all use the no-deadline text, so the user never sees
            // "0 minutos".
            if (!segundosParaLiberar.HasValue || segundosParaLiberar.Value <= 0)
                return IaLimiteDeConsumoSemPrazo;

            // Example: 5400 seconds reads "volta a ser liberado em cerca de 2 horas".
            return "O limite de consumo de IA da sua empresa foi atingido e volta a ser liberado em cerca de "
                + DescreverEspera(segundosParaLiberar.Value)
                + ". Se precisar de mais consumo, fale com o suporte.";
        }

        /// <summary>
        /// Converte a espera em uma unidade que o usuário reconhece (minutos, horas ou dias), arredondando para cima.
        /// </summary>
        internal static string DescreverEspera(int segundos)
        {
            // Each unit is rounded up, so the estimate never promises a release earlier than the
            // real one.
            if (segundos < 3600)
            {
                // Rounds up to whole minutes, with a minimum of 1. Examples: 0 gives "1 minuto",
                // 61 gives "2 minutos", 3599 gives "60 minutos".
                int minutos = Math.Max(1, (segundos + 59) / 60);
                return minutos + (minutos == 1 ? " minuto" : " minutos");
            }

            if (segundos < 86400)
            {
                // 3600 gives "1 hora", 3601 gives "2 horas", 86399 gives "24 horas".
                int horas = (segundos + 3599) / 3600;
                return horas + (horas == 1 ? " hora" : " horas");
            }

            // 86400 gives "1 dia", 90000 gives "2 dias".
            int dias = (segundos + 86399) / 86400;
            return dias + (dias == 1 ? " dia" : " dias");
        }
    }
}
