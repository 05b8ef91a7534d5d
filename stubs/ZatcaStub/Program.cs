// A stand-in for the tax authority's e-invoicing API, which these machines cannot reach.
// Start it with a port and the one OTP that it accepts. It makes its own CA key at start, issues
// certificates from the CSRs it receives and checks each invoice against them; no answer is fixed.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;

class Program
{
    /// <summary>
    /// One issued certificate with its secret. Passed collects the compliance kinds (type code
    /// followed by 01 or 02) whose sample passed.
    /// </summary>
    class Csid
    {
        public string Secret, RequestID;
        public X509Certificate2 Certificate;
        public bool Production;
        public HashSet<string> Passed = new HashSet<string>();
    }

    static readonly string[] Kinds = { "38801", "38802", "38101", "38102", "38301", "38302" };
    static readonly ECDsa CaKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly Dictionary<string, Csid> Csids = new Dictionary<string, Csid>();
    static string Otp;

    // Requests are answered one at a time, so the credentials need no lock.
    static async Task Main(string[] args)
    {
        Otp = args[1];
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            int status;
            JObject answer;
            try
            {
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                (status, answer) = Answer(context.Request.Url.AbsolutePath, context.Request.Headers, JObject.Parse(body));
            }
            catch (Exception ex)
            {
                (status, answer) = (400, new JObject { ["errorCode"] = "Invalid-Request", ["errorMessage"] = ex.Message });
            }
            byte[] buffer = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(buffer);
            context.Response.Close();
        }
    }

    static (int, JObject) Answer(string path, NameValueCollection headers, JObject body)
    {
        if (path == "/compliance")
        {
            if (headers["OTP"] != Otp)
                return (400, new JObject { ["errorCode"] = "Invalid-OTP", ["errorMessage"] = "The OTP is not valid" });
            // Loading checks the request's signature.
            string pem = Encoding.UTF8.GetString(Convert.FromBase64String(body.Value<string>("csr")));
            return (200, Issue(CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256), false));
        }

        Csid csid = Authorize(headers["Authorization"]);
        if (csid == null || csid.Production != path.StartsWith("/invoices/"))
            return (401, new JObject { ["errorMessage"] = "Missing or wrong credentials" });
        if (path == "/production/csids")
        {
            if (body.Value<string>("compliance_request_id") != csid.RequestID)
                return (400, new JObject { ["errorCode"] = "Invalid-Request-ID", ["errorMessage"] = "Unknown compliance request" });
            if (!csid.Passed.IsSupersetOf(Kinds))
                return (400, new JObject { ["errorCode"] = "Missing-ComplianceSteps", ["errorMessage"] = "Not every document kind passed" });
            return (200, Issue(new CertificateRequest(csid.Certificate.SubjectName, csid.Certificate.PublicKey,
                HashAlgorithmName.SHA256), true));
        }
        if (path == "/compliance/invoices" || path == "/invoices/reporting/single" || path == "/invoices/clearance/single")
            return Check(path, body, csid);
        return (404, new JObject { ["errorMessage"] = "Unknown path" });
    }

    /// <summary>
    /// Signs a certificate for the request's subject and key with the CA key, and keeps it with
    /// a new secret and request ID.
    /// </summary>
    static JObject Issue(CertificateRequest request, bool production)
    {
        byte[] serial = RandomNumberGenerator.GetBytes(8);
        serial[0] = (byte)(serial[0] & 0x3F | 0x40);
        X509Certificate2 cert = request.Create(new X500DistinguishedName("CN=Stand-in CA"),
            X509SignatureGenerator.CreateForECDsa(CaKey), DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(1), serial);
        string token = Convert.ToBase64String(Encoding.ASCII.GetBytes(Convert.ToBase64String(cert.RawData)));
        Csid csid = new Csid
        {
            Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            RequestID = RandomNumberGenerator.GetInt32(int.MaxValue).ToString(),
            Certificate = cert,
            Production = production
        };
        Csids[token] = csid;
        return new JObject
        {
            ["requestID"] = csid.RequestID,
            ["dispositionMessage"] = "ISSUED",
            ["binarySecurityToken"] = token,
            ["secret"] = csid.Secret
        };
    }

    static Csid Authorize(string header)
    {
        string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header?.Replace("Basic ", "") ?? ""))
            .Split(':', 2);
        return credentials.Length == 2 && Csids.TryGetValue(credentials[0], out Csid csid)
            && csid.Secret == credentials[1] ? csid : null;
    }

    /// <summary>
    /// Recomputes the invoice hash and checks it, the UUID, the certificate and the signature.
    /// Reporting takes only simplified documents and clearance only standard ones.
    /// </summary>
    static (int, JObject) Check(string path, JObject body, Csid csid)
    {
        JArray errors = new JArray();
        void Error(string code, string message) => errors.Add(new JObject
        {
            ["type"] = "ERROR", ["code"] = code, ["category"] = "INVOICE_ERRORS", ["message"] = message, ["status"] = "ERROR"
        });

        XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
        doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(body.Value<string>("invoice"))));
        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("inv", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        string Text(string xpath) => doc.SelectSingleNode(xpath, ns)?.InnerText;

        string digest = Text("//ds:Reference[@Id = 'invoiceSignedData']/ds:DigestValue");
        string certificate = Text("//ds:X509Certificate");
        string signature = Text("//ds:SignatureValue");
        string uuid = Text("/inv:Invoice/cbc:UUID");
        XmlElement typeCode = (XmlElement)doc.SelectSingleNode("/inv:Invoice/cbc:InvoiceTypeCode", ns);
        string kind = typeCode.InnerText + typeCode.GetAttribute("name").Substring(0, 2);
        bool simplified = kind.EndsWith("02");

        foreach (XmlNode node in doc.SelectNodes("/inv:Invoice/ext:UBLExtensions | /inv:Invoice/cac:Signature" +
            " | /inv:Invoice/cac:AdditionalDocumentReference[cbc:ID = 'QR']", ns).Cast<XmlNode>().ToList())
            node.ParentNode.RemoveChild(node);
        XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(doc);
        byte[] hash = SHA256.HashData((Stream)c14n.GetOutput(typeof(Stream)));

        // Checks only the hash, UUID, certificate, signature and document kind. The authority's
        // API also validates the XML against the UBL schema and its business rules, so a bill that
        // passes here can still be refused there.
        if (Convert.ToBase64String(hash) != body.Value<string>("invoiceHash") || Convert.ToBase64String(hash) != digest)
            Error("invalid-invoice-hash", "The invoice hash does not match the invoice");
        if (uuid != body.Value<string>("uuid"))
            Error("invalid-uuid", "The uuid does not match cbc:UUID");
        if (certificate != Convert.ToBase64String(csid.Certificate.RawData))
            Error("invalid-certificate", "The certificate is not the one issued for these credentials");
        else if (!csid.Certificate.GetECDsaPublicKey().VerifyHash(hash, Convert.FromBase64String(signature ?? ""),
            DSASignatureFormat.Rfc3279DerSequence))
            Error("invalid-signature", "The signature does not verify over the invoice hash");

        bool reporting = path == "/invoices/reporting/single" || (path == "/compliance/invoices" && simplified);
        if (reporting != simplified)
            Error("invalid-invoice-type", reporting ? "Reporting takes only simplified documents"
                : "Clearance takes only standard documents");

        bool passed = errors.Count == 0;
        if (passed && path == "/compliance/invoices")
            csid.Passed.Add(kind);
        JObject answer = new JObject
        {
            ["validationResults"] = new JObject
            {
                ["infoMessages"] = new JArray(),
                ["warningMessages"] = new JArray(),
                ["errorMessages"] = errors,
                ["status"] = passed ? "PASS" : "ERROR"
            }
        };
        if (reporting)
            answer["reportingStatus"] = passed ? "REPORTED" : "NOT_REPORTED";
        else
        {
            answer["clearanceStatus"] = passed ? "CLEARED" : "NOT_CLEARED";
            if (passed)
                answer["clearedInvoice"] = body.Value<string>("invoice");
        }
        // Answers only 200 or 400, unlike the authority's API, which answers 202 when a document
        // is accepted with warnings.
        return (passed ? 200 : 400, answer);
    }
}
