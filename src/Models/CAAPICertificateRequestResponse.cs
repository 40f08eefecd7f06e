using WinCaLib;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// Result of a certificate request.
    /// </summary>
    public class CAAPICertificateRequestResponse : APIGenericResponse
    {
        public int RequestId { get; set; }

        public DispositionResult DispositionResult { get; set; }

        public string Certificate { get; set; }
    }
}
