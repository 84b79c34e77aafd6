/*
 * Builds XML job texts for the tests. Order wraps the order-line fragments made by Line in an
 * order document, and Invoice reuses Order and rewrites its text into an invoice. Article and
 * Customer are fixed one-record inputs.
 */
namespace CalsaVo.Tests
{
    /// <summary>Job files used by several tests.</summary>
    public static class Samples
    {
        /// <summary>
        /// Every argument goes in as raw text, so it must already be valid XML content. A null nip
        /// leaves out the whole tax-information block, and no lines gives an empty
        /// ListOfItemDetail.
        /// </summary>
        public static string Order(string number, string buyer, string nip, params string[] lines)
        {
            return $@"<Order><OrderHeader><OrderNumber><BuyerOrderNumber>{number}</BuyerOrderNumber></OrderNumber>
<OrderIssueDate>20261201T10:00:00</OrderIssueDate><OrderCurrency><Currency><CurrencyCoded>PLN</CurrencyCoded></Currency></OrderCurrency>
<OrderParty><BuyerParty><Party><PartyID><Identifier><Ident>{buyer}</Ident></Identifier></PartyID>
<NameAddress><Name1>Sklep {buyer}</Name1><City>Kraków</City></NameAddress>
{(nip == null ? "" : $"<PartyTaxInformation><TaxIdentifier><Identifier><Ident>{nip}</Ident></Identifier></TaxIdentifier></PartyTaxInformation>")}</Party></BuyerParty></OrderParty></OrderHeader>
<OrderDetail><ListOfItemDetail>{string.Concat(lines)}</ListOfItemDetail></OrderDetail></Order>";
        }

        /// <summary>One order line: code, quantity, net unit price, tax percent.</summary>
        public static string Line(string code, string quantity, string price, string tax, string item = "ItemDetail")
        {
            // The item name opens and closes the element, so Invoice can pass InvoiceItemDetail
            // and keep the same inner structure.
            return $@"<{item}><BaseItemDetail><ItemIdentifiers><PartNumbers><SellerPartNumber><PartNum><PartID>{code}</PartID></PartNum></SellerPartNumber></PartNumbers>
<ItemDescription>Towar {code}</ItemDescription></ItemIdentifiers><TotalQuantity><Quantity><QuantityValue>{quantity}</QuantityValue>
<UnitOfMeasurement><UOMCoded>szt</UOMCoded></UnitOfMeasurement></Quantity></TotalQuantity></BaseItemDetail>
<PricingDetail><ListOfPrice><Price><UnitPrice><UnitPriceValue>{price}</UnitPriceValue></UnitPrice></Price></ListOfPrice><Tax><TaxPercent>{tax}</TaxPercent></Tax></PricingDetail></{item}>";
        }

        /// <summary>An xCBL invoice with two lines (2 x 10.00 at 23%, 1 x 100.00 at 8%): gross 132.60.</summary>
        public static string Invoice(string number, string buyer)
        {
            // Gross: 2 x 10.00 = 20.00 plus 23% = 24.60, and 1 x 100.00 plus 8% = 108.00, so
            // 132.60. The two BuyerOrderNumber replacements must run before the general "Order" to
            // "Invoice" one. Otherwise they would no longer match, and the text would keep
            // OrderNumber-derived names inside InvoiceNumber.
            return Order(number, buyer, "987-654-32-10", Line("A1", "2", "10.00", "23", "InvoiceItemDetail"), Line("A2", "1", "100.00", "8", "InvoiceItemDetail"))
                .Replace("<OrderNumber><BuyerOrderNumber>", "<InvoiceNumber>")
                .Replace("</BuyerOrderNumber></OrderNumber>", "</InvoiceNumber>").Replace("Order", "Invoice");
        }

        /// <summary>
        /// Weight and price use a comma as the decimal separator. The attributes element carries
        /// one attribute, KOLOR.
        /// </summary>
        public const string Article = "<items><item><akronim>ART1</akronim><symbol>S1</symbol><ean>5900000000011</ean><name>Towar</name><desc>Opis</desc>"
            + "<group>Grupa</group><vat>23</vat><weight>1,5</weight><mainUnit>szt</mainUnit><type>1</type>"
            + "<prices><price><name>Detaliczna</name><value>12,50</value></price></prices><attributes><KOLOR>czerwony</KOLOR></attributes></item></items>";

        /// <summary>
        /// One customer with code KLIENT1. ConfigAndCompany_FromTheCommandLine looks for this code
        /// in the Kontrahenci table.
        /// </summary>
        public const string Customer = "<Customers><Customer><CustomerCode>KLIENT1</CustomerCode><CustomerName1>Firma Jeden</CustomerName1>"
            + "<CustomerNIP>123-456-78-90</CustomerNIP><City>Kraków</City></Customer></Customers>";
    }
}
