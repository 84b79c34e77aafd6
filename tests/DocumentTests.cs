/*
 * Exercises document import end to end and at the parser level. DocumentTests build a Worker from
 * "Key=Value" settings and feed it order, JSON, warehouse and invoice files through Load. They
 * then read the resulting TraNag, Kontrahenci, Towary, BnkZdarzenia and VatNag rows back with
 * Query and Scalar, and deserialize the TrN_Dane or VaN_Dane JSON to check the mapped fields.
 * Refused files are checked through BadMessage, using the file name without its extension.
 * DocumentParserTests call XmlParserService directly and steer it by assigning static Settings
 * members beforehand, so those values carry over to later conversions in the same process.
 */
using System;
using System.IO;
using EvraTo_AtomStore.Custom_Objects;
using FuturitiOptimaConnect;
using Newtonsoft.Json;
using Xunit;

namespace CalsaVo.Tests
{
    /// <summary>
    /// Each test builds its own Worker and relies on it starting with no documents, so Rows[0] is
    /// taken as the first document loaded and numbering is expected to start at RO/1/2026.
    /// </summary>
    public class DocumentTests
    {
        [Fact]
        public void Order_BecomesASalesOrder_WithArticlesAttributesAndGroup()
        {
            // AcceptRO=false leaves the order unconfirmed, which shows as TrN_Bufor 1 below.
            // AddSalesOrder_CreateArticle lets the unknown codes A1 and A2 become articles, and
            // the three group settings put both a customer with a NIP and one without into group
            // NOWI.
            var worker = new Worker("AcceptRO=false", "AddSalesOrder_CreateArticle=true", "SalesOrderWarehouseCode=MAG2", "AtrSourceName=ZRODLO",
                "SalesOrder_AddCustomerToGroup=true", "SalesOrder_AddCustomerToGroupWhenNew=true", "SalesOrder_CustomerGroup=NOWI");
            // Two lines: 2 × 10.00 with rate 23 and 1 × 100.00 with rate 8. The NIP is written
            // with dashes and is expected back as 9876543210, with the separators dropped.
            string order = Samples.Order("ZAM/1", "KLIENT2", "987-654-32-10", Samples.Line("A1", "2", "10.00", "23"), Samples.Line("A2", "1", "100.00", "8"));
            Assert.Contains("RO/1/2026", worker.Load("order_1.xml", order));

            // In the order row, 308 is the type expected alongside an RO number, TrN_NumerObcy
            // keeps the file's own number ZAM/1, and TrN_Dane holds the whole mapped document as
            // JSON.
            var row = worker.Query("SELECT TrN_TypDokumentu, TrN_Bufor, TrN_NumerObcy, TrN_Dane FROM TraNag").Rows[0];
            Assert.Equal(308, row[0]);
            Assert.Equal(1, row[1]);
            Assert.Equal("ZAM/1", row[2]);
            var document = JsonConvert.DeserializeObject<AocsDocument>((string)row[3]);
            Assert.Equal("MAG2", document.MagazynZrodlowy);
            // The source file name is added as attribute PLIK_XML, and AtrSourceName=ZRODLO adds a
            // ZRODLO attribute beside it.
            Assert.Contains(document.Atrybuty, a => a.Kod == "PLIK_XML" && a.Wartosc == "order_1.xml");
            Assert.Contains(document.Atrybuty, a => a.Kod == "ZRODLO");
            Assert.Equal(2, document.Elementy.Count);
            Assert.Equal(2L, worker.Scalar("SELECT COUNT(*) FROM Towary WHERE Twr_Kod IN ('A1', 'A2')"));
            Assert.Equal("NOWI", worker.Scalar("SELECT Knt_Grupa FROM Kontrahenci WHERE Knt_Kod = 'KLIENT2' AND Knt_Nip = '9876543210'"));

            // Reloading the same content under a new file name reuses foreign number ZAM/1, so it
            // is refused instead of creating a second order.
            worker.Load("order_2.xml", order);
            Assert.Equal("Dokument o numerze obcym 'ZAM/1' już istnieje", worker.BadMessage("order_2"));

            // A different foreign number goes through and takes the next number, RO/2/2026. A
            // customer with no NIP also lands in NOWI, matched here by Knt_Nip IS NULL.
            Assert.Contains("RO/2/2026", worker.Load("order_3.xml", Samples.Order("ZAM/3", "JKOWALSKI", null, Samples.Line("A1", "1", "10.00", "23"))));
            Assert.Equal("NOWI", worker.Scalar("SELECT Knt_Grupa FROM Kontrahenci WHERE Knt_Kod = 'JKOWALSKI' AND Knt_Nip IS NULL"));
        }

