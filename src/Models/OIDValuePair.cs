namespace WinCaApiEE.Models
{
    /// <summary>
    /// A subject or subject alternative name entry: an OID or attribute name and its value.
    /// </summary>
    public class OIDValuePair
    {
        public string OID { get; set; }

        public string Value { get; set; }
    }
}
