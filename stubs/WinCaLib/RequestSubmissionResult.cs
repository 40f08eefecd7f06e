// Stand-in for WinCaLib: the answer of ADCSServiceEx.Submit.
namespace WinCaLib
{
    /// <summary>
    /// Result of a certificate request submitted to the CA.
    /// </summary>
    public class RequestSubmissionResult
    {
        public int RequestId { get; set; }

        public DispositionResult DispositionResult { get; set; }

        /// <summary>The issued certificate, base64 DER.</summary>
        public string Certificate { get; set; }
    }
}
