namespace WinCaApiEE.Models
{
    /// <summary>
    /// Request to revoke a certificate.
    /// </summary>
    public class CAAPIRevocationRequest
    {
        public string SerialNumber { get; set; }

        public string IssuerDN { get; set; }

        public int RevocationReasonId { get; set; }
    }
}
