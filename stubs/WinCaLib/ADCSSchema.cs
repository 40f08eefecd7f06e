// Stand-in for WinCaLib: a row of the CA database.
using System;

namespace WinCaLib
{
    /// <summary>
    /// A certificate row read from the CA database.
    /// </summary>
    public class ADCSSchema
    {
        /// <summary>The certificate, base64 DER.</summary>
        public string RawCertificate { get; set; }

        public string RequestRequesterName { get; set; }

        public string CertificateTemplate { get; set; }

        /// <summary>20 when issued, 21 when revoked.</summary>
        public int? RequestDisposition { get; set; }

        public DateTime? RequestRevokedWhen { get; set; }

        public int? RequestRevokedReason { get; set; }
    }
}
