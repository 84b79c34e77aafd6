/*
 * Runs document tasks read from JSON as a FileTask. Each public method checks the ids it needs and
 * then calls the shared aoc service to confirm, generate or settle a document. The two
 * ConfirmSettlement methods chain several steps: they generate an invoice, copy a tracking number
 * onto it with a formatted SQL template, and then optionally confirm and settle it. Settlement
 * looks up records through the lazily built atom store. aoc is not assigned in this class, so a
 * caller must set it before any method that uses it runs.
 */
using FuturitiOptimaConnect;
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using System;
using System.IO;
using Newtonsoft.Json;

namespace CalsaVo
{
    public static class LoaderService
    {
        /// <summary>
        /// Public and static, so every method shares this single instance; it is null until a
        /// caller assigns it.
        /// </summary>
        public static FuturitiOptimaConnectService aoc;
        /// <summary>
        /// Backing field for atom; stays null until the first read of that property.
        /// </summary>
        private static EvraTo_AtomStoreService _atom;

		public const string CopyNrListuFromROToFSSQL = @"				
			
DECLARE  @RET TABLE (
    ObjectId [int] NOT NULL,
	ObjectTypeId [int] NULL
)
declare @OrderId int;
declare @NrListu varchar(150);
declare @InvoiceId int;
declare @ObjectId int;
declare @DocType int;

SELECT @ObjectId =  {0}
SELECT @InvoiceId =  {1}

SELECT @DocType = TrN_TypDokumentu 
from cdn.TraNag with(nolock) where TrN_TrNID = @ObjectId

IF @DocType IN(302, 305, 306)
BEGIN
	INSERT INTO @RET
	SELECT top 1 TrR_FaId, (select top 1 trn_rodzaj from cdn.tranag with (nolock) where trn_trnid = TrR_FaId)
	from cdn.TraNagRelacje with (nolock)
	where TrR_TrNId = @ObjectId and TrR_FaTyp = 308
END

IF @DocType = 302 AND (SELECT COUNT(*) FROM @RET) = 0
BEGIN
	INSERT INTO @RET
	SELECT TOP 1
	    RORel.TrR_FaId AS DocumentId,
	     (select top 1 trn_rodzaj from cdn.tranag with (nolock) where trn_trnid = RORel.TrR_FaId)
	from
	    cdn.TraNagRelacje AS WZRel WITH(NOLOCK)
	    JOIN CDN.TraNagRelacje AS RORel WITH(NOLOCK) ON WZRel.TrR_FaId = RORel.TrR_TrNId AND WZRel.TrR_FaTyp = RORel.TrR_TrNTyp AND RORel.TrR_FaTyp = 308
	WHERE
		WZRel.TrR_TrNId = @ObjectId
END

IF @DocType in (305,302) AND (SELECT COUNT(*) FROM @RET) = 0
BEGIN
	INSERT INTO @RET
	select top 1 
		ro.TrR_FaId,
		(select top 1 trn_rodzaj from cdn.tranag with (nolock) where trn_trnid = ro.TrR_FaId)
	from cdn.TraNagRelacje as pa with(nolock) join cdn.TraNagRelacje as ro with(nolock)
		on pa.Trr_FaTyp = ro.TrR_TrNTyp and pa.TrR_FaId = ro.TrR_TrNId and ro.TrR_FaTyp = 308
	where pa.TrR_TrNId = @ObjectId 
END

IF @DocType IN (306) AND (SELECT COUNT(*) FROM @RET) = 0
BEGIN
	INSERT INTO @RET
	SELECT TOP 1 
		TrR_FaId 
		,(select top 1 trn_rodzaj from cdn.tranag with (nolock) where trn_trnid = TrR_FaId)
	FROM CDN.TraNagRelacje 
	WHERE 
	TrR_TrNId = (SELECT TOP 1 TrR_FaId FROM CDN.TraNagRelacje WHERE TrR_TrNId = @ObjectId)
	AND TrR_FaTyp = 308  
END
						
if((SELECT COUNT(*) FROM @RET) != 0)
BEGIN
	SELECT @OrderId = ObjectId FROM @RET
	SELECT @NrListu =TrN_NrListuPrzewozowego from cdn.tranag with (nolock) where trn_trnid = @OrderId
	if(@NrListu IS NOT NULL AND @NrListu !='')
	BEGIN
		UPDATE TOP (1) cdn.tranag SET TrN_NrListuPrzewozowego = @NrListu where trn_trnid = @InvoiceId
	END
END
						";
		/// <summary>
		/// Takes {0} as the document that holds the number itself, with no relation lookup; the
		/// copy happens under the same non-empty condition.
		/// </summary>
		public const string CopyNrListuFromROToFSWithoutWZSQL = @"				
            declare @OrderId int;
            declare @NrListu varchar(150);
            declare @InvoiceId int;

