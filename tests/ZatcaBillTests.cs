/*
 * Tests that ZatcaBill produces UBL invoice XML with the expected type codes, dates, totals and
 * references. Each test configures a bill, adds items, and calls GenerateXML with a previous-hash
 * string and a counter. It then reads single values back through Text, which runs XPath with the
 * UBL namespace prefixes bound. The first test runs under an ar-SA culture to show that formatting
 * in the output does not follow the current culture.
 */
using System;
using System.Globalization;
using System.Xml;
using Xunit;
using Zatca2Lib;

public class ZatcaBillTests
{
    static string Text(XmlDocument doc, string path)
    {
        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("inv", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        // SelectSingleNode returns null when the path matches nothing, so a missing element
        // surfaces as a NullReferenceException that fails the test.
        return doc.SelectSingleNode("/inv:Invoice/" + path, ns).InnerText;
    }

    [Fact]
    public void SimplifiedInvoiceTotalsTruncateTheGroupTax()
    {
        // A Saudi Arabic locale has another calendar and decimal separator; the XML keeps neither.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
        try
        {
            TotalsAndDate();
        }
        finally
        {
            // Restored in finally so a failed assertion does not leave ar-SA as the culture for
            // later code on this thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    static void TotalsAndDate()
    {
        ZatcaBill bill = new ZatcaBill()
            { IsSimplified = true, Currency = "SAR", CurrencyToSAR = 1, Time = new DateTime(2026, 12, 13, 10, 0, 0) };
        bill.AddItem("Pen", "PCE", 2, 5, 15, 1, "Promotion", "95", VatCategory.Standard);
        bill.AddItem("Ink", "PCE", 1, 2.37, 15, 0, "", "", VatCategory.Standard);
        bill.AddItem("Bread", "PCE", 1, 4, 15, 0, "", "", VatCategory.Zero);
        bill.AddDiscount(VatCategory.Standard, 15, 1, "Loyalty");
        bill.AddAddition(VatCategory.Zero, 0, 2, "Delivery", "FC");
        XmlDocument doc = bill.GenerateXML("", 1);

        Assert.Equal("388", Text(doc, "cbc:InvoiceTypeCode"));
        Assert.Equal("0200000", Text(doc, "cbc:InvoiceTypeCode/@name"));
        Assert.Equal("2026-12-13", Text(doc, "cbc:IssueDate"));
        // Expected line total: the Pen's 2 × 5 less its line discount of 1, plus 2.37 and 4, gives
        // 15.37. The document discount of 1 and addition of 2 then make 16.37 below.
        Assert.Equal("15.37", Text(doc, "cac:LegalMonetaryTotal/cbc:LineExtensionAmount"));
        Assert.Equal("16.37", Text(doc, "cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount"));
        // The standard group is 10.37: 15% of it is 1.5555, truncated to 1.55.
        Assert.Equal("1.55", Text(doc, "cac:TaxTotal/cbc:TaxAmount"));
        // The second TaxTotal element is expected to carry the same truncated figure.
        Assert.Equal("1.55", Text(doc, "cac:TaxTotal[2]/cbc:TaxAmount"));
        // 16.37 plus the truncated tax of 1.55 gives 17.92.
        Assert.Equal("17.92", Text(doc, "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"));
        Assert.Equal("1", Text(doc, "cac:LegalMonetaryTotal/cbc:AllowanceTotalAmount"));
        Assert.Equal("2", Text(doc, "cac:LegalMonetaryTotal/cbc:ChargeTotalAmount"));
        Assert.Equal("17.92", Text(doc, "cac:LegalMonetaryTotal/cbc:PayableAmount"));
        // The document-level discount and addition add no lines; only the three AddItem calls do.
        Assert.Equal(3, doc.GetElementsByTagName("cac:InvoiceLine").Count);
        Assert.Equal("NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==",
            Text(doc, "cac:AdditionalDocumentReference[cbc:ID = 'PIH']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject"));
    }

    [Fact]
    public void CreditNoteCarriesPaymentMeansAndBillingReference()
    {
        ZatcaBill bill = new ZatcaBill()
        {
            BillType = BillType.CreditNote, Currency = "SAR", CurrencyToSAR = 1, Time = DateTime.Now,
            PaymentMeansCode = "10", CreditDebitReason = "Returned goods",
            CreditDebitOrgBillReferenceNum = "INV-7", CreditDebitOrgBillDate = new DateTime(2026, 12, 1)
        };
        bill.AddItem("Book", "PCE", 1, 40, 15, 0, "", "", VatCategory.Standard);
        // Time is DateTime.Now, so this test asserts no issue date.
        XmlDocument doc = bill.GenerateXML("previous", 2);

        Assert.Equal("381", Text(doc, "cbc:InvoiceTypeCode"));
        Assert.Equal("0100000", Text(doc, "cbc:InvoiceTypeCode/@name"));
        Assert.Equal("10", Text(doc, "cac:PaymentMeans/cbc:PaymentMeansCode"));
        Assert.Equal("Returned goods", Text(doc, "cac:PaymentMeans/cbc:InstructionNote"));
        // The original bill's number and its date, written as yyyy-MM-dd, are joined into one ID
        // string.
        Assert.Equal("Invoice Number: INV-7; Invoice Issue Date: 2026-12-01",
            Text(doc, "cac:BillingReference/cac:InvoiceDocumentReference/cbc:ID"));
        // The previous-hash argument is expected verbatim in the PIH attachment.
        Assert.Equal("previous", Text(doc, "cac:AdditionalDocumentReference[cbc:ID = 'PIH']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject"));
        // The counter argument, 2, is expected as the ICV UUID text.
        Assert.Equal("2", Text(doc, "cac:AdditionalDocumentReference[cbc:ID = 'ICV']/cbc:UUID"));
    }
}
