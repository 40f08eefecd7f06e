// Stand-in for WinCaLib: PEM flavours.
namespace WinCaLib
{
    /// <summary>
    /// Format of a PEM text.
    /// </summary>
    public enum PemFormat
    {
        /// <summary>Base64 between "-----BEGIN ...-----" and "-----END ...-----" lines.</summary>
        PemStandard,
    }
}
