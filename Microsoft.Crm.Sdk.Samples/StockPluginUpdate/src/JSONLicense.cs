/*
 * Holds plain license details with no data contract attributes; the expiry date stays an unparsed
 * string.
 */
namespace Microsoft.Crm.Sdk.Samples
{
    public class JSONLicense
    {
        public string LicenseKey { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
    }
}
