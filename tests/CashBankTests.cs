/*
 * Tests DocumentKB loading and order payments end to end: each test builds a Worker from a
 * settings string, feeds it named XML or JSON content through Load, and checks the reply read with
 * Response and the rows read with Scalar or Query. Steps within one test run in order on the same
 * worker, so later loads rely on what earlier ones stored, such as the customer, the articles, the
 * invoice, the order and the numbers already given out. KbParserTests skips the worker and calls
 * ParseKbXml on a temp file to pin down its error messages and defaults.
 */
using System;
using System.IO;
using FuturitiOptimaConnect;
using Xunit;

namespace CalsaVo.Tests
{
    /// <summary>
    /// Each test makes its own Worker, so nothing carries over between tests, while the order of
    /// steps inside a test matters.
    /// </summary>
    public class CashBankTests
    {
        /// <summary>
        /// Slots are {0} Type, {1} Registry, {2} Amount and {3} extra elements placed before the
        /// closing tag; CustomerCode KLIENT1 and Direction 1 are fixed. For example, Format(Kb,
        /// "KP", "KASA", "50.00", "&lt;Description&gt;Wpłata&lt;/Description&gt;") gives a KP in
        /// KASA for 50.00 with that description.
        /// </summary>
        private const string Kb = "<DocumentKB><CustomerCode>KLIENT1</CustomerCode><Type>{0}</Type><Direction>1</Direction><Registry>{1}</Registry><Amount>{2}</Amount>{3}</DocumentKB>";

        [Fact]
        public void KbDocument_InCashAndInBank_WithSettlement()
        {
            var worker = new Worker("AcceptInvoice=true");
            // The sample customer is loaded before any Kb document, since every Kb document except
            // kb_5 names a customer code.
            worker.Load("customer_1.xml", Samples.Customer);
            worker.Load("kb_1.xml", string.Format(Kb, "KP", "KASA", "50.00", "<Description>Wpłata</Description>"));
            // The expected number is type, counter, current year and registry, so the first KP in
            // KASA gives KP/1/<year>/KASA. The year comes from DateTime.Today so the assertion
            // does not go stale; the reply is looked up by the file name without its extension.
            Assert.Equal("KP/1/" + DateTime.Today.Year + "/KASA", worker.Response("kb_1", "KbNo"));
            // With a Description, the stored text is that description, a space, then the file
            // name.
            Assert.Equal("Wpłata kb_1.xml", worker.Scalar("SELECT BZp_Opis FROM BnkZapisy"));

            // A comma decimal separator is used here, so this step also checks that "20,5" is
            // accepted as well as "50.00".
            worker.Load("kb_2.xml", string.Format(Kb, "BP", "BANK", "20,5", ""));
            Assert.Equal("BP/1/" + DateTime.Today.Year + "/BANK", worker.Response("kb_2", "KbNo"));
            Assert.Equal(1L, worker.Scalar("SELECT COUNT(*) FROM BnkRaporty WHERE BRp_BRaID = 2"));

            foreach (var code in new[] { "A1", "A2" })
                worker.Load("article_" + code + ".xml", Samples.Article.Replace("ART1", code));
            worker.Load("invoice_1.xml", Samples.Invoice("FV/1", "KLIENT1").Replace("987-654-32-10", "123-456-78-90"));
            // The KP amount of 100 differs from the settled document's total, so the load must
            // fail with both amounts in the message, the total shown with a comma as 132,6.
            worker.Load("kb_3.xml", string.Format(Kb, "KP", "KASA", "100", "<SettleDocument>FA/1/2026</SettleDocument>"));
            Assert.StartsWith("System.Exception: Niezgodne kwoty: KP 100, dokument 132,6", worker.Response("kb_3", "Error"));
            // Only kb_1 and kb_2 wrote records, so a count of 2 shows that the rejected kb_3 left
            // nothing behind.
            Assert.Equal(2L, worker.Scalar("SELECT COUNT(*) FROM BnkZapisy"));

            // 132.60 equals the total, so the settlement goes through with an empty error and
            // 132.6 recorded as settled.
            worker.Load("kb_4.xml", string.Format(Kb, "KP", "KASA", "132.60", "<SettleDocument>FA/1/2026</SettleDocument>"));
            Assert.Equal("", worker.Response("kb_4", "Error"));
            Assert.Equal(132.6m, worker.Scalar("SELECT BZd_Rozliczono FROM BnkZdarzenia"));

            // Removing the CustomerCode element from the formatted template checks that the worker
            // reports the parser's missing-code error.
            worker.Load("kb_5.xml", string.Format(Kb, "KP", "KASA", "1", "").Replace("<CustomerCode>KLIENT1</CustomerCode>", ""));
            Assert.StartsWith("System.Exception: Brak kodu kontrahenta", worker.Response("kb_5", "Error"));

            // After the Lang change, "2.50" must still be stored as 2.5. With no Description the
            // stored text is the file name alone, which is why the row is found by 'kb_6.xml'.
            worker.Lang = "en_US.UTF-8";
            worker.Load("kb_6.xml", string.Format(Kb, "KP", "KASA", "2.50", ""));
            Assert.Equal(2.5m, worker.Scalar("SELECT BZp_Kwota FROM BnkZapisy WHERE BZp_Opis = 'kb_6.xml'"));
        }

