// Stand-in for WinCaLib: the outcome of a certificate request.
namespace WinCaLib
{
    /// <summary>
    /// Disposition of a submitted certificate request.
    /// </summary>
    public enum DispositionResult
    {
        /// <summary>The certificate is issued.</summary>
        Issued,

        /// <summary>The CA denied the request.</summary>
        Denied,

        /// <summary>The CA failed to issue the certificate.</summary>
        FailedToIssue,

        /// <summary>The request waits for a CA manager.</summary>
        Pending,
    }
}
