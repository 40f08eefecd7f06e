using System;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// A certificate of the CA database with its request and revocation data.
    /// </summary>
    public class OurCertificate
    {
        public string Base64Certificate { get; set; }

        public string RequesterName { get; set; }

        public string CertificateTemplateName { get; set; }

        public int RequestDisposition { get; set; }

        public DateTime? RevocationDate { get; set; }

        public int RevocationReason { get; set; }
    }
}
