// Stand-in for WinCaLib: PEM helpers.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace WinCaLib
{
    /// <summary>
    /// Converts certificates between DER and PEM.
    /// </summary>
    public static class PemUtil
    {
        public static string ConvertCertToPem(byte[] der)
        {
            string base64 = Convert.ToBase64String(der);
            StringBuilder sb = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append('\n');
            }

            return sb.Append("-----END CERTIFICATE-----\n").ToString();
        }

        public static string RemoveHeader(string pem, PemFormat format)
        {
            return Regex.Replace(pem, @"-----(BEGIN|END) [^-]*-----|\s", string.Empty);
        }
    }
}
