/*
 * Publishes a heartbeat row for this program into a utility_status table so that an administration
 * view can show whether it is healthy and when it should next run. Either constructor captures a
 * callback that gives the seconds until the next run. It also captures the product name, version,
 * IPv4 address and machine name once. UpdateStatus then inserts or updates the row keyed by
 * product name and module. Failures are recorded in HasError and LastException instead of being
 * thrown, and updates can be switched off through IsDbEnabled.
 */
using System;

using MySql.Data.MySqlClient;

namespace ReaderUtils {
    public class AgentStatus2 {
        private readonly MySqlDbHelper db;

        /// <summary>
        /// When false, UpdateStatus returns at once and leaves HasError and LastException as they
        /// were.
        /// </summary>
        public bool IsDbEnabled = true;

        /// <summary>
        /// Prepares the "heartbeat" or "alive" status reporting for the utility
        /// so its status can be displayed in the Administration site.
        /// </summary>
        public AgentStatus2(MySqlDbHelper dbHelper, Func<Int32> getSecondsToNextRunTime, string targetModuleName = "Super Ticker") {
            if (dbHelper == null) { throw new ArgumentNullException("dbHelper", "A database connection must be available to the Agent Status to function."); }
            if (getSecondsToNextRunTime == null) { throw new ArgumentNullException("getSecondsToNextRunTime", "A function to get the number of seconds to the next run time must be provided."); }
            ModuleName = targetModuleName;
            // The callback is invoked on every UpdateStatus that sets a next run time, so it may
            // return a different value each time.
            GetCurrentInterval = getSecondsToNextRunTime;
            db = dbHelper;
            ProductName = ReaderHelper.AppName;
            ProductVersion = ReaderHelper.AppVersion;
            MyIpAddress = ReaderHelper.GetMyIPaddress();
            MyMachineName = System.Environment.MachineName;
        }

        /// <summary>
        /// Current database connection
        /// </summary>
        public AgentStatus2(MySqlConnection conn, Func<Int32> getSecondsToNextRunTime, string targetModuleName = "Super Ticker", string instanceName = "") {
            if (conn == null) { throw new ArgumentNullException("conn", "A database connection must be available to the Agent Status to function."); }
            if (getSecondsToNextRunTime == null) { throw new ArgumentNullException("getSecondsToNextRunTime", "A function to get the number of seconds to the next run time must be provided."); }
            ModuleName = targetModuleName;
            GetCurrentInterval = getSecondsToNextRunTime;
            // The given connection is wrapped in a new helper that carries instanceName as its
            // name.
            db = new MySqlDbHelper(conn, instanceName);
            ProductName = ReaderHelper.AppName;
            ProductVersion = ReaderHelper.AppVersion;
            MyIpAddress = ReaderHelper.GetMyIPaddress();
            MyMachineName = System.Environment.MachineName;
        }
        public string ModuleName { get; set; }
        public Func<Int32> GetCurrentInterval { get; set; }
        public string ProductName { get; private set; }
        public string ProductVersion { get; private set; }
        public string MyIpAddress { get; private set; }
        public string MyMachineName { get; private set; }
        public Exception LastException { get; private set; }
        public bool HasError { get; private set; }

        /// <summary>
        /// Reports the status back to the core infrastructure for display in the Administration site.
        /// </summary>
        /// <param name="isOk">Will true turn green, false turn red</param>
        /// <param name="statusDetail">Message to accompany red or green</param>
        /// <param name="setNextRunTime">When asserting that the core services infrastructure expects this tool to run</param>
        public void UpdateStatus(bool isOk, string statusDetail, bool setNextRunTime = true) {
            if (!IsDbEnabled) { return; }
            if (db == null) {
                // just silently ignore and effectively disable status updates, not *crucial* in theory...
                return; 
            }
            // Connect opens the connection if it is closed; the detailed cause of a failure stays
            // in the helper's own LastException, while this object stores only a generic message.
            if (db.Connect()) {
                string singleResultQ = "SELECT count(*) FROM information_schema.tables " +
                    "WHERE table_schema = @schema AND table_name = 'utility_status'";
                string sql = "SELECT `ID` FROM utility_status " +
                    "WHERE `UtilityName` = @utilityName AND `Module` = @module";
                try {
                    // One command object serves the table check, the lookup and the final write,
                    // so its text and parameters are swapped between the steps.
                    using (var cmd = new MySqlCommand(singleResultQ, db.GetConnection())) {
                        cmd.Parameters.AddWithValue("schema", db.GetConnection().Database);
                        // When the table is missing from the connection's current database the
                        // update is skipped, and HasError keeps its previous value.
                        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) {
                            // table not there... don't try further, just return
                            return;
                        }
                        // Clearing drops the schema parameter before the lookup; utilityName and
                        // module then stay in the collection for the INSERT, which needs them,
                        // while the UPDATE text does not refer to them.
                        cmd.Parameters.Clear();
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("utilityName", ProductName);
                        cmd.Parameters.AddWithValue("module", ModuleName);

                        using (var reader = cmd.ExecuteReader()) {
                            // Only the first matching row is read, so if several rows share the
                            // name and module only that one is updated.
                            if (reader.HasRows) {
                                reader.Read();
                                // status table already has an entry for us, update it
                                int objID = reader.GetInt32(0);
                                if (setNextRunTime) {
                                    // NextRunTime comes from the database clock, e.g. a callback
                                    // returning 300 puts it five minutes after the server's
                                    // current timestamp. The row id and the interval are integers
                                    // written directly into the text.
                                    cmd.CommandText = string.Format("UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, " +
                                        "SystemIP=@sysIP, SystemName=@sysName, NextRunTime=CURRENT_TIMESTAMP + INTERVAL {1} SECOND " +
                                        "WHERE id={0}", objID, GetCurrentInterval());
                                }
                                else {
                                    cmd.CommandText = string.Format("UPDATE utility_status SET `StatusDetail`=@statusDetail, Status=@status, Version=@ver, " +
                                        "SystemIP=@sysIP, SystemName=@sysName WHERE id={0}", objID);
                                }
                            }
                            else {
                                // no record yet, add it
                                if (setNextRunTime) {
                                    cmd.CommandText = string.Format("INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`, `NextRunTime`) " +
                                        "VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL {0} SECOND);", GetCurrentInterval());
                                }
                                else {
                                    cmd.CommandText = "INSERT INTO utility_status (`Module`, `UtilityName`, `Status`, `StatusDetail`, `Version`, `SystemIP`, `SystemName`)" +
                                        "                VALUES (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName);";
                                }
                            }
                        }
                        // These parameters are added after the reader's using block has closed it,
                        // because the write runs on the same connection and MySQL allows only one
                        // open reader per connection. The status is stored as G when isOk is true
                        // and R otherwise.
                        cmd.Parameters.AddWithValue("status", (isOk ? "G" : "R"));
                        cmd.Parameters.AddWithValue("statusDetail", statusDetail);
                        cmd.Parameters.AddWithValue("ver", ProductVersion);
                        cmd.Parameters.AddWithValue("sysIP", MyIpAddress);
                        cmd.Parameters.AddWithValue("sysName", MyMachineName);
                        cmd.ExecuteNonQuery();
                        // HasError is cleared only after the write has succeeded.
                        HasError = false;
                    }
                } catch (Exception ex) {
                    LastException = ex;
                    HasError = true;
                }
            } else {
                HasError = true;
                LastException = new Exception("Agent status update failed to connect to the database.");
            }
        }
    }
}
