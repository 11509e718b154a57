/*
 * Integration tests that run MySqlDbHelper, AgentStatus, AgentStatus2 and SourceTracking against a
 * live MySQL database. Each test first deletes or replaces the rows it will use, so reruns start
 * from a known state. Each then reads the results back over its own connection through Scalar.
 * StatusRow flattens a module's utility_status rows into one string, and Identity builds the
 * expected value, so a whole row is compared in one assertion. Failure paths use port 1 or a relay
 * that stops accepting connections.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace ReaderUtils.Tests {
    public class DatabaseTests {
        // The test database: READERUTILS_DB, by default the one that .ci/run creates.
        static readonly string ConnectionString = Environment.GetEnvironmentVariable("READERUTILS_DB")
            ?? "server=127.0.0.1;port=3306;database=readerutils_test;user id=readerutils;password=readerutils";
        /// <summary>
        /// Splitting the connection string lets the tests build helpers and agents from separate
        /// server, port, database, user and password values.
        /// </summary>
        static readonly MySqlConnectionStringBuilder Parts = new MySqlConnectionStringBuilder(ConnectionString);
        const string ClosedPort = "1";

        static MySqlDbHelper Helper(string port = null) {
            return new MySqlDbHelper(Parts.Server, port ?? Parts.Port.ToString(), Parts.Database, Parts.UserID, Parts.Password);
        }

        static object Scalar(string sql, params object[] args) {
            using (var conn = new MySqlConnection(ConnectionString)) {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn)) {
                    // Parameters are named p0, p1 and so on, matching @p0 and @p1 in the SQL text.
                    for (int i = 0; i < args.Length; i++) { cmd.Parameters.AddWithValue("p" + i, args[i]); }
                    return cmd.ExecuteScalar();
                }
            }
        }

        static string StatusRow(string module) {
            // NextRunTime becomes whole minutes from now; for example, 299 seconds ahead gives
            // 299/60 = 4.98, which rounds to 5, so a few seconds of delay still matches. Several
            // rows are joined by ';'. With no rows GROUP_CONCAT gives NULL, and Convert.ToString
            // turns that into "".
            return Convert.ToString(Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', UtilityName, Status, StatusDetail, Version, SystemIP, SystemName, " +
                "ROUND(TIMESTAMPDIFF(SECOND, NOW(), NextRunTime) / 60)) SEPARATOR ';') FROM utility_status WHERE Module = @p0", module));
        }

        static string Identity(string status, string detail, int nextRunMinutes, string systemName = null) {
            return string.Join("|", ReaderHelper.AppName, status, detail, ReaderHelper.AppVersion, ReaderHelper.GetMyIPaddress(),
                systemName ?? Environment.MachineName, nextRunMinutes);
        }

        [Fact]
        public void GetConfigValueReadsStoredValueOrDefault() {
            Scalar("REPLACE INTO smc_preferences (KeyName, KeyValue) VALUES ('test.key', 'stored')");
            var db = Helper();
            Assert.Equal("stored", db.GetConfigValue("test.key", "default"));
            Assert.Equal("default", db.GetConfigValue("test.missing", "default"));
            db.Cleanup();

            var down = Helper(ClosedPort);
            // On a closed port Connect returns false and records the exception, and GetConfigValue
            // then returns the default instead of throwing.
            Assert.False(down.Connect());
            Assert.NotNull(down.LastException);
            Assert.Equal("default", down.GetConfigValue("test.key", "default"));
        }

        [Fact]
        public void HeartBeatInsertsThenUpdatesOneRow() {
            const string module = "heartbeat-test";
            Scalar("DELETE FROM utility_status WHERE Module = @p0", module);
            var agent = new AgentStatus(ConnectionString) { ModuleName = module };
            Assert.True(agent.HeartBeat(true, "first", 5), agent.errMsg);
            Assert.Equal(Identity("G", "first", 5), StatusRow(module));

            Scalar("INSERT INTO utility_status (Module, UtilityName) VALUES (@p0, @p1)", module, ReaderHelper.AppName);
            var again = new AgentStatus(Parts.Server, (int)Parts.Port, Parts.Database, Parts.UserID, Parts.Password) {
                ModuleName = module, SystemName = "relay-host" };
            Assert.True(again.HeartBeat(false, "second", 10), again.errMsg);
            Assert.Equal(Identity("R", "second", 10, "relay-host"), StatusRow(module));

            // With no connection settings HeartBeat returns false with this fixed message.
            var none = new AgentStatus();
            Assert.False(none.HeartBeat(true, "x", 1));
            Assert.Equal("Database not setup", none.errMsg);

            // The database goes away after the agent has connected once.
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            _ = Task.Run(async () => {
                using (var client = await relay.AcceptTcpClientAsync())
                using (var database = new TcpClient(Parts.Server, (int)Parts.Port)) {
                    await Task.WhenAny(client.GetStream().CopyToAsync(database.GetStream()), database.GetStream().CopyToAsync(client.GetStream()));
                }
            });
            // Pooling=false keeps the driver from reusing a pooled connection, so HeartBeat has to
            // connect through the relay port, which refuses connections once relay.Stop runs.
            var lost = new AgentStatus(new MySqlConnectionStringBuilder(ConnectionString) {
                Server = "127.0.0.1", Port = (uint)((IPEndPoint)relay.LocalEndpoint).Port, Pooling = false }.ConnectionString);
            relay.Stop();
            Assert.False(lost.HeartBeat(true, "x", 1));
            Assert.StartsWith("Error connecting to the database", lost.errMsg);
        }

        [Fact]
        public void UpdateStatusInsertsThenUpdatesAndKeepsNextRunTime() {
            const string module = "status-test";
            Scalar("DELETE FROM utility_status WHERE Module = @p0", module);
            // The lambda gives seconds: 120 seconds shows up as 2 minutes in the row, and true is
            // stored as status G.
            var status = new AgentStatus2(Helper(), () => 120, module);
            status.UpdateStatus(true, "started", true);
            Assert.False(status.HasError, status.LastException?.ToString());
            Assert.Equal(Identity("G", "started", 2), StatusRow(module));

            var fromConn = new AgentStatus2(new MySqlConnection(ConnectionString), () => 600, module);
            fromConn.UpdateStatus(false, "failed", false);
            Assert.False(fromConn.HasError, fromConn.LastException?.ToString());
            // The row still shows 2 minutes rather than the 10 minutes that 600 seconds would
            // give, because false as the last argument keeps the stored NextRunTime; a false
            // status is stored as R.
            Assert.Equal(Identity("R", "failed", 2), StatusRow(module));

            var down = new AgentStatus2(Helper(ClosedPort), () => 60, module);
            down.UpdateStatus(true, "x");
            Assert.True(down.HasError);
            Assert.NotNull(down.LastException);
        }

        [Fact]
        public void GetSourceIdFindsOrRegistersSource() {
            // The first registration below is matched by its customID 'test-1' and the later ones
            // by their 'test-' short names.
            Scalar("DELETE FROM data_source WHERE customID LIKE 'test-%' OR short_name LIKE 'test-%'");
            var tracking = new SourceTracking(Helper());
            int id = tracking.GetSourceId("NOAA", "noaa", SourceTracking.SourceType.Weather, "http://noaa.example", "test-1");
            Assert.True(tracking.IsNew);
            Assert.Equal(string.Join("|", "Weather", "NOAA", "noaa", ReaderHelper.AppGuid, ReaderHelper.AppName, "http://noaa.example"),
                Scalar("SELECT CONCAT_WS('|', data_type, name, short_name, app_guid, app_name, url) FROM data_source WHERE ID = @p0", id));

            var fromConn = new SourceTracking(new MySqlConnection(ConnectionString));
            // The same name, short name, type, URL and customID finds the existing row with IsNew
            // false; changing only the customID registers a new row.
            Assert.Equal(id, fromConn.GetSourceId("NOAA", "noaa", SourceTracking.SourceType.Weather, "http://noaa.example", "test-1"));
            Assert.False(fromConn.IsNew);
            Assert.NotEqual(id, fromConn.GetSourceId("NOAA", "noaa", SourceTracking.SourceType.Weather, "http://noaa.example", "test-2"));
            Assert.True(fromConn.IsNew);
            int noaa = fromConn.GetSourceId("NOAA", "test-noaa", SourceTracking.SourceType.Weather);
            Assert.NotEqual(noaa, fromConn.GetSourceId("Environment Canada", "test-ec", SourceTracking.SourceType.Weather));
            Assert.True(fromConn.IsNew);

            // Assert.Throws needs the exact type, so the failure surfaces as a plain Exception
            // rather than a MySQL-specific one.
            Assert.Throws<Exception>(() => new SourceTracking(Helper(ClosedPort)).GetSourceId("NOAA", "noaa", SourceTracking.SourceType.Weather));
        }
    }
}
