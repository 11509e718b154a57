/*
 * Wraps one MySQL connection, built either from separate server settings or from an existing
 * connection, and offers open, close and a single preference lookup. Connect opens the connection
 * on demand. It records success in IsOk and failures in LastException instead of throwing.
 * GetConfigValue builds on Connect and falls back to a default supplied by the caller. Cleanup
 * closes and disposes the connection and clears IsOk.
 */
using System;
using MySql.Data.MySqlClient;

namespace ReaderUtils {
    public class MySqlDbHelper {
        private readonly string MySQLServer = "";

        private readonly string MySQLUserid = "";

        private readonly string MySQLPassword = "";

        private readonly string MySQLPort = "";

        private readonly string MySQLDbName = "";

        private readonly string _name;

        private readonly MySqlConnection conn;

        public bool IsOk;

        public string MyName { get { return _name; } }
        
        public MySqlDbHelper(string serverName, string port, string dbName, string userid, string password, string instanceName = "") {
            _name = instanceName;
            MySQLServer = serverName;
            MySQLUserid = userid;
            MySQLPassword = password;
            MySQLPort = port;
            MySQLDbName = dbName;
            // Connect Timeout=30 limits each open attempt to 30 seconds.
            string connString = string.Format("data source={0};user id={1};password={2};database={3};port={4};Connect Timeout=30;",
               this.MySQLServer, this.MySQLUserid, this.MySQLPassword, this.MySQLDbName, this.MySQLPort);
            conn = new MySqlConnection(connString);
        }

        public MySqlDbHelper(MySqlConnection existingConn, string instanceName = "") {
            if (existingConn == null) { throw new ArgumentNullException("existingConn", "The connection passed to MySqlDbHelper constructor cannot be null."); }
            conn = existingConn;
            // The settings are read back from the connection string so that both constructors
            // leave the same fields filled.
            var builder = new MySqlConnectionStringBuilder(conn.ConnectionString);
            _name = instanceName;
            MySQLServer = builder.Server;
            MySQLUserid = builder.UserID;
            MySQLPassword = builder.Password;
            MySQLPort = builder.Port.ToString();
            MySQLDbName = builder.Database;
        }

        public Exception LastException { get; set; }

        private const string configKeySql = "SELECT KeyValue FROM smc_preferences WHERE KeyName = @keyName";

        /// <summary>
        /// Reports Closed when there is no connection object, instead of throwing.
        /// </summary>
        public System.Data.ConnectionState State { get {
                if (conn == null) { return System.Data.ConnectionState.Closed;  }
                return conn.State;
            } }

        public bool IsConnectionOpen { get { return State == System.Data.ConnectionState.Open; } }

        public MySqlConnection GetConnection(bool confirmConnect = true) {
            // With the default true the connection is opened first if it is closed, but the
            // Connect result is not checked, so callers get the connection back even when opening
            // failed.
            if (confirmConnect) { Connect(); }
            return conn;
        }

        public bool Connect() {
            try {
                // Only a Closed connection is opened; in any other state such as Connecting or
                // Broken nothing is done, and the connection then counts as not OK.
                if (conn.State == System.Data.ConnectionState.Closed) {
                    conn.Open();
                }
                IsOk = (conn.State == System.Data.ConnectionState.Open);
            } catch (Exception ex) {
                IsOk = false;
                LastException = ex;
            }
            return IsOk;
        }

        public void Disconnect() {
            conn.Close();
        }

        public void Cleanup() {
            if (conn != null) {
                conn.Close();
                conn.Dispose();
            }
            IsOk = false;
        }

        public string GetConfigValue(string keyName, string defaultValue) {
            string retval = defaultValue;
            if (Connect()) {
                // GetConnection calls Connect again, which does nothing on an open connection;
                // errors from the query itself are not caught and reach the caller.
                using (var configCmd = new MySqlCommand(configKeySql, GetConnection())) {
                    configCmd.Parameters.AddWithValue("keyName", keyName);
                    var qVal = configCmd.ExecuteScalar();
                    // With no matching row ExecuteScalar returns null and the default is kept.
                    if (qVal != null) {
                        retval = Convert.ToString(qVal);
                    }
                }
            }
            return retval;
        }
    }
}
