// Stand-in for the ERP connector (FuturitiOptimaConnectService) and the ERP behind it, working on
// the company database (CompanyDb). No password check: Login only opens the company.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FuturitiOptimaConnect
{
    public class FuturitiOptimaConnectService
    {
        public enum DocumentStates { Confirmed }

        internal static readonly Dictionary<AocsDocument.DocumentTypes, int> TypeCodes = new Dictionary<AocsDocument.DocumentTypes, int>
        {
            { AocsDocument.DocumentTypes.FZ, 301 }, { AocsDocument.DocumentTypes.FA, 302 }, { AocsDocument.DocumentTypes.PA, 305 },
            { AocsDocument.DocumentTypes.WZ, 306 }, { AocsDocument.DocumentTypes.PZ, 307 }, { AocsDocument.DocumentTypes.RO, 308 },
            { AocsDocument.DocumentTypes.ZK, 309 }, { AocsDocument.DocumentTypes.FPF, 320 },
        };

        /// <summary>The company of the last login, for the print service.</summary>
        internal static string CurrentDatabase;

        public static bool modul_KBP, modul_KB, modul_MAG_HANDEL, modul_HAP, modul_FA;
        public string connectionString, connectionString_DBConfig;

        private CompanyDb db;

        public bool IsLogged => db != null;

        public void Login(string application, string operatorName, string password, string database, string optimaPath)
        {
            db = new CompanyDb(database);
            CurrentDatabase = database;
        }

        public void Logout()
        {
            db?.Dispose();
            db = null;
        }

        /// <summary>True where the database itself can't be reached (can't open, busy, locked).</summary>
        public static bool IsSystemException(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is SqliteException sqlite && (sqlite.ErrorCode == SQLiteErrorCode.CantOpen || sqlite.ErrorCode == SQLiteErrorCode.Busy || sqlite.ErrorCode == SQLiteErrorCode.Locked))
                    return true;
            }
            return false;
        }

        #region SQL

        public DataTable sqlQuery(string sql) => IsBatch(sql) ? null : db.Query(Rewrite(sql));

        public DataTable sqlQuery2(string sql) => sqlQuery(sql);

        public int sqlExecuteNonQuery(string sql) => IsBatch(sql) ? 0 : db.Exec(Rewrite(sql));

        private static bool IsBatch(string sql)
        {
            if (!Regex.IsMatch(sql, @"^\s*(declare|if|begin)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                return false;
            Console.WriteLine("Baza SQLite (stand-in) nie wykonuje wsadu T-SQL (DECLARE, IF ... BEGIN); pominięto.");
            return true;
        }

        /// <summary>WITH (NOLOCK) dropped, SELECT TOP n made LIMIT n.</summary>
        private static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\s*with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s*\(?\s*(\d+)\s*\)?\s", RegexOptions.IgnoreCase);
            return top.Success ? "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        #endregion

        #region Customers

        private static string Json(object value) => JsonConvert.SerializeObject(value);

        private static string NormalizeNip(string nip) => string.IsNullOrWhiteSpace(nip) ? null : Regex.Replace(nip, @"[\s-]", "");

        private int? CustomerIdByCode(string code) => db.Id("SELECT Knt_KntId FROM cdn.Kontrahenci WHERE Knt_Kod = @p0", code);

        private int? CustomerIdByNip(string nip) => nip == null ? null : db.Id("SELECT Knt_KntId FROM cdn.Kontrahenci WHERE Knt_Nip = @p0", nip);

        private int InsertCustomer(AocsCustomer customer)
        {
            if (string.IsNullOrWhiteSpace(customer.Akronim))
                throw new Exception("Brak kodu kontrahenta");
            return db.Insert("Kontrahenci", "Knt_KntId", "Knt_Kod", customer.Akronim, "Knt_Nip", NormalizeNip(customer.NipAuto), "Knt_Grupa", customer.GrupaAkronim, "Knt_Dane", Json(customer));
        }

        private void UpdateCustomer(int id, AocsCustomer customer)
        {
            db.Exec("UPDATE cdn.Kontrahenci SET Knt_Kod = IFNULL(@p1, Knt_Kod), Knt_Nip = @p2, Knt_Grupa = IFNULL(@p3, Knt_Grupa), Knt_Dane = @p4 WHERE Knt_KntId = @p0",
                id, string.IsNullOrWhiteSpace(customer.Akronim) ? null : customer.Akronim, NormalizeNip(customer.NipAuto), customer.GrupaAkronim, Json(customer));
        }

        public int SaveCustomer(AocsCustomer customer, bool searchByNip)
        {
            int? id = CustomerIdByCode(customer.Akronim);
            if (id == null && searchByNip)
                id = CustomerIdByNip(NormalizeNip(customer.NipAuto));
            if (id == null)
                return InsertCustomer(customer);
            UpdateCustomer(id.Value, customer);
            return id.Value;
        }

        /// <summary>Finds the document's customer by id, code or NIP as the rules say; adds or updates it.</summary>
        private int ResolveCustomer(AocsCustomer customer, AocsAddFullyRules rules)
        {
            if (customer == null)
                throw new Exception("Brak kontrahenta na dokumencie");
            string nip = NormalizeNip(customer.NipAuto);
            int? id = customer.OptimaId > 0 ? db.Id("SELECT Knt_KntId FROM cdn.Kontrahenci WHERE Knt_KntId = @p0", customer.OptimaId) : null;
            if (id == null && rules.KontrahentSearchByAkronim && !string.IsNullOrWhiteSpace(customer.Akronim))
                id = CustomerIdByCode(customer.Akronim);
            if (id == null && rules.KontrahentSearchByNip)
                id = CustomerIdByNip(nip);
            if (id == null)
            {
                if (!rules.KontrahentAddWhenNotExist)
                    throw new Exception($"Nie znaleziono kontrahenta '{customer.Akronim}'");
                return InsertCustomer(customer);
            }
            string storedNip = (string)db.Scalar("SELECT Knt_Nip FROM cdn.Kontrahenci WHERE Knt_KntId = @p0", id);
            if (rules.KontrahentCompareNip && nip != null && storedNip != null && nip != storedNip)
                throw new Exception($"Niezgodny NIP kontrahenta '{customer.Akronim}': {nip}, w bazie {storedNip}");
            if (rules.KontrahentUpdate)
                UpdateCustomer(id.Value, customer);
            return id.Value;
        }

        public int AddOrEditCustomerBankAccount(int customerId, AocsBankAccount account)
        {
            if (db.Id("SELECT Knt_KntId FROM cdn.Kontrahenci WHERE Knt_KntId = @p0", customerId) == null)
                throw new Exception($"Nie znaleziono kontrahenta o id {customerId}");
            int id;
            if (account.AccId != null)
            {
                id = account.AccId.Value;
                if (db.Exec("UPDATE cdn.KntRachunki SET KRa_Dane = @p2 WHERE KRa_KRaId = @p0 AND KRa_KntId = @p1", id, customerId, Json(account)) == 0)
                    throw new Exception($"Nie znaleziono rachunku o id {id} kontrahenta o id {customerId}");
            }
            else
                id = db.Insert("KntRachunki", "KRa_KRaId", "KRa_KntId", customerId, "KRa_Domyslny", 0, "KRa_Dane", Json(account));
            if (account.Domyslny)
                db.Exec("UPDATE cdn.KntRachunki SET KRa_Domyslny = (KRa_KRaId = @p0) WHERE KRa_KntId = @p1", id, customerId);
            return id;
        }

        #endregion

        #region Articles

        private int? ArticleId(string code) => db.Id("SELECT Twr_TwrId FROM cdn.Towary WHERE Twr_Kod = @p0", code);

        public bool ArticleExists(string code) => ArticleId(code) != null;

        private int InsertArticle(AocsArticle article)
        {
            int id = db.Insert("Towary", "Twr_TwrId", "Twr_Kod", article.Kod, "Twr_EAN", article.EAN, "Twr_Dane", Json(article));
            SaveAttachments(id, article);
            return id;
        }

        private void SaveAttachments(int articleId, AocsArticle article)
        {
            foreach (var data in article.BinaryDatas ?? new List<AocsBinaryData>())
                db.Insert("DaneBinarne", "DAB_DABId", "DAB_TwrId", articleId, "DAB_Nazwa", data.FileName, "DAB_Wartosc", data.BinnaryDataArray);
        }

        public int AddArticle(AocsArticle article)
        {
            if (ArticleExists(article.Kod))
                throw new Exception($"Towar o kodzie '{article.Kod}' już istnieje");
            return InsertArticle(article);
        }

        public int SaveArticle(AocsArticle article, bool updateWhenExists)
        {
            int? id = ArticleId(article.Kod);
            if (id == null)
                return InsertArticle(article);
            if (!updateWhenExists)
                throw new Exception($"Towar o kodzie '{article.Kod}' już istnieje");
            db.Exec("UPDATE cdn.Towary SET Twr_EAN = @p1, Twr_Dane = @p2 WHERE Twr_TwrId = @p0", id, article.EAN, Json(article));
            SaveAttachments(id.Value, article);
            return id.Value;
        }

        /// <summary>Changes only the given fields: null texts, -1 numbers and an unset type stay as stored.</summary>
        public int EditArticle(AocsArticle article, bool addWhenNotExist)
        {
            int? id = ArticleId(article.Kod);
            if (id == null)
            {
                if (addWhenNotExist)
                    return InsertArticle(article);
                throw new Exception($"Nie znaleziono towaru o kodzie '{article.Kod}'");
            }
            JObject stored = JObject.Parse((string)db.Scalar("SELECT Twr_Dane FROM cdn.Towary WHERE Twr_TwrId = @p0", id));
            foreach (JProperty field in JObject.FromObject(article).Properties())
            {
                bool number = field.Value.Type == JTokenType.Integer || field.Value.Type == JTokenType.Float;
                if (field.Value.Type == JTokenType.Null || number && (double)field.Value == -1 || field.Name == nameof(AocsArticle.articleType) && (int)field.Value == 0)
                    continue;
                stored[field.Name] = field.Value;
            }
            db.Exec("UPDATE cdn.Towary SET Twr_EAN = @p1, Twr_Dane = @p2 WHERE Twr_TwrId = @p0", id, (string)stored["EAN"], stored.ToString(Formatting.None));
            SaveAttachments(id.Value, article);
            return id.Value;
        }

        public List<string> findWhatNoExist_DefAtrybuty(List<string> names)
        {
            return names.Where(name => db.Id("SELECT DeA_DeAId FROM cdn.DefAtrybuty WHERE DeA_Kod = @p0", name) == null).ToList();
        }

        #endregion

        #region Documents

        /// <summary>Numbers the document TYPE/n/year and keeps it; FA and PA get their payment estimate.</summary>
        private int InsertDocument(AocsDocument document, int customerId, int recipientId, int bufor)
        {
            int type = TypeCodes[document.DocumentType.Value];
            int year = (document.DataDok ?? DateTime.Today).Year;
            int n = Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM cdn.TraNag WHERE TrN_TypDokumentu = @p0 AND TrN_NumerPelny LIKE @p1", type, "%/" + year)) + 1;
            string paymentForm = document.FormaPlatnosci ?? document.Kontrahent?.FormaPlatnosci;
            int? paymentFormId = paymentForm == null ? null : db.Id("SELECT FPl_FPlId FROM cdn.FormyPlatnosci WHERE FPl_Nazwa = @p0", paymentForm);
            int id = db.Insert("TraNag", "TrN_TrNID", "TrN_TypDokumentu", type, "TrN_Rodzaj", type * 1000, "TrN_NumerPelny", $"{document.DocumentType}/{n}/{year}",
                "TrN_NumerObcy", document.NumerObcy, "TrN_PodID", customerId, "TrN_OdbID", recipientId, "TrN_FPlId", paymentFormId, "TrN_Bufor", bufor, "TrN_Dane", Json(document));
            if (document.DocumentType == AocsDocument.DocumentTypes.FA || document.DocumentType == AocsDocument.DocumentTypes.PA)
            {
                decimal gross = (document.Elementy ?? new List<AocsDocumentElement>()).Sum(e =>
                    Math.Round((e.ElemCena ?? 0) * (decimal)e.ElemIlosc * (document.dokumentOdNetto ? 1 + (e.Stawka ?? e.VATspr) / 100 : 1), 2));
                db.Insert("BnkZdarzenia", "BZd_BZdID", "BZd_DokumentTyp", 1, "BZd_DokumentID", id, "BZd_Kierunek", 1, "BZd_PodmiotID", customerId, "BZd_KwotaSys", gross, "BZd_Rozliczono", 0m);
            }
            return id;
        }

        public string AddFullyDocumentGetNumber(AocsDocument document, AocsAddFullyRules rules)
        {
            if (document.DocumentType == null)
                throw new Exception("Brak typu dokumentu");
            int type = TypeCodes[document.DocumentType.Value];
            if (!rules.AllowDuplicatedForeingNumber && !string.IsNullOrEmpty(document.NumerObcy)
                && db.Id("SELECT TrN_TrNID FROM cdn.TraNag WHERE TrN_TypDokumentu = @p0 AND TrN_NumerObcy = @p1", type, document.NumerObcy) != null)
                throw new Exception($"Dokument o numerze obcym '{document.NumerObcy}' już istnieje");

            int customerId = ResolveCustomer(document.Kontrahent, rules);
            int recipientId = document.KontrahentOdbiorca == null || document.KontrahentOdbiorca == document.Kontrahent ? customerId : ResolveCustomer(document.KontrahentOdbiorca, rules);

            var elements = new List<AocsDocumentElement>();
            foreach (var element in document.Elementy ?? new List<AocsDocumentElement>())
            {
                if (rules.ArticleSkipWhenQuantityIsZero && element.ElemIlosc == 0)
                    continue;
                bool exists = ArticleExists(element.Kod) || rules.ArticleSearchByEan && !string.IsNullOrEmpty(element.EAN)
                    && db.Id("SELECT Twr_TwrId FROM cdn.Towary WHERE Twr_EAN = @p0", element.EAN) != null;
                if (!exists)
                {
                    if (rules.ArticleAddWhenNotExist)
                        InsertArticle(new AocsArticle { Kod = element.Kod, Nazwa = element.Nazwa, EAN = element.EAN, Jednostka = element.Jednostka, VATspr = element.Stawka ?? element.VATspr, VATzak = element.Stawka ?? element.VATspr, articleType = AocsArticleTypes.Article });
                    else if (rules.AtricleSkipWhenNotExist)
                        continue;
                    else
                        throw new Exception($"Nie znaleziono towaru o kodzie '{element.Kod}'");
                }
                elements.Add(element);
            }
            if (elements.Count == 0 && !document.ItemsOnWholeWareshouse && !rules.AddDocumentWhenNoArticles)
                throw new Exception("Dokument nie zawiera pozycji");
            document.Elementy = elements;

            int id = InsertDocument(document, customerId, recipientId, rules.bufor);
            return (string)db.Scalar("SELECT TrN_NumerPelny FROM cdn.TraNag WHERE TrN_TrNID = @p0", id);
        }

        /// <summary>A new document of the target type from the source's customer and lines, linked to it.</summary>
        private int Generate(int sourceId, AocsDocument.DocumentTypes sourceType, AocsDocument.DocumentTypes targetType)
        {
            DataTable source = db.Query("SELECT TrN_PodID, TrN_OdbID, TrN_Dane FROM cdn.TraNag WHERE TrN_TrNID = @p0 AND TrN_TypDokumentu = @p1", sourceId, TypeCodes[sourceType]);
            if (source.Rows.Count == 0)
                throw new Exception($"Nie znaleziono dokumentu {sourceType} o id {sourceId}");
            var document = JsonConvert.DeserializeObject<AocsDocument>((string)source.Rows[0]["TrN_Dane"]);
            document.DocumentType = targetType;
            document.NumerObcy = null;
            document.DataDok = DateTime.Today;
            int id = InsertDocument(document, (int)source.Rows[0]["TrN_PodID"], (int)source.Rows[0]["TrN_OdbID"], 1);
            db.Insert("TraNagRelacje", "TrR_TrRId", "TrR_TrNId", id, "TrR_TrNTyp", TypeCodes[targetType], "TrR_FaId", sourceId, "TrR_FaTyp", TypeCodes[sourceType]);
            return id;
        }

        /// <summary>kind 1 gives an FA, kind 2 a PA.</summary>
        public int generateFaPa_From_RO(int salesOrderId, int kind, out int invoiceId)
        {
            if (kind != 1 && kind != 2)
                throw new Exception($"Nieprawidłowy rodzaj dokumentu: {kind}");
            invoiceId = Generate(salesOrderId, AocsDocument.DocumentTypes.RO, kind == 1 ? AocsDocument.DocumentTypes.FA : AocsDocument.DocumentTypes.PA);
            return invoiceId;
        }

        public int generateWZ_From_RO(int salesOrderId) => Generate(salesOrderId, AocsDocument.DocumentTypes.RO, AocsDocument.DocumentTypes.WZ);

        public int generatePA_From_WZ(int releaseId) => Generate(releaseId, AocsDocument.DocumentTypes.WZ, AocsDocument.DocumentTypes.PA);

        public int generateFA_From_WZ(int releaseId) => Generate(releaseId, AocsDocument.DocumentTypes.WZ, AocsDocument.DocumentTypes.FA);

        /// <summary>0 when the document was confirmed, 1 when there is no such document.</summary>
        public int ChangeDocumentState(int documentId, DocumentStates state)
        {
            return db.Exec("UPDATE cdn.TraNag SET TrN_Bufor = 0 WHERE TrN_TrNID = @p0", documentId) == 1 ? 0 : 1;
        }

        public AocsDocument.DocumentTypes? GetDocumentTypeByDocumentId(int documentId)
        {
            int? code = db.Id("SELECT TrN_TypDokumentu FROM cdn.TraNag WHERE TrN_TrNID = @p0", documentId);
            return code == null ? null : (AocsDocument.DocumentTypes?)TypeCodes.First(type => type.Value == code).Key;
        }

        public int AddVatRegister(AocsVatRegister register)
        {
            return db.Insert("VatNag", "VaN_VaNID", "VaN_Dokument", register.Dokument, "VaN_Dane", Json(register));
        }

        public int AddDocumentODB(AocsDocumentOBD document)
        {
            int id = db.Insert("DokNag", "DoN_DoNID", "DoN_Tytul", document.Title, "DoN_PodID", CustomerIdByCode(document.CustomerCode));
            db.Insert("DokRelacje", "DoR_DoRId", "DoR_DokumentId", document.RealatedDocumentId, "DoR_DokumentTyp", document.RealatedDocumentTypeId, "DoR_ParentId", id);
            addFilesToDocOBD(id, document.FilePathDictionary);
            return id;
        }

        /// <summary>Keeps each file's content (path → file name) with the DokNag.</summary>
        public void addFilesToDocOBD(int documentId, Dictionary<string, string> files)
        {
            if (db.Id("SELECT DoN_DoNID FROM cdn.DokNag WHERE DoN_DoNID = @p0", documentId) == null)
                throw new Exception($"Nie znaleziono dokumentu OBD o id {documentId}");
            foreach (var file in files ?? new Dictionary<string, string>())
                db.Insert("DaneBinarne", "DAB_DABId", "DAB_DoNId", documentId, "DAB_Nazwa", file.Value, "DAB_Wartosc", File.ReadAllBytes(file.Key));
        }

        #endregion

        #region Cash and bank

        private int Registry(string code)
        {
            return db.Id("SELECT BRa_BRaID FROM cdn.BnkRachunki WHERE BRa_Akronim = @p0", code) ?? throw new Exception($"Nie znaleziono rejestru '{code}'");
        }

        public void AddKbReport(string registry)
        {
            db.Insert("BnkRaporty", "BRp_BRpID", "BRp_BRaID", Registry(registry), "BRp_Zamkniety", 0);
        }

        public string SaveDocumetnKB(AocsDocumentKB kb) => SaveKb(kb, null);

        /// <summary>Also settles the document's payment estimate with the new record.</summary>
        public string SaveDocumetnKB(AocsDocumentKB kb, int documentId) => SaveKb(kb, documentId);

        private string SaveKb(AocsDocumentKB kb, int? documentId)
        {
            int? reportId = db.Id("SELECT BRp_BRpID FROM cdn.BnkRaporty WHERE BRp_BRaID = @p0 AND BRp_Zamkniety = 0", Registry(kb.AccountCode));
            if (reportId == null)
                throw new Exception($"Brak otwartego raportu w rejestrze '{kb.AccountCode}'");
            int customerId = CustomerIdByCode(kb.CustomerCode) ?? throw new Exception($"Nie znaleziono kontrahenta o kodzie '{kb.CustomerCode}'");
            int? estimateId = null;
            if (documentId != null)
                estimateId = db.Id("SELECT BZd_BZdID FROM cdn.BnkZdarzenia WHERE BZd_DokumentID = @p0 AND BZd_DokumentTyp = 1", documentId)
                    ?? throw new Exception($"Brak płatności dokumentu o id {documentId}");
            string type = kb.DocumentKBTypeString ?? (kb.DocumentKBType == DocumentKBTypes.Receipt ? "KP" : throw new Exception("Brak typu dokumentu"));
            string pattern = $"{type}/%/{kb.DocumentDate.Year}/{kb.AccountCode}";
            int n = Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM cdn.BnkZapisy WHERE BZp_Numer LIKE @p0", pattern)) + 1;
            string number = pattern.Replace("%", n.ToString());
            int id = db.Insert("BnkZapisy", "BZp_BZpID", "BZp_BRpID", reportId, "BZp_Numer", number, "BZp_PodmiotID", customerId,
                "BZp_Kierunek", kb.Direction == DocumentKBDirection.Rozchod ? -1 : 1, "BZp_Kwota", kb.Value, "BZp_Opis", kb.DocDescription, "BZp_Dane", Json(kb));
            if (estimateId != null)
                Rozlicz(estimateId.Value, id);
            return number;
        }

        /// <summary>Settles a payment estimate with a KB record, up to what is left of both.</summary>
        public void Rozlicz(int paymentEstimateId, int cashBankRecordId)
        {
            object left = db.Scalar("SELECT BZd_KwotaSys - BZd_Rozliczono FROM cdn.BnkZdarzenia WHERE BZd_BZdID = @p0", paymentEstimateId)
                ?? throw new Exception($"Nie znaleziono płatności o id {paymentEstimateId}");
            object value = db.Scalar("SELECT ABS(BZp_Kwota) - IFNULL((SELECT SUM(BRR_Kwota) FROM cdn.BnkRozRelacje WHERE BRR_BZpID = BZp_BZpID), 0) FROM cdn.BnkZapisy WHERE BZp_BZpID = @p0", cashBankRecordId)
                ?? throw new Exception($"Nie znaleziono zapisu kasowo-bankowego o id {cashBankRecordId}");
            decimal amount = Math.Min(Convert.ToDecimal(left), Convert.ToDecimal(value));
            if (amount <= 0)
                throw new Exception($"Brak kwoty do rozliczenia: płatność o id {paymentEstimateId}, zapis o id {cashBankRecordId}");
            db.Insert("BnkRozRelacje", "BRR_BRRID", "BRR_BZdID", paymentEstimateId, "BRR_BZpID", cashBankRecordId, "BRR_Kwota", amount);
            db.Exec("UPDATE cdn.BnkZdarzenia SET BZd_Rozliczono = BZd_Rozliczono + @p1 WHERE BZd_BZdID = @p0", paymentEstimateId, amount);
        }

        #endregion
    }
}