        [Fact]
        public void Order_AcceptedAndWithoutArticleCreation()
        {
            // With AcceptRO=true the order is stored confirmed (TrN_Bufor 0). With article
            // creation off, an unknown code refuses the whole file.
            var worker = new Worker("AcceptRO=true", "AddSalesOrder_CreateArticle=false");
            worker.Load("order_1.xml", Samples.Order("ZAM/1", "K", "", Samples.Line("BRAK", "1", "1", "23")));
            Assert.Equal("Nie znaleziono towaru o kodzie 'BRAK'", worker.BadMessage("order_1"));

            // Once ART1 exists from the article file, an order naming it loads and is stored
            // confirmed.
            worker.Load("article_1.xml", Samples.Article);
            worker.Load("order_2.xml", Samples.Order("ZAM/2", "K", "", Samples.Line("ART1", "1", "1", "23")));
            Assert.Equal(0, worker.Scalar("SELECT TrN_Bufor FROM TraNag"));
        }

        [Fact]
        public void JsonDocument_OfTheMappedType_OrRefused()
        {
            var worker = new Worker("AddSalesOrder_CreateArticle=true", "SalesOrder_AddCustomerToGroup=true", "SalesOrder_AddCustomerToGroupWhenNew=true", "SalesOrder_CustomerGroup=NOWI");
            // DocumentType 3 selects the mapping. The far-off ExpireDate keeps the file valid, and
            // the item's CurrencyCode EUR is expected to become the document currency.
            string doc = "{\"DocumentType\": 3, \"DocumentNumber\": \"ZEW/1\", \"Buffor\": false, \"ExpireDate\": \"2099-01-01T00:00:00\","
                + "\"Customer\": {\"CustomerCode\": \"KLIENT3\", \"CustomerName1\": \" Klient \"},"
                + "\"CustomerRecipient\": {\"CustomerCode\": \"ODB3\", \"CustomerName1\": \"Odbiorca\"},"
                + "\"DocumentItems\": [{\"ArticleCode\": \"ART1\", \"ArticleName\": \"Towar\", \"Quantity\": 3, \"Price\": 10.0, \"StawkaVat\": 23, \"CurrencyCode\": \"EUR\"}],"
                + "\"AttributeList\": [{\"AttributeCode\": \"ZRODLO\", \"AttributeValue\": \"sklep\"}]}";
            // Type 3 produces an invoice numbered FA/…, stored with type 302. Because Buffor is
            // false, TrN_Bufor is 0.
            Assert.Contains("FA/1/", worker.Load("DOC_1.json", doc));

            // TrN_PodID and TrN_OdbID point at separate Kontrahenci rows, one for Customer and one
            // for CustomerRecipient.
            var row = worker.Query("SELECT TrN_TypDokumentu, TrN_Bufor, TrN_PodID, TrN_OdbID, TrN_Dane FROM TraNag").Rows[0];
            Assert.Equal(302, row[0]);
            Assert.Equal(0, row[1]);
            Assert.Equal("NOWI", worker.Scalar("SELECT Knt_Grupa FROM Kontrahenci WHERE Knt_Kod = 'KLIENT3' AND Knt_KntId = " + row[2]));
            Assert.Equal("ODB3", worker.Scalar("SELECT Knt_Kod FROM Kontrahenci WHERE Knt_KntId = " + row[3]));
            var document = JsonConvert.DeserializeObject<AocsDocument>((string)row[4]);
            Assert.Equal("EUR", document.WalutaDok);
            // The customer name " Klient " comes back trimmed.
            Assert.Equal("Klient", document.Kontrahent.Nazwa1);
            Assert.Contains(document.Atrybuty, a => a.Kod == "PLIK_XML" && a.Wartosc == "DOC_1.json");
            Assert.Contains(document.Atrybuty, a => a.Kod == "ZRODLO" && a.Wartosc == "sklep");

            // Variants of the same text follow. An ExpireDate in the past is refused as expired,
            // and a missing DocumentType gives the type message with nothing after the colon. A
            // bare document naming the customer only by CustomerId 1 still becomes FA/2/, relying
            // on the rows DOC_1 created in this worker.
            worker.Load("DOC_2.json", doc.Replace("2099", "2001"));
            Assert.StartsWith("Plik stracił ważność", worker.BadMessage("DOC_2"));
            worker.Load("DOC_3.json", doc.Replace("\"DocumentType\": 3,", ""));
            Assert.Equal("Brak lub nieprawidłowy typ dokumentu: ", worker.BadMessage("DOC_3"));
            Assert.Contains("FA/2/", worker.Load("DOC_4.json", "{\"DocumentType\": 3, \"CustomerId\": 1, \"DocumentItems\": [{\"ArticleCode\": \"ART1\", \"Quantity\": 1}]}"));
        }

