/*
 * Exercises the import of articles, customers and customer bank accounts. MasterDataTests load XML
 * files through a Worker and read the stored JSON back from Towary, Kontrahenci and KntRachunki.
 * They check fields by substring, so the expected text depends on exact JSON property names and
 * number formatting. MasterDataParserTests feed the same kinds of XML to XmlParserService through
 * temporary files. They check the parsed objects, the -1 and null markers for absent fields, and
 * the exact refusal messages.
 */
using System;
using System.IO;
using Xunit;

namespace CalsaVo.Tests
{
    public class MasterDataTests
    {
        /// <summary>
        /// Reads one text column from the row whose key column equals the value, for example
        /// Twr_Dane of article ART1.
        /// </summary>
        private static string Json(Worker worker, string table, string column, string key, string value)
        {
            return (string)worker.Scalar($"SELECT {column} FROM {table} WHERE {key} = '{value}'");
        }

        [Fact]
        public void Article_AddsANewArticle_AndRefusesItsCodeAgain()
        {
            var worker = new Worker();
            // The sample's name, its price (written 12,50 with a comma), its attribute and its
            // weight come back in the article JSON, with the price as 12.50.
            worker.Load("article_1.xml", Samples.Article);
            string article = Json(worker, "Towary", "Twr_Dane", "Twr_Kod", "ART1");
            Assert.Contains("\"Nazwa\":\"Towar\"", article);
            Assert.Contains("\"ArticlePriceList\":[{\"PriceName\":\"Detaliczna\",\"Value\":12.50}]", article);
            Assert.Contains("{\"Kod\":\"KOLOR\",\"Wartosc\":\"czerwony\"}", article);
            Assert.Contains("\"WagaKG\":1.5", article);

            // A second file with code ART1 is refused, and a single file holding two articles is
            // refused as a whole.
            worker.Load("article_2.xml", Samples.Article);
            Assert.Equal("Towar o kodzie 'ART1' już istnieje", worker.BadMessage("article_2"));
            worker.Load("article_3.xml", "<items>" + Samples.Article + Samples.Article + "</items>");
            Assert.Equal("Plik zawiera więcej niż jeden towar", worker.BadMessage("article_3"));
        }

        [Fact]
        public void SaveArticle_AddsThenUpdates_WithAttachments()
        {
            var worker = new Worker();
            // Only the name changes per load; the price and the base64 attachment stay the same.
            string file = "<Articles><Article><Code>ART2</Code><Name>{0}</Name><Vat>8</Vat><Prices><Price><Name>Hurtowa</Name><Value>7.25</Value></Price></Prices>"
                + "<Attachments><Attachment><Name>a.txt</Name><Content>SGVsbG8=</Content></Attachment></Attachments></Article></Articles>";
            worker.Load("SaveArticle_1.xml", string.Format(file, "Pierwsza"));
            // The second load with code ART2 updates the existing article instead of adding one,
            // so one row remains, named Druga. The attachment is stored decoded, as the bytes of
            // "Hello", against article 1.
            worker.Load("SaveArticle_2.xml", string.Format(file, "Druga"));

            Assert.Equal(1L, worker.Scalar("SELECT COUNT(*) FROM Towary"));
            string article = Json(worker, "Towary", "Twr_Dane", "Twr_Kod", "ART2");
            Assert.Contains("\"Nazwa\":\"Druga\"", article);
            Assert.Contains("\"Value\":7.25", article);
            Assert.Equal("Hello", System.Text.Encoding.ASCII.GetString((byte[])worker.Scalar("SELECT DAB_Wartosc FROM DaneBinarne WHERE DAB_TwrId = 1")));

            // With Lang set to en_US the price 7.25 still reads the same.
            worker.Lang = "en_US.UTF-8";
            worker.Load("SaveArticle_3.xml", string.Format(file, "Trzecia"));
            Assert.Contains("\"Value\":7.25", Json(worker, "Towary", "Twr_Dane", "Twr_Kod", "ART2"));
        }

        [Fact]
        public void EditArticle_ChangesOnlyTheGivenFields()
        {
            var worker = new Worker();
            worker.Load("article_1.xml", Samples.Article);
            // The edit gives only code, name and type, so VAT, weight and EAN from the original
            // article must survive unchanged.
            worker.Load("editArticle_1.xml", "<items><item><akronim>ART1</akronim><name>Nowa</name><type>2</type></item></items>");

            string article = Json(worker, "Towary", "Twr_Dane", "Twr_Kod", "ART1");
            Assert.Contains("\"Nazwa\":\"Nowa\"", article);
            Assert.Contains("\"articleType\":2", article);
            Assert.Contains("\"VATspr\":23.0", article);
            Assert.Contains("\"WagaKG\":1.5", article);
            Assert.Contains("\"EAN\":\"5900000000011\"", article);

            // Editing an unknown code is refused.
            worker.Load("editArticle_2.xml", "<items><item><akronim>BRAK</akronim></item></items>");
            Assert.Equal("Nie znaleziono towaru o kodzie 'BRAK'", worker.BadMessage("editArticle_2"));
        }

