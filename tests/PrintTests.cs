/*
 * Exercises attaching photos to a sales order and writing its PDF printouts. Ordered loads one
 * order (id 1, one line of 2 × 10.00 of A1) under optional settings. Pdf reads a written file,
 * checks that it is a PDF 1.4 whose startxref offset lands on the xref keyword, and returns its
 * text for the content checks.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CalsaVo.Tests
{
    public class PrintTests
    {
        private static Worker Ordered(params string[] settings)
        {
            var worker = new Worker(settings);
            worker.Load("order_1.xml", Samples.Order("ZAM/1", "KLIENT2", "", Samples.Line("A1", "2", "10.00", "23")));
            return worker;
        }

        /// <summary>The PDF's text, after checking that its cross-reference table is where the trailer says.</summary>
        private static string Pdf(Worker worker, string name)
        {
            string pdf = worker.Read("pdf/" + name);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.EndsWith("%%EOF\n", pdf);
            // Takes the first startxref value. For example, "startxref\n1234" requires the four
            // characters at index 1234 to be "xref".
            int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
            Assert.Equal("xref", pdf.Substring(xref, 4));
            return pdf;
        }

        [Fact]
        public void PhotosToProForma_FirstANewFolderThenAddedToIt()
        {
            var worker = Ordered();
            // The first photo creates a folder titled "FullName - Customer", linked to document 1,
            // and the second is added to that same folder. Afterwards both files are in folder 1
            // and the photos directory is empty.
            string file = "<Document><IdOBD>0</IdOBD><FullName>RO/1/2026</FullName><Customer>KLIENT2</Customer><IdDoc>1</IdDoc><Path FileName=\"{0}\">{1}</Path></Document>";
            worker.Write("photos/p1.jpg", "first");
            worker.Write("photos/p2.jpg", "second");
            worker.Load("addPhotoToProForma_1.xml", string.Format(file, "p1.jpg", worker.Full("photos/p1.jpg")));
            worker.Load("addPhotoToProForma_2.xml", string.Format(file, "p2.jpg", worker.Full("photos/p2.jpg")));

            Assert.Equal("RO/1/2026 - KLIENT2", worker.Scalar("SELECT DoN_Tytul FROM DokNag"));
            Assert.Equal("1/320/1", worker.Scalar("SELECT DoR_DokumentId || '/' || DoR_DokumentTyp || '/' || DoR_ParentId FROM DokRelacje"));
            var files = worker.Query("SELECT DAB_DoNId, DAB_Nazwa, CAST(DAB_Wartosc AS TEXT) FROM DaneBinarne ORDER BY DAB_DABId").Rows;
            Assert.Equal(2, files.Count);
            Assert.Equal("1 p1.jpg first", string.Join(" ", files[0].ItemArray));
            Assert.Equal("1 p2.jpg second", string.Join(" ", files[1].ItemArray));
            Assert.Empty(Directory.GetFiles(worker.Full("photos")));
        }

        [Fact]
        public void PdfRequest_AndPdfPrint_WriteTheDocumentsPdf()
        {
            var worker = Ordered();
            // pdfRequest names the PDF after the document id. Text is checked as the string
            // operands of Tj operators.
            worker.Load("pdfRequest_1.xml", "<Documents><DocumentId>1</DocumentId><PrintId>7</PrintId><IsPrintDefault>false</IsPrintDefault></Documents>");
            string pdf = Pdf(worker, "1.pdf");
            Assert.Contains("(Dokument: RO/1/2026) Tj", pdf);
            Assert.Contains("(Kontrahent: KLIENT2 Sklep KLIENT2) Tj", pdf);
            Assert.Contains("(Wydruk: 7) Tj", pdf);
            Assert.Contains("(A1 Towar A1 2 x 10.00) Tj", pdf);

            // pdfPrint without a PrintId uses print 1, marked as the standard one, and names the
            // file after the task file. The parentheses are backslash-escaped as PDF string syntax
            // requires.
            worker.Load("pdfPrint_1.xml", "<Documents><DocumentId>1</DocumentId></Documents>");
            Assert.Contains("(Wydruk: 1 \\(standardowy\\)) Tj", Pdf(worker, "pdfPrint_1.pdf"));
            Assert.Equal(2, Directory.GetFiles(worker.Full("pdf")).Length);
        }

        [Fact]
        public void PrintId_DefaultsByDocumentType()
        {
            var worker = Ordered();
            // Documents 2 and 3 come from the two generation tasks. Each of the three documents
            // gets its own default print id, here 1, 2 and 3.
            worker.Load("GenerateFA_PAFromRO_1.json", "{\"ObjectId\": 1, \"ObjectTypeId\": 2}");
            worker.Load("GenerateWZFromRO_1.json", "{\"ObjectId\": 1}");
            foreach (var id in new[] { "1", "2", "3" })
                worker.Load("pdfRequest_" + id + ".xml", "<Documents><DocumentId>" + id + "</DocumentId></Documents>");
            Assert.Contains("(Wydruk: 1 \\(standardowy\\))", Pdf(worker, "1.pdf"));
            Assert.Contains("(Wydruk: 2 \\(standardowy\\))", Pdf(worker, "2.pdf"));
            Assert.Contains("(Wydruk: 3 \\(standardowy\\))", Pdf(worker, "3.pdf"));

            // Document 4 does not exist, so the request is refused.
            worker.Load("pdfRequest_4.xml", "<Documents><DocumentId>4</DocumentId></Documents>");
            Assert.Equal("Nie znaleziono dokumentu o id 4", worker.BadMessage("pdfRequest_4"));
        }

        [Fact]
        public void PrintId_NoneGiven_IsRefused()
        {
            // With DefaultPrintIdFS empty and DefaultPrint off, neither an absent PrintId nor
            // PrintId 0 resolves to a print, and both give the same message.
            var worker = Ordered("DefaultPrintIdFS=", "DefaultPrint=false");
            worker.Load("pdfRequest_1.xml", "<Documents><DocumentId>1</DocumentId></Documents>");
            Assert.Equal("Brak wydruku o podanym ID", worker.BadMessage("pdfRequest_1"));
            worker.Load("pdfRequest_2.xml", "<Documents><DocumentId>1</DocumentId><PrintId>0</PrintId></Documents>");
            Assert.Equal("Brak wydruku o podanym ID", worker.BadMessage("pdfRequest_2"));
        }
    }
}
