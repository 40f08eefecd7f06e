// Stand-in for WinCaLib: an X509Certificate2 that walks its chain and CRL distribution points.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace WinCaLib
{
    /// <summary>
    /// Certificate with chain and CRL helpers.
    /// </summary>
    public class X509Certificate3 : X509Certificate2
    {
        public X509Certificate3(byte[] rawData) : base(rawData)
        {
        }

        public X509Certificate3(X509Certificate2 certificate) : base(certificate.RawData)
        {
        }

        /// <summary>The chain that X509Chain builds for this certificate, leaf first.</summary>
        public X509Certificate2Collection BuildCertificateChain()
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(this);
            X509Certificate2Collection certs = new X509Certificate2Collection();
            foreach (X509ChainElement element in chain.ChainElements)
            {
                certs.Add(element.Certificate);
            }

            return certs;
        }

        /// <summary>PEM of this certificate and of each issuer fetched from its caIssuers URL.</summary>
        public string DownloadCertificateChain()
        {
            StringBuilder sb = new StringBuilder();
            BcCertificate cert = new X509CertificateParser().ReadCertificate(this.RawData);
            using (WebClient client = new WebClient())
            {
                while (true)
                {
                    sb.Append(PemUtil.ConvertCertToPem(cert.GetEncoded()));
                    string url = GetUris(cert, X509Extensions.AuthorityInfoAccess).FirstOrDefault();
                    if (cert.IssuerDN.Equivalent(cert.SubjectDN) || url == null)
                    {
                        return sb.ToString();
                    }

                    cert = new X509CertificateParser().ReadCertificate(client.DownloadData(url));
                }
            }
        }

        /// <summary>The URLs of this certificate's CRL distribution points.</summary>
        public List<string> GetCrls()
        {
            return GetUris(new X509CertificateParser().ReadCertificate(this.RawData), X509Extensions.CrlDistributionPoints);
        }

        private static List<string> GetUris(BcCertificate cert, DerObjectIdentifier extension)
        {
            var names = new List<GeneralName>();
            Asn1OctetString value = cert.GetExtensionValue(extension);
            if (value == null)
            {
                return new List<string>();
            }

            Asn1Object parsed = X509ExtensionUtilities.FromExtensionValue(value);
            if (extension.Equals(X509Extensions.AuthorityInfoAccess))
            {
                names.AddRange(AuthorityInformationAccess.GetInstance(parsed).GetAccessDescriptions()
                    .Where(d => d.AccessMethod.Equals(AccessDescription.IdADCAIssuers))
                    .Select(d => d.AccessLocation));
            }
            else
            {
                names.AddRange(CrlDistPoint.GetInstance(parsed).GetDistributionPoints()
                    .Where(p => p.DistributionPointName != null && p.DistributionPointName.Type == DistributionPointName.FullName)
                    .SelectMany(p => GeneralNames.GetInstance(p.DistributionPointName.Name).GetNames()));
            }

            return names.Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                .Select(n => DerIA5String.GetInstance(n.Name).GetString()).ToList();
        }
    }
}