        [Fact]
        public void WholeWarehouseDocument_ForTheCustomer()
        {
            // With no settings given, a WZMAG_ file holding only a warehouse and a customer code
            // becomes a whole-warehouse document numbered PZ/1/ with type 307. It is left in the
            // buffer because Buffor is true, and its customer becomes the only Kontrahenci row.
            var worker = new Worker();
            Assert.Contains("PZ/1/", worker.Load("WZMAG_1.json", "{\"WarehouseCode\": \"MAG\", \"Buffor\": true, \"Customer\": {\"CustomerCode\": \"KLIENT4\"}}"));
            var row = worker.Query("SELECT TrN_TypDokumentu, TrN_Bufor, TrN_Dane FROM TraNag").Rows[0];
            Assert.Equal(307, row[0]);
            Assert.Equal(1, row[1]);
            Assert.True(JsonConvert.DeserializeObject<AocsDocument>((string)row[2]).ItemsOnWholeWareshouse);
            Assert.Equal("KLIENT4", worker.Scalar("SELECT Knt_Kod FROM Kontrahenci"));
        }

        [Fact]
        public void XcblInvoice_BecomesAnInvoiceWithItsPaymentEstimate()
        {
            // Both articles are loaded first so the invoice lines can be found. AcceptInvoice=true
            // stores the invoice confirmed under its own number FA/1/2026, while FV/77 is kept as
            // the foreign number.
            var worker = new Worker("AcceptInvoice=true");
            worker.Load("article_1.xml", Samples.Article.Replace("ART1", "A1"));
            worker.Load("article_2.xml", Samples.Article.Replace("ART1", "A2"));
            worker.Load("invoice_1.xml", Samples.Invoice("FV/77", "KLIENT5"));

            var row = worker.Query("SELECT TrN_TrNID, TrN_TypDokumentu, TrN_Bufor, TrN_NumerObcy, TrN_NumerPelny FROM TraNag").Rows[0];
            Assert.Equal(302, row[1]);
            Assert.Equal(0, row[2]);
            Assert.Equal("FV/77", row[3]);
            Assert.Equal("FA/1/2026", row[4]);
            // This is the payment estimate tied to the invoice. 132.6 is the gross of 120 net plus
            // 12.6 VAT (4.6 + 8, as the register test below splits it), with direction 1 and
            // document type 1.
            var estimate = worker.Query("SELECT BZd_KwotaSys, BZd_Kierunek, BZd_DokumentTyp FROM BnkZdarzenia WHERE BZd_DokumentID = " + row[0]).Rows[0];
            Assert.Equal(132.6m, estimate[0]);
            Assert.Equal(1, estimate[1]);
            Assert.Equal(1, estimate[2]);
        }

        [Fact]
        public void RegistryInvoice_EntersTheVatRegisterByRate()
        {
            // A registryInvoice_ file is entered in the VAT register, where it is found by
            // VaN_Dokument equal to the invoice number FV/78.
            var worker = new Worker();
            worker.Load("registryInvoice_1.xml", Samples.Invoice("FV/78", "KLIENT5"));
            var register = JsonConvert.DeserializeObject<AocsVatRegister>((string)worker.Scalar("SELECT VaN_Dane FROM VatNag WHERE VaN_Dokument = 'FV/78'"));
            // There is one entry per rate: 20 net with rate 23 gives 4.6 VAT (20 × 0.23), and the
            // second rate carries 8 of VAT.
            Assert.Equal(2, register.Stawki.Count);
            Assert.Equal(20m, register.Stawki[0].Netto);
            Assert.Equal(4.6m, register.Stawki[0].VAT);
            Assert.Equal(8m, register.Stawki[1].VAT);
        }
    }

