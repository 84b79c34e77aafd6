// Stand-in for the maker's EvraTo_AtomStore library: the exchange objects (Custom_Objects), the
// result XML, and the three look-ups of EvraTo_AtomStoreService on the company database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FuturitiOptimaConnect;

namespace EvraTo_AtomStore.Custom_Objects
{
    public class FileTask
    {
        public int? ObjectId { get; set; }
        public int? ObjectTypeId { get; set; }
        public int? Object2Id { get; set; }
    }

    public class AResponse
    {
        public bool OK { get; set; }
        public int MessageId { get; set; }
        public string Message { get; set; }
    }

    public enum ADocumentTypes { InternalDocument, PurchaseRequest, RequestForPurchase, SalesInvoice }

    public class AAttribute
    {
        public string AttributeCode { get; set; }
        public string AttributeValue { get; set; }
    }

    public class ACustomer
    {
        public int? CustomerId { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string CustomerName2 { get; set; }
        public string CustomerName3 { get; set; }
        public string CustomerNIP { get; set; }
        public string CustomerNIPPrefix { get; set; }
        public string CustomerREGON { get; set; }
        public string Street { get; set; }
        public string BuildingNumber { get; set; }
        public string ApartmentNumber { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string PostName { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string CountryISO { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string GSM { get; set; }
        public string PhoneNumber1 { get; set; }
        public string PhoneNumber2 { get; set; }
        public string PaymentFormName { get; set; }
        public int? ExportInt { get; set; }
        public string DefaultTransactionCode { get; set; }
        public bool? OneTimeContractor { get; set; }
    }

    public class ADocumentItem
    {
        public string ArticleCode { get; set; }
        public string ArticleName { get; set; }
        public string ArticleEan { get; set; }
        public bool ItemNameFromErp { get; set; }
        public string ItemDescription { get; set; }
        public decimal? Quantity { get; set; }
        public string Unit { get; set; }
        public decimal? Price { get; set; }
        public string CurrencyCode { get; set; }
        public decimal? StawkaVat { get; set; }
        public int? VatFlag { get; set; }
        public List<AAttribute> AttributeList { get; set; }
    }

    public class ADocumentHeader
    {
        public ADocumentTypes? DocumentType { get; set; }
        public int? CustomerId { get; set; }
        public string DocumentNumber { get; set; }
        public string DocumentSerial { get; set; }
        public string Description { get; set; }
        public string WarehouseCode { get; set; }
        public string PaymentType { get; set; }
        public string CurrencyCode { get; set; }
        public DateTime? DateCourse { get; set; }
        public DateTime? ExpireDate { get; set; }
        public bool Buffor { get; set; }
        public bool DocumentFromNet { get; set; }
        public bool? SetCorrespondenceAddressWithShipmentAddress { get; set; }
    }

    public class ADocument : ADocumentHeader
    {
        public ACustomer Customer { get; set; }
        public ACustomer CustomerRecipient { get; set; }
        public List<ADocumentItem> DocumentItems { get; set; }
        public List<AAttribute> AttributeList { get; set; }
    }
}

namespace EvraTo_AtomStore
{
    public class EvraTo_AtomStoreService
    {
        public enum CustomerModes { Standard, Belmetia }

        public static CustomerModes CustomerMode = CustomerModes.Standard;

        private readonly CompanyDb db;

        /// <summary>Opens the company database named by database; the server settings are not used.</summary>
        public EvraTo_AtomStoreService(string serverName, string userId, string password, string database, bool trustedConnection, string configurationDatabase)
        {
            db = new CompanyDb(database);
        }

        /// <summary>The sales order (RO) that the release (WZ) was made from.</summary>
        public int? getSalesOrderIdByExternalReleaseId(int releaseId)
        {
            return db.Id("SELECT TrR_FaId FROM cdn.TraNagRelacje WHERE TrR_TrNId = @p0 AND TrR_TrNTyp = 306 AND TrR_FaTyp = 308", releaseId);
        }

        public int? getPaymentEstimateIdByInvoiceId(int invoiceId)
        {
            return db.Id("SELECT BZd_BZdID FROM cdn.BnkZdarzenia WHERE BZd_DokumentID = @p0 AND BZd_DokumentTyp = 1", invoiceId);
        }

        /// <summary>The KB records whose description is the order's full number.</summary>
        public List<int> getCashBankRecordIdsImportedFromXSaleBySalesOrderId(int salesOrderId)
        {
            return db.Query("SELECT BZp_BZpID FROM cdn.BnkZapisy JOIN cdn.TraNag ON BZp_Opis = TrN_NumerPelny WHERE TrN_TrNID = @p0 ORDER BY BZp_BZpID", salesOrderId)
                .Rows.Cast<System.Data.DataRow>().Select(row => (int)row[0]).ToList();
        }

        public static XDocument getReturnXML_XDocument(bool ok, string message, int messageId)
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("Result", new XElement("OK", ok), new XElement("MessageId", messageId), new XElement("Message", message)));
        }
    }
}
