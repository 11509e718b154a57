/*
 * StandInServer is an xUnit class fixture: it starts the local HTTP server in ReaderUtils.Stub
 * once for these tests and rewrites GeoCode's static URL templates to its port. FlowConnect is
 * pointed at that port in each test. The tests check parsed preferences and geocoding results
 * drawn from the server's data files. Failure cases target a freshly probed free port where
 * nothing listens.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ReaderUtils.Tests {
    /// <summary>
    /// Starts the stand-in server on a free port and points GeoCode at it.
    /// </summary>
    public class StandInServer : IDisposable {
        public readonly int Port = FreePort();
        private readonly HttpListener listener;

        public StandInServer() {
            listener = ReaderUtils.Stub.Program.Start(Port);
            GeoCode.GoogleGeoURL = "http://127.0.0.1:" + Port + "/maps/api/geocode/json?address={0}&sensor=false";
            GeoCode.GoogleGeoReverseURL = "http://127.0.0.1:" + Port + "/maps/api/geocode/json?latlng={0},{1}&sensor=false";
        }

        /// <summary>
        /// Port 0 makes the OS pick a free port, and stopping the probe releases it so another
        /// listener can bind it.
        /// </summary>
        public static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() {
            listener.Stop();
        }
    }

    public class RemoteServiceTests : IClassFixture<StandInServer> {
        private readonly StandInServer server;

        public RemoteServiceTests(StandInServer server) {
            this.server = server;
        }

        [Fact]
        public void GetPreferencesReadsEveryPreference() {
            var flow = new FlowConnect("127.0.0.1:" + server.Port);
            var prefs = flow.GetPreferences();
            Assert.Null(flow.GetPreferencesException);
            // Values holding &, < and > come back unescaped, which shows that the server's XML
            // escaping and the client's parsing undo each other.
            Assert.Equal(new[] { "Display|TickerSpeed|5", "Display|Headline|News & <Weather>", "Data|FeedUrl|http://feeds.example/news?x=1&y=2" },
                prefs.Select(x => string.Join("|", x.Group, x.Name, x.Value)));
            Assert.Equal("News & <Weather>", prefs.GetValue("Headline"));
            // A name that is absent gives "" rather than null.
            Assert.Equal("", prefs.GetValue("Missing"));

            var down = new FlowConnect("http://127.0.0.1:" + StandInServer.FreePort() + "/");
            Assert.Empty(down.GetPreferences());
            Assert.NotNull(down.GetPreferencesException);

            // Speaking https to a port with no listener fails with some subtype of
            // CommunicationException.
            var secure = new FlowConnect("https://127.0.0.1:" + StandInServer.FreePort());
            secure.GetPreferences();
            Assert.IsAssignableFrom<System.ServiceModel.CommunicationException>(secure.GetPreferencesException);
        }

        [Fact]
        public async Task SearchTextGivesMatchingPlaces() {
            // The server keeps only places whose formatted_address contains both words, ignoring
            // case.
            var place = Assert.Single(await GeoCode.Search("wacker chicago"));
            Assert.Equal(new[] { "233 South Wacker Drive, Chicago, IL 60606, USA", "233", "South Wacker Drive", "Chicago", "Illinois", "IL",
                "United States", "US", "60606", "41.8789,-87.6359" },
                new[] { place.Address, place.StreetNumber, place.StreetName, place.City, place.State, place.StateShort,
                place.Country, place.CountryShort, place.PostalCode, place.LatLong });
            Assert.Equal(Tuple.Create(41.8789, -87.6359), Tuple.Create(place.Latitude, place.Longitude));
            Assert.Empty(await GeoCode.Search("Atlantis"));
        }

        [Fact]
        public void SearchPointGivesNearestPlaceFirst() {
            // The server returns every place, ordered by squared degree distance from the point,
            // so the count is the whole data set and the first entry is the nearest.
            var places = GeoCode.Search(43.6, -79.4);
            Assert.Equal(4, places.Count);
            Assert.Equal("Toronto", places[0].City);
        }
    }
}
