/*
 * Modal picker shown when the chat opens. It lists a fixed set of model options as radio buttons,
 * each with an explanatory label, and returns the chosen id for the current session only. Escolher
 * is the only entry point: it builds the private form and shows it modally. It maps OK to the
 * selected id, and any other result or any exception to null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelviLor.UI
{
    /// <summary>
    /// Escolhe o modelo da SESSAO, mostrada ao abrir o chat.
    ///
    /// Nao persiste nada: a escolha vale so para a sessao atual.
    /// </summary>
    internal sealed class EscolhaDeModeloForm : Form
    {
        /// <summary>
        /// Plain data holder: Id is returned to the caller through the radio button's Tag, while
        /// Titulo and Detalhe are only display text.
        /// </summary>
        private sealed class Opcao
        {
            public string Id;
            public string Titulo;
            public string Detalhe;
        }

        /// <summary>
        /// The first entry is preselected, so the order of this array matters.
        /// </summary>
        private static readonly Opcao[] Opcoes =
        {
            new Opcao
            {
                Id = "claude-sonnet-5",
                Titulo = "Claude Sonnet 5   (padrao)",
                Detalhe = "Equilibra qualidade e custo. Foi o unico que acertou o separador de milhar\r\nno importador gerado. US$ 2 / US$ 10 por milhao de tokens.",
            },
            new Opcao
            {
                Id = "gpt-5.6-luna",
                Titulo = "GPT-5.6 Luna   (AI Gateway da Nortec)",
                Detalhe = "Modelo da OpenAI servido pelo AI Gateway da Nortec. Aceita ferramentas, entao a\r\nescolha vale tambem no chat do agente. Preco a confirmar.",
            },
            new Opcao
            {
                Id = "claude-opus-4-6",
                Titulo = "Claude Opus 4.6",
                Detalhe = "O mais capaz da lista, e o mais caro: US$ 5 / US$ 25 por milhao.\r\nFaz sentido quando a duvida e qualidade, nao tempo.",
            },
            new Opcao
            {
                Id = "claude-haiku-4-5",
                Titulo = "Claude Haiku 4.5",
                Detalhe = "Rapido e barato (US$ 1 / US$ 5). ATENCAO: no teste, o importador que ele\r\nescreveu truncava valor com separador de milhar (1.234,56 virou 1,234).",
            },
            new Opcao
            {
                Id = "gpt-oss-120b",
                Titulo = "GPT-OSS 120b",
                Detalhe = "Nao suporta ferramentas, entao as PERGUNTAS DO CHAT seguem no modelo\r\npadrao. A escolha vale na geracao do importador, que e onde ele interessa.",
            },
        };

        /// <summary>
        /// Parallel to Opcoes: _botoes[i] shows Opcoes[i].
        /// </summary>
        private readonly RadioButton[] _botoes;

        /// <summary>
        /// Set only by the start button's click handler, so it stays null on any other way out.
        /// </summary>
        public string Escolhido { get; private set; }

        private EscolhaDeModeloForm()
        {
            Text = "Modelo desta sessao";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Height grows with the option count: 62 px of header, 72 px per option and 50 px for
            // the buttons. With five options that is 62 + 360 + 50 = 472.
            ClientSize = new Size(560, 62 + (Opcoes.Length * 72) + 50);
            Font = new Font("Segoe UI", 9.0F, FontStyle.Regular);

            var mensagem = new Label
            {
                AutoSize = false,
                Location = new Point(16, 14),
                Size = new Size(528, 40),
                Text = "Escolha o modelo que vai atender esta sessao. A escolha vale para tudo, inclusive para gerar o importador do relatorio.",
            };
            Controls.Add(mensagem);

            _botoes = new RadioButton[Opcoes.Length];
            var altura = 62;
            for (var i = 0; i < Opcoes.Length; i++)
            {
                var opcao = Opcoes[i];
                // Checked = i == 0 preselects the first option. Radio buttons added directly to
                // the form share one group, so only one stays checked.
                var botao = new RadioButton
                {
                    Text = opcao.Titulo,
                    Location = new Point(20, altura),
                    Size = new Size(510, 22),
                    Checked = i == 0,
                    Font = new Font(Font, FontStyle.Bold),
                    Tag = opcao.Id,
                };

                // The description sits 22 px below its button and indented 20 px, inside the 72 px
                // slot reserved for each option.
                var detalhe = new Label
                {
                    AutoSize = false,
                    Location = new Point(40, altura + 22),
                    Size = new Size(500, 34),
                    ForeColor = Color.FromArgb(90, 90, 90),
                    Text = opcao.Detalhe,
                };

                Controls.Add(botao);
                Controls.Add(detalhe);
                _botoes[i] = botao;
                altura += 72;
            }

            var iniciar = new Button
            {
                Text = "Iniciar sessao",
                DialogResult = DialogResult.OK,
                Location = new Point(348, ClientSize.Height - 44),
                Size = new Size(110, 28),
            };

            // The click handler runs before the button's DialogResult closes the form, so
            // Escolhido is already filled when ShowDialog returns OK.
            iniciar.Click += (s, e) => Escolhido = IdSelecionado();

            // Returns Cancel, which Escolher maps to null, the same as pressing Escape or closing
            // the window.
            var padrao = new Button
            {
                Text = "Usar o padrao",
                DialogResult = DialogResult.Cancel,
                Location = new Point(464, ClientSize.Height - 44),
                Size = new Size(84, 28),
            };

            Controls.Add(iniciar);
            Controls.Add(padrao);
            AcceptButton = iniciar;
            CancelButton = padrao;
        }

        /// <summary>
        /// Returns the Tag of the first checked button, or null if none is checked.
        /// </summary>
        private string IdSelecionado()
        {
            foreach (var botao in _botoes)
            {
                if (botao.Checked)
                {
                    return (string)botao.Tag;
                }
            }
            return null;
        }

        /// <summary>Pergunta o modelo da sessao. Devolve o id escolhido ou null se a pessoa usar o padrao ou fechar.</summary>
        public static string Escolher(IWin32Window dono)
        {
            // Any exception while creating or showing the dialog is caught and reported as null,
            // the same result as choosing the default.
            try
            {
                using (var tela = new EscolhaDeModeloForm())
                {
                    return tela.ShowDialog(dono) == DialogResult.OK ? tela.Escolhido : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