        [Fact]
        public void Customer_IsSavedByCodeOrNip()
        {
            // With SearchCustomerByNIP, the second file (same NIP, new code) updates the first
            // customer. One row remains, with the new code and name, and the NIP is stored as
            // digits only.
            var worker = new Worker("SearchCustomerByNIP=true", "SetPodmiotGospodarczyByNIP=true");
            worker.Load("customer_1.xml", Samples.Customer);
            worker.Load("customer_2.xml", Samples.Customer.Replace("KLIENT1", "NOWYKOD").Replace("Firma Jeden", "Zmieniona"));

            var row = worker.Query("SELECT Knt_Kod, Knt_Nip, Knt_Dane FROM Kontrahenci").Rows;
            Assert.Equal(1, row.Count);
            Assert.Equal("NOWYKOD", row[0][0]);
            Assert.Equal("1234567890", row[0][1]);
            Assert.Contains("\"Nazwa1\":\"Zmieniona\"", (string)row[0][2]);
            Assert.Contains("\"PodmiotGospodarczyBool\":true", (string)row[0][2]);

            // Flags accept only 0 or 1, so IsArchive 2 refuses the file.
            worker.Load("customer_3.xml", Samples.Customer.Replace("</City>", "</City><IsArchive>2</IsArchive>"));
            Assert.Equal("Nieprawidłowa wartość logiczna w węźle 'IsArchive', wartość: '2'. Dopuszcane wrtości to 0 lub 1", worker.BadMessage("customer_3"));
        }

        [Fact]
        public void CustomerBankAccount_IsAddedThenEdited()
        {
            var worker = new Worker();
            worker.Load("customer_1.xml", Samples.Customer);
            // The template takes the customer part and the account number; Default is 1 in every
            // file.
            string account = "<BankAccounts><BankAccount>{0}<BankCode>PKO</BankCode><AccNo>{1}</AccNo><Default>1</Default></BankAccount></BankAccounts>";
            worker.Load("addOrEditCustomerBankAccount_1.xml", string.Format(account, "<CustomerId>1</CustomerId>", "111"));
            // The second file carries AccId 1, so it edits the account the first file added
            // instead of adding another.
            worker.Load("addOrEditCustomerBankAccount_2.xml", string.Format(account, "<CustomerId>1</CustomerId><AccId>1</AccId>", "222"));

            var rows = worker.Query("SELECT KRa_KntId, KRa_Domyslny, KRa_Dane FROM KntRachunki").Rows;
            Assert.Equal(1, rows.Count);
            Assert.Equal(1, rows[0][1]);
            Assert.Contains("\"NrRachunku\":\"222\"", (string)rows[0][2]);

            // Without CustomerId the file is refused as missing a required element. CustomerId 9
            // names no customer and is refused too.
            worker.Load("addOrEditCustomerBankAccount_3.xml", string.Format(account, "", "333"));
            Assert.Equal("Nie znaleziono wymaganego elementu w pliku  Xml: 'CustomerId'", worker.BadMessage("addOrEditCustomerBankAccount_3"));
            worker.Load("addOrEditCustomerBankAccount_4.xml", string.Format(account, "<CustomerId>9</CustomerId>", "444"));
            Assert.Equal("Nie znaleziono kontrahenta o id 9", worker.BadMessage("addOrEditCustomerBankAccount_4"));
        }
    }

