using System.Collections.Generic;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// Certificate request: a PKCS#10 CSR and the attributes sent to the CA.
    /// </summary>
    public class CAAPICertificateRequest
    {
        public string Base64Request { get; set; }

        public string CACertificateProfile { get; set; }

        public int Validity { get; set; }

        public string Username { get; set; }

        public string RequesterName { get; set; }

        public List<OIDValuePair> SubjectDNs { get; set; }

        public List<OIDValuePair> SubjectAltNames { get; set; }
    }
}
