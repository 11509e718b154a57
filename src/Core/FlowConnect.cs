/*
 * Fetches a remote preference list from a server given as a bare host or a URL, and turns it into
 * FlowPreferenceItem objects. GetPreferences normalizes the address and may call IsHttps to probe
 * it. That choice between plain and transport-secured HTTP decides the service endpoint and the
 * binding it calls. Failures are not thrown to the caller: GetPreferences returns an empty list
 * and leaves the exception in GetPreferencesException, which the next call resets to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ReaderUtils {
    public class FlowConnect {
        public string FlowServer { get; set; }

        public Exception GetPreferencesException { get; private set; }

        public FlowConnect(string flowServer) {
            FlowServer = flowServer;
        }

        public ICollection<FlowPreferenceItem> GetPreferences() {
            ICollection<FlowPreferenceItem> result = new List<FlowPreferenceItem>();
            try {
                GetPreferencesException = null;
                string uri = FlowServer.TrimEnd('/');
                if (!FlowServer.StartsWith("http://") && !FlowServer.StartsWith("https://")) {
                    uri = string.Format("http://{0}", uri);
                }
                // An explicit https scheme is taken as is; otherwise a HEAD probe decides, which
                // can add up to its 3 second timeout to every call.
                bool isHttps = uri.StartsWith("https://") || IsHttps(uri);
                if (isHttps) { uri = uri.Replace("http://", "https://"); }
                var remoteLocation = new EndpointAddress(uri + "/FlowCode/Preferences/RemotePreferences.svc");
                if (remoteLocation != null) {
                    var binding = new BasicHttpBinding();
                    if (binding != null) {
                        binding.CloseTimeout = new TimeSpan(0, 0, 30);
                        binding.OpenTimeout = new TimeSpan(0, 0, 30);
                        binding.ReceiveTimeout = new TimeSpan(0, 0, 30);
                        binding.SendTimeout = new TimeSpan(0, 0, 30);
                        // The security mode has to agree with the scheme, Transport for https and
                        // None for plain http, because the binding's expected scheme follows the
                        // mode.
                        binding.Security.Mode = BasicHttpSecurityMode.None;
                        if (isHttps) {
                            binding.Security.Mode = BasicHttpSecurityMode.Transport;
                        }
                        var client = new FlowRemotePreferences.RemotePreferencesClient(binding, remoteLocation);
                        if (client != null) {
                            // Each key returned by the service becomes one item carrying its group
                            // name, key name and value.
                            result = client.GetPreferenceKeys().Select(x => new FlowPreferenceItem(x.KeyGroupName, x.KeyName, x.KeyValue)).ToList();
                        }
                    }
                }
            } catch (Exception ex) { 
                GetPreferencesException = ex; 
            }
            return result;
        }

        /// <summary>
        /// Checks to see if the uri can be loaded with https
        /// </summary>
        /// <param name="url">url to verify if it is supported on https</param>
        /// <returns>True if the url is supported on https</returns>
        private bool IsHttps(string url) {
            bool result = false;
            try {
                // Redirects are not followed, so the response URI stays on the requested address
                // and the Location header is what reveals an https target; any failure, including
                // a timeout, yields false.
                var request = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(url);
                request.Timeout = 3000;
                request.AllowAutoRedirect = false; // find out if this site is up and don't follow a redirect
                request.Method = "HEAD";

                using (var response = request.GetResponse()) {
                    result = (response.ResponseUri.Scheme == System.Uri.UriSchemeHttps);
                    if (result == false && response.Headers["Location"] != null) {
                        result = response.Headers["Location"].StartsWith(Uri.UriSchemeHttps);
                    }
                }
                return result;
            } catch {
                return false;
            }
        }
    }
}
