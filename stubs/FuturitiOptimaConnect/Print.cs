// Stand-in for the connector's print service (a renderer): writes a plain one-page PDF of the
// document (number, customer, lines, print id) from the company of the last login.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace FuturitiOptimaConnect.Print
{
    public class WelbelioOptimaConnectPrintService
    {
        public void GenerateInvoicePrintPDF(int documentId, string folder, int? printId, bool isDefaultPrint, out string filePath)
        {
            DataTable rows;
            using (var db = new CompanyDb(FuturitiOptimaConnectService.CurrentDatabase))
                rows = db.Query("SELECT TrN_NumerPelny, TrN_Dane FROM cdn.TraNag WHERE TrN_TrNID = @p0", documentId);
            if (rows.Rows.Count == 0)
                throw new Exception($"Nie znaleziono dokumentu o id {documentId}");
            var document = JsonConvert.DeserializeObject<AocsDocument>((string)rows.Rows[0]["TrN_Dane"]);

            var lines = new List<string>
            {
                $"Dokument: {rows.Rows[0]["TrN_NumerPelny"]}",
                $"Kontrahent: {document.Kontrahent?.Akronim} {document.Kontrahent?.Nazwa1}",
                $"Wydruk: {printId}{(isDefaultPrint ? " (standardowy)" : "")}",
            };
            lines.AddRange((document.Elementy ?? new List<AocsDocumentElement>()).Select(e =>
                string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} x {3:0.00}", e.Kod, e.Nazwa, e.ElemIlosc, e.ElemCena)));

            filePath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(filePath, Pdf(lines));
        }

        /// <summary>A one-page PDF 1.4 with the lines in Helvetica (diacritics dropped).</summary>
        private static byte[] Pdf(List<string> lines)
        {
            var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
            foreach (string line in lines)
            {
                string plain = new string(line.Replace('ł', 'l').Replace('Ł', 'L').Normalize(NormalizationForm.FormD)
                    .Where(c => c < 128 && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
                text.Append("(").Append(plain.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            text.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
