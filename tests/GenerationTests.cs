/*
 * Exercises the generation and settlement tasks that JSON files trigger once a sales order exists.
 * Ordered loads one order (id 1) and, optionally, the payment file that records its cash receipt.
 * Task loads a named JSON task and returns the ResultId from its response, which for generation
 * tasks is the new document's id. Type and Source then look that id up in TraNag and TraNagRelacje
 * to check what was made and from which document. LoaderServiceTests call LoaderService jobs
 * directly to pin the messages given when ids are missing.
 */
using System;
using EvraTo_AtomStore.Custom_Objects;
using Xunit;

namespace CalsaVo.Tests
{
    public class GenerationTests
    {
        /// <summary>A sales order (id 1, gross 132.60) and, when paid, its cash receipt from setSalesOrderPayment_.</summary>
        private static Worker Ordered(bool paid)
        {
            var worker = new Worker();
            worker.Load("order_1.xml", Samples.Order("ZAM/1", "KLIENT2", "", Samples.Line("A1", "2", "10.00", "23"), Samples.Line("A2", "1", "100.00", "8")));
            if (paid)
                worker.Load("setSalesOrderPayment_1.xml", "<Documents><DocumentId>1</DocumentId><PaymentFormId>1</PaymentFormId><Value>132.60</Value><Currency>PLN</Currency></Documents>");
            return worker;
        }

        /// <summary>
        /// The file name prefix decides which task runs, since the same JSON does different things
        /// under different names. The same name without its extension selects the response, and the
        /// ResultId comes back as a string.
        /// </summary>
        private static string Task(Worker worker, string name, string json)
        {
            worker.Load(name + ".json", json);
            return worker.Response(name, "ResultId");
        }

        private static object Type(Worker worker, string id) => worker.Scalar("SELECT TrN_TypDokumentu FROM TraNag WHERE TrN_TrNID = " + id);

        /// <summary>
        /// Joins the source document's id and type as text, for example "1/308" for a document made
        /// from order 1.
        /// </summary>
        private static object Source(Worker worker, string id) => worker.Scalar("SELECT TrR_FaId || '/' || TrR_FaTyp FROM TraNagRelacje WHERE TrR_TrNId = " + id);

        [Fact]
        public void ConfirmDocument_ConfirmsTheOrder()
        {
            var worker = Ordered(false);
            // ConfirmDocument on order 1 returns ResultId 0 and clears TrN_Bufor. An unknown id 9
            // returns 1.
            Assert.Equal("0", Task(worker, "ConfirmDocument_1", "{\"ObjectId\": 1}"));
            Assert.Equal(0, worker.Scalar("SELECT TrN_Bufor FROM TraNag WHERE TrN_TrNID = 1"));
            Assert.Equal("1", Task(worker, "ConfirmDocument_2", "{\"ObjectId\": 9}"));
        }

        [Fact]
        public void GenerateFaPaFromRO_ByObjectType()
        {
            var worker = Ordered(false);
            // The same order yields an invoice (302) with ObjectTypeId 1 and a receipt (305) with
            // ObjectTypeId 0. The invoice copies both order lines and gets a payment estimate of
            // the order's 132.6 gross.
            string invoice = Task(worker, "GenerateFA_PAFromRO_1", "{\"ObjectId\": 1, \"ObjectTypeId\": 1}");
            string receipt = Task(worker, "GenerateFA_PAFromRO_2", "{\"ObjectId\": 1, \"ObjectTypeId\": 0}");
            Assert.Equal(302, Type(worker, invoice));
            Assert.Equal(305, Type(worker, receipt));
            Assert.Equal("1/308", Source(worker, receipt));
            Assert.Equal(132.6m, worker.Scalar("SELECT BZd_KwotaSys FROM BnkZdarzenia WHERE BZd_DokumentID = " + invoice));
            Assert.Equal(2L, worker.Scalar("SELECT json_array_length(TrN_Dane, '$.Elementy') FROM TraNag WHERE TrN_TrNID = " + invoice));
        }

        [Fact]
        public void GenerateFromRelease_WZThenPAAndFA()
        {
            var worker = Ordered(false);
            // A release (306) is generated from order 1. The receipt and the invoice are then
            // generated from the release id, so the receipt's source is the release, not the
            // order.
            string release = Task(worker, "GenerateWZFromRO_1", "{\"ObjectId\": 1}");
            Assert.Equal(306, Type(worker, release));
            Assert.Equal("1/308", Source(worker, release));

            string receipt = Task(worker, "GeneratePAFromRO_1", "{\"ObjectId\": " + release + "}");
            Assert.Equal(305, Type(worker, receipt));
            Assert.Equal(release + "/306", Source(worker, receipt));

            string invoice = Task(worker, "GenerateFAFromWZ_1", "{\"ObjectId\": " + release + "}");
            Assert.Equal(302, Type(worker, invoice));

            // ObjectId 1 is the order, not a release, so the WZ lookup fails and the file is
            // refused.
            worker.Load("GenerateFAFromWZ_2.json", "{\"ObjectId\": 1}");
            Assert.Equal("Nie znaleziono dokumentu WZ o id 1", worker.BadMessage("GenerateFAFromWZ_2"));
        }

