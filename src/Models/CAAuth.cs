using System.Collections.Generic;

namespace WinCaApiEE.Models
{
    /// <summary>
    /// Registered callers: client GUID to permission ("1" enabled), kept as CAStore/authentication.json.
    /// </summary>
    public class CAAuth
    {
        public Dictionary<string, string> GuidList { get; set; }
    }
}
