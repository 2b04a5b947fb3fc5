// Stand-in for the NReco.PdfGenerator package (not served by NuGet here): it runs Debian's
// wkhtmltopdf on the HTML and returns the PDF bytes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace NReco.PdfGenerator
{
    public class PageMargins
    {
        public float? Left { get; set; }
        public float? Right { get; set; }
        public float? Top { get; set; }
        public float? Bottom { get; set; }
    }

    public class HtmlToPdfConverter
    {
        public bool Quiet { get; set; }
        public PageMargins Margins { get; set; }
        public string PageFooterHtml { get; set; }
        public string PdfToolPath { get; set; }

        /// <summary>
        /// Writes the HTML (and the footer) to temporary files, runs wkhtmltopdf and returns the PDF.
        /// Exit code 1 with a PDF written (a resource such as a web font could not load) still counts
        /// as done; a run without a PDF throws with the tool's message.
        /// </summary>
        public byte[] GeneratePdf(string htmlContent)
        {
            var prefixo = Path.Combine(Path.GetTempPath(), "pdfgen-" + Guid.NewGuid().ToString("N"));
            var htmlPath = prefixo + ".html";
            var footerPath = prefixo + "-footer.html";
            var pdfPath = prefixo + ".pdf";
            try
            {
                File.WriteAllText(htmlPath, htmlContent ?? "", new UTF8Encoding(false));
                var args = new List<string>();
                if (Quiet)
                {
                    args.Add("-q");
                }
                if (Margins != null)
                {
                    AddMargin(args, "-L", Margins.Left);
                    AddMargin(args, "-R", Margins.Right);
                    AddMargin(args, "-T", Margins.Top);
                    AddMargin(args, "-B", Margins.Bottom);
                }
                if (!string.IsNullOrEmpty(PageFooterHtml))
                {
                    // Debian's build (unpatched Qt) ignores this switch with a warning and still prints.
                    File.WriteAllText(footerPath, PageFooterHtml, new UTF8Encoding(false));
                    args.Add("--footer-html");
                    args.Add(footerPath);
                }
                args.Add(htmlPath);
                args.Add(pdfPath);

                var info = new ProcessStartInfo(ResolveTool(), string.Join(" ", args.ConvertAll(a => "\"" + a + "\"")))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                string erro;
                int exitCode;
                using (var processo = Process.Start(info))
                {
                    var saida = processo.StandardOutput.ReadToEndAsync();
                    erro = processo.StandardError.ReadToEnd();
                    saida.Wait();
                    processo.WaitForExit();
                    exitCode = processo.ExitCode;
                }

                var pdf = File.Exists(pdfPath) ? File.ReadAllBytes(pdfPath) : new byte[0];
                if (pdf.Length == 0 || (exitCode != 0 && exitCode != 1))
                {
                    throw new Exception("wkhtmltopdf falhou (código " + exitCode + "): " + erro.Trim());
                }
                return pdf;
            }
            finally
            {
                foreach (var arquivo in new[] { htmlPath, footerPath, pdfPath })
                {
                    try { File.Delete(arquivo); } catch { }
                }
            }
        }

        private static void AddMargin(List<string> args, string opcao, float? valorMm)
        {
            if (valorMm.HasValue)
            {
                args.Add(opcao);
                args.Add(valorMm.Value.ToString(CultureInfo.InvariantCulture) + "mm");
            }
        }

        /// <summary>The tool in PdfToolPath when that folder holds it, else the one on PATH.</summary>
        private string ResolveTool()
        {
            if (!string.IsNullOrEmpty(PdfToolPath))
            {
                foreach (var nome in new[] { "wkhtmltopdf.exe", "wkhtmltopdf" })
                {
                    var caminho = Path.Combine(PdfToolPath, nome);
                    if (File.Exists(caminho))
                    {
                        return caminho;
                    }
                }
            }
            return "wkhtmltopdf";
        }
    }
}
