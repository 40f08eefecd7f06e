using System.Collections.Generic;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// Certificates found in the CA database.
    /// </summary>
    public class CAAPICertificateListResponse : APIGenericResponse
    {
        public List<OurCertificate> Certificates { get; set; }
    }
}
