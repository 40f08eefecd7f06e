namespace WinCaApiEE.Models
{
    /// <summary>
    /// Health of the CA: its names, CRL and an optional test certificate.
    /// </summary>
    public class CAAPIHeathCheckResponse : APIGenericResponse
    {
        public string IssuerDN { get; set; }

        public string SubjectDN { get; set; }

        public bool IsOk { get; set; }

        public string CrlUrl { get; set; }

        public bool IsCurlAccessible { get; set; }

        public string TestIssuedCertificate { get; set; }
    }
}
