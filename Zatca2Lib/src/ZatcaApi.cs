/*
 * Onboards an e-invoicing unit with the tax authority's API, then signs and submits its bills.
 * Onboarding fills the instance's state: the environment flag, the VAT number, an ECDSA key, and
 * the token and secret of the latest CSID. ToString serializes that state and FromString restores
 * it, so a later instance can send invoices without onboarding again. The compliance samples and
 * SendInvoiceAsync both go through Sign, which builds, hashes and signs the XML, and through
 * PostAsync, which chooses the credentials.
 */
using System;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zatca2Lib
{
    /// <summary>
    /// Talks to the authority's e-invoicing API. NewOnboardingAsync gets the unit its key and
    /// production credentials, which ToString and FromString carry between requests;
    /// SendInvoiceAsync signs each bill and reports or clears it.
    /// </summary>
    public class ZatcaApi
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Picks the core or simulation URL in PostAsync and the certificate template name written
        /// into the CSR.
        /// </summary>
        private bool IsProduction;
        /// <summary>
        /// Token and Secret are the Basic credentials for every call after the compliance CSID
        /// request. Token also carries the certificate that Sign embeds and puts in the QR; both
        /// are replaced when the production CSID arrives.
        /// </summary>
        private string VatID, Token, Secret;
        /// <summary>
        /// Its public half goes into the CSR and so into the issued certificate, and Sign signs
        /// every invoice hash with it; only ToString exports the private half.
        /// </summary>
        private ECDsa Key;

        /// <summary>
        /// The whole onboarding: key, CSR, compliance CSID for the OTP, one passing sample of each
        /// document kind, then the production CSID. Any refusal throws.
        /// </summary>
        public async Task NewOnboardingAsync(string otp, string vatId, string organization, string business,
            string country, string branch, string address, string unitName, string appName, string appVersion,
            string appCopySN, bool isProduction)
        {
            IsProduction = isProduction;
            VatID = vatId;
            Key = ECDsa.Create(ECCurve.CreateFromFriendlyName("secp256k1"));

            // Added in encoding order, so the name reads CN=unitName, OU=branch, O=organization, C=country.
            X500DistinguishedNameBuilder subject = new X500DistinguishedNameBuilder();
            subject.AddCountryOrRegion(country);
            subject.AddOrganizationName(organization);
            subject.AddOrganizationalUnitName(branch);
            subject.AddCommonName(unitName);
            // The CSR is signed with Key over SHA-256, which proves possession of the private key
            // that the certificate will name.
            CertificateRequest request = new CertificateRequest(subject.Build(), Key, HashAlgorithmName.SHA256);

            // The certificate template name extension (1.3.6.1.4.1.311.20.2) as a DER
            // PrintableString: the production name for the core environment, the PREZATCA one for
            // simulation.
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            writer.WriteCharacterString(UniversalTagNumber.PrintableString,
                isProduction ? "ZATCA-Code-Signing" : "PREZATCA-Code-Signing");
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.4.1.311.20.2", writer.Encode(), false));

            // subjectAltName with one directoryName; title 1100 lets the unit issue standard and
            // simplified documents.
            X500DistinguishedNameBuilder unit = new X500DistinguishedNameBuilder();
            unit.Add("2.5.4.4", $"1-{appName}|2-{appVersion}|3-{appCopySN}");
            unit.Add("0.9.2342.19200300.100.1.1", vatId);
            unit.Add("2.5.4.12", "1100");
            unit.Add("2.5.4.26", address);
            unit.Add("2.5.4.15", business);
            // A fresh writer is needed because Encode does not clear the old one. The value is
            // GeneralNames: a SEQUENCE holding one directoryName, tagged [4] constructed, which
            // wraps the encoded Name.
            writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
                writer.WriteEncodedValue(unit.Build().RawData);
            request.CertificateExtensions.Add(new X509Extension("2.5.29.17", writer.Encode(), false));

            // The CSR's PEM text is base64-encoded again for the body. The OTP replaces Basic
            // credentials on this one call, and since only 200 is accepted, a wrong OTP throws
            // with the API's error text.
            JObject compliance = JObject.Parse(await PostAsync("/compliance",
                new JObject { ["csr"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.CreateSigningRequestPem())) },
                otp, 200));
            Token = compliance.Value<string>("binarySecurityToken");
            Secret = compliance.Value<string>("secret");

            // Each sample chains to the previous one's hash, as real invoices do.
            string lastHash = "";
            // Counts the samples and names them: the first is SME1, and with three BillType values
            // the last is SME6.
            long seq = 0;
            foreach (BillType billType in Enum.GetValues<BillType>())
            {
                foreach (bool isSimplified in new[] { false, true })
                {
                    ZatcaBill bill = new ZatcaBill()
                    {
                        BillType = billType,
                        IsSimplified = isSimplified,
                        ReferenceNumber = "SME" + ++seq,
                        Uuid = Guid.NewGuid().ToString(),
                        Time = DateTime.Now,
                        Currency = "SAR",
                        CurrencyToSAR = 1,
                        CreditDebitReason = "Compliance sample",
                        PaymentMeansCode = "10",
                        CreditDebitOrgBillReferenceNum = "SME1"
                    };
                    bill.SellerInfo.Name = organization;
                    bill.SellerInfo.Country = country;
                    bill.AddItem("Sample", "PCE", 1, 100, 15, 0, "", "", VatCategory.Standard);
                    // The QR output is discarded, because Sign has already embedded it in the
                    // signed XML.
                    JObject signed = Sign(bill, lastHash, seq, out _);
                    // 200 and 202 both count as passing. Any other status, such as 400 for a
                    // refused sample, throws and ends onboarding before the production CSID is
                    // requested.
                    await PostAsync("/compliance/invoices", signed, null, 200, 202);
                    lastHash = signed.Value<string>("invoiceHash");
                }
            }

            // Authenticated with the compliance credentials and naming their request ID;
            // afterwards Token and Secret hold the production CSID that ToString saves.
            JObject production = JObject.Parse(await PostAsync("/production/csids",
                new JObject { ["compliance_request_id"] = compliance.Value<string>("requestID") }, null, 200));
            Token = production.Value<string>("binarySecurityToken");
            Secret = production.Value<string>("secret");
        }

        /// <summary>
        /// The onboarding data that the caller keeps and hands back with every invoice.
        /// </summary>
        public override string ToString()
        {
            // Key is stored as base64 of its DER EC private key, which FromString imports back.
            // The JSON holds the private key and the secret together, so it carries the unit's
            // full signing power.
            return new JObject
            {
                ["is_production"] = IsProduction,
                ["vat_id"] = VatID,
                ["private_key"] = Convert.ToBase64String(Key.ExportECPrivateKey()),
                ["token"] = Token,
                ["secret"] = Secret
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Restores what ToString wrote and must run before sending on a new instance, or Sign has
        /// no key or certificate. The bare ECDsa.Create() takes its curve from the imported key.
        /// </summary>
        public void FromString(string data)
        {
            JObject obj = JObject.Parse(data);
            IsProduction = obj.Value<bool>("is_production");
            VatID = obj.Value<string>("vat_id");
            Token = obj.Value<string>("token");
            Secret = obj.Value<string>("secret");
            Key = ECDsa.Create();
            Key.ImportECPrivateKey(Convert.FromBase64String(obj.Value<string>("private_key")), out _);
        }

        /// <summary>
        /// Reports a simplified bill or clears a standard one. Refusals of the invoice come back
        /// in the result; any other answer throws.
        /// </summary>
        public async Task<ZatcaResult> SendInvoiceAsync(ZatcaBill bill, string lastHash, long seq)
        {
            // lastHash and seq are chain state the caller keeps: the previous invoice's hash
            // (returned here as hash) and this invoice's counter. The test sends sequence 1, then
            // a credit note with sequence 2 and the first hash.
            JObject signed = Sign(bill, lastHash, seq, out string qr);
            ZatcaResult res = new ZatcaResult() { hash = signed.Value<string>("invoiceHash"), qr = qr };
            // A simplified bill keeps the XML signed here, while a standard one takes the API's
            // clearedInvoice as its invoice.
            if (bill.IsSimplified)
            {
                ZatcaSimplifiedResult answer = JsonConvert.DeserializeObject<ZatcaSimplifiedResult>(
                    await PostAsync("/invoices/reporting/single", signed, null, 200, 202, 400));
                res.status = answer.reportingStatus;
                res.invoice = signed.Value<string>("invoice");
                res.validationResults = answer.validationResults;
            }
            else
            {
                ZatcaStandardResult answer = JsonConvert.DeserializeObject<ZatcaStandardResult>(
                    await PostAsync("/invoices/clearance/single", signed, null, 200, 202, 400));
                res.status = answer.clearanceStatus;
                res.invoice = answer.clearedInvoice;
                res.validationResults = answer.validationResults;
            }
            return res;
        }

        /// <summary>
        /// Generates the bill's XML and signs it: invoice hash, ECDSA signature, QR and the
        /// UBLExtensions block. Returns the request body that reporting, clearance and the
        /// compliance checks take.
        /// </summary>
        private JObject Sign(ZatcaBill bill, string lastHash, long seq, out string qr)
        {
            // Writes the onboarded VAT number into the caller's bill, so the XML carries the
            // seller VAT the certificate was issued for.
            bill.SellerInfo.VatID = VatID;
            XmlDocument doc = bill.GenerateXML(lastHash, seq);

            // The hash leaves out UBLExtensions, the QR and cac:Signature; only the last is there yet.
            XmlDocument hashed = (XmlDocument)doc.Clone();
            // Removing the node from a clone leaves cac:Signature in doc for the final XML. The
            // XPath matches by local name, so it does not depend on a prefix.
            hashed.DocumentElement.RemoveChild(
                hashed.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'Signature']"));
            XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(hashed);
            byte[] hashBytes = SHA256.HashData((Stream)c14n.GetOutput(typeof(Stream)));
            string hash = Convert.ToBase64String(hashBytes);
            // SignHash signs the 32 hash bytes directly, without hashing again, and encodes r and
            // s as a DER SEQUENCE; the stub verifies it the same way.
            string signature = Convert.ToBase64String(Key.SignHash(hashBytes, DSASignatureFormat.Rfc3279DerSequence));

            // The token is the base64 of the certificate's base64 DER text.
            string certText = Encoding.UTF8.GetString(Convert.FromBase64String(Token));
            // certText itself is kept for ds:X509Certificate and, through HexDigest, for the
            // CertDigest.
            X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certText));
            // Inside the certificate's outer SEQUENCE, skips tbsCertificate and
            // signatureAlgorithm, then reads signatureValue, the issuer's signature that QR tag 9
            // carries.
            AsnReader certificate = new AsnReader(cert.RawData, AsnEncodingRules.DER).ReadSequence();
            certificate.ReadEncodedValue();
            certificate.ReadEncodedValue();
            byte[] certSignature = certificate.ReadBitString(out _);

            MemoryStream tlv = new MemoryStream();
            // Each field is one tag byte, one length byte, then the value, so no value may exceed
            // 255 bytes; a 16-byte seller name becomes 01 10 followed by those 16 bytes.
            void AddTag(int tag, byte[] value)
            {
                tlv.WriteByte((byte)tag);
                tlv.WriteByte((byte)value.Length);
                tlv.Write(value);
            }
            AddTag(1, Encoding.UTF8.GetBytes(bill.SellerInfo.Name));
            AddTag(2, Encoding.UTF8.GetBytes(VatID));
            AddTag(3, Encoding.UTF8.GetBytes(
                doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'IssueDate']").InnerText + "T" +
                doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'IssueTime']").InnerText));
            // Tags 4 and 5 copy the text GenerateXML wrote: the tax-inclusive total and the
            // TaxAmount of the first cac:TaxTotal in document order.
            AddTag(4, Encoding.UTF8.GetBytes(doc.SelectSingleNode(
                "/*[local-name() = 'Invoice']/*[local-name() = 'LegalMonetaryTotal']/*[local-name() = 'TaxInclusiveAmount']").InnerText));
            AddTag(5, Encoding.UTF8.GetBytes(doc.SelectSingleNode(
                "/*[local-name() = 'Invoice']/*[local-name() = 'TaxTotal']/*[local-name() = 'TaxAmount']").InnerText));
            // Tags 6 and 7 are the base64 texts as UTF-8, while tags 8 and 9 are raw DER: the
            // certificate's SubjectPublicKeyInfo and its signature bits.
            AddTag(6, Encoding.UTF8.GetBytes(hash));
            AddTag(7, Encoding.UTF8.GetBytes(signature));
            AddTag(8, cert.PublicKey.ExportSubjectPublicKeyInfo());
            AddTag(9, certSignature);
            qr = Convert.ToBase64String(tlv.ToArray());

            // The QR reference goes right before cac:Signature. It can be added after hashing
            // because the digest transforms exclude an AdditionalDocumentReference whose cbc:ID is
            // QR.
            XmlElement element = (XmlElement)doc.DocumentElement.InsertBefore(
                doc.CreateElement("cac", "AdditionalDocumentReference", Consts.Cacns),
                doc.SelectSingleNode("/*[local-name() = 'Invoice']/*[local-name() = 'Signature']"));
            element.AppendChild(doc.CreateElement("cbc", "ID", Consts.Cbcns)).InnerText = "QR";
            element = (XmlElement)element.AppendChild(doc.CreateElement("cac", "Attachment", Consts.Cacns))
                .AppendChild(doc.CreateElement("cbc", "EmbeddedDocumentBinaryObject", Consts.Cbcns));
            element.SetAttribute("mimeCode", "text/plain");
            element.InnerText = qr;

            // Its digest is taken over the text as written here, which the document keeps.
            string signedProperties = string.Format(SignedPropertiesXML,
                DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                HexDigest(certText), SecurityElement.Escape(cert.Issuer),
                new BigInteger(cert.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true));
            // SignedPropertiesXML declares no namespaces; its xades and ds prefixes resolve only
            // once it sits inside QualifyingProperties. PreserveWhitespace keeps the text as it
            // was hashed.
            XmlDocument extensions = new XmlDocument() { PreserveWhitespace = true };
            extensions.LoadXml(string.Format(UBLExtensionsXML, hash, HexDigest(signedProperties), signature, certText,
                signedProperties));
            // UBLExtensions becomes the Invoice's first child, ahead of ProfileID.
            doc.DocumentElement.PrependChild(doc.ImportNode(extensions.DocumentElement, true));

            return new JObject
            {
                ["invoiceHash"] = hash,
                ["uuid"] = bill.Uuid,
                ["invoice"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml))
            };
        }

        /// <summary>
        /// Base64 of the lowercase hex of the text's SHA-256.
        /// </summary>
        private static string HexDigest(string text)
        {
            // The hex has 64 lowercase characters, so the result is 88 base64 characters rather
            // than the 44 of the raw digest.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))));
        }

        /// <summary>
        /// Posts to the API with the OTP when one is given, else with the current credentials.
        /// Any status other than the accepted ones throws with the status and the body.
        /// </summary>
        private async Task<string> PostAsync(string path, JObject body, string otp, params int[] accepted)
        {
            // ZATCA_API_URL, when set, overrides IsProduction; the tests point it at the local
            // stub on port 18053.
            string url = Environment.GetEnvironmentVariable("ZATCA_API_URL") ?? (IsProduction
                ? "https://gw-fatoora.zatca.gov.sa/e-invoicing/core"
                : "https://gw-fatoora.zatca.gov.sa/e-invoicing/simulation");
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url + path)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Accept-Version", "V2");
            request.Headers.Add("Accept-Language", "en");
            // Only the compliance CSID request passes an OTP; every other call sends Basic
            // token:secret.
            if (otp != null)
                request.Headers.Add("OTP", otp);
            else
                request.Headers.Add("Authorization",
                    "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Token + ":" + Secret)));
            if (path == "/invoices/clearance/single")
                request.Headers.Add("Clearance-Status", "1");

            using HttpResponseMessage response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // The body is read before the check so the exception carries the API's error text, for
            // example 400 BadRequest followed by the JSON.
            if (Array.IndexOf(accepted, (int)response.StatusCode) < 0)
                throw new Exception($"{(int)response.StatusCode} {response.StatusCode}: {text}");
            return text;
        }

        /// <summary>
        /// Filled by string.Format, so any literal brace added to either template must be doubled.
        /// </summary>
        private const string SignedPropertiesXML =
            "<xades:SignedProperties Id=\"xadesSignedProperties\"><xades:SignedSignatureProperties>" +
            "<xades:SigningTime>{0}</xades:SigningTime><xades:SigningCertificate><xades:Cert><xades:CertDigest>" +
            "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"></ds:DigestMethod>" +
            "<ds:DigestValue>{1}</ds:DigestValue></xades:CertDigest><xades:IssuerSerial>" +
            "<ds:X509IssuerName>{2}</ds:X509IssuerName><ds:X509SerialNumber>{3}</ds:X509SerialNumber>" +
            "</xades:IssuerSerial></xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties>" +
            "</xades:SignedProperties>";

        /// <summary>
        /// Each XPath transform names a part left out of the invoice digest, the same three that
        /// Sign leaves out. Target signature and URI #xadesSignedProperties must match the Id
        /// values on ds:Signature and SignedProperties.
        /// </summary>
        private const string UBLExtensionsXML =
            "<ext:UBLExtensions xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\">" +
            "<ext:UBLExtension><ext:ExtensionURI>urn:oasis:names:specification:ubl:dsig:enveloped:xades</ext:ExtensionURI>" +
            "<ext:ExtensionContent><sig:UBLDocumentSignatures" +
            " xmlns:sig=\"urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2\"" +
            " xmlns:sac=\"urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2\"" +
            " xmlns:sbc=\"urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2\">" +
            "<sac:SignatureInformation>" +
            "<cbc:ID xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\">" +
            "urn:oasis:names:specification:ubl:signature:1</cbc:ID>" +
            "<sbc:ReferencedSignatureID>urn:oasis:names:specification:ubl:signature:Invoice</sbc:ReferencedSignatureID>" +
            "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" Id=\"signature\"><ds:SignedInfo>" +
            "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"/>" +
            "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256\"/>" +
            "<ds:Reference Id=\"invoiceSignedData\" URI=\"\"><ds:Transforms>" +
            "<ds:Transform Algorithm=\"http://www.w3.org/TR/1999/REC-xpath-19991116\">" +
            "<ds:XPath>not(//ancestor-or-self::ext:UBLExtensions)</ds:XPath></ds:Transform>" +
            "<ds:Transform Algorithm=\"http://www.w3.org/TR/1999/REC-xpath-19991116\">" +
            "<ds:XPath>not(//ancestor-or-self::cac:Signature)</ds:XPath></ds:Transform>" +
            "<ds:Transform Algorithm=\"http://www.w3.org/TR/1999/REC-xpath-19991116\">" +
            "<ds:XPath>not(//ancestor-or-self::cac:AdditionalDocumentReference[cbc:ID='QR'])</ds:XPath></ds:Transform>" +
            "<ds:Transform Algorithm=\"http://www.w3.org/2006/12/xml-c14n11\"/></ds:Transforms>" +
            "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/><ds:DigestValue>{0}</ds:DigestValue>" +
            "</ds:Reference><ds:Reference Type=\"http://www.w3.org/2000/09/xmldsig#SignatureProperties\"" +
            " URI=\"#xadesSignedProperties\"><ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\"/>" +
            "<ds:DigestValue>{1}</ds:DigestValue></ds:Reference></ds:SignedInfo>" +
            "<ds:SignatureValue>{2}</ds:SignatureValue>" +
            "<ds:KeyInfo><ds:X509Data><ds:X509Certificate>{3}</ds:X509Certificate></ds:X509Data></ds:KeyInfo>" +
            "<ds:Object><xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" Target=\"signature\">" +
            "{4}</xades:QualifyingProperties></ds:Object></ds:Signature></sac:SignatureInformation>" +
            "</sig:UBLDocumentSignatures></ext:ExtensionContent></ext:UBLExtension></ext:UBLExtensions>";
    }
}
