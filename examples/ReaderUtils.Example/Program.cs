/*
 * Runs one ReaderUtils job, chosen by the first argument, and prints its result, or prints Usage
 * when that argument is missing or unknown. Before choosing the job, Main may rewrite GeoCode's
 * two static URL templates and always builds one MySqlDbHelper from READERUTILS_DB or a local
 * default. The config, status and source jobs share that helper, while heartbeat builds its own
 * AgentStatus from the same connection string. Most arguments are indexed directly without
 * checking args.Length, so a missing one throws IndexOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using MySql.Data.MySqlClient;

[assembly: Guid("3f6b2c1e-7d4a-4b8e-9a21-5c0d8e7f4a19")]

namespace ReaderUtils.Example {
    public static class Program {
        private const string Usage = "usage: info | prefs SERVER [NAME] | geocode TEXT | reverse LAT LNG | config KEY DEFAULT" +
            " | heartbeat OK MESSAGE MINUTES | status OK MESSAGE [SECONDS] | source NAME SHORTNAME TYPE [URL] [CUSTOMID]";

        public static void Main(string[] args) {
            // READERUTILS_STANDIN (say http://127.0.0.1:5080) points GeoCode at the stand-in server instead of Google.
            string standIn = Environment.GetEnvironmentVariable("READERUTILS_STANDIN")?.TrimEnd('/');
            if (!string.IsNullOrEmpty(standIn)) {
                GeoCode.GoogleGeoURL = GeoCode.GoogleGeoURL.Replace("https://maps.googleapis.com", standIn);
                GeoCode.GoogleGeoReverseURL = GeoCode.GoogleGeoReverseURL.Replace("https://maps.googleapis.com", standIn);
            }
            string connectionString = Environment.GetEnvironmentVariable("READERUTILS_DB")
                ?? "server=127.0.0.1;port=3306;database=readerutils_test;user id=readerutils;password=readerutils";
            var db = new MySqlDbHelper(new MySqlConnection(connectionString));

            // With no arguments the switch gets "", which matches no case and falls to default.
            switch (args.Length > 0 ? args[0] : "") {
                case "info":
                    Console.WriteLine("AppName: {0}\nAppVersion: {1}\nAppGuid: {2}\nAppDescription: {3}\nCompanyName: {4}\nIP: {5}",
                        ReaderHelper.AppName, ReaderHelper.AppVersion, ReaderHelper.AppGuid, ReaderHelper.AppDescription,
                        ReaderHelper.CompanyName, ReaderHelper.GetMyIPaddress());
                    break;
                case "prefs":
                    var flow = new FlowConnect(args[1]);
                    var prefs = flow.GetPreferences();
                    foreach (var pref in prefs) { Console.WriteLine("{0}\t{1}\t{2}", pref.Group, pref.Name, pref.Value); }
                    // A server that can't be reached gives an empty list and sets this property
                    // instead of throwing, so the message is printed after the loop.
                    if (flow.GetPreferencesException != null) { Console.WriteLine(flow.GetPreferencesException.Message); }
                    if (args.Length > 2) { Console.WriteLine("{0} = {1}", args[2], prefs.GetValue(args[2])); }
                    break;
                case "geocode":
                    // The text search is asynchronous and .Result blocks until it finishes; the
                    // point search below returns its list directly.
                    Print(GeoCode.Search(args[1]).Result);
                    break;
                case "reverse":
                    // InvariantCulture makes "43.6" parse with a dot as the decimal separator
                    // whatever the machine's locale.
                    Print(GeoCode.Search(double.Parse(args[1], CultureInfo.InvariantCulture), double.Parse(args[2], CultureInfo.InvariantCulture)));
                    break;
                case "config":
                    Console.WriteLine(db.GetConfigValue(args[1], args[2]));
                    break;
                case "heartbeat":
                    var agent = new AgentStatus(connectionString);
                    // Prints HeartBeat's true or false result followed by errMsg, which is empty
                    // or null on success.
                    Console.WriteLine("{0} {1}", agent.HeartBeat(bool.Parse(args[1]), args[2], int.Parse(args[3])), agent.errMsg);
                    break;
                case "status":
                    // The lambda parses args[3] only when UpdateStatus calls it. The third
                    // argument is false exactly when SECONDS is omitted, and the database tests
                    // show that false keeps the stored next run time.
                    var status = new AgentStatus2(db, () => int.Parse(args[3]));
                    status.UpdateStatus(bool.Parse(args[1]), args[2], args.Length > 3);
                    Console.WriteLine("HasError: {0} {1}", status.HasError, status.LastException?.Message);
                    break;
                case "source":
                    var tracking = new SourceTracking(db);
                    // ignoreCase lets "weather" match Weather, and an unknown name throws
                    // ArgumentException. ElementAtOrDefault passes null for an omitted URL or
                    // CUSTOMID.
                    int id = tracking.GetSourceId(args[1], args[2], Enum.Parse<SourceTracking.SourceType>(args[3], true),
                        args.ElementAtOrDefault(4), args.ElementAtOrDefault(5));
                    Console.WriteLine("id: {0} IsNew: {1}", id, tracking.IsNew);
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        /// <summary>
        /// Prints one pipe-separated line per place; an empty list prints nothing.
        /// </summary>
        private static void Print(List<GeoCode> places) {
            foreach (var place in places) {
                Console.WriteLine("{0} | {1} | {2} | {3} | {4} | {5}", place.Address, place.City, place.State, place.Country, place.PostalCode, place.LatLong);
            }
        }
    }
}
