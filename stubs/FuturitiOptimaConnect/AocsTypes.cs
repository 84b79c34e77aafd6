// Stand-in for the data classes of the ERP connector (FuturitiOptimaConnect): only the members
// that the program reads or sets.
using System;
using System.Collections.Generic;

namespace FuturitiOptimaConnect
{
    public enum AocsVatFlag { Opodatkowana, Zwolniona, NiePodlega, Zerowa }
    public enum AocsArticleTypes { Article = 1, Service = 2 }
    public enum AocsBinaryDataLinks_Types { Artykulu }
    public enum AocsBinaryDataLinks_FileModes { WOptimie }
    public enum AocsDocumentODBTypes { Document }
    public enum DocumentKBDirection { None, Przychod, Rozchod }
    public enum DocumentKBTypes { Receipt }

    public class AocsAttribute
    {
        public AocsAttribute() { }
        public AocsAttribute(string kod, string wartosc) { Kod = kod; Wartosc = wartosc; }
        public string Kod { get; set; }
        public string Wartosc { get; set; }
    }

    public class AocsCustomer
    {
        public int? OptimaId { get; set; }
        public string Akronim { get; set; }
        public string Nazwa1 { get; set; }
        public string Nazwa2 { get; set; }
        public string Nazwa3 { get; set; }
        public string NipAuto { get; set; }
        public string NipPrzedrostek { get; set; }
        public string REGON { get; set; }
        public string Ulica { get; set; }
        public string NrDomu { get; set; }
        public string NrLokalu { get; set; }
        public string Dodatkowe { get; set; }
        public string Miasto { get; set; }
        public string Poczta { get; set; }
        public string KodPocztowyZKreska { get; set; }
        public string Kraj { get; set; }
        public string KrajISO { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string Telefon { get; set; }
        public string Telefon2 { get; set; }
        public string TelefonSMS { get; set; }
        public string FormaPlatnosci { get; set; }
        public string Waluta { get; set; }
        public string GrupaAkronim { get; set; }
        public int? ExportInt { get; set; }
        public string DomyslnyKodTransakcji { get; set; }
        public bool? Jednorazowy { get; set; }
        public bool PodmiotGospodarczyBool { get; set; }
        public bool PlatnikVat { get; set; }
        public int CenaDomyslnaId { get; set; }
        public int Nieaktywny { get; set; }
        public List<AocsAttribute> Atrybuty { get; set; }
    }

    public class AocsDocumentElement
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public string EAN { get; set; }
        public bool EdycjaNazwy { get; set; }
        public string ElemNazwa { get; set; }
        public string Opis { get; set; }
        public double ElemIlosc { get; set; }
        public decimal? ElemCena { get; set; }
        public string ElemWaluta { get; set; }
        public string ElemJednostka { get; set; }
        public string Jednostka { get; set; }
        public decimal? Stawka { get; set; }
        public decimal VATspr { get; set; }
        public AocsVatFlag? FlagaVAT { get; set; }
        public List<AocsAttribute> Atrybuty { get; set; }
    }

    public class AocsDocument
    {
        public enum DocumentTypes { FA, PA, WZ, RO, PZ, FZ, ZK, FPF }

        public DocumentTypes? DocumentType { get; set; }
        public string NumerObcy { get; set; }
        public string NumeratorSeria { get; set; }
        public string OpisDok { get; set; }
        public string MagazynZrodlowy { get; set; }
        public bool ItemsOnWholeWareshouse { get; set; }
        public int? OptimaDocumentBufor { get; set; }
        public string FormaPlatnosci { get; set; }
        public string WalutaDok { get; set; }
        public DateTime? DataDok { get; set; }
        public DateTime? DataKursu { get; set; }
        public bool dokumentOdNetto { get; set; }
        public AocsCustomer Kontrahent { get; set; }
        public AocsCustomer KontrahentOdbiorca { get; set; }
        public List<AocsAttribute> Atrybuty { get; set; }
        public List<AocsDocumentElement> Elementy { get; set; }
    }

