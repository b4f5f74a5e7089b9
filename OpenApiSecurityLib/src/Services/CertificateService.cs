/*
 * Hooks a process-wide server certificate check into ServicePointManager, so every HTTPS
 * connection made through it is judged here. Start attaches Validate and Stop detaches it. The
 * check first honours the config's opt-out, then requires the certificate subject to contain one
 * of the configured domains, then requires no SSL policy errors, and finally accepts only if some
 * certificate in the chain has a public key listed in KeyHashes. Rejections are logged, and the
 * domain and key rejections are also shown to the user in a message box.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Models;

namespace OpenApiSecurityLib.Services
{
    public class CertificateService : ICertificateService
    {
        private readonly ICertificateConfig _certificateConfig;
        private readonly ILogger _logger;
        /// <summary>
        /// Format template with one placeholder; the constructor fills it once with the configured
        /// domains, so the text is fixed for the service's lifetime.
        /// </summary>
        private readonly string _errorMessage = "Excel Trader was unable to connect securely to Renmebex Bank. " +
            "It appears that you are connecting to Renmebex Bank using a proxy server that is " +
            "attempting to inspect and potentially modify the connection." +
            "Please contact your IT department and request they disable SSL unwrapping for the following domains:{0}" +
            " If you find you are receiving this message in error, then please inspect the logfile";

        public CertificateService(ICertificateConfig certificateConfig, ILogger logger)
        {
            if (certificateConfig == null)
            {
                throw new ArgumentNullException("certificateConfig");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            _certificateConfig = certificateConfig;
            _logger = logger;
            // Domains are joined by commas, e.g. two domains a.com and b.com put "a.com,b.com"
            // into the message.
            _errorMessage = String.Format(_errorMessage, String.Join(",", certificateConfig.Domains));
        }
        public void Start()
        {
                   // Removing before adding keeps a single registration when Start is called more
                   // than once; delegates for the same method on the same instance compare equal,
                   // so the removal matches.
                   ServicePointManager.ServerCertificateValidationCallback -= Validate;
               ServicePointManager.ServerCertificateValidationCallback += Validate;
            
        }

        public void Stop()
        {
            ServicePointManager.ServerCertificateValidationCallback -= Validate;
        }
        /// <summary>
        /// Returning false makes the TLS handshake fail for that connection. The steps run in order
        /// and the first failing one decides, so a wrong subject is reported even when there are
        /// also policy errors.
        /// </summary>
        private bool Validate(object sender, X509Certificate ServerCertificate, X509Chain chain, SslPolicyErrors errors)
        {
            var certificate = new X509Certificate2(ServerCertificate);
            if (!_certificateConfig.IsValidationRequired)
            {
                _logger.Log(LogLevel.Information, "No SSL validation required is configured in SSL certificate config");
                // With validation turned off, the result is just the platform's own verdict:
                // accept only when there are no policy errors.
                return errors == SslPolicyErrors.None;
            }

            if (certificate == null)
            {
                _logger.Log(LogLevel.Warning,"No SSL Certificate received from server");
                MessageBox.Show("No SSL Certificate received from server");
                return false; 
            }

            _logger.Log(LogLevel.Information,string.Format("Received SSL Certificate certificate Key {0} Domain {1} Issuer {2}", 
                certificate.GetPublicKeyString(),
                certificate.Subject,
                certificate.Issuer));
            var rawdata = certificate.GetRawCertData();
            var str = new StringBuilder();
            // Each byte is appended as its decimal number with no separator, so bytes 48 and 130
            // log as "48130".
            foreach (byte cs in rawdata)
            {
                str.Append(cs);
            }
            _logger.Log(LogLevel.Information, string.Format("SSL Certificate Raw data : {0}",str.ToString()));
            // Case-insensitive substring test on the whole Subject string, not an exact host
            // match: a domain entry matches wherever it appears inside the distinguished name.
            if(!_certificateConfig.Domains.Any(p=>certificate.Subject.ToLowerInvariant().Contains(p.ToLowerInvariant())))
            {
                _logger.Log(LogLevel.Information,string.Format("SSL Certificate validation Error Occured for certificate Key {0} Domain {1}",  
                    certificate.GetPublicKeyString(),
                    certificate.Subject));
                _logger.Log(LogLevel.Warning, string.Format("SSL Certificate Not issued to Renmebex Bank's trusted domains {0}, received certificate issued for Domain {1}",
                    string.Join(",", _certificateConfig.Domains),
                    certificate.Subject));
                MessageBox.Show(string.Format("SSL Certificate Not issued to Renmebex Bank's trusted domains {0}, received certificate issued for Domain {1}",
                     string.Join(",", _certificateConfig.Domains),
                     certificate.Subject));
                return false; 
            }
            // Policy errors are checked only after the subject test, and they reject without a
            // message box.
            if (errors != SslPolicyErrors.None)
            {
                _logger.Log(LogLevel.Information, string.Format("Certificate validation Error Occured for certificate Key {0} Domain {1}",  
                    certificate.GetPublicKeyString(),
                    certificate.Subject));
                _logger.Log(LogLevel.Warning, string.Format("SSLPolicyError : {0}", errors.ToString()));
                return false; 
            }

            // Walks the chain as built by the platform; the first element whose public key hex
            // string equals a KeyHashes entry, ignoring case, accepts the connection.
            foreach (X509ChainElement element in chain.ChainElements)
            {
                var currentCertificate = element.Certificate;
                var publicKey = currentCertificate.GetPublicKeyString();
                if (publicKey != null && 
                    _certificateConfig.KeyHashes.Any(k=>k.ToLowerInvariant()==publicKey.ToLowerInvariant()) 
                )
                { 
                    _logger.Log(LogLevel.Information,"Certificate is valid");
                    return true;
                }
            }
            // Reached only when no chain element matched, which the code treats as an intercepting
            // proxy and reports with the formatted domain message.
            _logger.Log(LogLevel.Information,"Proxy found between AddIn and communication servers. No Certificate matched key Hashes.");
            _logger.Log(LogLevel.Information,"Found key hashes are : " + string.Join(" ." + Environment.NewLine, _certificateConfig.KeyHashes));

            _logger.Log(LogLevel.Warning, _errorMessage);
            MessageBox.Show(_errorMessage);
            return false;
        }
    }
}
