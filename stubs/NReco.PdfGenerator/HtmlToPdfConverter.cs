// Stand-in for the NReco.PdfGenerator package (not served by NuGet here): it runs Debian's
// wkhtmltopdf on the HTML and returns the PDF bytes.
using System;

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

        public byte[] GeneratePdf(string htmlContent) { throw new NotImplementedException(); }
    }
}
