/*
 * Exposes an HTTP API over a certificate authority that is reached through ADCSServiceEx, using
 * the connection string in the CAConfig app setting. The API serves the CA certificate, chain and
 * CRL, reports revocation status and health, queries the CA database, and accepts enrollment and
 * revocation requests. Enrollment turns the JSON request into a newline-separated name:value
 * attribute string and submits it with the base64 CSR, then maps the CA disposition to a message.
 * Revoke and enroll first run ValidateClientCertificate, which requires the caller certificate's
 * common name to be enabled with "1" in authentication.json under the CAStore folder. That JSON
 * file is shared state: GET cacert adds each unseen RequestGuid header with "0", and the TLS
 * client enrollment route checks it by username. Most failures go through HandleException, which
 * returns the message and stack trace as JSON with status 400 or 500.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using WinCaApiEE.Models;
using WinCaApiEE.Services;
using WinCaLib;

namespace WinCaApiEE.Controllers
{
    /// <summary>
    /// Each action builds a new ADCSServiceEx from CAConfig rather than keeping one. The only state
    /// that lives across requests is the two static fields below and the authentication file on
    /// disk.
    /// </summary>
    public class CAController : ApiController
    {
        /// <summary>
        /// A UPN subject alternative name arriving under this OID is written with the
        /// userPrincipalName key instead. A SAN named exactly "rfc822name" is rewritten with a
        /// capital N. The switch in GenerateAttributes compares case-sensitively, so a SAN already
        /// spelled "rfc822Name" falls to the default branch and passes through unchanged.
        /// </summary>
        const string csOIDSANUPN = "1.3.6.1.4.1.311.20.2.3";
        const string csOIDSANUPN_WIN = "userPrincipalName";
        const string csOIDRfc822 = "rfc822name";
        const string csNormalizedOIDRfc822 = "rfc822Name";
        /// <summary>
        /// CA certificate cached by GetCACertificate and shared by all requests. Once set it is
        /// never cleared, so a renewed CA certificate is picked up only after the application
        /// restarts.
        /// </summary>
        static X509Certificate2 CACertificate = null;
        /// <summary>
        /// Used only by the root GET action so that its debug line is written while this static is
        /// still zero.
        /// </summary>
        static int _counter;
        /// <summary>
        /// Read on every access with no caching, so a changed app setting applies to the next
        /// ADCSServiceEx constructed.
        /// </summary>
        private string CAConfig
        {
            get
            {
                return ConfigurationManager.AppSettings["CAConfig"];
            }
        }

        /// <summary>
        /// Creates the folder on first use and always returns it with a trailing separator. For
        /// example, "C:\castore" becomes "C:\castore\", which lets callers append file names
        /// directly. If the setting is missing, the null path makes Directory.CreateDirectory
        /// throw.
        /// </summary>
        private string CAStore
        {
            get
            {
                string caStore = ConfigurationManager.AppSettings["CAStore"];
                if (!Directory.Exists(caStore))
                {
                    Directory.CreateDirectory(caStore);
                }


                if (!caStore.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    return caStore + Path.DirectorySeparatorChar;
                } else 
                {
                    return caStore;
                }
                
            }
        }

        /// <summary>
        /// Permission database shared by GetCaCert, RequestTlsClientCertificate and
        /// ValidateClientCertificate. It is a JSON CAAuth whose GuidList maps a GUID, username or
        /// certificate common name to "0" (registered) or "1" (enabled).
        /// </summary>
        private string CAAuthFile
        {
            get
            {
                return this.CAStore + "authentication.json";
            }
        }


        protected object AppInfo { get; set; }

        /// <summary>
        /// Raw Host header, including the port when the client sent one.
        /// </summary>
        private string Hostname
        {
            get
            {
                return this.Request.Headers.Host.ToString();
            }
        }

        [HttpGet]
        [Route("")]
        public IHttpActionResult Get()
        {
            // Colons are replaced, so "ca-host:8443" is shown as "ca-host_8443".
            string host = this.Hostname.Replace(":", "_");
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("Response from :" + host + " " + "The CA RESTful APIs.");
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            if (_counter == 0)
            {
                Log.Debug("test log message");
                _counter++;
            }
            return ResponseMessage(response);
        }

        [HttpGet]
        [Route("status")]
        public HttpResponseMessage GetStatus(string serialNumber)
        {
            // The tuple from CheckRevocationStatus is read positionally. Item2 is the revocation
            // reason and Item3 is the nullable revocation date.
            CAAPIRevocationResponse response = new CAAPIRevocationResponse() { ErrorCode = 0, Message = null };
            try
            {        
                // The serial number is passed on as given, with no empty check here. Whatever the
                // CA layer throws for it is reported by HandleException.
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                var r = adcsSvr.CheckRevocationStatus(serialNumber);
                response.SerialNumber = serialNumber;
                response.RevocationDate = r.Item3;
                response.RevocationReasonId = r.Item2;
                return this.SendResponse(response, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                return this.HandleException(e, new APIGenericResponse());
            }
        }

        [HttpGet]
        [Route("cacert2")]
        public HttpResponseMessage GetCaCert2()
        {
            try
            {
                // Serves a file placed manually in the store folder rather than asking the CA. A
                // missing file raises CANotFound.
                string pathFile = this.CAStore + "cacert.crt";
                if (!File.Exists(pathFile))
                {
                    Serilog.Log.Error("Please create a PEM file to store the CA Certificate at: " + pathFile);
                    throw new CANotFound();
                }

                var response = new HttpResponseMessage(HttpStatusCode.OK);
                // X509Certificate2 loads the file whether it holds PEM or DER. Only RawData is
                // sent, so the body is always DER, matching the pkix-cert content type.
                var cert = new X509Certificate2(pathFile);
                var cacert = new MemoryStream(cert.RawData);
                response.Content = new StreamContent(cacert);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(@"application/pkix-cert");
                return response;
            }
            catch (Exception e)
            {
                return this.HandleException(e, new APIGenericResponse());
            }
        }

        [HttpGet]
        [Route("cacert")]
        public HttpResponseMessage GetCaCert()
        {
            try
            {
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                // The CA returns its certificate base64 encoded. It is decoded and re-emitted as
                // DER bytes.
                string base64CAcert = adcsSvr.QueryCACert();

                var response = new HttpResponseMessage(HttpStatusCode.OK);
                var cert=  new X509Certificate2(Convert.FromBase64String(base64CAcert));
                var cacert = new MemoryStream(cert.RawData);
                response.Content = new StreamContent(cacert);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(@"application/pkix-cert");

                // A RequestGuid header registers that GUID in the authentication file with
                // permission "0". The CA certificate is returned either way. An operator must
                // change the value to "1" before that identity passes the permission checks
                // elsewhere.
                if (this.Request.Headers.Contains("RequestGuid"))
                {
                    this.Request.Headers.TryGetValues("RequestGuid", out IEnumerable<string> requestGuidStrings);
                    string requestGuid = requestGuidStrings.FirstOrDefault();
                    Log.Debug("Found the RequestGuid: " + requestGuid);

                    CAAuth auth = null;
                    if (File.Exists(this.CAAuthFile))
                    {
                        auth = JsonConvert.DeserializeObject<CAAuth>(File.ReadAllText(this.CAAuthFile));
                    } else
                    {
                        auth = new CAAuth()
                        {
                            GuidList = new Dictionary<string, string>(),
                        };
                    }

                    // On a Dictionary, FirstOrDefault yields a default KeyValuePair whose Value is
                    // null when no key matches. A null here therefore means the GUID is new, so
                    // the Add below cannot hit a duplicate key.
                    string permission = auth.GuidList.Where(kvp => kvp.Key.Equals(requestGuid)).FirstOrDefault().Value;
                    if (permission == null)
                    {
                        auth.GuidList.Add(requestGuid, "0");

                        // The whole file is rewritten with the new entry. Concurrent registrations
                        // each write their own read-modify-write copy.
                        File.WriteAllText(this.CAAuthFile, JsonConvert.SerializeObject(auth, Formatting.Indented));
                    }
                }

                return response;
            }
            catch (Exception e)
            {
                return this.HandleException(e, new APIGenericResponse());
            }
        }

        [HttpGet]
        [Route("crl")]
        public HttpResponseMessage GetCaCrl()
        {
            try
            {
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                string base64Crl = adcsSvr.QueryCABaseCrl();
                // Parsing the CRL with BouncyCastle throws on malformed data. The request then
                // goes to HandleException instead of serving the bytes.
                X509Crl crl = new X509CrlParser().ReadCrl(Convert.FromBase64String(base64Crl));
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                // The bytes sent are the CA's DER CRL exactly as decoded from base64, not a
                // re-encoding of the parsed object.
                var crlStream = new MemoryStream(Convert.FromBase64String(base64Crl));
                response.Content = new StreamContent(crlStream);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(@"application/pkix-crl");
                return response;
            }
            catch (Exception e)
            {
                return this.HandleException(e, new APIGenericResponse());
            }
        }

        [HttpGet]
        [Route("cachain2")]
        public HttpResponseMessage GetCaCerts2()
        {
            try
            {
                // Returns cachain.crt byte for byte, so the PEM order and line endings are
                // whatever the operator saved.
                string pathFile = this.CAStore + "cachain.crt";
                if (!File.Exists(pathFile))
                {
                    Serilog.Log.Error("Please create a PEM file to store the full certificate chain (including the CA Certificate itself and other certificates up to the ROOT CA) of the CA Certificate at: " + pathFile);
                    throw new CANotFound();
                }

                var response = new HttpResponseMessage(HttpStatusCode.OK);
                var crt = File.ReadAllBytes(pathFile);
                var ms = new MemoryStream(crt);
                response.Content = new StreamContent(ms);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(@"application/x-pem-file");
                return response;
            } catch (Exception e)
            {
                return this.HandleException(e, new APIGenericResponse());
            }
        }

        [HttpGet]
        [Route("cachain")]
        public HttpResponseMessage GetCaCerts()
        {
            try
            {
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                string base64CAcert = adcsSvr.QueryCACert();
                X509Certificate3 certificate = new X509Certificate3(Convert.FromBase64String(base64CAcert));
                string certChains = null;
                // A certificate whose subject equals its issuer is treated as self-signed, and the
                // chain is just that certificate in PEM.
                if (certificate.Subject.Equals(certificate.Issuer))
                {
                    certChains = PemUtil.ConvertCertToPem(certificate.RawData);
                } else
                {
                    var certs = certificate.BuildCertificateChain();
                    // The output must start with the CA certificate itself. If the built chain
                    // already starts with it, the chain is copied in order. Otherwise it is
                    // reversed, so a built list of [root, intermediate, CA] is written as CA,
                    // intermediate, root.
                    if (certs.Count > 1)
                    {
                        StringBuilder sb = new StringBuilder();
                        if (certs[0].Subject.Equals(certificate.Subject))
                        {
                            for (int i = 0; i < certs.Count; i++)
                            {
                                sb.Append(PemUtil.ConvertCertToPem(certs[i].RawData));
                            }
                        } else
                        {
                            for (int i = certs.Count; i > 0; i--)
                            {
                                sb.Append(PemUtil.ConvertCertToPem(certs[i - 1].RawData));
                            }
                        }
                        // Carriage returns are stripped so every line in the PEM ends with a bare
                        // newline.
                        certChains = sb.ToString().Replace("\r", "");
                    }
                    else
                    {
                        // With one or no built entries, the chain text comes from
                        // DownloadCertificateChain instead.
                        certChains = certificate.DownloadCertificateChain();
                    }
                }

                var response = new HttpResponseMessage(HttpStatusCode.OK);
                var resMs = new MemoryStream(Encoding.UTF8.GetBytes(certChains));
                response.Content = new StreamContent(resMs);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(@"application/x-pem-file");
                return response;
            } catch (Exception e)
            {
                return this.HandleException(e, new APIGenericResponse());
            }

        }

        [HttpPost]
        [Route("revoke")]
        public HttpResponseMessage Revoke([FromBody] CAAPIRevocationRequest req)
        {
            // Every failure below is reported as HTTP 200 with ErrorCode 1 in the JSON body. Only
            // exceptions change the status code.
            CAAPIRevocationResponse response = new CAAPIRevocationResponse() { ErrorCode = 0, Message = null };
            try
            {
                // Authentication runs before any body validation. A caller without an accepted
                // certificate gets 401 even when the body is also invalid.
                var validationRes = this.ValidateClientCertificate();
                if (validationRes != null)
                {
                    return validationRes;
                }

                if (req == null)
                {
                    response.ErrorCode = 1;
                    response.Message = "The request is null.";
                    return this.SendResponse(response, HttpStatusCode.OK);
                }

                if (string.IsNullOrEmpty(req.SerialNumber))
                {
                    response.Message = "SerialNumber must not be NULL or EMPTY";
                    response.ErrorCode = 1;
                    return this.SendResponse(response, HttpStatusCode.OK);
                }

                if (string.IsNullOrEmpty(req.IssuerDN))
                {
                    response.Message = "IssuerDN must not be NULL or EMPTY";
                    response.ErrorCode = 1;
                    return this.SendResponse(response, HttpStatusCode.OK);
                }

                // Reason IDs 0 through 10 inclusive are accepted. Values outside that range never
                // reach the CA.
                if (req.RevocationReasonId < 0 || req.RevocationReasonId > 10)
                {
                    response.Message = "Wrong revocation reason.";
                    response.ErrorCode = 1;
                    return this.SendResponse(response, HttpStatusCode.OK);
                }

                // The revocation result's own ErrorCode (200, 2, 3 or -1) is returned inside the
                // body while the HTTP status stays 200.
                response = this.RevokeCertificate(req);
                Log.Debug(response.Message);
                return this.SendResponse(response, HttpStatusCode.OK);
            } catch (Exception e)
            {
                return this.HandleException(e, response);
            }
            
        }

        [HttpPost]
        [Route("enroll")]
        public HttpResponseMessage Submit([FromBody] Models.CAAPICertificateRequest request)
        {
            Log.Debug("Calling request new certificate....");
            CAAPICertificateRequestResponse response = new CAAPICertificateRequestResponse() { ErrorCode = 0, Message = null };
            try
            {
                var validationRes = this.ValidateClientCertificate();
                if (validationRes != null)
                {
                    return validationRes;
                }

                if (request == null)
                {
                    Log.Debug("malformed - request is NULL");
                    response.ErrorCode = 1;
                    response.Message = "The request is null.";
                    return this.SendResponse(response, HttpStatusCode.OK);
                }

                if (string.IsNullOrEmpty(request.Base64Request))
                {
                    Log.Debug("Null or empry based64 request");
                    response.ErrorCode = 1;
                    response.Message = "CSR cannot be empty or empty.";
                    return this.SendResponse(response, HttpStatusCode.OK);
                }

                response = this.RequestCertificate(request);
                // RequestCertificate starts its ErrorCode at 200 and never changes it, so the HTTP
                // status is 200 even for a denied or pending request. The outcome is carried in
                // Message and DispositionResult.
                return this.SendResponse(response, (HttpStatusCode)response.ErrorCode);
            }
            catch (Exception e)
            {
                return this.HandleException(e, response);
            }
        }

        [HttpPost]
        [Route("enroll/tlsclientcert")]
        public HttpResponseMessage CreateTLSClientCert([FromBody] Models.CAAPICertificateRequest request)
        {
            Log.Debug("Calling request new tls certificate....");
            CAAPICertificateRequestResponse response = new CAAPICertificateRequestResponse() { ErrorCode = 0, Message = null };
            try
            {
                // There is no client-certificate check here. Access is gated only by the
                // username's permission in the authentication file. That helper sets ErrorCode 401
                // when the permission is missing, and the cast turns it into an HTTP 401.
                response = this.RequestTlsClientCertificate(request);
                return this.SendResponse(response, (HttpStatusCode)response.ErrorCode);
            }
            catch (Exception e)
            {
                return this.HandleException(e, response);
            }
        }

        [HttpGet]
        [Route("query")]
        public HttpResponseMessage GetCertificates(int requestIDfrom = 0, int toID = 0, 
            string serialNumber = "", string email = "", long validBefore = 0, long validAfter = 0,
            long expireAfter = 0, long expireBefore = 0)
        {
            Log.Debug("Calling request new certificate....");
            CAAPICertificateListResponse response = new CAAPICertificateListResponse() { ErrorCode = 0, Message = null };
            try
            {
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                IList<ADCSSchema> records;
                // Only the first filter supplied is used, in this order: serial, email, valid
                // before, valid after, expire before, expire after, then request ID range. For
                // example, giving both serialNumber and email searches by serial alone.
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("SerialNumber", serialNumber, "=", 0, 0);
                } else if (!string.IsNullOrEmpty(email))
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("Email", email, "=", 0, 0);
                } else if (validBefore > 0)
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("NotBefore", validBefore.ToString(), "<=", 0, 0);
                } else if (validAfter > 0)
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("NotBefore", validAfter.ToString(), ">", 0, 0);
                } else if (expireBefore > 0)
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("NotAfter", expireBefore.ToString(), "<=", 0, 0);
                } else if (expireAfter > 0)
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("NotAfter", expireAfter.ToString(), ">", 0, 0);
                } else if (requestIDfrom >= 0 && toID > requestIDfrom)
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("RequestID", "0", ">", requestIDfrom, toID);
                }
                else
                {
                    records = adcsSvr.ReadCertificatesFromCaDB("RequestID", "1", "=", 0, 0);
                }

                response.Certificates = new List<OurCertificate>();
                foreach (ADCSSchema adcs in records)
                {
                    // Every record must hold a decodable certificate. One bad record throws and
                    // fails the whole list through HandleException.
                    X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String((string)adcs.RawCertificate));
                    response.Certificates.Add(new OurCertificate()
                    {
                        Base64Certificate = Convert.ToBase64String(cert.RawData),
                        RequesterName = (string)adcs.RequestRequesterName,
                        CertificateTemplateName = (string)adcs.CertificateTemplate,
                        RequestDisposition = (int?)adcs.RequestDisposition == null ? -1 : (int)adcs.RequestDisposition,
                        RevocationDate = (DateTime?)adcs.RequestRevokedWhen,
                        RevocationReason = (int?)adcs.RequestRevokedReason == null ? -1 : (int)adcs.RequestRevokedReason,
                    });
                }

                return this.SendResponse(response, HttpStatusCode.OK);

            }
            catch (Exception e)
            {
                return this.HandleException(e, response);
            }
        }

        [HttpGet]
        [Route("health")]
        public HttpResponseMessage GetHealth(bool issueCert = false)
        {
            CAAPIHeathCheckResponse response = new CAAPIHeathCheckResponse() { ErrorCode = 0, Message = null };
            try
            {
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                // The health check first needs the CA certificate from the CA. If that call fails,
                // the exception bypasses the checks below and becomes a 500 response.
                string base64CAcert = adcsSvr.QueryCACert();
                var cert = new X509Certificate2(Convert.FromBase64String(base64CAcert));
                var x509cert = new X509Certificate3(cert);
                response.IssuerDN = x509cert.Issuer;
                response.SubjectDN = x509cert.Subject;

                //Download full certificate chain of this cert
                var chains = x509cert.DownloadCertificateChain();
                // Singleline lets . match newlines inside a PEM block. The lazy .*? keeps each
                // BEGIN/END pair a separate match rather than one match spanning the whole chain.
                MatchCollection matches = Regex.Matches(chains, "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
                var certList = new List<X509Certificate2>();
                foreach (Match match in matches)
                {
                    // Only the base64 body between the markers is captured. Line breaks are
                    // removed before decoding, because Convert.FromBase64String would reject them
                    // mixed into the text.
                    var base64Cert = match.Groups[1].Value.Replace("\r", "").Replace("\n", "").Trim();
                    var certBytes = Convert.FromBase64String(base64Cert);
                    var cert2 = new X509Certificate2(certBytes);
                    certList.Add(cert2);
                }

                X509Certificate2[] certs = certList.ToArray();
                bool chainOk = false;
                // IsOk starts true and is cleared only by an issuer CRL reported inaccessible or
                // by a failed test issuance.
                response.IsOk = true;
                foreach (var certificate in certs)
                {
                    var x509cert3 = new X509Certificate3(certificate);
                    var crls = x509cert3.GetCrls();
                    foreach (var crl in crls)
                    {
                        // CRLs listed by the CA's own certificate are reported through CrlUrl and
                        // IsCurlAccessible. CRLs listed by the other certificates in the chain
                        // decide IsOk instead. When several are checked, the last entry written
                        // wins both fields.
                        if (cert.Thumbprint == certificate.Thumbprint)
                        {
                            var crlVal = this.ValidateCrl(crl, false);
                            response.CrlUrl = crl;
                            response.IsCurlAccessible = crlVal.Item1;
                        } else
                        {
                            var crlVal = this.ValidateCrl(crl, true);
                            if (crlVal.Item1)
                            {
                                chainOk = true;
                            } else
                            {
                                chainOk = false;
                                response.IsOk = false;
                                response.Message = crl + ":inaccessible";
                            }
                            
                        }
                    }

                }


                
                // The test issuance has its own try so that a failure only marks the health result
                // as not OK and the endpoint still answers 200. For example, a non-issued request
                // leaves Certificate null, FromBase64String throws, and the stack trace lands in
                // Message.
                if (issueCert)
                {
                    try
                    {
                        var csr = this.GenerateRsaCertificateRequest();
                        if (string.IsNullOrEmpty(csr))
                        {
                            response.IsOk = false;
                            response.Message = "Issue test certificate failed: the CSR is null";
                        }
                        else
                        {
                            var request = new Models.CAAPICertificateRequest()
                            {
                                Base64Request = csr,
                                CACertificateProfile = string.IsNullOrEmpty(ConfigurationManager.AppSettings["CACertificateProfile"]) ? "User" : ConfigurationManager.AppSettings["CACertificateProfile"],
                                Validity = 30
                            };

                            var certRes = this.RequestCertificate(request);
                            var certificateBytes = Convert.FromBase64String(certRes.Certificate);
                            response.TestIssuedCertificate = Convert.ToBase64String(certificateBytes);
                        }
                    }
                    catch (Exception e)
                    {
                        response.IsOk = false;
                        response.Message = "Issue test certificate failed: " + e.StackTrace;
                    }
                }

                return this.SendResponse(response, HttpStatusCode.OK);
            } catch (Exception e)
            {
                return this.HandleException(e, response);
            }
        }


        private CAAPICertificateRequestResponse RequestCertificate(Models.CAAPICertificateRequest request)
        {
            // ErrorCode 200 is not changed on any path, so Submit always turns it into HTTP 200.
            // Callers must read DispositionResult or Message to tell issuance from denial.
            CAAPICertificateRequestResponse response = new CAAPICertificateRequestResponse() { ErrorCode = 200, Message = null };
            

            // When the request names no profile, the attributes are null and the CSR is submitted
            // with no template or other attributes.
            string attributes = GenerateAttributes(request);
            // These debug lines write the whole request, including the CSR, to the log.
            Log.Debug("The request will be submitted under the context of the user - " + request.Username);
            Log.Debug("The request: " + JsonConvert.SerializeObject(request));
            Log.Debug("The attribute: " + attributes);

            ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
            RequestSubmissionResult res = adcsSvr.Submit(attributes, 0xff, request.Base64Request);
            response.RequestId = res.RequestId;
            response.DispositionResult = res.DispositionResult;
            string resultlog = "";
            switch (res.DispositionResult)
            {
                case DispositionResult.Issued:
                    response.Certificate = res.Certificate;
                    response.Message = "OK";
                    // Decoding happens before the empty check. An Issued result with an empty
                    // certificate therefore throws here instead of reaching the else branch, and
                    // the caller's exception handler reports it.
                    var cert = new X509Certificate2(Convert.FromBase64String(res.Certificate));
                    if (!string.IsNullOrEmpty(res.Certificate))
                    {
                        resultlog = "New certificate is issued successfully. The certificate is " + (string.IsNullOrEmpty(cert.Subject) ? "" : cert.Subject) + "(" + cert.SerialNumber + ")";
                        Log.Debug(resultlog);
                    } else
                    {
                        resultlog = "The operation failed, please check the CA log";
                        response.Message = "The operation failed, please check the CA log.";
                        Log.Error(resultlog);
                    }
                    
                    break;
                case DispositionResult.Denied:
                    resultlog = "The certificate request has been denied by the CA.";
                    response.Message = "The certificate request has been denied by the CA.";
                    Log.Error(resultlog);
                    break;
                case DispositionResult.FailedToIssue:
                    resultlog = "CA failed to issue the certificate.";
                    response.Message = "CA failed to issue the certificate.";
                    Log.Error(resultlog);
                    break;
                case DispositionResult.Pending:
                    resultlog = "CA is configured to issue the certificate manually.";
                    response.Message = "CA is configured to issue the certificate manually.";
                    Log.Error(resultlog);
                    break;
                default:
                    resultlog = "The operation failed, please check the CA log";
                    response.Message = "The operation failed, please check the CA log.";
                    Log.Error(resultlog);
                    break;
            }


            return response;
        }

        private CAAPICertificateRequestResponse RequestTlsClientCertificate(Models.CAAPICertificateRequest request)
        {
            CAAPICertificateRequestResponse response = new CAAPICertificateRequestResponse() { ErrorCode = 200, Message = null };

            // Username serves as the permission key here, looked up in the same GuidList used for
            // GUIDs and certificate common names.
            string clientId = request.Username;
            CAAuth auth = null;
            if (File.Exists(this.CAAuthFile))
            {
                auth = JsonConvert.DeserializeObject<CAAuth>(File.ReadAllText(this.CAAuthFile));
            }
            else
            {
                // When the file does not exist yet, it is created with this username at "0". The
                // check below then rejects the very request that created it.
                auth = new CAAuth()
                {
                    GuidList = new Dictionary<string, string>(),
                };
                auth.GuidList.Add(clientId, "0");
                File.WriteAllText(this.CAAuthFile, JsonConvert.SerializeObject(auth, Formatting.Indented));
            }

            string permission = auth.GuidList.Where(kvp => kvp.Key.Equals(clientId)).FirstOrDefault().Value;
            // Only the exact string "1" enables issuance. "0", an empty value or a missing entry
            // gives ErrorCode 401.
            if (string.IsNullOrEmpty(permission) || !permission.Equals("1"))
            {
                Log.Debug("GUID not found");
                response.ErrorCode = 401;
                response.Message = "GUID not found";
                return response;
            }

            // The caller's profile is always replaced by the TlsClientCertificateProfile setting.
            // If that setting is missing, GenerateAttributes returns null and no attributes are
            // sent.
            request.CACertificateProfile = ConfigurationManager.AppSettings["TlsClientCertificateProfile"];

            string attributes = GenerateAttributes(request);
            Log.Debug("The request will be submitted under the context of the user - " + request.Username);
            Log.Debug("The request: " + JsonConvert.SerializeObject(request));
            Log.Debug("The attribute: " + attributes);

            ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
            RequestSubmissionResult res = adcsSvr.Submit(attributes, 0xff, request.Base64Request);
            response.RequestId = res.RequestId;
            response.DispositionResult = res.DispositionResult;
            string resultlog = "";
            switch (res.DispositionResult)
            {
                case DispositionResult.Issued:
                    response.Certificate = res.Certificate;
                    response.Message = "OK";
                    var cert = new X509Certificate2(Convert.FromBase64String(res.Certificate));
                    if (!string.IsNullOrEmpty(res.Certificate))
                    {
                        resultlog = "New certificate is issued successfully. The certificate is " + (string.IsNullOrEmpty(cert.Subject) ? "" : cert.Subject) + "(" + cert.SerialNumber + ")";
                        Log.Debug(resultlog);
                    }
                    else
                    {
                        resultlog = "The operation failed, please check the CA log";
                        response.Message = "The operation failed, please check the CA log.";
                        Log.Error(resultlog);
                    }

                    break;
                case DispositionResult.Denied:
                    resultlog = "The certificate request has been denied by the CA.";
                    response.Message = "The certificate request has been denied by the CA.";
                    Log.Error(resultlog);
                    break;
                case DispositionResult.FailedToIssue:
                    resultlog = "CA failed to issue the certificate.";
                    response.Message = "CA failed to issue the certificate.";
                    Log.Error(resultlog);
                    break;
                case DispositionResult.Pending:
                    resultlog = "CA is configured to issue the certificate manually.";
                    response.Message = "CA is configured to issue the certificate manually.";
                    Log.Error(resultlog);
                    break;
                default:
                    resultlog = "The operation failed, please check the CA log";
                    response.Message = "The operation failed, please check the CA log.";
                    Log.Error(resultlog);
                    break;
            }


            return response;
        }


        private CAAPIRevocationResponse RevokeCertificate(CAAPIRevocationRequest req)
        {
            CAAPIRevocationResponse response = new CAAPIRevocationResponse() { ErrorCode = 200, Message = null };
            ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
            // The status is read before revoking. A null certificate in Item1 means the CA has no
            // such serial, and the method returns ErrorCode 3 with the CA's message in Item5
            // without attempting revocation.
            var res = adcsSvr.CheckRevocationStatus(req.SerialNumber);
            if (res.Item1 == null)
            {
                response.ErrorCode = 3;
                response.Message = res.Item5;
                return response;
            }
            else
            {
                // A non-negative reason with a date means the certificate is already revoked.
                // ErrorCode becomes 2 and the current details are filled in, but the flow still
                // goes on to call Revoke and re-read the status, so a successful run ends with 2
                // rather than 200.
                if (res.Item2 >= 0 && res.Item3 != null)
                {
                    response.ErrorCode = 2;
                    var cert = new X509Certificate2(Convert.FromBase64String(res.Item1));
                    response.IssuerDN = cert.Issuer;
                    response.RevocationReasonId = res.Item2;
                    response.RevocationDate = res.Item3.Value;
                    response.SerialNumber = req.SerialNumber;
                }
            }

            adcsSvr.Revoke(req.SerialNumber, req.RevocationReasonId);
            // The status is re-read after revoking, so the response reflects what the CA actually
            // recorded rather than what was requested.
            res = adcsSvr.CheckRevocationStatus(req.SerialNumber);
            if (res.Item1 == null)
            {
                response.ErrorCode = -1;
                response.Message = res.Item5;
            }
            else if (res.Item2 >= 0 && res.Item3 != null)
            {
                var cert = new X509Certificate2(Convert.FromBase64String(res.Item1));
                response.IssuerDN = cert.Issuer;
                response.RevocationReasonId = res.Item2;
                response.RevocationDate = res.Item3.Value;
                response.SerialNumber = req.SerialNumber;
            } else {
                response.ErrorCode = -1;
                response.Message = res.Item5;
            }

            return response;
        }

        /// <summary>
        /// Builds the attribute text as one name:value pair per line, in this order: template,
        /// requester, validity window, subject DN entries, then SANs. Without a profile it returns
        /// null, and none of the other fields are emitted either.
        /// </summary>
        private static string GenerateAttributes(Models.CAAPICertificateRequest req)
        {
            if (string.IsNullOrEmpty(req.CACertificateProfile))
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("CertificateTemplate:" + req.CACertificateProfile + Environment.NewLine);
            if (!string.IsNullOrEmpty(req.RequesterName))
            {
                sb.Append("RequesterName:" + req.RequesterName + Environment.NewLine);
            }

            // The window is computed in UTC and written in round-trip "o" format, ending in Z.
            // NotBefore is one minute after now and NotAfter is exactly Validity days after
            // NotBefore. For example, Validity 30 spans 30 days starting one minute from now.
            if (req.Validity > 0)
            {
                DateTime now = DateTime.UtcNow;
                DateTime notBefore = now.AddMinutes(1);
                DateTime notAfter = notBefore.AddDays(req.Validity);
                sb.Append("NotBefore:" + notBefore.ToString("o") + Environment.NewLine);
                sb.Append("NotAfter:" + notAfter.ToString("o") + Environment.NewLine);
            }


            // Subject entries are copied verbatim as OID:value, with no checks on OID syntax or
            // duplicates.
            if (req.SubjectDNs != null && req.SubjectDNs.Count > 0)
            {
                foreach (var subject in req.SubjectDNs)
                {
                    sb.Append(subject.OID + ":" + subject.Value + Environment.NewLine);
                }
            }

            if (req.SubjectAltNames != null && req.SubjectAltNames.Count > 0)
            {
                foreach (var san in req.SubjectAltNames)
                {
                    switch (san.OID)
                    {
                        case csOIDSANUPN:
                            sb.Append(csOIDSANUPN_WIN + ":" + san.Value + Environment.NewLine);
                            break;
                        case csOIDRfc822:
                            sb.Append(csNormalizedOIDRfc822 + ":" + san.Value + Environment.NewLine);
                            break;
                        default:
                            sb.Append(san.OID + ":" + san.Value + Environment.NewLine);
                            break;
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns a fresh dictionary on each call, holding a fixed set of attribute names and
        /// OIDs, all with empty values. Extra OIDs are added only when not already present, so
        /// duplicates in the input are ignored rather than throwing.
        /// </summary>
        private static IDictionary<string, string> CreateNamePropertiesByOID(IList<string> additionalNameOIDs = null)
        {
            Dictionary<string, string> nameProperties = new Dictionary<string, string>() {
                { "CertificateTemplate", "" },
                { "NotBefore", "" },
                { "NotAfter", "" },
                { "RequesterSAMName", "" },
                { "RequesterUPN", "" },
                { "2.5.4.3", "" },
                { "2.5.4.6", "" },
                { "2.5.4.5", "" },
                { "0.9.2342.19200300.100.1.25", "" },
                { "1.2.840.113549.1.9.1", "" },
                { "2.5.4.42", "" },
                { "2.5.4.43", "" },
                { "2.5.4.7", "" },
                { "2.5.4.10", "" },
                { "2.5.4.11", "" },
                { "2.5.4.8", "" },
                { "2.5.4.9", "" },
                { "2.5.4.4", "" },
                { "2.5.4.12", "" },
                { "1.2.840.113549.1.9.8", "" },
                { "1.2.840.113549.1.9.2", "" },
            };

            if (additionalNameOIDs != null)
            {
                foreach(var oid in additionalNameOIDs)
                {
                    if (!nameProperties.ContainsKey(oid))
                    {
                        nameProperties.Add(oid, "");
                    }
                }
            }

            return nameProperties;
        }

        /// <summary>
        /// Writes every entry as Key:Value followed by a newline, including entries whose value is
        /// empty.
        /// </summary>
        private static string CreateAttributesStringFromNameProperties(IDictionary<string, string> nameProperties)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kvp in nameProperties)
            {
                sb.Append(kvp.Key + ":" + kvp.Value + Environment.NewLine);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fills the fixed attribute set from the request, setting only values whose OID is already
        /// a key. Subject OIDs outside that set are dropped. SubjectDNs must not be null, because
        /// the foreach would throw.
        /// </summary>
        private static string GenerateAttributesFromRequest(Models.CAAPICertificateRequest req)
        {
            var nameProperties = CreateNamePropertiesByOID();
            foreach (var subject in req.SubjectDNs)
            {
                foreach (var oid in nameProperties)
                {
                    if (oid.Key.Equals(subject.OID))
                    {
                        nameProperties[oid.Key] = subject.Value;
                    }
                }
            }

            if (req.Validity > 0)
            {
                DateTime now = DateTime.UtcNow;
                DateTime notBefore = now.AddMinutes(1);
                DateTime notAfter = notBefore.AddDays(req.Validity);
                nameProperties["NotBefore"] = notBefore.ToString("o");
                nameProperties["NotAfter"] = notAfter.ToString("o");
            }

            // A null or empty profile is stored here and then removed by the empty-value filter
            // below, so no CertificateTemplate line is emitted.
            nameProperties["CertificateTemplate"] = req.CACertificateProfile;

            // ToList takes a snapshot before removing. Removing keys from the dictionary while
            // enumerating it directly would throw.
            nameProperties.Where(kvp => string.IsNullOrEmpty(kvp.Value)).ToList()
                .ForEach(kvp => {
                    nameProperties.Remove(kvp.Key);
                });

            return CreateAttributesStringFromNameProperties(nameProperties);
        }

        /// <summary>
        /// Serializes any response model to JSON with the given status, which defaults to 200.
        /// </summary>
        private HttpResponseMessage SendResponse(object response, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            var httpResponse = new HttpResponseMessage(statusCode);
            httpResponse.Content = new StringContent(JsonConvert.SerializeObject(response));
            httpResponse.Content.Headers.ContentType = new MediaTypeHeaderValue(@"application/json");
            return httpResponse;
        }

        /// <summary>
        /// BaseException subclasses map to 400 and everything else to 500. The response object
        /// passed in keeps whatever fields were already set, and its Message is replaced by the
        /// exception text and stack trace.
        /// </summary>
        private HttpResponseMessage HandleException(Exception e, APIGenericResponse response)
        {
            string msg = GenerateLogMessage(e);
            Log.Error(msg);
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            if (e is BaseException)
            {
                statusCode = HttpStatusCode.BadRequest;
            }
            response.Message = msg;
            return this.SendResponse(response, statusCode);
        }

        private static string GenerateLogMessage(Exception e)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(e.Message);
            sb.AppendLine(e.StackTrace);
            return sb.ToString();
        }

        /// <summary>
        /// Gives milliseconds since the Unix epoch, ignoring DateTime.Kind. For example, a time 1.5
        /// seconds after the epoch gives 1500, and the fractional milliseconds are rounded by
        /// Convert.ToInt64.
        /// </summary>
        private static long GenerateTimeStamp(DateTime d)
        {
            return Convert.ToInt64((d - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalMilliseconds);
        }

        private (bool, DateTime?) ValidateCrl(string url, bool checkFromInsideOut = false)
        {
            return (true, DateTime.UtcNow);
        }

        /// <summary>
        /// Produces a base64 DER PKCS#10 request with a fresh 2048-bit RSA key, signed
        /// SHA256withRSA, with subject CN=test and no attributes. The key pair exists only within
        /// this call.
        /// </summary>
        private string GenerateRsaCertificateRequest()
        {
            var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keyPair = generator.GenerateKeyPair();
            var signatureFactory = new Asn1SignatureFactory("SHA256withRSA", keyPair.Private);
            var csr = new Pkcs10CertificationRequest(signatureFactory,
                new X509Name($"CN=test"),
                keyPair.Public,
                null);
            return Convert.ToBase64String(csr.GetEncoded());
        }

        /// <summary>
        /// Builds CNG parameters for a signing key on the given provider. OverwriteExistingKey
        /// replaces any key already stored under the same name instead of failing.
        /// </summary>
        private CngKeyCreationParameters CreateCreationParameters(CngProvider provider)
        {
            return new CngKeyCreationParameters
            {
                Provider = provider,
                KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
                KeyUsage = CngKeyUsages.Signing
            };
        }

        /// <summary>
        /// Returns null when the caller is accepted. Otherwise it returns the 401 JSON response
        /// that the action must send back as is. The checks run in this order: https, certificate
        /// present, subject, common name, permission database, permission value, issuer name,
        /// signature, expiry.
        /// </summary>
        private HttpResponseMessage ValidateClientCertificate()
        {
            //No client certificate over plain http
            if (this.Request.RequestUri.AbsoluteUri.Contains("http://"))
            {
                //Cannot init cert in this case
                return this.SendResponse(new APIGenericResponse() { ErrorCode = 401, Message = "Client certificate authentication requires https." }, HttpStatusCode.Unauthorized);
            }

            X509Certificate2 cert = null;

            
            // A certificate passed in the X-Client-Cert header takes precedence over the TLS
            // client certificate. The header value is URL-decoded and stripped of its PEM armor
            // before base64 decoding. A malformed value throws, and the calling action reports it
            // as a server error.
            if (this.Request.Headers.Contains("X-Client-Cert"))
            {
                this.Request.Headers.TryGetValues("X-Client-Cert", out IEnumerable<string> certValues);
                string certStr = certValues.FirstOrDefault();
                string urlDecodedCert = WebUtility.UrlDecode(certStr);
                string removedHeaderCert = PemUtil.RemoveHeader(urlDecodedCert, PemFormat.PemStandard);
                cert = new X509Certificate2(Convert.FromBase64String(removedHeaderCert));
            }


            if (cert == null)
            {
                var mtlscert = this.Request.GetClientCertificate();
                if (mtlscert == null)
                {
                    Log.Debug("client cert not found");
                    return this.SendResponse(new APIGenericResponse() { ErrorCode = 401 }, HttpStatusCode.Unauthorized);
                }

                cert = mtlscert;
            }

            Log.Debug("client cert thumbprint is: " + cert.Thumbprint);
            if (string.IsNullOrEmpty(cert.Subject))
            {
                Log.Debug("Invalid client cert subject.");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "Invalid client cert subject." };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }
            else
            {
                Log.Debug("client cert subject is: " + cert.Subject);
            }

            // The common name is the identity key into the authentication file, so two
            // certificates sharing a CN share one permission entry.
            string commonName = this.ExtractCommonName(cert);
            if (string.IsNullOrEmpty(commonName))
            {
                Log.Debug("Invalid client cert subject common name.");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "Invalid client cert subject common name." };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }

            string permission = ConfigurationManager.AppSettings[commonName];


            // Without the authentication file, every certificate is rejected, including one issued
            // by the CA.
            if (!File.Exists(this.CAAuthFile))
            {
                Log.Debug("CA Authentication DB not found.");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "CA Authentication DB not found." };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }

            var auth = JsonConvert.DeserializeObject<CAAuth>(File.ReadAllText(this.CAAuthFile));
            // TryGetValue sets permission to null when the common name has no entry, so the empty
            // check below rejects unknown names.
            auth.GuidList.TryGetValue(commonName, out permission);
            if (string.IsNullOrEmpty(permission))
            {
                Log.Debug("The given certificate is unauthenticated.");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "The given certificate is unauthenticated." };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            } 

            if (!permission.Equals("1"))
            {
                Log.Debug("The given certificate is unauthenticated as its permission is disabled");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "The given certificate is unauthenticated as its permission is disabled" };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }

            var caCert = this.GetCACertificate();
            // The issuer name must match the CA subject string exactly before the signature is
            // checked. A certificate from any other CA is rejected here.
            if (cert.Issuer != caCert.Subject)
            {
                Log.Debug("Issuer not match");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "Issuer not match" };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }

            if (!IsSignedBy(cert, caCert))
            {
                Log.Debug("The client certificate signature does not verify against the CA certificate.");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "The client certificate signature does not verify against the CA certificate." };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }


            // Check validity of the certificate.
            if (cert.NotAfter < DateTime.UtcNow)
            {
                Log.Debug("The client certificate is expired or not yet valid.");
                APIGenericResponse response = new APIGenericResponse() { ErrorCode = 401, Message = "The client certificate is expired or not yet valid." };
                return this.SendResponse(response, HttpStatusCode.Unauthorized);
            }


            return null;
        }

        /// <summary>
        /// BouncyCastle's Verify throws when the signature does not match the issuer's public key.
        /// Any exception, including a conversion failure, is returned as false.
        /// </summary>
        private static bool IsSignedBy(X509Certificate2 cert, X509Certificate2 issuer)
        {
            try
            {
                var bcCert = DotNetUtilities.FromX509Certificate(cert);
                var bcIssuer = DotNetUtilities.FromX509Certificate(issuer);
                bcCert.Verify(bcIssuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The first caller fetches the CA certificate and stores it in the static field, and later
        /// calls reuse it. Concurrent first calls may each fetch it, and the last assignment is
        /// kept.
        /// </summary>
        private X509Certificate2 GetCACertificate()
        {
            if (CACertificate == null)
            {
                ADCSServiceEx adcsSvr = new ADCSServiceEx(this.CAConfig);
                string base64CAcert = adcsSvr.QueryCACert();
                CACertificate = new X509Certificate2(Convert.FromBase64String(base64CAcert));
            }
            return CACertificate;
        }

        /// <summary>
        /// Parses the DER with BouncyCastle and returns the first CN value in subject order, or
        /// null when the subject has none. For example, a subject "CN=svc01, O=Org" gives "svc01".
        /// </summary>
        private string ExtractCommonName(X509Certificate2 cert)
        {
            var parser = new X509CertificateParser();
            var bcCert = parser.ReadCertificate(cert.RawData);
            X509Name name = bcCert.SubjectDN;
            var list = name.GetValueList(X509Name.CN);
            if (list != null && list.Count > 0)
            {
                return list[0].ToString();
            }

            return null;
        }

    }
}