        [Fact]
        public void GenerateFAFromROConfirmSettlement_ByLevel()
        {
            // This needs the paid order. ObjectTypeId 1 only confirms the invoice and leaves 0
            // settled, while 2 also settles its estimate against the receipt for the full 132.6,
            // adding one BnkRozRelacje row.
            var worker = Ordered(true);
            string confirmed = Task(worker, "GenerateFAFromROConfirmSettlement_1", "{\"ObjectId\": 1, \"ObjectTypeId\": 1}");
            Assert.Equal(0, worker.Scalar("SELECT TrN_Bufor FROM TraNag WHERE TrN_TrNID = " + confirmed));
            Assert.Equal(0m, worker.Scalar("SELECT BZd_Rozliczono FROM BnkZdarzenia WHERE BZd_DokumentID = " + confirmed));

            string settled = Task(worker, "GenerateFAFromROConfirmSettlement_2", "{\"ObjectId\": 1, \"ObjectTypeId\": 2}");
            Assert.Equal(132.6m, worker.Scalar("SELECT BZd_Rozliczono FROM BnkZdarzenia WHERE BZd_DokumentID = " + settled));
            Assert.Equal(1L, worker.Scalar("SELECT COUNT(*) FROM BnkRozRelacje"));
        }

        [Fact]
        public void GenerateFAFromROConfirmSettlement_WithoutReceipt_GoesToBad()
        {
            var worker = Ordered(false);
            // Without the payment file there is no cash record to settle with, so the task is
            // refused. The check on type 302 shows an invoice row still present and confirmed.
            worker.Load("GenerateFAFromROConfirmSettlement_1.json", "{\"ObjectId\": 1, \"ObjectTypeId\": 2}");
            Assert.Equal("Nie znaleziono zapisu kasowo-bankowego zaimportowanego z xSales dla rezerwacji odbiorcy o id: 1", worker.BadMessage("GenerateFAFromROConfirmSettlement_1"));
            Assert.Equal(0, worker.Scalar("SELECT TrN_Bufor FROM TraNag WHERE TrN_TypDokumentu = 302"));
        }

        [Fact]
        public void GenerateFAFromWZConfirmSettlement_FindsTheOrderThroughTheRelease()
        {
            var worker = Ordered(true);
            // The invoice is made from the release, yet it is settled in full from the receipt
            // recorded for order 1.
            string release = Task(worker, "GenerateWZFromRO_1", "{\"ObjectId\": 1}");
            string invoice = Task(worker, "GenerateFAFromWZConfirmSettlement_1", "{\"ObjectId\": " + release + ", \"ObjectTypeId\": 2}");
            Assert.Equal(release + "/306", Source(worker, invoice));
            Assert.Equal(132.6m, worker.Scalar("SELECT BZd_Rozliczono FROM BnkZdarzenia WHERE BZd_DokumentID = " + invoice));
        }

        [Fact]
        public void InvoiceSettlement_SettlesTheEstimateWithTheRecord()
        {
            var worker = Ordered(true);
            // The invoice's estimate id is read from BnkZdarzenia and paired with Object2Id 1, the
            // cash record from the payment file. The settlement link stores both ids and the full
            // 132.6.
            string invoice = Task(worker, "GenerateFA_PAFromRO_1", "{\"ObjectId\": 1, \"ObjectTypeId\": 1}");
            object estimate = worker.Scalar("SELECT BZd_BZdID FROM BnkZdarzenia WHERE BZd_DokumentID = " + invoice);
            Assert.Equal("1", Task(worker, "InvoiceSettlement_1", "{\"ObjectId\": " + estimate + ", \"Object2Id\": 1}"));
            Assert.Equal("1/1/132.6", worker.Scalar("SELECT BRR_BZdID || '/' || BRR_BZpID || '/' || BRR_Kwota FROM BnkRozRelacje"));

            // Without Object2Id the task is refused.
            worker.Load("InvoiceSettlement_2.json", "{\"ObjectId\": " + estimate + "}");
            Assert.Equal("InvoiceSettlement wymagany fileTask.Object2Id", worker.BadMessage("InvoiceSettlement_2"));
        }
    }

    /// <summary>LoaderService's checks of the file task, before anything reaches the ERP.</summary>
    public class LoaderServiceTests
    {
        /// <summary>
        /// Each row holds a LoaderService job, a FileTask missing one required id, and the exact
        /// expected message. The two ConfirmSettlement jobs report under the shorter
        /// GenerateFAFromRO and GenerateFAFromWZ prefixes.
        /// </summary>
        public static TheoryData<Func<FileTask, int>, FileTask, string> Missing => new TheoryData<Func<FileTask, int>, FileTask, string>
        {
            { LoaderService.ConfirmDocument, new FileTask(), "ConfirmDocument wymagany fileTask.ObjectId" },
            { LoaderService.GenerateFA_PAFromRO, new FileTask { ObjectTypeId = 1 }, "GenerateFA_PAFromRO wymagany fileTask.ObjectId" },
            { LoaderService.GenerateFA_PAFromRO, new FileTask { ObjectId = 1 }, "GenerateFA_PAFromRO wymagany fileTask.ObjectTypeId" },
            { LoaderService.GenerateWZFromRO, new FileTask(), "GenerateWZFromRO wymagany fileTask.ObjectId" },
            { LoaderService.GeneratePAFromWZ, new FileTask(), "GeneratePAFromWZ wymagany fileTask.ObjectId" },
            { LoaderService.GenerateFAFromWZ, new FileTask(), "GenerateFAFromWZ wymagany fileTask.ObjectId" },
            { LoaderService.GenerateFAFromROConfirmSettlement, new FileTask(), "GenerateFAFromRO wymagany fileTask.ObjectId" },
            { LoaderService.GenerateFAFromWZConfirmSettlement, new FileTask(), "GenerateFAFromWZ wymagany fileTask.ObjectId" },
            { LoaderService.InvoiceSettlement, new FileTask { Object2Id = 1 }, "InvoiceSettlement wymagany fileTask.ObjectId" },
        };

        [Theory]
        [MemberData(nameof(Missing))]
        public void MissingIds_AreRefused(Func<FileTask, int> job, FileTask task, string message)
        {
            // Any exception type passes; only its message is compared.
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => job(task)).Message);
        }
    }
}
