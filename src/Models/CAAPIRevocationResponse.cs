/*
 * Adds a certificate's serial, issuer, reason code and a nullable revocation date to the generic
 * code and message.
 */
using System;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// Revocation state of a certificate.
    /// </summary>
    public class CAAPIRevocationResponse : APIGenericResponse
    {
        public string SerialNumber { get; set; }

        public string IssuerDN { get; set; }

        public int RevocationReasonId { get; set; }

        public DateTime? RevocationDate { get; set; }
    }
}
