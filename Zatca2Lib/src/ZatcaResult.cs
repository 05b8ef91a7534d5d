/*
 * Data holders for a tax submission's outcome: per-message details, validation lists, and two
 * internal result shapes that differ only in their status and invoice field names. ZatcaResult is
 * the public form, with a single invoice field and an error message.
 */
using System.Collections.Generic;

namespace Zatca2Lib
{
    /// <summary>
    /// One validation message, with all fields kept as strings.
    /// </summary>
    public class ZatcaMessage
    {
        public string category { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public string status { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Result shape with reporting fields, used only inside the library.
    /// </summary>
    class ZatcaSimplifiedResult
    {
        public string reportingStatus { get; set; }
        public string reportedInvoice { get; set; }
        public string hash { get; set; }
        public string qr { get; set; }
        public ZatcaValidationResults validationResults { get; set; }
    }

    /// <summary>
    /// Result shape with clearance fields, used only inside the library.
    /// </summary>
    class ZatcaStandardResult
    {
        public string clearanceStatus { get; set; }
        public string clearedInvoice { get; set; }
        public string hash { get; set; }
        public string qr { get; set; }
        public ZatcaValidationResults validationResults { get; set; }
    }

   

    /// <summary>
    /// Public result, which adds errorMessage to the shared hash, qr and validation fields.
    /// </summary>
    public class ZatcaResult
    {
        public string status { get; set; }
        public string errorMessage { get; set; }
        public string invoice { get; set; }
        public string hash { get; set; }
        public string qr { get; set; }
        public ZatcaValidationResults validationResults { get; set; }
    }

    /// <summary>
    /// Error, info and warning lists plus an overall status.
    /// </summary>
    public class ZatcaValidationResults
    {        
        public List<ZatcaMessage> errorMessages { get; set; }
        public List<ZatcaMessage> infoMessages { get; set; }
        public string status { get; set; }
        public List<ZatcaMessage>  warningMessages { get; set; }
  
    }    
}
