using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Serilog;
using WinCaLib;
using Xunit;

namespace WinCaApiEE.Tests
{
    public class CAControllerTests
    {
        /// <summary>
        /// The tests treat this folder as the API's CA store: they write cacert.crt, cachain.crt
        /// and authentication.json here and expect the API's answers to follow those files.
        /// </summary>
        private const string Store = "TestData/Store/";
        /// <summary>
        /// An HttpServer as the handler answers in memory, without opening a socket, so the scheme
        /// and host in a URL reach the API only as request data.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();
        /// <summary>
        /// One 1024-bit pair signs every CSR and every SelfSigned certificate, so all issued
        /// certificates share this public key.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair Keys = CreateKeys();
        private static readonly string CallerGuid = Guid.NewGuid().ToString();
        /// <summary>
        /// Must stay after Client, Keys and CallerGuid, because CreateCaller uses all three and
        /// static initialisers run in textual order.
        /// </summary>
        private static readonly string Caller = CreateCaller();

        public CAControllerTests()
        {
            // CreateDirectory does nothing when the folder already exists, so running it for every
            // test instance is harmless.
            Directory.CreateDirectory(Store);
        }

        [Fact]
        public void Root_AnswersWithHostAndLogsFirstCall()
        {
            // Console output is redirected and the logger rebuilt, so the assertion below can read
            // what is logged while the root request is answered.
            var output = new StringWriter();
            Console.SetOut(output);
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            HttpResponseMessage response = Send(HttpMethod.Get, "");

            // The Host header localhost:8080 is expected back as localhost_8080 after "Response
            // from :".
            Assert.Equal("Response from :localhost_8080 The CA RESTful APIs.", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("test log message", output.ToString());
        }

        [Fact]
        public void CaCert2_AnswersStoreCertificateAsDer()
        {
            // Deleting first makes the missing-file case independent of earlier tests; it is
            // expected to answer 400 with "not found" in Message.
            File.Delete(Store + "cacert.crt");
            HttpResponseMessage missing = Send(HttpMethod.Get, "cacert2");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Contains("not found", (string)Json(missing)["Message"]);

            // The file holds PEM, yet cacert2 is expected to answer DER bytes equal to the CA
            // certificate fetched through cacert.
            File.WriteAllText(Store + "cacert.crt", PemUtil.ConvertCertToPem(CaCertificate().RawData));
            HttpResponseMessage response = Send(HttpMethod.Get, "cacert2");
            Assert.Equal("application/pkix-cert", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(CaCertificate().RawData, response.Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void CaChain2_AnswersStoreChainFile()
        {
            // Unlike cacert2, the chain file is expected back verbatim, even when its text is not
            // PEM.
            File.Delete(Store + "cachain.crt");
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "cachain2").StatusCode);

            File.WriteAllText(Store + "cachain.crt", "chain");
            HttpResponseMessage response = Send(HttpMethod.Get, "cachain2");
            Assert.Equal("application/x-pem-file", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("chain", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void CaCert_RegistersEachRequestGuid()
        {
            // Each GUID sent in the RequestGuid header is expected to be added to
            // authentication.json with permission "0", that is, not enabled.
            string first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            Send(HttpMethod.Get, "cacert", null, first);
            HttpResponseMessage response = Send(HttpMethod.Get, "cacert", null, second);

            Assert.Equal("CN=TestCA", new X509Certificate2(response.Content.ReadAsByteArrayAsync().Result).Subject);
            JObject auth = JObject.Parse(File.ReadAllText(Store + "authentication.json"));
            Assert.Equal("0", (string)auth["GuidList"][first]);
            Assert.Equal("0", (string)auth["GuidList"][second]);
        }

        [Fact]
        public void CaChain_AnswersPemOfSelfSignedCa()
        {
            string chain = Send(HttpMethod.Get, "cachain").Content.ReadAsStringAsync().Result;

            // RemoveHeader drops the BEGIN/END lines and all whitespace, so equality with the CA's
            // DER shows the chain holds the self-signed CA alone.
            Assert.Equal(CaCertificate().RawData, Convert.FromBase64String(PemUtil.RemoveHeader(chain, PemFormat.PemStandard)));
        }

        [Fact]
        public void Enroll_IssuesDeniesAndRejects()
        {
            // SubjectDNs are expected to replace the CSR's subject CN=ignored, and the rfc822name
            // entry to end up in the subject alternative name extension, OID 2.5.29.17.
            JObject issued = Json(Post("enroll", new
            {
                Base64Request = Csr("CN=ignored"),
                CACertificateProfile = "User",
                Validity = 10,
                SubjectDNs = new[] { new { OID = "2.5.4.3", Value = "Alice" } },
                SubjectAltNames = new[] { new { OID = "rfc822name", Value = "alice@example.org" } },
            }));
            var cert = new X509Certificate2(Convert.FromBase64String((string)issued["Certificate"]));
            Assert.Equal((int)DispositionResult.Issued, (int)issued["DispositionResult"]);
            Assert.Equal("CN=Alice", cert.Subject);
            Assert.Equal("CN=TestCA", cert.Issuer);
            // Validity is expected in days: NotAfter minus NotBefore must round to 10 at three
            // decimal places.
            Assert.Equal(10, (cert.NotAfter - cert.NotBefore).TotalDays, 3);
            Assert.Contains("alice@example.org", cert.Extensions["2.5.29.17"].Format(false));

            // No CACertificateProfile is sent; with the stub CA a request without a
            // CertificateTemplate attribute is denied, and the API is expected to report it with
            // this message.
            JObject denied = Json(Post("enroll", new { Base64Request = Csr("CN=Bob") }));
            Assert.Equal((int)DispositionResult.Denied, (int)denied["DispositionResult"]);
            Assert.Equal("The certificate request has been denied by the CA.", (string)denied["Message"]);

            // An empty Base64Request is expected to give ErrorCode 1, and no body at all the
            // null-request message.
            Assert.Equal(1, (int)Json(Post("enroll", new { Base64Request = "" }))["ErrorCode"]);
            Assert.Equal("The request is null.", (string)Json(Post("enroll"))["Message"]);
            // "AAAA" is valid base64 but not a PKCS#10 request, and the test expects a 500 rather
            // than a 400 or an ErrorCode.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("enroll", new { Base64Request = "AAAA", CACertificateProfile = "User" }).StatusCode);
        }

        [Fact]
        public void TlsClientCert_IssuesOnlyToRegisteredGuid()
        {
            string guid = Guid.NewGuid().ToString();
            // Registering through cacert leaves the GUID at "0", so the first tlsclientcert call
            // is expected to get 401.
            Send(HttpMethod.Get, "cacert", null, guid);
            Assert.Equal(HttpStatusCode.Unauthorized, Post("enroll/tlsclientcert", new { Username = guid, Base64Request = Csr("CN=" + guid) }).StatusCode);
            Enable(guid);
            X509Certificate2 cert = Issue("enroll/tlsclientcert", new { Username = guid, Base64Request = Csr("CN=" + guid) });
            // The issued certificate is looked up by serial to check that it was filed under the
            // TlsClient template.
            JObject row = (JObject)Json(Send(HttpMethod.Get, "query?serialNumber=" + cert.SerialNumber))["Certificates"][0];
            Assert.Equal("TlsClient", (string)row["CertificateTemplateName"]);

            HttpResponseMessage unknown = Send(HttpMethod.Post, "enroll/tlsclientcert", new { Username = "unknown", Base64Request = Csr("CN=unknown") });
            Assert.Equal(HttpStatusCode.Unauthorized, unknown.StatusCode);
            Assert.Equal("GUID not found", (string)Json(unknown)["Message"]);

            // With authentication.json removed, any Username is expected to get 401; the saved
            // text is written back so later tests still find the registered GUIDs.
            string registered = File.ReadAllText(Store + "authentication.json");
            File.Delete(Store + "authentication.json");
            Assert.Equal(HttpStatusCode.Unauthorized, Post("enroll/tlsclientcert", new { Username = "first", Base64Request = Csr("CN=first") }).StatusCode);
            File.WriteAllText(Store + "authentication.json", registered);
        }

        [Fact]
        public void Revoke_RevokesOnceAndValidatesRequest()
        {
            X509Certificate2 cert = Issue("enroll", new { Base64Request = Csr("CN=Carol"), CACertificateProfile = "User" });
            // IssuerDN is sent in X509Certificate2.Issuer form, "CN=TestCA", which the response is
            // expected to echo.
            JObject revoked = Json(Post("revoke", new { SerialNumber = cert.SerialNumber, IssuerDN = cert.Issuer, RevocationReasonId = 4 }));
            Assert.Equal("CN=TestCA", (string)revoked["IssuerDN"]);
            Assert.Equal(4, (int)revoked["RevocationReasonId"]);
            Assert.NotNull((DateTime?)revoked["RevocationDate"]);
            // A second revocation of the same serial is expected to give 500; the stub CA throws
            // InvalidOperationException for an already revoked row.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("revoke", new { SerialNumber = cert.SerialNumber, IssuerDN = cert.Issuer, RevocationReasonId = 4 }).StatusCode);
            // An unknown serial is expected to answer 200 with ErrorCode 3 instead of an HTTP
            // error.
            HttpResponseMessage unknown = Post("revoke", new { SerialNumber = "0BADBEEF", IssuerDN = cert.Issuer, RevocationReasonId = 4 });
            Assert.Equal(HttpStatusCode.OK, unknown.StatusCode);
            Assert.Equal(3, (int)Json(unknown)["ErrorCode"]);

            Assert.Equal("The request is null.", (string)Json(Post("revoke"))["Message"]);
            // An empty serial or an empty issuer is expected to give ErrorCode 1; reason 11, above
            // the highest RFC 5280 reason code 10, is expected to be refused.
            Assert.Equal(1, (int)Json(Post("revoke", new { SerialNumber = "", IssuerDN = "CN=TestCA" }))["ErrorCode"]);
            Assert.Equal(1, (int)Json(Post("revoke", new { SerialNumber = "01", IssuerDN = "" }))["ErrorCode"]);
            Assert.Equal("Wrong revocation reason.", (string)Json(Post("revoke", new { SerialNumber = "01", IssuerDN = "CN=TestCA", RevocationReasonId = 11 }))["Message"]);
        }

        [Fact]
        public void Status_ReportsReasonAndDate()
        {
            X509Certificate2 cert = Issue("enroll", new { Base64Request = Csr("CN=Dave"), CACertificateProfile = "User" });
            // The serial goes in lower case to check that lookup ignores case; the stub's
            // Normalize upper-cases and strips leading zeros before comparing.
            JObject valid = Json(Send(HttpMethod.Get, "status?serialNumber=" + cert.SerialNumber.ToLowerInvariant()));
            // -1 is expected for a certificate that is not revoked, with RevocationDate as JSON
            // null.
            Assert.Equal(-1, (int)valid["RevocationReasonId"]);
            Assert.Equal(JTokenType.Null, valid["RevocationDate"].Type);

            Post("revoke", new { SerialNumber = cert.SerialNumber, IssuerDN = cert.Issuer, RevocationReasonId = 1 });
            JObject revoked = Json(Send(HttpMethod.Get, "status?serialNumber=" + cert.SerialNumber));
            Assert.Equal(1, (int)revoked["RevocationReasonId"]);
            Assert.NotNull((DateTime?)revoked["RevocationDate"]);
        }

        [Fact]
        public void Crl_ListsRevokedSerials()
        {
            X509Certificate2 cert = Issue("enroll", new { Base64Request = Csr("CN=Erin"), CACertificateProfile = "User" });
            Post("revoke", new { SerialNumber = cert.SerialNumber, IssuerDN = cert.Issuer, RevocationReasonId = 5 });

            // The CRL is expected as raw DER; Verify throws when the signature does not match the
            // CA's public key, which fails the test.
            X509Crl crl = new X509CrlParser().ReadCrl(Send(HttpMethod.Get, "crl").Content.ReadAsByteArrayAsync().Result);
            crl.Verify(DotNetUtilities.FromX509Certificate(CaCertificate()).GetPublicKey());
            // X509Certificate2.SerialNumber is a hex string, so it is parsed in base 16 to find
            // the CRL entry.
            Assert.NotNull(crl.GetRevokedCertificate(new BigInteger(cert.SerialNumber, 16)));
        }

        [Fact]
        public void Query_FiltersEachWay()
        {
            // A fresh address makes the email query match only this certificate, so Single() fails
            // if any other row comes back.
            string email = Guid.NewGuid() + "@example.org";
            JObject issued = Json(Post("enroll", new
            {
                Base64Request = Csr("CN=Frank"),
                CACertificateProfile = "User",
                RequesterName = "frank",
                Validity = 5,
                SubjectAltNames = new[] { new { OID = "rfc822name", Value = email } },
            }));
            var cert = new X509Certificate2(Convert.FromBase64String((string)issued["Certificate"]));
            int id = (int)issued["RequestId"];
            // Dates become Unix milliseconds, the form the query parameters take; certificate
            // times have whole seconds, so the values are exact boundaries.
            long notBefore = (long)(cert.NotBefore.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
            long notAfter = (long)(cert.NotAfter.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;

            JObject row = (JObject)Json(Send(HttpMethod.Get, "query?email=" + email))["Certificates"].Single();
            Assert.Equal(cert.RawData, Convert.FromBase64String((string)row["Base64Certificate"]));
            Assert.Equal("frank", (string)row["RequesterName"]);
            Assert.Equal("User", (string)row["CertificateTemplateName"]);
            Assert.Equal(-1, (int)row["RevocationReason"]);
            Assert.True(Found("serialNumber=" + cert.SerialNumber, cert));
            // The tests expect the Before filters to include the boundary and the After filters to
            // exclude it: with notBefore = N, validBefore=N and validAfter=N-1000 find the
            // certificate, while validAfter=N does not.
            Assert.True(Found("validBefore=" + notBefore, cert));
            Assert.False(Found("validAfter=" + notBefore, cert));
            Assert.True(Found("validAfter=" + (notBefore - 1000), cert));
            Assert.True(Found("expireBefore=" + notAfter, cert));
            Assert.False(Found("expireAfter=" + notAfter, cert));
            Assert.True(Found("expireAfter=" + (notAfter - 1000), cert));
            // requestIDfrom with toID is expected to be an inclusive range: id-1..id contains the
            // new request, id+1..id+2 does not.
            Assert.True(Found("requestIDfrom=" + (id - 1) + "&toID=" + id, cert));
            Assert.False(Found("requestIDfrom=" + (id + 1) + "&toID=" + (id + 2), cert));
        }

        [Fact]
        public void Health_ReportsCaAndIssuesTestCertificate()
        {
            JObject health = Json(Send(HttpMethod.Get, "health"));
            Assert.Equal("CN=TestCA", (string)health["IssuerDN"]);
            Assert.Equal("CN=TestCA", (string)health["SubjectDN"]);
            Assert.True((bool)health["IsOk"]);
            // Without issueCert no test certificate is expected; with issueCert=true the API is
            // expected to issue one for CN=test from the same CA.
            Assert.Equal(JTokenType.Null, health["TestIssuedCertificate"].Type);

            JObject withCert = Json(Send(HttpMethod.Get, "health?issueCert=true"));
            var cert = new X509Certificate2(Convert.FromBase64String((string)withCert["TestIssuedCertificate"]));
            Assert.True((bool)withCert["IsOk"]);
            Assert.Equal("CN=test", cert.Subject);
            Assert.Equal("CN=TestCA", cert.Issuer);
        }

        [Fact]
        public void ClientCertificate_AuthenticatesRegisteredCallersOverHttps()
        {
            var body = new { Base64Request = Csr("CN=Henry"), CACertificateProfile = "User" };

            // Post carries Caller's certificate over https, so this call shows that the registered
            // caller is accepted.
            JObject issued = Json(Post("enroll", body));
            Assert.Equal((int)DispositionResult.Issued, (int)issued["DispositionResult"]);

            // Over https but without X-Client-Cert the call is expected to get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "https://localhost/enroll", body).StatusCode);
            // Over plain http even the valid certificate header is expected to get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "enroll", body, null, Caller).StatusCode);
            // A self-signed certificate whose subject is no registered GUID is expected to be
            // rejected as unauthenticated.
            HttpResponseMessage unregistered = Send(HttpMethod.Post, "https://localhost/revoke", new { }, null, Pem(SelfSigned("CN=unregistered")));
            Assert.Equal("The given certificate is unauthenticated.", (string)Json(unregistered)["Message"]);
            // Its CN is the enabled CallerGuid, but since it is self-signed its issuer is not the
            // CA, and the API is expected to answer "Issuer not match".
            HttpResponseMessage otherIssuer = Send(HttpMethod.Post, "https://localhost/enroll", body, null, Pem(SelfSigned("CN=" + CallerGuid)));
            Assert.Equal(HttpStatusCode.Unauthorized, otherIssuer.StatusCode);
            Assert.Equal("Issuer not match", (string)Json(otherIssuer)["Message"]);
        }

        private static HttpClient CreateClient()
        {
            var config = new HttpConfiguration();
            // Registers the same attribute routes as Application_Start does, without its Serilog
            // setup.
            WebApiConfig.Register(config);
            return new HttpClient(new HttpServer(config));
        }

        private static AsymmetricCipherKeyPair CreateKeys()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair();
        }

        private static HttpResponseMessage Send(HttpMethod method, string url, object body = null, string requestGuid = null, string clientCert = null)
        {
            var request = new HttpRequestMessage(method, url.StartsWith("https") ? url : "http://localhost:8080/" + url);
            request.Headers.Host = "localhost:8080";
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            if (requestGuid != null)
            {
                // The tests expect cacert to register a GUID sent in this header in
                // authentication.json.
                request.Headers.Add("RequestGuid", requestGuid);
            }

            if (clientCert != null)
            {
                // clientCert must already be URL-escaped, as Pem produces it.
                request.Headers.Add("X-Client-Cert", clientCert);
            }

            return Client.SendAsync(request).Result;
        }

        private static HttpResponseMessage Post(string url, object body = null)
        {
            return Send(HttpMethod.Post, "https://localhost/" + url, body, null, Caller);
        }

        private static string CreateCaller()
        {
            // Order matters: cacert registers the GUID as "0", Enable raises it to "1", and only
            // then can tlsclientcert issue. This runs during static initialisation while Caller is
            // still null, so the Post inside Issue sends no X-Client-Cert header.
            Send(HttpMethod.Get, "cacert", null, CallerGuid);
            Enable(CallerGuid);
            return Pem(Issue("enroll/tlsclientcert", new { Username = CallerGuid, Base64Request = Csr("CN=" + CallerGuid) }));
        }

        private static void Enable(string guid)
        {
            // Requires authentication.json to exist with a GuidList object; the JObject indexer
            // adds the GUID's entry or overwrites an existing one.
            JObject auth = JObject.Parse(File.ReadAllText(Store + "authentication.json"));
            auth["GuidList"][guid] = "1";
            File.WriteAllText(Store + "authentication.json", auth.ToString());
        }

        private static JObject Json(HttpResponseMessage response)
        {
            // A body that is not one JSON object throws here and fails the calling test.
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static string Csr(string subject)
        {
            var factory = new Asn1SignatureFactory("SHA256withRSA", Keys.Private);
            // Signed with Keys.Private so the CSR's signature verifies; null means the request
            // carries no attributes.
            return Convert.ToBase64String(new Pkcs10CertificationRequest(factory, new X509Name(subject), Keys.Public, null).GetEncoded());
        }

        private static X509Certificate2 Issue(string url, object body)
        {
            // A denied answer has no certificate, so the cast gives null and FromBase64String
            // throws, failing the test.
            return new X509Certificate2(Convert.FromBase64String((string)Json(Post(url, body))["Certificate"]));
        }

        private static X509Certificate2 CaCertificate()
        {
            return new X509Certificate2(Send(HttpMethod.Get, "cacert").Content.ReadAsByteArrayAsync().Result);
        }

        private static bool Found(string query, X509Certificate2 cert)
        {
            // Matches on the whole certificate in base64, so other certificates the query returns
            // do not count.
            return Json(Send(HttpMethod.Get, "query?" + query))["Certificates"]
                .Any(c => (string)c["Base64Certificate"] == Convert.ToBase64String(cert.RawData));
        }

        private static string Pem(X509Certificate2 cert)
        {
            // Escaped because PEM text has newlines, which an HTTP header value cannot carry.
            return Uri.EscapeDataString(PemUtil.ConvertCertToPem(cert.RawData));
        }

        private static X509Certificate2 SelfSigned(string subject)
        {
            // Self-issued with serial 1 and signed by Keys, so it never chains to the test CA; the
            // window of one day either side of now keeps it within its validity dates.
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(new X509Name(subject));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(Keys.Public);
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256withRSA", Keys.Private)).GetEncoded());
        }
    }
}
