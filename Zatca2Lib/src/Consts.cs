/*
 * Supplies the two UBL namespace URIs under which new cac and cbc elements are created, and a
 * skeleton Invoice whose fixed parts are already set. The fixed parts are the reporting profile,
 * the ICV reference ID, the signature ID and method, and VAT as each party's tax scheme; every
 * other leaf is empty. ZatcaApi.Sign later adds a QR reference just before cac:Signature. It also
 * prepends a UBLExtensions block whose ReferencedSignatureID equals this cac:Signature's ID, so
 * those two strings must change together.
 */
namespace Zatca2Lib
{
    /// <summary>
    /// The UBL 2.1 namespaces and the empty invoice that GenerateXML loads and fills.
    /// </summary>
    static class Consts
    {
        /// <summary>
        /// Must equal the URI the skeleton's root binds to cac. Sign creates the QR reference's cac
        /// elements with it, so a different value would put them in a different namespace from the
        /// rest of the invoice.
        /// </summary>
        public const string Cacns = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        /// <summary>
        /// Must likewise equal the skeleton's cbc URI, which Sign uses for the QR reference's ID
        /// and its embedded object.
        /// </summary>
        public const string Cbcns = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        /// <summary>
        /// Holds every element that GenerateXML looks up, in UBL's order. BillingReference, PIH,
        /// PaymentMeans, AllowanceCharge, the SAR TaxTotal and the InvoiceLines are inserted around
        /// them.
        /// </summary>
        public const string EmptyXML = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Invoice xmlns=""urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"" xmlns:cac=""urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"" xmlns:cbc=""urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"" xmlns:ext=""urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"">
  <cbc:ProfileID>reporting:1.0</cbc:ProfileID>
  <cbc:ID/>
  <cbc:UUID/>
  <cbc:IssueDate/>
  <cbc:IssueTime/>
  <cbc:InvoiceTypeCode/>
  <cbc:DocumentCurrencyCode/>
  <cbc:TaxCurrencyCode/>
  <cac:AdditionalDocumentReference>
    <cbc:ID>ICV</cbc:ID>
    <cbc:UUID/>
  </cac:AdditionalDocumentReference>
  <cac:Signature>
    <cbc:ID>urn:oasis:names:specification:ubl:signature:Invoice</cbc:ID>
    <cbc:SignatureMethod>urn:oasis:names:specification:ubl:dsig:enveloped:xades</cbc:SignatureMethod>
  </cac:Signature>
  <cac:AccountingSupplierParty>
    <cac:Party>
      <cac:PartyIdentification>
        <cbc:ID/>
      </cac:PartyIdentification>
      <cac:PostalAddress>
        <cbc:StreetName/>
        <cbc:BuildingNumber/>
        <cbc:PlotIdentification/>
        <cbc:CitySubdivisionName/>
        <cbc:CityName/>
        <cbc:PostalZone/>
        <cac:Country>
          <cbc:IdentificationCode/>
        </cac:Country>
      </cac:PostalAddress>
      <cac:PartyTaxScheme>
        <cbc:CompanyID/>
        <cac:TaxScheme>
          <cbc:ID>VAT</cbc:ID>
        </cac:TaxScheme>
      </cac:PartyTaxScheme>
      <cac:PartyLegalEntity>
        <cbc:RegistrationName/>
      </cac:PartyLegalEntity>
    </cac:Party>
  </cac:AccountingSupplierParty>
  <cac:AccountingCustomerParty>
    <cac:Party>
      <cac:PartyIdentification>
        <cbc:ID/>
      </cac:PartyIdentification>
      <cac:PostalAddress>
        <cbc:StreetName/>
        <cbc:BuildingNumber/>
        <cbc:PlotIdentification/>
        <cbc:CitySubdivisionName/>
        <cbc:CityName/>
        <cbc:PostalZone/>
        <cac:Country>
          <cbc:IdentificationCode/>
        </cac:Country>
      </cac:PostalAddress>
      <cac:PartyTaxScheme>
        <cbc:CompanyID/>
        <cac:TaxScheme>
          <cbc:ID>VAT</cbc:ID>
        </cac:TaxScheme>
      </cac:PartyTaxScheme>
      <cac:PartyLegalEntity>
        <cbc:RegistrationName/>
      </cac:PartyLegalEntity>
    </cac:Party>
  </cac:AccountingCustomerParty>
  <cac:Delivery>
    <cbc:ActualDeliveryDate/>
  </cac:Delivery>
  <cac:TaxTotal>
    <cbc:TaxAmount/>
  </cac:TaxTotal>
  <cac:LegalMonetaryTotal>
    <cbc:LineExtensionAmount/>
    <cbc:TaxExclusiveAmount/>
    <cbc:TaxInclusiveAmount/>
    <cbc:AllowanceTotalAmount/>
    <cbc:ChargeTotalAmount/>
    <cbc:PrepaidAmount/>
    <cbc:PayableAmount/>
  </cac:LegalMonetaryTotal>
</Invoice>";
    }
}