        [Fact]
        public void SalesOrderPayment_WritesAReceiptForTheOrder()
        {
            var worker = new Worker("SetSalesOrderPayment_ConfirmRO=true");
            worker.Load("order_1.xml", Samples.Order("ZAM/1", "KLIENT2", "", Samples.Line("A1", "1", "10", "23")));
            worker.Load("setSalesOrderPayment_1.xml", "<Documents><DocumentId>1</DocumentId><PaymentFormId>1</PaymentFormId><Value>150.40</Value><Currency>PLN</Currency></Documents>");

            // Here the reply is keyed by the DocumentId "1" from the payment request, not by the
            // file name.
            Assert.Equal("KP/1/" + DateTime.Today.Year + "/KASA", worker.Response("1", "KpNo"));
            // The receipt must point at the order's own subject and amount, and carry the order's
            // number RO/1/2026 as its description rather than the foreign number ZAM/1.
            var record = worker.Query("SELECT BZp_PodmiotID, BZp_Kwota, BZp_Opis FROM BnkZapisy").Rows[0];
            Assert.Equal(worker.Scalar("SELECT TrN_PodID FROM TraNag"), record[0]);
            Assert.Equal(150.4m, record[1]);
            Assert.Equal("RO/1/2026", record[2]);
            Assert.Equal(0, worker.Scalar("SELECT TrN_Bufor FROM TraNag"));

            // An unknown PaymentFormId of 99, with the order having no payment form of its own,
            // must fail with a message naming that id.
            worker.Load("setSalesOrderPayment_2.xml", "<Documents><DocumentId>1</DocumentId><PaymentFormId>99</PaymentFormId><Value>1</Value><Currency></Currency></Documents>");
            Assert.Equal("Nie udało się pobrać rejestru dla formy płatności o id '99'", worker.Response("1", "Error"));

            worker.Lang = "en_US.UTF-8";
            worker.Load("setSalesOrderPayment_3.xml", "<Documents><DocumentId>1</DocumentId><PaymentFormId>1</PaymentFormId><Value>2.50</Value><Currency/></Documents>");
            // The filter below 100 separates this 2.50 receipt from the 150.40 one written
            // earlier.
            Assert.Equal(2.5m, worker.Scalar("SELECT BZp_Kwota FROM BnkZapisy WHERE BZp_Kwota < 100"));
        }

        [Fact]
        public void SalesOrderPayment_TakesTheOrdersOwnPaymentForm()
        {
            var worker = new Worker();
            worker.Load("DOC_1.json", "{\"DocumentType\": 3, \"PaymentType\": \"przelew\", \"Customer\": {\"CustomerCode\": \"K\"}, \"DocumentItems\": [{\"ArticleCode\": \"A\", \"Quantity\": 1}]}");
            // The order carries its own PaymentType, so the error names the 'BANK' register
            // instead of complaining about PaymentFormId 99. The worker is fresh, so no report is
            // open there.
            worker.Load("setSalesOrderPayment_1.xml", "<Documents><DocumentId>1</DocumentId><PaymentFormId>99</PaymentFormId><Value>5</Value><Currency>PLN</Currency></Documents>");
            Assert.Equal("Brak otwartego raportu w rejestrze 'BANK'", worker.Response("1", "Error"));
        }
    }

