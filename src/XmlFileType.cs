/*
 * Numbers the kinds of XML request the program handles, with one named constant for each
 * operation.
 */
namespace CalsaVo
{
    public enum XmlFileType
    {
        /// <summary>
        /// Numbering starts at 1, so the enum's default value of 0 matches no member.
        /// </summary>
        AddSalesOrder = 1,
        AddArticle = 2,
        SaveCustomer = 3,
        SaveInvoice = 4,
        AddInvToRegistry = 5,
        AddPhotoToProForma = 6,
        PdfRequest = 7,
        SetSalesOrderPayment = 8,
        EditArticle = 9,
        GenerateExternalReleaseOnWholeWarehouse = 10,
        AddDocumentKb = 11,
        AddDocument = 12,
        AddOrEditCustomerBankAccount = 13,
        PdfPrint = 14,
        GenerateFAFromWZ = 15,
        GeneratePAFromWZ = 16,
        ConfirmDocument = 17,
        GenerateFA_PAFromRO = 18,
        GenerateWZFromRO = 19,
        SaveArticle = 20,
        InvoiceSettlement = 21,
        GenerateFAFromWZConfirmSettlement = 22,
        GenerateFAFromROConfirmSettlement = 23,
    }
}