            SELECT @OrderId =  {0}
            SELECT @InvoiceId =  {1}
				
            SELECT @NrListu =TrN_NrListuPrzewozowego from cdn.tranag with (nolock) where trn_trnid = @OrderId
            if(@NrListu IS NOT NULL AND @NrListu !='')
            BEGIN
	            UPDATE TOP (1) cdn.tranag SET TrN_NrListuPrzewozowego = @NrListu where trn_trnid = @InvoiceId
            END
";

        /// <summary>
        /// The first read configures and creates the store from Settings, and later reads return
        /// that same instance, so Settings changes made afterwards are not picked up.
        /// </summary>
        public static EvraTo_AtomStoreService atom
        {
            get
            {
                if(_atom == null)
                {
                    // ToUpper makes the match case-insensitive. Only a match sets the static mode;
                    // otherwise it keeps whatever value it already had, since nothing here resets
                    // it.
                    if (Settings.CustomerMode.ToUpper() == "BELMETIA")
                    {
                        EvraTo_AtomStoreService.CustomerMode = EvraTo_AtomStoreService.CustomerModes.Belmetia;
                    }
                    _atom = new EvraTo_AtomStoreService(Settings.SQLServerName, Settings.SQLUserID, Settings.SQLPassword, Settings.SQLDatabase, Settings.SQLTrustedConnection, Settings.SQLDatabaseConfiguration);
                }

                return _atom;
            }
        }

		/// <summary>
		/// Reads the whole file into memory and deserializes it with Newtonsoft; a missing file
		/// throws from File.ReadAllText.
		/// </summary>
		public static FileTask GetFileTaskFromFile(string fileName)
		{
			var serializer = new JsonSerializer();

			using (var sr = new StringReader(File.ReadAllText(fileName)))
			using (var reader = new JsonTextReader(sr))
			{
				return serializer.Deserialize<FileTask>(reader);
			}
		}

		/// <summary>
		/// Returns ChangeDocumentState's status unchanged; both ConfirmSettlement methods treat 0
		/// as success and any other value as failure.
		/// </summary>
		public static int ConfirmDocument(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("ConfirmDocument wymagany fileTask.ObjectId");
            }

            return aoc.ChangeDocumentState((int)fileTask.ObjectId, FuturitiOptimaConnectService.DocumentStates.Confirmed);
        }

        public static int GenerateFA_PAFromRO(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("GenerateFA_PAFromRO wymagany fileTask.ObjectId");
            }

            // Unlike the other generators, this one also needs ObjectTypeId, because that value
            // picks the kind passed below.
            if (fileTask.ObjectTypeId == null)
            {
                throw new Exception("GenerateFA_PAFromRO wymagany fileTask.ObjectTypeId");
            }

