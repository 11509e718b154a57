/*
 * Static helpers that describe the running program and machine: the first IPv4 address of the
 * local host, and product details read from attributes on the entry assembly. Because they read
 * the entry assembly, the values belong to the host executable rather than to this library. Every
 * property reflects again on each read, and nothing is cached.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ReaderUtils {
    public static class ReaderHelper {
        public static string GetMyIPaddress() {
            // Resolves the machine's own name. IPv6 entries are skipped and the first IPv4 address
            // in the list wins; when there is none the result is an empty string.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList) {
                if (ip.AddressFamily == AddressFamily.InterNetwork) {
                    return ip.ToString();
                }
            }
            return string.Empty;
        }

        public static string AppGuid {
            get {
                // An assembly without a GuidAttribute yields an empty string; otherwise the value
                // is uppercased, so lowercase hex digits come back as capitals.
                var attrs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
                if (attrs.Length == 0) { return string.Empty; }
                return ((System.Runtime.InteropServices.GuidAttribute)attrs[0]).Value.ToUpper();
            }
        }

        public static string AppVersion {
            get {
                var assem = System.Reflection.Assembly.GetEntryAssembly().GetName();
                // The four-part assembly version, in the form 1.2.0.0.
                return assem.Version.ToString();
            }
        }

        public static string AppName {
            get {
                string result = string.Empty;
                // Only the first matching attribute is read and a missing attribute gives an empty
                // string, the same pattern AppDescription and CompanyName follow.
                var attrs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
                if (attrs.Length > 0) {
                    var assemInfo = attrs[0] as System.Reflection.AssemblyProductAttribute;
										result = assemInfo.Product;
                }
                return result;
            }
        }

        public static string AppDescription {
            get {
                string result = string.Empty;
                var attrs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                if (attrs.Length > 0) {
                    var assemInfo = attrs[0] as System.Reflection.AssemblyDescriptionAttribute;
                    result = assemInfo.Description;
                }
                return result;
            }
        }

        public static string CompanyName {
            get {
                string result = string.Empty;
                var attrs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                if (attrs.Length > 0) {
                    var assemInfo = attrs[0] as System.Reflection.AssemblyCompanyAttribute;
                    result = assemInfo.Company;
                }
                return result;
            }
        }
    }
}
