namespace WinCaApiEE.Services
{
    /// <summary>
    /// Request format for certificate requests.
    /// </summary>
    public enum RequestFormat
    {
        /// <summary>PKCS#10.</summary>
        PKCS10 = 1,
    }
}