            // Only ObjectTypeId 1 gives kind 1; every other value, 0 included, gives kind 2. This
            // method returns the call result, not the out invoice id.
            if (fileTask.ObjectTypeId == 1)
            {
                return aoc.generateFaPa_From_RO((int)fileTask.ObjectId, 1, out _);
            }
            else
            {
                return aoc.generateFaPa_From_RO((int)fileTask.ObjectId, 2, out _);
            }
        }

        /// <summary>
        /// This and the next two generators are thin wrappers: each checks ObjectId and returns the
        /// aoc result unchanged.
        /// </summary>
        public static int GenerateWZFromRO(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("GenerateWZFromRO wymagany fileTask.ObjectId");
            }

            return aoc.generateWZ_From_RO((int)fileTask.ObjectId);
        }

        public static int GeneratePAFromWZ(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("GeneratePAFromWZ wymagany fileTask.ObjectId");
            }

            return aoc.generatePA_From_WZ((int)fileTask.ObjectId);
        }

        /// <summary>
        /// GenerateFAFromWZConfirmSettlement treats this return value as the new invoice id, with
        /// nonzero meaning an invoice was created.
        /// </summary>
        public static int GenerateFAFromWZ(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("GenerateFAFromWZ wymagany fileTask.ObjectId");
            }

            return aoc.generateFA_From_WZ((int)fileTask.ObjectId);
        }

        /// <summary>
        /// ObjectTypeId chooses the steps through lifted comparisons. Null or 0 only generates the
        /// invoice, 1 also confirms it, and 2 or more confirms and settles. For example,
        /// ObjectTypeId 2 makes both confirm and settle true. The method returns the invoice id,
        /// not a status.
        /// </summary>
        public static int GenerateFAFromROConfirmSettlement(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("GenerateFAFromRO wymagany fileTask.ObjectId");
            }

            var confirm = fileTask.ObjectTypeId > 0;
            var settle = fileTask.ObjectTypeId > 1;

            var orderId = (int)fileTask.ObjectId;
            int InvoiceId = 0;
            // Kind 1 is the same value GenerateFA_PAFromRO passes when ObjectTypeId is 1.
            aoc.generateFaPa_From_RO(orderId, 1, out InvoiceId);

            // The call returns a status code; the invoice id comes back in InvoiceId. A zero id
            // means no invoice came back, so the tracking number copy is skipped.
            if (InvoiceId != 0)
            {
                // Uses the template without relation lookup, because {0} here is the order itself,
                // which carries the tracking number.
                aoc.sqlExecuteNonQuery(string.Format(CopyNrListuFromROToFSWithoutWZSQL, fileTask.ObjectId, InvoiceId));
            }

            if (confirm)
            {
                // Confirmation runs after the number copy. A nonzero status throws before any
                // settlement, and the generated invoice stays in place unconfirmed.
                var confirmFa = ConfirmDocument(new FileTask { ObjectId = InvoiceId });

                if (confirmFa != 0)
                {
                    throw new Exception("Wystąpił błąd podczas próby zatwierdzenia dokumentu");
                }

                if (settle)
                {
                    // The invoice's payment estimate is what gets settled; if it is missing, the
                    // method throws.
                    var invoicePaymentEstimateId = atom.getPaymentEstimateIdByInvoiceId(InvoiceId);
                    if (invoicePaymentEstimateId == null)
                    {
                        throw new Exception(string.Format("Nie znaleziono preliminarza płatności dla faktury o id: {0}", InvoiceId));
                    }

                    // Cash-bank records are keyed by the order id. With two records,
                    // InvoiceSettlement runs twice with the same ObjectId and a different
                    // Object2Id each time. An exception partway through leaves the earlier
                    // settlements done.
                    var cashBankRecordIds = atom.getCashBankRecordIdsImportedFromXSaleBySalesOrderId(orderId);

                    if (cashBankRecordIds != null && cashBankRecordIds.Count > 0)
                    {
                        foreach (var cashBankRecordId in cashBankRecordIds)
                        {
                            InvoiceSettlement(new FileTask { ObjectId = (int)invoicePaymentEstimateId, Object2Id = cashBankRecordId });
                        }
                    }
                    else
                    {
                        // A null or empty list throws, so settle mode needs at least one matching
                        // record.
                        throw new Exception(string.Format("Nie znaleziono zapisu kasowo-bankowego zaimportowanego z xSales dla rezerwacji odbiorcy o id: {0}", orderId));
                    }
                }
            }



            // Returns 0 when no invoice came back and confirm is false.
            return InvoiceId;
        }

        /// <summary>
        /// Mirrors the order-based method, except that the source is a release. The release id
        /// becomes {0} of the relation-lookup template, and settlement needs an extra step that
        /// maps the release to a sales order.
        /// </summary>
        public static int GenerateFAFromWZConfirmSettlement(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("GenerateFAFromWZ wymagany fileTask.ObjectId");
            }

            var confirm = fileTask.ObjectTypeId > 0;
            var settle = fileTask.ObjectTypeId > 1;

            var releaseId = (int)fileTask.ObjectId;
            // A fresh FileTask carries only ObjectId, so ObjectTypeId has no effect on generation.
            var res = GenerateFAFromWZ(new FileTask { ObjectId = fileTask.ObjectId });
            if (res != 0)
            {
                // The release itself has no number to copy, so the SQL follows relations from the
                // release to find the document that holds it.
                aoc.sqlExecuteNonQuery(string.Format(CopyNrListuFromROToFSSQL, fileTask.ObjectId, res));
            }

            if (confirm)
            {
                var confirmFa = ConfirmDocument(new FileTask { ObjectId = res });

                if (confirmFa != 0)
                {
                    throw new Exception("Wystąpił błąd podczas próby zatwierdzenia dokumentu");
                }

                if (settle)
                {
                    // This mapping comes first because the cash-bank records are keyed by the
                    // sales order, not by the release.
                    var salesOrderId = atom.getSalesOrderIdByExternalReleaseId(releaseId);
                    if (salesOrderId == null)
                    {
                        throw new Exception(string.Format("Nie znaleziono zamówienia sprzedaży powiązanego z wydaniem zewnętrzym o id: {0}", releaseId));
                    }

                    var invoicePaymentEstimateId = atom.getPaymentEstimateIdByInvoiceId(res);
                    if (invoicePaymentEstimateId == null)
                    {
                        throw new Exception(string.Format("Nie znaleziono preliminarza płatności dla faktury o id: {0}", res));
                    }

                    // The records found here are settled against the invoice's estimate one at a
                    // time, as in the order-based method.
                    var cashBankRecordIds = atom.getCashBankRecordIdsImportedFromXSaleBySalesOrderId((int)salesOrderId);

                    if (cashBankRecordIds != null && cashBankRecordIds.Count > 0)
                    {
                        foreach (var cashBankRecordId in cashBankRecordIds)
                        {
                            InvoiceSettlement(new FileTask { ObjectId = (int)invoicePaymentEstimateId, Object2Id = cashBankRecordId });
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Nie znaleziono zapisu kasowo-bankowego zaimportowanego z xSales dla rezerwacji odbiorcy o id: {0}", salesOrderId));
                    }
                }
            }



            // Returns GenerateFAFromWZ's result, which is the invoice id.
            return res;
        }

        /// <summary>
        /// ObjectId is the payment estimate id and Object2Id is the cash-bank record id, as the
        /// settle loops pass them.
        /// </summary>
        public static int InvoiceSettlement(FileTask fileTask)
        {
            if (fileTask.ObjectId == null)
            {
                throw new Exception("InvoiceSettlement wymagany fileTask.ObjectId");
            }

            if (fileTask.Object2Id == null)
            {
                throw new Exception("InvoiceSettlement wymagany fileTask.Object2Id"); 
            }

            // Rozlicz's result is not read; a failure reaches the caller only if Rozlicz throws.
            aoc.Rozlicz((int)fileTask.ObjectId, (int)fileTask.Object2Id);
            
            // Returns 1 whenever Rozlicz completes without throwing.
            return 1;
        }
    }
}