    /// <summary>ParseKbXml's rules, called directly.</summary>
    public class KbParserTests
    {
        /// <summary>
        /// Path.GetTempFileName gives a name starting with "tmp", which is what the description
        /// assertions below match, because the file name ends up in DocDescription.
        /// </summary>
        private static AocsDocumentKB Parse(string content, out string settle)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return new XmlParserService().ParseKbXml(path, out settle);
        }

        /// <summary>
        /// Each row breaks exactly one part and keeps the others valid, so each message pins one
        /// check. Direction 2 is rejected, and in these tests only 1 and -1 are accepted. An amount
        /// of 0.00 counts as not given.
        /// </summary>
        [Theory]
        [InlineData("<Other/>", "Brak elementu DocumentKB")]
        [InlineData("<DocumentKB><Type>KP</Type><Direction>1</Direction><Registry>KASA</Registry><Amount>1</Amount></DocumentKB>", "Brak kodu kontrahenta")]
        [InlineData("<DocumentKB><CustomerCode>K</CustomerCode><Direction>1</Direction><Registry>KASA</Registry><Amount>1</Amount></DocumentKB>", "Brak typu dokumentu")]
        [InlineData("<DocumentKB><CustomerCode>K</CustomerCode><Type>KP</Type><Direction>2</Direction><Registry>KASA</Registry><Amount>1</Amount></DocumentKB>", "Brak kierunku (przychód/rozchód)")]
        [InlineData("<DocumentKB><CustomerCode>K</CustomerCode><Type>KP</Type><Direction>1</Direction><Amount>1</Amount></DocumentKB>", "Brak kodu rejestru")]
        [InlineData("<DocumentKB><CustomerCode>K</CustomerCode><Type>KP</Type><Direction>-1</Direction><Registry>KASA</Registry><Amount>0.00</Amount></DocumentKB>", "Nie przekazano kwoty")]
        public void RequiredParts(string content, string message)
        {
            string settle;
            // ThrowsAny accepts any exception type, so only the message text is compared.
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Parse(content, out settle)).Message);
        }

        [Fact]
        public void DateDescriptionAndSettlement()
        {
            string settle;
            // Direction -1 maps to Rozchod, and the negative amount is kept as -12.5 with its
            // sign. The yyyy-MM-dd date is read as given, and a SettleDocument holding only a
            // space yields a null settle.
            var kb = Parse("<DocumentKB><CustomerCode>K</CustomerCode><Type>KW</Type><Direction>-1</Direction><Registry>KASA</Registry><Amount>-12.5</Amount>"
                + "<Date>2026-03-04</Date><SettleDocument> </SettleDocument></DocumentKB>", out settle);
            Assert.Equal(DocumentKBDirection.Rozchod, kb.Direction);
            Assert.Equal(-12.5m, kb.Value);
            Assert.Equal(new DateTime(2026, 3, 4), kb.DocumentDate);
            Assert.StartsWith("tmp", kb.DocDescription);
            Assert.Null(settle);

            // Without a Date the document date is DateTime.Today. Description "Opis" is followed
            // by a space and the temp file name, and the settlement text is passed out unchanged.
            kb = Parse("<DocumentKB><CustomerCode>K</CustomerCode><Type>KP</Type><Direction>1</Direction><Registry>KASA</Registry><Amount>1</Amount>"
                + "<Description>Opis</Description><SettleDocument>FA/1/2026</SettleDocument></DocumentKB>", out settle);
            Assert.Equal(DateTime.Today, kb.DocumentDate);
            Assert.StartsWith("Opis tmp", kb.DocDescription);
            Assert.Equal("FA/1/2026", settle);
        }
    }
}
