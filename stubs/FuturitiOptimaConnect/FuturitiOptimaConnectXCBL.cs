// Stand-in for the connector's xCBL reader: a subset of xCBL 3.0 Order and Invoice documents
// (number, dates, currency, buyer party, lines, invoice tax totals by rate).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FuturitiOptimaConnect
{
    public static class FuturitiOptimaConnectXCBL
    {
        /// <summary>The first element down the path of local names, each found at any depth.</summary>
        private static XElement Find(XElement element, string path)
        {
            foreach (string name in path.Split('/'))
                element = element?.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
            return element;
        }

        private static string Text(XElement element, string path) => Find(element, path)?.Value.Trim();

        private static decimal Number(XElement element, string path)
        {
            string text = Text(element, path);
            return string.IsNullOrEmpty(text) ? 0 : decimal.Parse(text.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        private static DateTime? Date(XElement element, string path)
        {
            string text = Text(element, path);
            if (string.IsNullOrEmpty(text))
                return null;
            return DateTime.ParseExact(text, new[] { "yyyyMMdd'T'HH:mm:ss", "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        private static AocsCustomer Party(XElement party, bool setPodmiotGospodarczyByNip)
        {
            if (party == null)
                return null;
            var customer = new AocsCustomer
            {
                Akronim = Text(party, "PartyID/Ident"),
                Nazwa1 = Text(party, "NameAddress/Name1"),
                Nazwa2 = Text(party, "NameAddress/Name2"),
                Nazwa3 = Text(party, "NameAddress/Name3"),
                Ulica = Text(party, "NameAddress/Street"),
                NrDomu = Text(party, "NameAddress/HouseNumber"),
                KodPocztowyZKreska = Text(party, "NameAddress/PostalCode"),
                Miasto = Text(party, "NameAddress/City"),
                KrajISO = Text(party, "NameAddress/Country/CountryCoded"),
                NipAuto = Text(party, "PartyTaxInformation/TaxIdentifier/Ident"),
            };
            if (setPodmiotGospodarczyByNip)
                customer.PodmiotGospodarczyBool = !string.IsNullOrWhiteSpace(customer.NipAuto);
            return AocsCustomerService.FixCustomerDataWithoutSplitWholeWords(customer, true);
        }

        private static List<AocsDocumentElement> Items(XElement root, string itemName, bool buyerPartNumbers)
        {
            return root.Descendants().Where(e => e.Name.LocalName == itemName).Select(item => new AocsDocumentElement
            {
                Kod = Text(item, (buyerPartNumbers ? "BuyerPartNumber" : "SellerPartNumber") + "/PartID"),
                Nazwa = Text(item, "ItemDescription"),
                ElemIlosc = (double)Number(item, "QuantityValue"),
                Jednostka = Text(item, "UnitOfMeasurement/UOMCoded"),
                ElemCena = Number(item, "UnitPrice/UnitPriceValue"),
                Stawka = Number(item, "Tax/TaxPercent"),
                VATspr = Number(item, "Tax/TaxPercent"),
            }).ToList();
        }

        public static AocsDocument LoadOrderDocument(string fileName, bool netPrices, bool skipZeroQuantity, bool recipientFromShipToParty, bool buyerPartNumbers,
            string warehouseCode, string paymentForm, string series, string description, string currency, bool setPodmiotGospodarczyByNip)
        {
            XElement root = XDocument.Load(fileName).Root;
            XElement header = Find(root, "OrderHeader") ?? throw new Exception("Brak elementu OrderHeader w zamówieniu xCBL");
            var document = new AocsDocument
            {
                DocumentType = AocsDocument.DocumentTypes.RO,
                NumerObcy = Text(header, "OrderNumber/BuyerOrderNumber"),
                DataDok = Date(header, "OrderIssueDate"),
                WalutaDok = currency ?? Text(header, "OrderCurrency/CurrencyCoded"),
                MagazynZrodlowy = warehouseCode,
                FormaPlatnosci = paymentForm,
                NumeratorSeria = series,
                OpisDok = description,
                dokumentOdNetto = netPrices,
                Kontrahent = Party(Find(header, "BuyerParty"), setPodmiotGospodarczyByNip),
                Elementy = Items(root, "ItemDetail", buyerPartNumbers).Where(e => !skipZeroQuantity || e.ElemIlosc != 0).ToList(),
            };
            document.KontrahentOdbiorca = recipientFromShipToParty ? Party(Find(header, "ShipToParty"), setPodmiotGospodarczyByNip) ?? document.Kontrahent : document.Kontrahent;
            return document;
        }

        /// <summary>A sales invoice (FA) with net unit prices.</summary>
        public static AocsDocument ParseInvoiceXmlToAocsDocument(string fileName) => Invoice(XDocument.Load(fileName).Root);

        private static AocsDocument Invoice(XElement root)
        {
            XElement header = Find(root, "InvoiceHeader") ?? throw new Exception("Brak elementu InvoiceHeader w fakturze xCBL");
            var customer = Party(Find(header, "BuyerParty"), true);
            return new AocsDocument
            {
                DocumentType = AocsDocument.DocumentTypes.FA,
                NumerObcy = Text(header, "InvoiceNumber"),
                DataDok = Date(header, "InvoiceIssueDate"),
                WalutaDok = Text(header, "InvoiceCurrency/CurrencyCoded"),
                dokumentOdNetto = true,
                Kontrahent = customer,
                KontrahentOdbiorca = customer,
                Elementy = Items(root, "InvoiceItemDetail", false),
            };
        }

        /// <summary>The invoice's totals by tax rate: from its tax summary, else summed from its lines.</summary>
        public static AocsVatRegister ParseRegInvoiceXmlToAocsVatRegister(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            AocsDocument invoice = Invoice(root);
            var rates = root.Descendants().Where(e => e.Name.LocalName == "TaxSummary")
                .Select(t => new AocsVatRegisterRate { Stawka = Number(t, "TaxPercent"), Netto = Number(t, "TaxableAmount"), VAT = Number(t, "TaxAmount") }).ToList();
            if (rates.Count == 0)
                rates = invoice.Elementy.GroupBy(e => e.Stawka ?? 0).Select(g =>
                {
                    decimal net = Math.Round(g.Sum(e => (e.ElemCena ?? 0) * (decimal)e.ElemIlosc), 2);
                    return new AocsVatRegisterRate { Stawka = g.Key, Netto = net, VAT = Math.Round(net * g.Key / 100, 2) };
                }).ToList();
            return new AocsVatRegister { Dokument = invoice.NumerObcy, DataWystawienia = invoice.DataDok, Waluta = invoice.WalutaDok, Kontrahent = invoice.Kontrahent, Stawki = rates };
        }
    }
}
