// Stand-in for WinCaLib's ADCSServiceEx and the Windows CA behind it: a local CA on BouncyCastle that
// keeps its key, its certificate and the requests it has handled in ca.json in the folder that config names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace WinCaLib
{
    /// <summary>
    /// Client of the certificate authority named by a CA configuration string.
    /// </summary>
    public class ADCSServiceEx
    {
        private const string OIDUserPrincipalName = "1.3.6.1.4.1.311.20.2.3";
        private static readonly object Sync = new object();
        private static readonly SecureRandom Random = new SecureRandom();
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string folder;

        /// <summary>
        /// The config string is used as the folder that holds ca.json, whereas for a Windows CA it
        /// names the authority, in the form host\CAName.
        /// </summary>
        public ADCSServiceEx(string config)
        {
            this.folder = config;
        }

        private string StateFile
        {
            get
            {
                return Path.Combine(this.folder, "ca.json");
            }
        }

        public string QueryCACert()
        {
            lock (Sync)
            {
                return this.Load().Certificate;
            }
        }

        /// <summary>
        /// flags is ignored here and base64Request is always read as base64 DER PKCS#10, whereas
        /// Windows CA submission flags select the request's encoding and format.
        /// </summary>
        public RequestSubmissionResult Submit(string attributes, int flags, string base64Request)
        {
            var csr = new Pkcs10CertificationRequest(Convert.FromBase64String(base64Request));
            var lines = (attributes ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.Contains(":"))
                .Select(l => new KeyValuePair<string, string>(l.Substring(0, l.IndexOf(':')), l.Substring(l.IndexOf(':') + 1)))
                .ToList();
            string Get(string name) => lines.Where(l => l.Key == name).Select(l => l.Value).FirstOrDefault();

            lock (Sync)
            {
                State state = this.Load();
                Row row = new Row { RequestId = state.Rows.Count + 1, RequesterName = Get("RequesterName"), CertificateTemplate = Get("CertificateTemplate") };
                state.Rows.Add(row);
                var result = new RequestSubmissionResult { RequestId = row.RequestId, DispositionResult = DispositionResult.Denied };
                // The stub either issues at once or denies (no CertificateTemplate attribute, or a
                // CSR signature that fails to verify); it never answers Pending or FailedToIssue,
                // while a Windows CA can hold a request for a CA manager.
                if (row.CertificateTemplate != null && csr.Verify())
                {
                    var ca = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(state.Certificate));
                    var subjectLines = lines.Where(l => Regex.IsMatch(l.Key, @"^\d+(\.\d+)+$")).ToList();
                    X509Name subject = subjectLines.Count == 0 ? csr.GetCertificationRequestInfo().Subject
                        : new X509Name(subjectLines.Select(l => new DerObjectIdentifier(l.Key)).ToList(), subjectLines.Select(l => l.Value).ToList());
                    DateTime notBefore = Get("NotBefore") == null ? DateTime.UtcNow : ParseDate(Get("NotBefore"));
                    row.Email = Get("rfc822Name") ?? subject.GetValueList(X509Name.EmailAddress).FirstOrDefault();

                    var generator = new X509V3CertificateGenerator();
                    generator.SetSerialNumber(new BigInteger(128, Random).Add(BigInteger.One));
                    generator.SetIssuerDN(ca.SubjectDN);
                    generator.SetSubjectDN(subject);
                    generator.SetNotBefore(notBefore);
                    generator.SetNotAfter(Get("NotAfter") == null ? notBefore.AddYears(1) : ParseDate(Get("NotAfter")));
                    generator.SetPublicKey(csr.GetPublicKey());
                    var altNames = lines.Where(l => l.Key == "rfc822Name").Select(l => new GeneralName(GeneralName.Rfc822Name, l.Value))
                        .Concat(lines.Where(l => l.Key == "userPrincipalName").Select(l => new GeneralName(GeneralName.OtherName,
                            new DerSequence(new DerObjectIdentifier(OIDUserPrincipalName), new DerTaggedObject(true, 0, new DerUtf8String(l.Value))))))
                        .ToArray();
                    if (altNames.Length > 0)
                    {
                        generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(altNames));
                    }

                    var cert = generator.Generate(new Asn1SignatureFactory("SHA256withRSA", this.Key(state), Random));
                    row.Certificate = Convert.ToBase64String(cert.GetEncoded());
                    row.SerialNumber = cert.SerialNumber.ToString(16);
                    row.NotBefore = cert.NotBefore.ToUniversalTime();
                    row.NotAfter = cert.NotAfter.ToUniversalTime();
                    result.DispositionResult = DispositionResult.Issued;
                    result.Certificate = row.Certificate;
                }

                this.Save(state);
                return result;
            }
        }

        /// <summary>The certificate, the revocation reason (-1 when valid), the revocation date, the request ID and a message.</summary>
        public (string, int, DateTime?, int, string) CheckRevocationStatus(string serialNumber)
        {
            lock (Sync)
            {
                Row row = Find(this.Load(), serialNumber);
                if (row == null)
                {
                    return (null, -1, null, 0, "The certificate " + serialNumber + " is not known to the CA.");
                }

                return (row.Certificate, row.RevokedReason ?? -1, row.RevokedWhen, row.RequestId,
                    row.RevokedWhen == null ? "The certificate is valid." : "The certificate is revoked.");
            }
        }

        public void Revoke(string serialNumber, int reason)
        {
            lock (Sync)
            {
                State state = this.Load();
                Row row = Find(state, serialNumber);
                if (row == null)
                {
                    throw new ArgumentException("The certificate " + serialNumber + " is not known to the CA.");
                }

                if (row.RevokedWhen != null)
                {
                    throw new InvalidOperationException("The certificate " + serialNumber + " is already revoked.");
                }

                row.RevokedReason = reason;
                row.RevokedWhen = DateTime.UtcNow;
                this.Save(state);
            }
        }

        /// <summary>
        /// Builds and signs a new CRL on every call, valid for one day from now, instead of
        /// returning the CRL that a Windows CA last published.
        /// </summary>
        public string QueryCABaseCrl()
        {
            lock (Sync)
            {
                State state = this.Load();
                var generator = new X509V2CrlGenerator();
                generator.SetIssuerDN(new X509CertificateParser().ReadCertificate(Convert.FromBase64String(state.Certificate)).SubjectDN);
                generator.SetThisUpdate(DateTime.UtcNow);
                generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
                foreach (Row row in state.Rows.Where(r => r.RevokedWhen != null))
                {
                    generator.AddCrlEntry(new BigInteger(row.SerialNumber, 16), row.RevokedWhen.Value, row.RevokedReason.Value);
                }

                return Convert.ToBase64String(generator.Generate(new Asn1SignatureFactory("SHA256withRSA", this.Key(state), Random)).GetEncoded());
            }
        }

        /// <summary>The certificate rows whose column compares by op ("=", "&lt;=" or "&gt;") to value; RequestID with to &gt; 0 takes from..to.</summary>
        public IList<ADCSSchema> ReadCertificatesFromCaDB(string column, string value, string op, int from, int to)
        {
            Func<Row, object> field;
            object target;
            switch (column)
            {
                case "SerialNumber":
                    field = r => Normalize(r.SerialNumber);
                    target = Normalize(value);
                    break;
                case "Email":
                    field = r => r.Email;
                    target = value;
                    break;
                case "NotBefore":
                case "NotAfter":
                    field = r => column == "NotBefore" ? r.NotBefore : r.NotAfter;
                    target = Epoch.AddMilliseconds(long.Parse(value, CultureInfo.InvariantCulture));
                    break;
                case "RequestID":
                    field = r => r.RequestId;
                    target = int.Parse(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new ArgumentException("Unknown column: " + column);
            }

            Func<Row, bool> match = r =>
            {
                if (column == "RequestID" && to > 0)
                {
                    return r.RequestId >= from && r.RequestId <= to;
                }

                int c = Comparer.Default.Compare(field(r), target);
                return op == "=" ? c == 0 : op == "<=" ? c <= 0 : op == ">" ? c > 0 : throw new ArgumentException("Unknown operator: " + op);
            };

            lock (Sync)
            {
                return this.Load().Rows.Where(r => r.Certificate != null).Where(match).Select(r => new ADCSSchema
                {
                    RawCertificate = r.Certificate,
                    RequestRequesterName = r.RequesterName,
                    CertificateTemplate = r.CertificateTemplate,
                    RequestDisposition = r.RevokedWhen == null ? 20 : 21,
                    RequestRevokedWhen = r.RevokedWhen,
                    RequestRevokedReason = r.RevokedReason,
                }).ToList();
            }
        }

        private static DateTime ParseDate(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        private static string Normalize(string serialNumber)
        {
            return (serialNumber ?? string.Empty).TrimStart('0').ToUpperInvariant();
        }

        private static Row Find(State state, string serialNumber)
        {
            return state.Rows.FirstOrDefault(r => r.Certificate != null && Normalize(r.SerialNumber) == Normalize(serialNumber));
        }

        private AsymmetricKeyParameter Key(State state)
        {
            return PrivateKeyFactory.CreateKey(Convert.FromBase64String(state.Key));
        }

        private State Load()
        {
            if (File.Exists(this.StateFile))
            {
                return JsonConvert.DeserializeObject<State>(File.ReadAllText(this.StateFile));
            }

            // On first use the stub creates its own self-signed CA, named CN= plus the folder
            // name, while a Windows CA must exist before it can be queried.
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(Random, 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
            var name = new X509Name("CN=" + new DirectoryInfo(this.folder).Name);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(keys.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            State state = new State
            {
                Key = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(keys.Private).GetEncoded()),
                Certificate = Convert.ToBase64String(generator.Generate(new Asn1SignatureFactory("SHA256withRSA", keys.Private, Random)).GetEncoded()),
                Rows = new List<Row>(),
            };
            Directory.CreateDirectory(this.folder);
            this.Save(state);
            return state;
        }

        private void Save(State state)
        {
            File.WriteAllText(this.StateFile, JsonConvert.SerializeObject(state, Formatting.Indented));
        }

        private class State
        {
            public string Key { get; set; }

            public string Certificate { get; set; }

            public List<Row> Rows { get; set; }
        }

        private class Row
        {
            public int RequestId { get; set; }

            public string Certificate { get; set; }

            public string SerialNumber { get; set; }

            public string RequesterName { get; set; }

            public string CertificateTemplate { get; set; }

            public string Email { get; set; }

            public DateTime NotBefore { get; set; }

            public DateTime NotAfter { get; set; }

            public DateTime? RevokedWhen { get; set; }

            public int? RevokedReason { get; set; }
        }
    }
}