    /// <summary>ConvertToAocsDocument and ParseWZMAG, called directly with the settings they read.</summary>
    public class DocumentParserTests
    {
        /// <summary>
        /// Builds an internal document for customer K with the given NIP and one item of 2 × A in
        /// EUR. The recipient stays null unless one is passed.
        /// </summary>
        private static ADocument Document(string nip, ACustomer recipient = null) => new ADocument
        {
            DocumentType = ADocumentTypes.InternalDocument,
            Customer = new ACustomer { CustomerCode = "K", CustomerNIP = nip },
            CustomerRecipient = recipient,
            DocumentItems = new System.Collections.Generic.List<ADocumentItem> { new ADocumentItem { ArticleCode = "A", CurrencyCode = "EUR", Quantity = 2 } }
        };

        [Fact]
        public void Convert_ExpiryTypeAndDefaults()
        {
            // Settings members are static, so the warehouse code set here applies to every later
            // conversion until something assigns it again.
            var parser = new XmlParserService();
            Settings.SalesOrderWarehouseCode = "MAG1";
            var document = Document("1");
            // An ExpireDate one minute in the past makes conversion throw. The test accepts any
            // exception type and checks only the start of the message.
            document.ExpireDate = DateTime.Now.AddMinutes(-1);
            Assert.StartsWith("Plik stracił ważność", Assert.ThrowsAny<Exception>(() => parser.ConvertToAocsDocument(document)).Message);

            document.ExpireDate = DateTime.Now.AddDays(1);
            var converted = parser.ConvertToAocsDocument(document);
            // InternalDocument is expected to map to PZ. The warehouse comes from
            // SalesOrderWarehouseCode, the currency from the item, and Quantity 2 becomes
            // ElemIlosc 2.0. With no recipient, the customer object itself is reused as the
            // recipient.
            Assert.Equal(AocsDocument.DocumentTypes.PZ, converted.DocumentType);
            Assert.Equal("MAG1", converted.MagazynZrodlowy);
            Assert.Equal("EUR", converted.WalutaDok);
            Assert.Equal(2d, converted.Elementy[0].ElemIlosc);
            Assert.Same(converted.Kontrahent, converted.KontrahentOdbiorca);
            // A null document converts to null rather than throwing.
            Assert.Null(parser.ConvertToAocsDocument(null));
        }

        [Fact]
        public void Convert_BusinessEntityByNip_GivesThePriceType()
        {
            var parser = new XmlParserService();
            // With SetPodmiotGospodarczyByNIP on, a customer with a non-blank NIP becomes a
            // business entity and gets DefaultNotDetalPriceTypeId. One without a NIP gets
            // DefaultDetalPriceTypeId.
            Settings.SetPodmiotGospodarczyByNIP = true;
            Settings.DefaultNotDetalPriceTypeId = 2;
            Settings.DefaultDetalPriceTypeId = 1;

            // Customer NIP "123-45" is stored as 12345 and yields price type 2. The recipient's
            // NIP is a single space, which counts as no NIP, so the recipient gets price type 1.
            var converted = parser.ConvertToAocsDocument(Document("123-45", new ACustomer { CustomerCode = "R", CustomerNIP = " " }));
            Assert.True(converted.Kontrahent.PodmiotGospodarczyBool);
            Assert.Equal("12345", converted.Kontrahent.NipAuto);
            Assert.Equal(2, converted.Kontrahent.CenaDomyslnaId);
            Assert.False(converted.KontrahentOdbiorca.PodmiotGospodarczyBool);
            Assert.Equal(1, converted.KontrahentOdbiorca.CenaDomyslnaId);

            // A null NIP behaves like the blank one: not a business entity, price type 1.
            converted = parser.ConvertToAocsDocument(Document(null));
            Assert.False(converted.Kontrahent.PodmiotGospodarczyBool);
            Assert.Equal(1, converted.Kontrahent.CenaDomyslnaId);
        }

        [Fact]
        public void ParseWZMAG_WholeWarehouseWithoutItems()
        {
            // ParseWZMAG reads from a path, so the JSON is written to a temporary file. The item
            // in it is ignored and Elementy stays null.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "{\"WarehouseCode\": \"M\", \"Buffor\": true, \"CustomerId\": 7, \"DocumentItems\": [{\"ArticleCode\": \"A\"}]}");
            var document = new XmlParserService().ParseWZMAG(path);
            Assert.Equal(AocsDocument.DocumentTypes.PZ, document.DocumentType);
            Assert.True(document.ItemsOnWholeWareshouse);
            Assert.Equal(1, document.OptimaDocumentBufor);
            // CustomerId 7 goes into the customer's OptimaId, and no recipient object is made.
            Assert.Equal(7, document.Kontrahent.OptimaId);
            Assert.Null(document.KontrahentOdbiorca);
            Assert.Null(document.Elementy);
        }
    }
}