    /// <summary>The master-data parsers' rules, called directly.</summary>
    public class MasterDataParserTests
    {
        private static string File_(string content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Returns the message of whatever exception the action throws, and fails the test if it
        /// throws none.
        /// </summary>
        private static string Error(Action action) => Assert.ThrowsAny<Exception>(action).Message;

        [Fact]
        public void ArticleXml_RequiredElementsTypeAndNumbers()
        {
            var parser = new XmlParserService();
            // Removing ean gives the missing-element message, and type 3 is refused as an article
            // type.
            Assert.Equal("Nie znaleziono wymaganego elementu w pliku  Xml: 'ean'", Error(() => parser.ParseArticleXml(File_(Samples.Article.Replace("<ean>5900000000011</ean>", "")))));
            Assert.StartsWith("Nieprawidłowa wartość w polu 'type'", Error(() => parser.ParseArticleXml(File_(Samples.Article.Replace("<type>1</type>", "<type>3</type>")))));

            // A single price element with a priceName replaces the price list and becomes its one
            // entry. "5,5" is read as 5.5, and VATzak stays 23.
            var article = parser.ParseArticleXml(File_(Samples.Article.Replace("<prices><price><name>Detaliczna</name><value>12,50</value></price></prices>", "<price>5,5</price><priceName>Promo</priceName>")));
            Assert.Equal("Promo", article.ArticlePriceList[0].PriceName);
            Assert.Equal(5.5m, article.ArticlePriceList[0].Value);
            Assert.Equal(23m, article.VATzak);
        }

        [Fact]
        public void EditAndSaveArticleXml_MarkWhatIsNotGiven()
        {
            var parser = new XmlParserService();
            // An edit giving only akronim marks unset numbers with -1 and leaves Nazwa null, which
            // is how fields to keep are told apart. Type 0 is refused.
            var edit = parser.ParseEditArticleXml(File_("<items><item><akronim>A</akronim></item></items>"));
            Assert.Equal(-1m, edit.VATspr);
            Assert.Equal(-1d, edit.WagaKG);
            Assert.Null(edit.Nazwa);
            Assert.Equal("Nie znaleziono wymaganego elementu w pliku  Xml: 'akronim'", Error(() => parser.ParseEditArticleXml(File_("<items><item><name>x</name></item></items>"))));
            Assert.StartsWith("Nieprawidłowa wartość w polu 'type'", Error(() => parser.ParseEditArticleXml(File_("<items><item><akronim>A</akronim><type>0</type></item></items>"))));

            // A saved article without Name gets an empty name rather than null, VATspr is still
            // -1, and Type 2 maps to Service.
            var saved = parser.ParseSaveArticleXml(File_("<Articles><Article><Code>A</Code><Type>2</Type></Article></Articles>"))[0];
            Assert.Equal(-1m, saved.VATspr);
            Assert.Equal("", saved.Nazwa);
            Assert.Equal(FuturitiOptimaConnect.AocsArticleTypes.Service, saved.articleType);
        }

        [Fact]
        public void CustomerXml_FlagsAndBusinessEntity()
        {
            var parser = new XmlParserService();
            string withNip = Samples.Customer;
            // The second argument turns the business-entity rule on. A customer with a NIP is
            // flagged only when it is true, an explicit BusinessEntity 0 overrides it, and a blank
            // NIP is not flagged.
            Assert.True(parser.ParseCustomerXml(File_(withNip), true).PodmiotGospodarczyBool);
            Assert.False(parser.ParseCustomerXml(File_(withNip), false).PodmiotGospodarczyBool);
            Assert.False(parser.ParseCustomerXml(File_(withNip.Replace("</City>", "</City><BusinessEntity>0</BusinessEntity>")), true).PodmiotGospodarczyBool);
            Assert.False(parser.ParseCustomerXml(File_(withNip.Replace("123-456-78-90", " ")), true).PodmiotGospodarczyBool);
            // IsArchive 1 sets Nieaktywny 1. Vat must be 0 or 1, so "tak" is refused, and a second
            // Customer element refuses the file.
            Assert.Equal(1, parser.ParseCustomerXml(File_(withNip.Replace("</City>", "</City><IsArchive>1</IsArchive>"))).Nieaktywny);
            Assert.StartsWith("Nieprawidłowa wartość logiczna w węźle 'Vat'", Error(() => parser.ParseCustomerXml(File_(withNip.Replace("</City>", "</City><Vat>tak</Vat>")))));
            Assert.Equal("Plik zawiera więcej niż jednego kontrahenta", Error(() => parser.ParseCustomerXml(File_(withNip.Replace("</Customers>", "<Customer/></Customers>")))));
        }

        [Fact]
        public void BankAccountXml_CustomerIdAndFlags()
        {
            var parser = new XmlParserService();
            int customerId;
            // CustomerId is returned through the out parameter. IBAN 2 reads as false instead of
            // being refused, Default 1 reads as true, and AccId stays null when absent.
            var account = parser.ParseAddEditCustomerBankAccXml(File_("<a><BankAccount><CustomerId>5</CustomerId><IBAN>2</IBAN><Default>1</Default></BankAccount></a>"), out customerId);
            Assert.Equal(5, customerId);
            Assert.False(account.IBAN);
            Assert.True(account.Domyslny);
            Assert.Null(account.AccId);
            // A non-numeric CustomerId is refused as no customer id given, and two BankAccount
            // elements are refused.
            Assert.Equal("Nie przekazano identyfikatora kontrahenta", Error(() => parser.ParseAddEditCustomerBankAccXml(File_("<a><BankAccount><CustomerId>x</CustomerId></BankAccount></a>"), out customerId)));
            Assert.Equal("Plik zawiera więcej niż jeden rachunek", Error(() => parser.ParseAddEditCustomerBankAccXml(File_("<a><BankAccount/><BankAccount/></a>"), out customerId)));
        }
    }
}
