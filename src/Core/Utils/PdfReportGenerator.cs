using System;
using System.IO;
using NReco.PdfGenerator;

namespace BelviLor.Core.Utils
{
    /// <summary>
    /// Gerador de PDF a partir de HTML para "Salvar como PDF (RAT Excelência)".
    /// Usa NReco.PdfGenerator (wkhtmltopdf). Espera o HTML do chat já tratado:
    /// background #fff no body, checkbox com span.tria-checkbox-checked, imagens em base64 ou URL, tabelas e markdown já convertidos.
    /// </summary>
    public static class PdfReportGenerator
    {
        /// <summary>
        /// This CSS is placed after the caller's CSS in the same style element. When an override
        /// ties on specificity and !important, it wins because it comes later.
        /// </summary>
        private const string PdfOnlyCss = @"/* Override chat layout para export: sem altura fixa, overflow visible, background #fff */
html, body.pdf-export { max-height: none !important; height: auto !important; overflow: visible !important; position: static !important; top: auto !important; left: auto !important; right: auto !important; bottom: auto !important; display: block !important; flex-direction: unset !important; background: #fff !important; }
body.pdf-export .chat-message, body.pdf-export .chat-message.assistant, body.pdf-export .message-content { border: none !important; border-radius: 0 !important; box-shadow: none !important; -webkit-box-shadow: none !important; outline: none !important; }
body.pdf-export .chat-message { padding: 0 !important; margin: 0 !important; max-width: none !important; min-width: 0 !important; width: auto !important; float: none !important; }
/* page-break-inside: avoid para não cortar alert/section/tabela/gráfico/métrica no meio da página */
body.pdf-export .message-content .alert,
body.pdf-export .message-content .tria-section-block,
body.pdf-export .message-content .tria-section,
body.pdf-export .message-content .tria-table-wrapper,
body.pdf-export .message-content .tria-chart,
body.pdf-export .message-content .tria-metric-card { page-break-inside: avoid !important; }
/* Gráficos e tabelas: garantir que cores (barras, listras) saiam no PDF */
body.pdf-export .message-content .tria-chart,
body.pdf-export .message-content .tria-chart-bars,
body.pdf-export .message-content .tria-table-wrapper table { -webkit-print-color-adjust: exact !important; print-color-adjust: exact !important; }
/* Checkbox e ícones no PDF: alinhados à linha do texto (wkhtmltopdf tende a descer inline-flex) */
body.pdf-export .message-content .tria-checkbox-checked,
body.pdf-export .message-content .chat-icon {
    display: inline-flex !important;
    align-items: center !important;
    justify-content: center !important;
    vertical-align: -0.25em !important;
    line-height: 1 !important;
}
body.pdf-export .message-content .tria-checkbox-checked {
    width: 1.1em !important;
    height: 1.1em !important;
    min-width: 1.1em !important;
    min-height: 1.1em !important;
    box-sizing: border-box !important;
    border: 2px solid #000 !important;
    border-radius: 2px !important;
    background: #fff !important;
    background-color: #fff !important;
    color: #0d7d0d !important;
    font-size: 0.85em !important;
    font-weight: bold !important;
    margin-right: 0.25em !important;
}
/* wkhtmltopdf (WebKit antigo) não suporta display:inline-flex/flex nem gap — substituir por inline/inline-block com margin */
body.pdf-export .message-content .tria-title-with-icon { display: inline !important; }
body.pdf-export .message-content .tria-title-icon { display: none !important; }
body.pdf-export .message-content .tria-chart-legend { display: block !important; margin-top: 8px !important; }
body.pdf-export .message-content .tria-chart-legend-item { display: inline-block !important; margin-right: 12px !important; margin-bottom: 4px !important; vertical-align: middle !important; }
body.pdf-export .message-content .tria-chart-legend-item span { display: inline-block !important; vertical-align: middle !important; }
body.pdf-export .message-content .tria-chart-legend-item span:first-child { margin-right: 5px !important; }
/* Conversa inteira (wrapAsSingleMessage=false): .chat-message aqui são os reais, clonados do DOM em
   sequência (várias mensagens) — diferente do relatório de mensagem única, para o qual a regra acima
   zera margem/largura porque só existe um wrapper. Aqui precisa de espaçamento e alinhamento entre turnos. */
body.pdf-conversation .chat-message {
    margin: 0 0 16px 0 !important;
    max-width: 92% !important;
    width: auto !important;
    page-break-inside: avoid !important;
}
body.pdf-conversation .chat-message.user { margin-left: auto !important; margin-right: 0 !important; border-radius: 8px 8px 0 8px !important; padding: 12px 16px !important; }
body.pdf-conversation .chat-message.assistant { margin-left: 0 !important; margin-right: auto !important; }
/* A regra geral acima zera border/border-radius de .message-content (linha 11); sem isso o balão do
   assistente fica sem contorno nenhum no PDF. Restaura um contorno visível e o mesmo respiro do balão
   do usuário (padding 12px 16px). */
body.pdf-conversation .chat-message.assistant .message-content {
    border: 2px solid #D0D0D0 !important;
    border-radius: 8px !important;
    padding: 12px 16px !important;
}
";

        /// <summary>
        /// wkhtmltopdf loads the footer with the page variables in its query string. subst() copies
        /// "page" and "topage" into the matching spans and turns "+" back into spaces.
        /// </summary>
        private static string GetFooterHtml()
        {
            // Rodapé com "Página X de Y" preenchido pelas variáveis page/topage do wkhtmltopdf
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><script>\r\nfunction subst(){ var vars={}; var q=document.location.search.substring(1).split('&'); for(var i=0;i<q.length;i++){ var p=q[i].split('=',2); if(p.length===2) vars[decodeURIComponent(p[0])]=decodeURIComponent(p[1].replace(/\\+/g,' ')); }\r\nvar classes=['page','topage']; for(var c=0;c<classes.length;c++){ var el=document.getElementsByClassName(classes[c]); for(var j=0;j<el.length;j++) el[j].textContent=vars[classes[c]]||''; } }\r\n</script><style>html,body{margin:0;padding:0;height:100%;min-height:100%;position:relative;box-sizing:border-box;} body{font-size:10px;color:#333;} .footer-inner{position:absolute;bottom:0;right:0;text-align:right;border-top:1px dotted #999;padding-top:6px;}</style></head><body onload=\"subst()\"><div class=\"footer-inner\">Página <span class=\"page\"></span> de <span class=\"topage\"></span></div></body></html>";
        }

        /// <summary>
        /// Troca ✓, ✗, ✅ e ❌ por √ e ×, presentes na maioria das fontes (evita caixas vazias no PDF).
        /// </summary>
        private static string NormalizeSymbolsForPdfFonts(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            // Both the numeric-entity form and the literal character are replaced, because the
            // chat HTML may contain either.
            html = html.Replace("&#x2713;", "&#x221A;").Replace("✓", "√"); // Check → raiz quadrada
            html = html.Replace("&#x2717;", "&#x00D7;").Replace("✗", "×"); // Cruz → sinal de multiplicação
            // Emojis que caem em Segoe UI Emoji (não instalada/não fiável): substituir por √ ou ×
            html = html.Replace("✅", "√"); // U+2705
            html = html.Replace("❌", "×"); // U+274C
            return html;
        }

        /// <summary>
        /// Envolve o corpo HTML do chat em um documento completo com meta charset UTF-8,
        /// link de fontes Google, CSS de overrides para export PDF e font-family do projeto.
        /// </summary>
        /// <param name="bodyHtml">Corpo HTML do chat.</param>
        /// <param name="optionalCss">CSS opcional (ex.: payload de chat.pdf.css).</param>
        /// <param name="wrapAsSingleMessage">
        /// true (default, mensagem selecionada): envolve o bodyHtml num único balão do assistente
        /// (div.chat-message.assistant com div.message-content), sem borda/margem no wrapper.
        /// false (conversa inteira): o bodyHtml, com as mensagens reais do usuário e do assistente, é colocado direto no body.
        /// Só tem efeito quando optionalCss é informado.
        /// </param>
        public static string WrapHtmlForPdf(string bodyHtml, string optionalCss = null, bool wrapAsSingleMessage = true)
        {
            // A null body is treated as empty, which still yields a complete, valid document.
            bodyHtml = NormalizeSymbolsForPdfFonts(bodyHtml ?? "");
            string css;
            string bodyContent;

            if (!string.IsNullOrEmpty(optionalCss))
            {
                // PdfOnlyCss and the single/whole-conversation layouts apply only on this branch.
                // Without optionalCss, wrapAsSingleMessage is ignored.
                css = "<style>\n" + optionalCss + "\n" + PdfOnlyCss + "</style>";
                if (wrapAsSingleMessage)
                {
                    // Bolha única do assistente (mensagem selecionada): margem/larguras reset para o wrapper.
                    bodyContent = "<body class=\"pdf-export\" style=\"background:#fff;margin:0;padding:12px;font-family:var(--fontFamily-Source-Sans-3,'Source Sans 3'),Segoe UI,Arial,sans-serif;\">" +
                                  "<div class=\"chat-message assistant\" style=\"background:#fff;margin:0;padding:0;border:none;border-radius:0;box-shadow:none;-webkit-box-shadow:none;outline:none;\">" +
                                  "<div class=\"message-content\" style=\"border:none;border-radius:0;box-shadow:none;\">" + bodyHtml + "</div></div></body>";
                }
                else
                {
                    // Conversa inteira: bolhas reais user + assistant em sequência (sem re-envelopar — PDF completo e bolhas de verdade).
                    // pdf-conversation (ver PdfOnlyCss) dá espaçamento entre turnos e mantém os balões à esquerda/direita, como na tela.
                    bodyContent = "<body class=\"pdf-export pdf-conversation\" style=\"background:#fff;margin:0;padding:12px;font-family:var(--fontFamily-Source-Sans-3,'Source Sans 3'),Segoe UI,Arial,sans-serif;\">" + bodyHtml + "</body>";
                }
            }
            else
            {
                // Minimal fallback styling for when no chat CSS is supplied: plain font, bordered
                // table cells.
                css = "<style>body{font-family:Segoe UI,Arial,sans-serif;font-size:12px;line-height:1.4;color:#1f1f1f;margin:12px;} table{border-collapse:collapse;} th,td{border:1px solid #ccc;padding:6px;text-align:left;}</style>";
                bodyContent = "<body>" + bodyHtml + "</body>";
            }

            // The web font is fetched at render time. Without network access, rendering falls back
            // to Segoe UI or Arial from the font stacks.
            string fontLink = "<link rel=\"stylesheet\" href=\"https://fonts.googleapis.com/css2?family=Source+Sans+3:ital,wght@0,200..900;1,200..900&display=swap\"/>";
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>" + fontLink + css + "</head>" + bodyContent + "</html>";
        }

        /// <summary>
        /// Gera PDF a partir do HTML já envolvido com WrapHtmlForPdf.
        /// </summary>
        /// <param name="bodyHtml">Corpo HTML (será passado por WrapHtmlForPdf).</param>
        /// <param name="optionalCss">CSS opcional passado a WrapHtmlForPdf.</param>
        /// <param name="wrapAsSingleMessage">Modo do wrapper; default true = mensagem única. Passar false no modo "toda a janela".</param>
        /// <returns>Bytes do arquivo PDF.</returns>
        public static byte[] GeneratePdf(string bodyHtml, string optionalCss = null, bool wrapAsSingleMessage = true)
        {
            string fullHtml = WrapHtmlForPdf(bodyHtml, optionalCss, wrapAsSingleMessage);

            var converter = new HtmlToPdfConverter();
            // Suppresses the tool's console output.
            converter.Quiet = true;
            // Global margins (Left/Right/Top/Bottom) are 12.7mm (0.5 inch).
            converter.Margins = new PageMargins { Left = 12.7f, Right = 12.7f, Top = 12.7f, Bottom = 12.7f };
            // The footer HTML is rendered once per page, which gives every page its own "Página X
            // de Y".
            converter.PageFooterHtml = GetFooterHtml();

            // Pasta do wkhtmltopdf em LocalAppData; se não for possível criá-la, usa a pasta temporária.
            var pdfToolDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelviLor", "wkhtmltopdf");
            try
            {
                // The Exists check only skips an unneeded call. Any failure here, such as a
                // permission error, switches to the temp folder.
                if (!Directory.Exists(pdfToolDir))
                    Directory.CreateDirectory(pdfToolDir);
            }
            catch
            {
                pdfToolDir = Path.GetTempPath();
            }
            // The same folder is used on every call, so the tool location stays stable between
            // exports.
            converter.PdfToolPath = pdfToolDir;

            // Runs synchronously; the calling thread waits until the whole PDF is produced.
            return converter.GeneratePdf(fullHtml);
        }
    }
}