    public class AocsAddFullyRules
    {
        public bool AddDocumentWhenNoArticles { get; set; }
        public bool ArticleAddWhenNotExist { get; set; }
        public bool ArticleSkipWhenQuantityIsZero { get; set; }
        public bool AtricleSkipWhenNotExist { get; set; }
        public bool ArticleSearchByEan { get; set; }
        public bool ArticleCheckArticleQuantity { get; set; }
        public bool KontrahentAddWhenNotExist { get; set; }
        public bool KontrahentUpdate { get; set; }
        public bool KontrahentUpdateOnDocument { get; set; }
        public bool KontrahentCompareNip { get; set; }
        public bool KontrahentSearchByAkronim { get; set; }
        public bool KontrahentSearchByNip { get; set; }
        public bool KontrahentUpdateDefaultPrice { get; set; }
        public bool KontrahentSetCorrespondenceAddressWithShipmentAddress { get; set; }
        public bool OptimaDiscounts { get; set; }
        public bool AllowDuplicatedForeingNumber { get; set; }
        public bool DeleteDuplicatedForeingNumberDocumentIfInBuffor { get; set; }
        public bool SetTransactionTypeByVatNumber { get; set; }
        public bool UseOssProcedure { get; set; }
        public bool UseDefaultArticleVatRateForExport { get; set; }
        public int bufor { get; set; } = 1;
    }

    public class AocsArticlePrice
    {
        public string PriceName { get; set; }
        public decimal? Value { get; set; }
    }

    public class AocsBinaryDataLink
    {
        public string ArticleCode { get; set; }
        public AocsBinaryDataLinks_Types LinkType { get; set; }
        public AocsBinaryDataLinks_FileModes FileMode { get; set; }
    }

    public class AocsBinaryData
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public byte[] BinnaryDataArray { get; set; }
        public List<AocsBinaryDataLink> LinkList { get; set; }
    }

    public class AocsArticle
    {
        public string Kod { get; set; }
        public string Nazwa { get; set; }
        public string NumerKatalogowy { get; set; }
        public string EAN { get; set; }
        public string Opis { get; set; }
        public string GrupaPelnaSciezka { get; set; }
        public string ProducentKod { get; set; }
        public string ProducentAkronim { get; set; }
        public string DostawcaKod { get; set; }
        public string DostawcaAkronim { get; set; }
        public string Jednostka { get; set; }
        public decimal VATspr { get; set; }
        public decimal VATzak { get; set; }
        public double WagaKG { get; set; }
        public AocsArticleTypes articleType { get; set; }
        public List<AocsArticlePrice> ArticlePriceList { get; set; }
        public List<AocsAttribute> Atrybuty { get; set; }
        public List<AocsBinaryData> BinaryDatas { get; set; }
    }

    public class AocsBankAccount
    {
        public int? AccId { get; set; }
        public string BankAkronim { get; set; }
        public string NrRachunku { get; set; }
        public string Opis { get; set; }
        public bool IBAN { get; set; }
        public bool Domyslny { get; set; }
    }

    public class AocsDocumentKB
    {
        public string AccountCode { get; set; }
        public string CustomerCode { get; set; }
        public string DocumentKBTypeString { get; set; }
        public DocumentKBTypes? DocumentKBType { get; set; }
        public DocumentKBDirection Direction { get; set; }
        public decimal Value { get; set; }
        public string DocCurrency { get; set; }
        public DateTime DocumentDate { get; set; }
        public string DocDescription { get; set; }
        public string ForeignNumber { get; set; }
        public string CategoryCode { get; set; }
        public string ContraAccount { get; set; }
    }

    public class AocsDocumentOBD
    {
        public string CustomerCode { get; set; }
        public string Title { get; set; }
        public AocsDocumentODBTypes DocumentODBType { get; set; }
        public int RealatedDocumentId { get; set; }
        public int RealatedDocumentTypeId { get; set; }
        public Dictionary<string, string> FilePathDictionary { get; set; }
    }

    public class AocsVatRegisterRate
    {
        public decimal Stawka { get; set; }
        public decimal Netto { get; set; }
        public decimal VAT { get; set; }
    }

    public class AocsVatRegister
    {
        public string Dokument { get; set; }
        public DateTime? DataWystawienia { get; set; }
        public string Waluta { get; set; }
        public AocsCustomer Kontrahent { get; set; }
        public List<AocsVatRegisterRate> Stawki { get; set; }
    }
}
