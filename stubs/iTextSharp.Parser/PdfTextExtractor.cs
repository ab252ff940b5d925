/*
 * Stand-in for the one iText 5 member the program calls that iTextSharp.LGPLv2.Core lacks:
 * PdfTextExtractor.GetTextFromPage. It reads the PDF bytes behind the PdfReader and hands on to
 * PdfPig, which gives the page text in content order, one line per text line.
 */
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace iTextSharp.text.pdf.parser
{
    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int pageNumber)
        {
            var datei = new RandomAccessFileOrArray(reader.SafeFile);
            datei.ReOpen();
            var bytes = new byte[datei.Length];
            datei.ReadFully(bytes);
            datei.Close();
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
            return ContentOrderTextExtractor.GetText(pdf.GetPage(pageNumber));
        }
    }
}
