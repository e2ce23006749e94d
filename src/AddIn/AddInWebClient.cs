/*
 * Sends HTTP GET and POST requests and returns the response body as a string, or null after
 * logging any exception. Each public request method first resets process-wide ServicePointManager
 * state (Expect100Continue, the TLS protocol set and the certificate validation callback). It then
 * builds a WebClientWithTimeout that applies a per-request timeout, the system proxy and the
 * current user's default credentials. Because ServicePointManager settings are static, each call
 * changes them for every later request in the application domain.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace AddIn.Service.AddIn
{
    /// <summary>
    /// WebClient has no timeout setting of its own, so this subclass copies Timeout, in
    /// milliseconds, onto each WebRequest it creates.
    /// </summary>
    class WebClientWithTimeout : WebClient
    {
        /// <summary>
        /// Stays 0 until Timeout is set; both request methods below set it before sending.
        /// </summary>
        private int timeoutInMilliseconds;
        public int Timeout
        {
            get 
            {
                return timeoutInMilliseconds;
            }
            set
            {
                timeoutInMilliseconds = value;
            }
        }

        /// <summary>
        /// Runs for every request the client sends; the base request is kept as built, and only its
        /// Timeout is overwritten.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest lWebRequest = base.GetWebRequest(uri);
            lWebRequest.Timeout = this.Timeout;
            return lWebRequest;
        }
    }

    public static class AddInWebClient
    {
        /// <summary>
        /// Replaces any registered validation callback with one that accepts a server certificate
        /// only when the handshake reports no policy errors. A failure while assigning is logged,
        /// not thrown.
        /// </summary>
        public static void InitiateSSLTrust()
        {
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                );
            }
            catch (Exception lException)
            {
                Logger.Log("Error", "Exception while configuing the certificate validation call back:");
                Logger.Log("Message", lException.Message ?? "");
                Logger.Log("Stack Trace", lException.StackTrace ?? "");
            }
        }

        /// <summary>
        /// Starting Net framework 4.5, TLS 1.1 and tls 1.2 are not supported by default.
        /// Calling this method will set it one by one.
        /// </summary>
        private static void CheckForSecurityProtocol() 
        {
            bool success;
            try 
            {
                System.Net.ServicePointManager.Expect100Continue = false;
                // Appends the same no-errors check to whatever callback is already registered;
                // InitiateSSLTrust, which both request methods call right after this, then
                // replaces the combined delegate with a single one.
                System.Net.ServicePointManager.ServerCertificateValidationCallback
                = (System.Net.Security.RemoteCertificateValidationCallback)System.Delegate.Combine(
                System.Net.ServicePointManager.ServerCertificateValidationCallback,
                new System.Net.Security.RemoteCertificateValidationCallback(
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                ));

            }
            catch (Exception lException)
            {
                Logger.Log("Error", "Error setting up credetials for SSL Secure HTTP Request");
                Logger.Log("Message", lException.Message ?? "");
                Logger.Log("Stack Trace", lException.StackTrace ?? "");
            }
            //set it to TLS through TLS1.3
            success = false;
            // Fallback chain: the first assignment that does not throw sets success, and every
            // later attempt is skipped; when a setter throws for an unsupported value, the empty
            // catch absorbs it.
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = (SecurityProtocolType) 0x3fc0;
                success = true;
            }
            catch { }
            //try set to TLS, TLS1.1 and TLS1.2
            if (!success)
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    success = true;
                }
                catch { }
            }
            //set it to TLS and TLS1.1
            if (!success)
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                    success = true;
                }
                catch { }
            }
            //set it to TLS
            if (!success)
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                    success = true;
                }
                catch { }
            }
            //if not just set SystemDefault at this point
            if (!success)
            {
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                    success = true;
                }
                catch { }
            }
            // Reached only when even SystemDefault was rejected; both callers catch this and
            // return null.
            if (!success)
            {
                throw new Exception("None of the Security Protocol Types were supported by the system");
            }
        }

        /// <summary>
        /// timeout is in seconds; returns the decoded response body, or null when setup or the
        /// request throws.
        /// </summary>
        public static string GetRequest(string url, int timeout)
        {
            try
            {
                CheckForSecurityProtocol();
                InitiateSSLTrust();
                using (var client = new WebClientWithTimeout())
                {
                    // Example: timeout 0 gives 8000 ms, and timeout 15 gives 15000 ms.
                    client.Timeout = (timeout == 0 ? (8 * 1000) : timeout * 1000); //converting seconds to ms
                    client.Proxy = WebRequest.GetSystemWebProxy();
                    client.Encoding = Encoding.UTF8;
                    // Lets the current Windows user's credentials answer an authentication
                    // challenge from the server.
                    client.UseDefaultCredentials = true;
                    Logger.Log("GetRequest", string.Format("Sending GET Request to:{0} with Timeout:{1}", url, client.Timeout));
                    // The using block disposes the client after the body has been read.
                    return client.DownloadString(url);
                }
            }
            catch (Exception lException)
            {
                Logger.Log("Error", "Content extraction called but failed");
                Logger.Log("Message", lException.Message ?? "");
                Logger.Log("Stack Trace", lException.StackTrace ?? "");
                return null;
            }
        }

        /// <summary>
        /// Uses the same setup and timeout rule as GetRequest, but sends data as a POST body and
        /// returns the response text, or null on failure.
        /// </summary>
        public static string PostRequest(string url, string contentType, string data, int timeout)
        {
            try
            {
                CheckForSecurityProtocol();
                InitiateSSLTrust();
                using (var client = new WebClientWithTimeout())
                {
                   client.Timeout = (timeout == 0 ? (8 * 1000) : timeout * 1000); //converting seconds to ms
                    client.Proxy = WebRequest.GetSystemWebProxy();
                    client.Encoding = Encoding.UTF8;
                    client.UseDefaultCredentials = true;
                    
                    // The header is added only for a non-blank value; null or whitespace leaves
                    // Content-Type unset here.
                    if (!string.IsNullOrWhiteSpace(contentType))
                    {
                        client.Headers.Add("Content-Type", contentType);
                    }
                    client.Headers.Add("User-Agent", "ADXAddinServer");
                    Logger.Log("PostRequest", string.Format("Sending POST Request to:{0} with Timeout:{1}", url, client.Timeout));
                    // data is encoded with the UTF-8 Encoding set above before it is uploaded.
                    return client.UploadString(url, "POST", data);
                }
            }
            catch (Exception lException)
            {
                Logger.Log("Error", "Content extraction called but failed");
                Logger.Log("Message", lException.Message ?? "");
                Logger.Log("Stack Trace", lException.StackTrace ?? "");
                return null;
            }

        }
    }
}
