/*
 * Builds a tax bill from line items and bill-level charges or allowances, then renders it as a
 * UBL-style XML invoice. The AddItem, AddAddition and AddDiscount calls feed one shared ledger:
 * each records its entry and passes its signed net amount to AddTax, which groups amounts by VAT
 * category and rate and keeps Total and TaxTotal current. GenerateXML then loads a template from
 * Consts.EmptyXML, fills the fixed fields by XPath and appends one element per stored item, tax
 * group and addition. All Add calls must come before GenerateXML, because the XML reads the
 * running totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Zatca2Lib
{
    /// <summary>
    /// Picks the type code GenerateXML writes: CreditNote gives 381, DebitNote gives 383 and
    /// Invoice gives 388. Only the two non-Invoice values add the payment-means and
    /// billing-reference elements.
    /// </summary>
    public enum BillType
    {
        Invoice,
        CreditNote,
        DebitNote
    }

    /// <summary>
    /// Every Add method forces the rate to 0 for any category other than Standard. VatCategoryStr
    /// writes the categories as S, Z, E and O.
    /// </summary>
    public enum VatCategory
    {
        Standard,
        Zero,
        Exempt,
        OutOfScope
    }

    /// <summary>
    /// Party data copied straight into the seller or buyer block of the XML. An empty IDType is
    /// replaced with "CRN" during generation.
    /// </summary>
    public struct SellerBuyerInfo
    {
        public string Street;
        public string BuildingNumber;
        public string PlotIdentification;
        public string CitySubdivisionName;
        public string CityName;
        public string PostalZone;
        public string Country;
        public string Name;
        public string VatID;
        public string ID;
        public string IDType;
    }

    /// <summary>
    /// Amount holds the quantity. A positive Discount is written as an allowance on the line and a
    /// negative one as a charge.
    /// </summary>
    public struct ZatcaBillItem
    {
        public string Material, Unit;
        public double Amount, Price;
        public double VatRate;
        public double Discount;
        public VatCategory VatCategory;
        public string DiscountReason;
        public string DiscountReasonCode;

        public ZatcaBillItem(string material, string unit, double amount, double price, double vatRate, double discount,
            VatCategory vatCategory, string discountReason, string discountReasonCode)
        {
            Material = material;
            Unit = unit;
            Amount = amount;
            Price = price;
            this.VatRate = vatRate;
            this.Discount = discount;
            this.VatCategory = vatCategory;
            this.DiscountReason = discountReason;
            this.DiscountReasonCode = discountReasonCode;
        }
    }

    /// <summary>
    /// One entry exists per distinct category and rate pair. Amount is the summed net base and Tax
    /// is that base times the rate, truncated to whole cents.
    /// </summary>
    public struct ZatcaBillTax
    {
        public VatCategory VatCategory;
        public double VatRate;
        public double Amount;
        public double Tax;

        public ZatcaBillTax(VatCategory vatCategory, double vatRate, double amount, double tax)
        {
            this.VatCategory = vatCategory;
            VatRate = vatRate;
            Amount = amount;
            Tax = tax;
        }
    }

    /// <summary>
    /// Amount is signed. A positive value is a charge and a negative value is an allowance, which
    /// is how AddDiscount stores its entries.
    /// </summary>
    public struct ZatcaBillAddition
    {
        public VatCategory VatCategory;
        public double VatRate;
        public double Amount;
        public string Reason;
        public string ReasonCode;

        public ZatcaBillAddition(VatCategory vatCategory, double vatRate, double amount, string reason, string reasonCode)
        {
            this.VatCategory = vatCategory;
            VatRate = vatRate;
            Amount = amount;
            Reason = reason;
            ReasonCode = reasonCode;
        }
    }

    /// <summary>
    /// Entries can only be appended, never removed or edited. To change a bill, rebuild it from a
    /// new instance.
    /// </summary>
    public class ZatcaBill
    {
        /// <summary>
        /// Total is the signed sum of every net amount passed to AddTax, which includes discounts
        /// as negatives. TaxTotal is the sum of the per-group truncated taxes. DiscountSum and
        /// AdditionSum hold positive magnitudes of bill-level allowances and charges only, not item
        /// discounts.
        /// </summary>
        private double TaxTotal, Total;
        private double DiscountSum;
        private double AdditionSum;

        public SellerBuyerInfo SellerInfo, BuyerInfo;
        public string ReferenceNumber, Uuid;
        public DateTime? Time;
        public string Currency;

        private List<ZatcaBillItem> Items;
        private List<ZatcaBillTax> Taxes;
        private List<ZatcaBillAddition> Additions;

        public BillType BillType;
        public bool IsSimplified;
        public string CreditDebitReason, PaymentMeansCode;
        public string CreditDebitOrgBillReferenceNum;
        public DateTime? CreditDebitOrgBillDate;

        public string ZeroVatReason, ZeroVatReasonCode;
        public string ExemptVatReason, ExemptVatReasonCode;
        public string OutOfScopeVatReason, OutOfScopeVatReasonCode;

        /// <summary>
        /// Multiplies TaxTotal to give the SAR tax figure. If it is never set it stays 0, and that
        /// SAR tax amount comes out as 0.
        /// </summary>
        public double CurrencyToSAR;

        public ZatcaBill()
        {
            Total = 0;
            TaxTotal = 0;
            DiscountSum = 0;
            AdditionSum = 0;

            Items = new List<ZatcaBillItem>();
            Taxes = new List<ZatcaBillTax>();
            Additions = new List<ZatcaBillAddition>();
        }

        /// <summary>
        /// Merges an amount into its tax group, then recomputes the bill totals. Tax is truncated
        /// toward zero, not rounded. For example, 10.33 at rate 15 gives 154.95, cast to 154, so
        /// 1.54.
        /// </summary>
        private void AddTax(VatCategory vatCategory, double vatRate, double amount)
        {
            // Non-standard categories collapse to rate 0, so each of them falls into a single
            // group whose tax is 0.
            if (vatCategory != VatCategory.Standard)
                vatRate = 0.0;

            int index = -1;
            for (int i = 0; i < Taxes.Count; ++i)
            {
                // Groups match on exact double equality of the rate, so 15 and 15.0000001 form
                // separate groups.
                if (Taxes[i].VatCategory == vatCategory && Taxes[i].VatRate == vatRate)
                {
                    index = i;
                    break;
                }
            }

            // For a new group the tax is computed from this amount alone. An existing group has
            // its tax recomputed from the new summed base, so truncation happens once per group
            // and not once per entry.
            if (index == -1)
                Taxes.Add(new ZatcaBillTax(vatCategory, vatRate, amount, (int)(amount * vatRate) / 100.0));
            else
            {
                ZatcaBillTax tx = Taxes[index];
                tx.Amount += amount;
                tx.Tax = (int)(tx.Amount * tx.VatRate) / 100.0;
                Taxes[index] = tx;
            }

            Total += amount;
            // TaxTotal is rebuilt from every group on each call. Each group is truncated on its
            // own before summing, which keeps TaxTotal equal to the sum of the Tax values written
            // later.
            TaxTotal = 0;

            for (int i = 0; i < Taxes.Count; ++i)
                TaxTotal += (int)(Taxes[i].Amount * Taxes[i].VatRate) / 100.0;
        }

        /// <summary>
        /// Supplies the exemption reason code for tax subtotals and bill-level additions. Any value
        /// that is not Standard, Zero or Exempt falls through to the out-of-scope code.
        /// </summary>
        private string VatReasonCodeStr(VatCategory vc)
        {
            if (vc == VatCategory.Standard)
                return "";
            else if (vc == VatCategory.Zero)
                return this.ZeroVatReasonCode;
            else if (vc == VatCategory.Exempt)
                return this.ExemptVatReasonCode;
            return this.OutOfScopeVatReasonCode;
        }

        /// <summary>
        /// Maps the category to its one-letter code. Any unlisted value is written as "O".
        /// </summary>
        public static string VatCategoryStr(VatCategory vc)
        {
            switch (vc)
            {
                case VatCategory.Standard: return "S";
                case VatCategory.Zero: return "Z";
                case VatCategory.Exempt: return "E";
                default: return "O";
            }
        }

        /// <summary>
        /// Companion to VatReasonCodeStr, returning the reason text in place of the code, with the
        /// same out-of-scope fallback.
        /// </summary>
        private string VatReasonStr(VatCategory vc)
        {
            if (vc == VatCategory.Standard)
                return "";
            else if (vc == VatCategory.Zero)
                return this.ZeroVatReason;
            else if (vc == VatCategory.Exempt)
                return this.ExemptVatReason;
            return this.OutOfScopeVatReason;
        }

        /// <summary>
        /// Stores a discount as a negative addition with an empty reason code. Pass a positive
        /// amount here, because the sign is flipped on the way in.
        /// </summary>
        public void AddDiscount(VatCategory vatCategory, double vatRate, double amount, string reason)
        {
            AddAddition(vatCategory, vatRate, -amount, reason, "");
        }

        /// <summary>
        /// Records a bill-level charge or allowance and also feeds it into the tax groups, so it
        /// changes Total and TaxTotal.
        /// </summary>
        public void AddAddition(VatCategory vatCategory, double vatRate, double amount, string reason, string reasonCode)
        {
            if (vatCategory != VatCategory.Standard)
                vatRate = 0.0;

            Additions.Add(new ZatcaBillAddition(vatCategory, vatRate, amount, reason, reasonCode));

            // A zero amount takes the discount branch and adds nothing. A negative amount is
            // subtracted, so DiscountSum grows by its magnitude.
            if (amount > 0)
                AdditionSum += amount;
            else
                DiscountSum -= amount;

            // The signed amount flows into the tax base, so a discount of 10 at rate 15 lowers
            // Total by 10 and its group's tax base by 10.
            AddTax(vatCategory, vatRate, amount);
        }

        /// <summary>
        /// The net amount fed to the tax groups is quantity times price minus the line discount.
        /// For example, 2 × 5 − 1 gives 9.
        /// </summary>
        public void AddItem(string itemName, string itemUnit, double quantity, double price, double vatRate, double discount,
            string discountReason, string discountReasonCode, VatCategory vatCategory)
        {
            if (vatCategory != VatCategory.Standard)
                vatRate = 0.0;

            Items.Add(new ZatcaBillItem(itemName, itemUnit, quantity, price, vatRate, discount, vatCategory,
                discountReason, discountReasonCode));

            AddTax(vatCategory, vatRate, (quantity * price) - discount);
        }        

        // Call this function every time you wanna create a document.
        public XmlDocument GenerateXML(string lastHash, long seq)
        {
            // PreserveWhitespace keeps the template's formatting unchanged in the output.
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            // Every XPath below uses local-name() so that it matches whatever namespace prefixes
            // the template uses. If the template lacks a selected element, SelectSingleNode
            // returns null and the assignment that follows throws.
            doc.LoadXml(Consts.EmptyXML);

            string invoiceType;
            if(BillType == Zatca2Lib.BillType.CreditNote)
                invoiceType = "381";
            else if(BillType == Zatca2Lib.BillType.DebitNote)
                invoiceType = "383";
            else
                invoiceType = "388";

            // The name attribute marks simplified bills with "0200000" and all others with
            // "0100000".
            string invoiceTypeNameAttr = IsSimplified ? "0200000" : "0100000";

            XmlElement element;

            element = (XmlElement)doc.SelectSingleNode(
                "/*[local-name() = 'Invoice']/*[local-name() = 'InvoiceTypeCode']");
            element.SetAttribute("name", invoiceTypeNameAttr);
            element.InnerText = invoiceType;

            // Credit and debit notes need a reason and a reference to the original bill, so
            // PaymentMeansCode, CreditDebitReason and the original bill fields should be set for
            // them.
            if (BillType != BillType.Invoice)
            {
                // Inserting before the template's TaxTotal places PaymentMeans ahead of the tax
                // block. Bill-level AllowanceCharge elements added later use the same anchor, so
                // they land after PaymentMeans.
                var paymentMeans = ((XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']").InsertBefore(
                    doc.CreateElement("cac", "PaymentMeans", Consts.Cacns),
                    doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'TaxTotal']")));
                paymentMeans.AppendChild(doc.CreateElement("cbc", "PaymentMeansCode", Consts.Cbcns)).InnerText =
                    PaymentMeansCode;

                paymentMeans.AppendChild(doc.CreateElement("cbc", "InstructionNote", Consts.Cbcns)).InnerText = this.CreditDebitReason;
                
                // This lookup runs before the PIH reference is added near the end, so it anchors
                // on the template's AdditionalDocumentReference.
                var billingReference = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']").InsertBefore(
                    doc.CreateElement("cac", "BillingReference", Consts.Cacns),
                    doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'AdditionalDocumentReference']"));

                // The original issue date is written empty when CreditDebitOrgBillDate is null,
                // while the surrounding label text is still emitted.
                billingReference.AppendChild(doc.CreateElement("cac", "InvoiceDocumentReference", Consts.Cacns))
                    .AppendChild(doc.CreateElement("cbc", "ID", Consts.Cbcns)).InnerText =
                    $@"Invoice Number: {this.CreditDebitOrgBillReferenceNum}; Invoice Issue Date: {(!this.CreditDebitOrgBillDate.HasValue ? "" : this.CreditDebitOrgBillDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))}";
            }

            // The sequence number goes into the template's AdditionalDocumentReference. As above,
            // this happens before the PIH reference exists.
            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'AdditionalDocumentReference']" +
                                 "/*[local-name() = 'UUID']").InnerText = seq.ToString();
            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'ID']").InnerText = ReferenceNumber;
            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'UUID']").InnerText = Uuid;
            // A null Time leaves the issue date, issue time and delivery date empty rather than
            // failing.
            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'IssueDate']").InnerText =
                !Time.HasValue ? "" : Time.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'IssueTime']").InnerText =
                !Time.HasValue ? "" : Time.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            doc.SelectSingleNode(
                "/*[local-name() = 'Invoice']/*[local-name() = 'Delivery']/*[local-name() = 'ActualDeliveryDate']").InnerText
                = !Time.HasValue ? "" : Time.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'DocumentCurrencyCode']").InnerText =
                Currency;
            doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'TaxCurrencyCode']").InnerText = "SAR";

            // Setting IDType here writes the "CRN" default back onto SellerInfo, so the default
            // stays in effect after this call.
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/" +
                                                       "*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']/" +
                                                       "*[local-name() = 'PartyIdentification']/*[local-name() = 'ID']");
            if (string.IsNullOrEmpty(SellerInfo.IDType))
                SellerInfo.IDType = "CRN";
            element.SetAttribute("schemeID", SellerInfo.IDType);
            element.InnerText = SellerInfo.ID;

            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'StreetName']").InnerText =
                SellerInfo.Street;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'BuildingNumber']").InnerText =
                SellerInfo.BuildingNumber;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'PlotIdentification']").InnerText =
                SellerInfo.PlotIdentification;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'CitySubdivisionName']").InnerText =
                SellerInfo.CitySubdivisionName;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'CityName']").InnerText =
                SellerInfo.CityName;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'PostalZone']").InnerText =
                SellerInfo.PostalZone;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'Country']/" +
                    "*[local-name() = 'IdentificationCode']").InnerText =
                SellerInfo.Country;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PartyTaxScheme']/*[local-name() = 'CompanyID']").InnerText =
                SellerInfo.VatID;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingSupplierParty']/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PartyLegalEntity']/*[local-name() = 'RegistrationName']").InnerText =
                SellerInfo.Name;

            // Same pattern as the seller block, including writing the "CRN" default back onto
            // BuyerInfo.
            element =
                (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/" +
                                                 "*[local-name() = 'AccountingCustomerParty']/*[local-name() = 'Party']/" +
                                                 "*[local-name() = 'PartyIdentification']/*[local-name() = 'ID']");
            if(string.IsNullOrEmpty(BuyerInfo.IDType))
                BuyerInfo.IDType = "CRN";
            element.SetAttribute("schemeID", BuyerInfo.IDType);
            element.InnerText = BuyerInfo.ID;

            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'StreetName']").InnerText =
                BuyerInfo.Street;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'BuildingNumber']").InnerText =
                BuyerInfo.BuildingNumber;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'PlotIdentification']").InnerText
                = BuyerInfo.PlotIdentification;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'CitySubdivisionName']").InnerText =
                BuyerInfo.CitySubdivisionName;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'CityName']").InnerText =
                BuyerInfo.CityName;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'PostalZone']").InnerText =
                BuyerInfo.PostalZone;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']" +
                    "/*[local-name() = 'Party']" +
                    "/*[local-name() = 'PostalAddress']/*[local-name() = 'Country']/" +
                    "*[local-name() = 'IdentificationCode']").InnerText =
                BuyerInfo.Country;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PartyTaxScheme']/*[local-name() = 'CompanyID']").InnerText =
                BuyerInfo.VatID;
            doc.SelectSingleNode(
                    "/*[local-name() = 'Invoice']/*[local-name() = 'AccountingCustomerParty']/" +
                    "*[local-name() = 'Party']" +
                    "/*[local-name() = 'PartyLegalEntity']/*[local-name() = 'RegistrationName']").InnerText =
                BuyerInfo.Name;

            // Lines are appended at the end of the root in insertion order and numbered from 1.
            for (int i = 0; i < Items.Count; ++i)
            {
                ZatcaBillItem item = Items[i];
                element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']").AppendChild(
                    doc.CreateElement("cac", "InvoiceLine", Consts.Cacns));
                element.AppendChild(doc.CreateElement("cbc", "ID", Consts.Cbcns)).InnerText = (i + 1).ToString();
                
                XmlElement invoicedQuantity = (XmlElement)element.AppendChild(doc.CreateElement("cbc", "InvoicedQuantity", Consts.Cbcns));
                invoicedQuantity.SetAttribute("unitCode", item.Unit);
                // Quantity is rounded to 4 decimals and prices to 2. Math.Round defaults to
                // banker's rounding, so 2.125 becomes 2.12.
                invoicedQuantity.InnerText = Math.Round(item.Amount,4).ToString(CultureInfo.InvariantCulture);

                XmlElement lineExtensionAmount = (XmlElement)element.AppendChild(doc.CreateElement("cbc", "LineExtensionAmount", Consts.Cbcns));
                lineExtensionAmount.SetAttribute("currencyID", Currency);
                // The line net matches what AddItem passed to AddTax, but here it is rounded
                // instead of being summed into a group.
                lineExtensionAmount.InnerText = Math.Round((item.Amount * item.Price) - item.Discount, 2).ToString(CultureInfo.InvariantCulture);

                // A line with zero discount gets no AllowanceCharge. The written amount is the
                // magnitude, and the indicator carries the sign.
                if (item.Discount != 0)
                {
                    XmlElement allowanceCharge = (XmlElement)element.AppendChild(doc.CreateElement("cac", "AllowanceCharge", Consts.Cacns));
                    allowanceCharge.AppendChild(doc.CreateElement("cbc", "ChargeIndicator", Consts.Cbcns)).InnerText =
                        item.Discount > 0.0 ? "false" : "true";
                    allowanceCharge.AppendChild(doc.CreateElement("cbc", "AllowanceChargeReasonCode", Consts.Cbcns)).InnerText
                        = item.DiscountReasonCode;
                    allowanceCharge.AppendChild(doc.CreateElement("cbc", "AllowanceChargeReason", Consts.Cbcns)).InnerText
                        = item.DiscountReason;
                    XmlElement discountAmount = (XmlElement)allowanceCharge.AppendChild(doc.CreateElement("cbc", "Amount", Consts.Cbcns));
                    discountAmount.SetAttribute("currencyID", Currency);
                    discountAmount.InnerText = Math.Round(Math.Abs(item.Discount), 2).ToString(CultureInfo.InvariantCulture);
                }

                XmlElement lineTaxTotal = (XmlElement)element.AppendChild(doc.CreateElement("cac", "TaxTotal", Consts.Cacns));
                XmlElement taxAmount = (XmlElement)lineTaxTotal.AppendChild(doc.CreateElement("cbc", "TaxAmount", Consts.Cbcns));
                taxAmount.SetAttribute("currencyID", Currency);
                // Line tax is computed from this line alone and rounded, not truncated. With net 9
                // at rate 15 it gives 1.35.
                taxAmount.InnerText = Math.Round(((item.Amount * item.Price) - item.Discount) * item.VatRate / 100.0, 2).ToString(CultureInfo.InvariantCulture);

                // This is the line total including tax. The same example gives 9 × 1.15 = 10.35.
                var roundingAmount = (XmlElement)lineTaxTotal.AppendChild(doc.CreateElement("cbc", "RoundingAmount", Consts.Cbcns));
                roundingAmount.SetAttribute("currencyID", Currency);
                roundingAmount.InnerText =
                    Math.Round(((item.Amount * item.Price) - item.Discount) * (1.0 + item.VatRate / 100.0), 2).ToString(CultureInfo.InvariantCulture);

                XmlElement itemElement = (XmlElement)element.AppendChild(doc.CreateElement("cac", "Item", Consts.Cacns));
                itemElement.AppendChild(doc.CreateElement("cbc", "Name", Consts.Cbcns)).InnerText = item.Material;

                // Line categories carry no exemption reason. The isClassified flag also skips the
                // reason elements inside CreateTaxCategoryNode.
                CreateTaxCategoryNode(itemElement, item.VatCategory,
                    item.VatRate, "", "", isClassified: true);

                XmlElement priceElement = (XmlElement)element.AppendChild(doc.CreateElement("cac", "Price", Consts.Cacns));
                var priceAmount =  (XmlElement)priceElement.AppendChild(doc.CreateElement("cbc", "PriceAmount", Consts.Cbcns));
                priceAmount.SetAttribute("currencyID", Currency);
                priceAmount.InnerText = Math.Round(item.Price, 2).ToString(CultureInfo.InvariantCulture);
            }

            // One TaxSubtotal per group, appended under the template's TaxTotal, using the
            // truncated Tax stored by AddTax.
            for (int i = 0; i < Taxes.Count; ++i)
            {
                ZatcaBillTax tax = Taxes[i];

                element = (XmlElement)(doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'TaxTotal']")).AppendChild(doc.CreateElement("cac", "TaxSubtotal", Consts.Cacns));
                
                XmlElement taxableAmount =  (XmlElement)element.AppendChild(doc.CreateElement("cbc", "TaxableAmount", Consts.Cbcns));
                taxableAmount.SetAttribute("currencyID", Currency);
                taxableAmount.InnerText = Math.Round(tax.Amount, 2).ToString(CultureInfo.InvariantCulture);

                XmlElement txAmount =  (XmlElement)element.AppendChild(doc.CreateElement("cbc", "TaxAmount", Consts.Cbcns));
                txAmount.SetAttribute("currencyID", Currency);
                txAmount.InnerText = Math.Round(tax.Tax, 2).ToString(CultureInfo.InvariantCulture);

                CreateTaxCategoryNode(element, tax.VatCategory,
                    tax.VatRate, this.VatReasonCodeStr(tax.VatCategory), this.VatReasonStr(tax.VatCategory), isClassified:false);
            }

            // Each AllowanceCharge is inserted directly before TaxTotal, so successive inserts
            // keep their insertion order and all sit after PaymentMeans.
            for (int i = 0; i < Additions.Count; ++i)
            {
                ZatcaBillAddition addition = Additions[i];

                var additionEle = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']").InsertBefore(doc.CreateElement("cac", "AllowanceCharge", Consts.Cacns),
                    doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'TaxTotal']"));

                // The indicator is true only for positive amounts, so a zero amount is written as
                // an allowance.
                additionEle.AppendChild(doc.CreateElement("cbc", "ChargeIndicator", Consts.Cbcns)).InnerText =
                    addition.Amount > 0 ? "true" : "false";

                // Only charges get a reason code, which matches AddDiscount storing an empty one.
                if (addition.Amount > 0)
                {
                    additionEle.AppendChild(doc.CreateElement("cbc", "AllowanceChargeReasonCode", Consts.Cbcns))
                        .InnerText = addition.ReasonCode;
                }
                additionEle.AppendChild(doc.CreateElement("cbc", "AllowanceChargeReason", Consts.Cbcns))
                    .InnerText = addition.Reason;
                XmlElement addAmount = (XmlElement)additionEle.AppendChild(doc.CreateElement("cbc", "Amount", Consts.Cbcns));
                addAmount.SetAttribute("currencyID", Currency);
                // The amount is written as a magnitude, with the direction given by
                // ChargeIndicator.
                addAmount.InnerText = Math.Round(Math.Abs(addition.Amount), 2).ToString(CultureInfo.InvariantCulture);

                this.CreateTaxCategoryNode(additionEle, addition.VatCategory,
                    addition.VatRate, this.VatReasonCodeStr(addition.VatCategory), this.VatReasonStr(addition.VatCategory), isClassified: false);
            }

            // Line total adds the discounts back and removes the charges from Total, leaving the
            // item net sum. For example, items 100, discount 10 and charge 5 give Total 95 and a
            // line total of 100.
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'LineExtensionAmount']");
            element.SetAttribute("currencyID", Currency);
            element.InnerText = (Math.Round(100.0 * (Total + DiscountSum - AdditionSum)) / 100.0).ToString(CultureInfo.InvariantCulture);
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'TaxExclusiveAmount']");
            element.SetAttribute("currencyID", Currency);
            // The tax-exclusive amount is Total itself, which already includes bill-level
            // discounts and charges.
            element.InnerText = (Math.Round(100.0 * (Total)) / 100.0).ToString(CultureInfo.InvariantCulture);
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'TaxInclusiveAmount']");
            element.SetAttribute("currencyID", Currency);
            // With the example above at rate 15 with one group, TaxTotal is 14.25, so the
            // tax-inclusive amount is 109.25.
            element.InnerText = (Math.Round(100.0 * (Total + TaxTotal)) / 100.0).ToString(CultureInfo.InvariantCulture);
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'AllowanceTotalAmount']");
            element.SetAttribute("currencyID", Currency);
            element.InnerText = (Math.Round(100.0 * (DiscountSum)) / 100.0).ToString(CultureInfo.InvariantCulture);
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'ChargeTotalAmount']");
            element.SetAttribute("currencyID", Currency);
            element.InnerText = (Math.Round(100.0 * (AdditionSum)) / 100.0).ToString(CultureInfo.InvariantCulture);
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'PayableAmount']");
            element.SetAttribute("currencyID", Currency);
            // The payable amount equals the tax-inclusive amount, because PrepaidAmount below is
            // always written as 0.00.
            element.InnerText = (Math.Round(100.0 * (Total + TaxTotal)) / 100.0).ToString(CultureInfo.InvariantCulture);
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'PrepaidAmount']");
            element.SetAttribute("currencyID", Currency);
            element.InnerText = "0.00";

            // The template's TaxTotal carries the amount in the document currency.
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'TaxTotal']/*[local-name() = 'TaxAmount']");
            element.SetAttribute("currencyID", Currency);
            element.InnerText = (Math.Round(100.0 * TaxTotal) / 100.0).ToString(CultureInfo.InvariantCulture);
            // A second TaxTotal is added before LegalMonetaryTotal with no subtotals. It holds
            // only the SAR amount.
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']").InsertBefore(doc.CreateElement("cac",
                "TaxTotal", Consts.Cacns), doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']"));
            element = (XmlElement)element.AppendChild(doc.CreateElement("cbc", "TaxAmount", Consts.Cbcns));
            element.SetAttribute("currencyID", "SAR");
            element.InnerText = Math.Round((TaxTotal) * CurrencyToSAR, 2).ToString(CultureInfo.InvariantCulture);

            // The PIH reference is added last, just before the template's Signature, so earlier
            // lookups of AdditionalDocumentReference are unaffected.
            element = (XmlElement)doc.SelectSingleNode("/*[local-name() = 'Invoice']").InsertBefore(doc.CreateElement("cac",
                "AdditionalDocumentReference", Consts.Cacns), doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'Signature']"));
            element.AppendChild(doc.CreateElement("cbc", "ID", Consts.Cbcns)).InnerText = "PIH";
            element = (XmlElement)element.AppendChild(doc.CreateElement("cac", "Attachment", Consts.Cacns));
            XmlElement embeddedDoc = (XmlElement)element.AppendChild(doc.CreateElement("cbc", "EmbeddedDocumentBinaryObject", Consts.Cbcns));
            embeddedDoc.SetAttribute("mimeCode", "text/plain");
            
            // Without a previous hash, the default previous-invoice hash is used.
            embeddedDoc.InnerText = (string.IsNullOrEmpty(lastHash) ? "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==" : lastHash);

            // The object's totals are left unchanged, so calling this again gives the same
            // amounts. Only the hash and sequence differ between calls.
            return doc;
        }


        /// <summary>
        /// Appends a tax category under the given parent and returns it. The isClassified flag
        /// picks between a ClassifiedTaxCategory for lines and a TaxCategory for subtotals and
        /// additions.
        /// </summary>
        public XmlElement CreateTaxCategoryNode(XmlNode parent, VatCategory vatCategory, double vatRate, string reasonCode, string reason, bool isClassified)
        {
            XmlElement element;
            XmlDocument doc = parent.OwnerDocument;

            if (isClassified)
            {
                element = (XmlElement)parent.AppendChild(doc.CreateElement("cac", "ClassifiedTaxCategory", Consts.Cacns));
            }
            else
            {
                element = (XmlElement)parent.AppendChild(doc.CreateElement("cac", "TaxCategory", Consts.Cacns));
            }
            element.AppendChild(doc.CreateElement("cbc", "ID", Consts.Cbcns)).InnerText = VatCategoryStr(vatCategory);
            // The rate is rounded to 4 decimals. For example, 15.123456 becomes 1512.3456, then
            // 1512.35, then 15.1235, while 15 stays 15.
            element.AppendChild(doc.CreateElement("cbc", "Percent", Consts.Cbcns)).InnerText = (Math.Round(vatRate * 100.0, 2) / 100.0).ToString(CultureInfo.InvariantCulture);

            // Exemption code and reason appear only on non-standard subtotal or addition
            // categories. They come from the bill's reason fields and can be null.
            if (!isClassified && vatCategory != VatCategory.Standard)
            {
                element.AppendChild(doc.CreateElement("cbc", "TaxExemptionReasonCode", Consts.Cbcns)).InnerText = reasonCode;
                element.AppendChild(doc.CreateElement("cbc", "TaxExemptionReason", Consts.Cbcns)).InnerText = reason;
            }

            // The tax scheme is always written as "VAT", whatever the category.
            element.AppendChild(doc.CreateElement("cac", "TaxScheme", Consts.Cacns))
                .AppendChild(doc.CreateElement("cbc", "ID", Consts.Cbcns)).InnerText = "VAT";

            return element;
        }
    }
}
