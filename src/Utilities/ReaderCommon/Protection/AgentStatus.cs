/*
 * Records a running utility's status in a MySQL table named utility_status, keeping one row per
 * utility name and module pair. The connection-string constructors pass to Init, which fills
 * identity defaults, reads the database name and makes a trial connection whose result decides
 * whether HeartBeat does anything at all. HeartBeat opens the shared connection, checks that the
 * table exists in that schema, then updates the first matching row after deleting any other
 * matches, or inserts a new row, and closes the connection again. Failures come back as a false
 * return with the reason in errMsg, not as exceptions.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace ReaderUtils
{
    /// <summary>
    /// Class to heartbeat against database
    /// </summary>
    public class AgentStatus
    {
        /// <summary>
        /// Shared by Init and every HeartBeat call; the single command is reused, with its text and
        /// parameters replaced before each statement.
        /// </summary>
        private MySqlConnection m_dbConn;
        private MySqlCommand m_dbCommand;
        /// <summary>
        /// Set only by the constructors, from Init's trial connection; HeartBeat refuses to run
        /// while it is false.
        /// </summary>
        private bool m_dbOK;

        // Properties to set before heartbeat()
        public string UtilityName { get; set; }     // i.e. slug name
        public string ModuleName { get; set; }      // i.e. module?
        public string Version { get; set; }         // i.e. 1.0.0.9
        public string IpAddress { get; set; }       // i.e. 127.0.0.1
        public string SystemName { get; set; }      // i.e. machine name

        /// <summary>
        /// Holds the last failure message from Init, HeartBeat, DBConnect or DBDisconnect; success
        /// never clears it, so it can hold an older message.
        /// </summary>
        public string errMsg = string.Empty;
        /// <summary>
        /// Used as the schema in the information_schema check; stays empty if the connection string
        /// has no "database" key.
        /// </summary>
        private string m_databaseName = string.Empty;

        /// <summary>
        /// No connection or command is created, so every HeartBeat call returns false with
        /// "Database not setup".
        /// </summary>
        public AgentStatus()
        {
            // No database for now
            m_dbOK = false;
        }

        public AgentStatus(string MySQLServer, int MySQLPort, string DatabaseName, string MySQLUserid, string MySQLPassword)
        {
            // For server "db1" and port 3306 the string ends with "port=3306;Connect
            // Timeout=30;Default Command Timeout=60", both timeouts in seconds.
            string connstr = string.Format("data source={0};user id={1};password={2};database={3};port={4};Connect Timeout=30;Default Command Timeout=60",
                MySQLServer, MySQLUserid, MySQLPassword, DatabaseName, MySQLPort);
            Init(connstr);
        }

        public AgentStatus(string connectionString)
        {
            Init(connectionString);
        }

        private void Init(string connectionString)
        {
            // Set some defaults
            ModuleName = "Super Ticker";
            UtilityName = ReaderHelper.AppName;
            Version = ReaderHelper.AppVersion;
            IpAddress = ReaderHelper.GetMyIPaddress();
            SystemName = Environment.MachineName;

            // Get database info
            System.Data.Odbc.OdbcConnectionStringBuilder dbStringBuilder = new System.Data.Odbc.OdbcConnectionStringBuilder();
            // The ODBC builder only parses the key/value pairs; its key lookup ignores case, but
            // another spelling such as "Initial Catalog" leaves m_databaseName empty.
            dbStringBuilder.ConnectionString = connectionString;
            if (dbStringBuilder.ContainsKey("database"))
            {
                m_databaseName = dbStringBuilder["database"].ToString();
            }

            try
            {
                // If this throws, m_dbConn stays null; DBConnect then fails inside its try block,
                // so m_dbOK ends up false.
                m_dbConn = new MySqlConnection(connectionString);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            m_dbCommand = new MySqlCommand();
            if (m_dbCommand != null)
            {
                // The command is bound to the shared connection once here and reused by every
                // later statement.
                m_dbCommand.CommandType = System.Data.CommandType.Text;
                m_dbCommand.Connection = m_dbConn;
            }

            // Trial open and close; if the server is unreachable at construction time, heartbeats
            // stay disabled for the life of this instance.
            if (DBConnect() == true)
            {
                // Yea, we're connected
                m_dbOK = true;
                DBDisconnect();
            }
            else
            {
                m_dbOK = false;
            }
        }

        /// <summary>
        /// Heartbeat against database to update status.
        /// </summary>
        /// <param name="ok">true if the service/utility is running properly</param>
        /// <param name="message">The status message to add/update. Set to empty to just heartbeat.</param>
        /// <param name="minutes">The scheduled run time, in minutes. This will be added to the current time + 1.</param>
            public bool HeartBeat(bool ok, string message, int minutes)
        {
            if (m_dbOK == false)
            {
                errMsg = "Database not setup";
                return false;
            }

            MySqlDataReader rdr = null;
            // Status column value: "G" when ok is true, "R" otherwise.
            string status = ok ? "G" : "R";

            try
            {
                if (DBConnect() == true)
                {
                    // Check for table that we want
                    m_dbCommand.CommandText = "SELECT count(*) FROM information_schema.tables WHERE table_schema = @schema AND table_name = 'utility_status'";
                    m_dbCommand.Parameters.Clear();
                    m_dbCommand.Parameters.AddWithValue("schema", m_databaseName);
                    rdr = m_dbCommand.ExecuteReader();
                    // count(*) yields one row; a count of 0 means utility_status is absent from
                    // the schema, and the call stops with "Invalid database schema".
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        int cnt = rdr.GetInt32(0);
                        rdr.Close();
                        if (cnt == 0)
                        {
                            errMsg = "Invalid database schema";
                            DBDisconnect();
                            return false;
                        }
                    }
                    else
                    {
                        rdr.Close();
                    }

                    // Insert or update this status
                    m_dbCommand.CommandText = "SELECT id FROM utility_status WHERE UtilityName = @utilityName AND Module = @module";
                    // Parameters must be cleared because the command still carries the previous
                    // statement's ones.
                    m_dbCommand.Parameters.Clear();
                    m_dbCommand.Parameters.AddWithValue("utilityName", UtilityName);
                    m_dbCommand.Parameters.AddWithValue("module", ModuleName);
                    rdr = m_dbCommand.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        // Update - May have multiple entries, so delete all but one
                        rdr.Read();
                        // The first id returned is the row kept and updated; every later non-null
                        // id is collected for deletion.
                        int id = rdr.GetInt32(0);
                        int useid = id;
                        List<int> delIds = new List<int>();

                        // Process remaining rows
                        while (rdr.Read())
                        {
                            if (!rdr.IsDBNull(0))
                            {
                                id = rdr.GetInt32(0);
                                delIds.Add(id);
                            }
                        }
                        // The reader must be closed before the DELETE and UPDATE statements, since
                        // one connection cannot run commands while a reader is open on it.
                        if (rdr.IsClosed == false)
                        {
                            rdr.Close();
                        }
                        foreach (int delId in delIds)
                        {
                            // Remove duplicate entries
                            m_dbCommand.CommandText = string.Format("DELETE FROM utility_status WHERE id = {0}", delId);
                            // With ids 5, 9 and 12 returned, rows 9 and 12 are deleted and 5 is
                            // updated; which row comes first depends on the server, as the query
                            // has no ORDER BY.
                            m_dbCommand.ExecuteNonQuery();
                        }

                        // Update
                        m_dbCommand.CommandText = string.Format(@"UPDATE utility_status SET StatusDetail=@statusDetail, Status=@status, StatusTime=CURRENT_TIMESTAMP, NextRunTime=CURRENT_TIMESTAMP+INTERVAL {0} MINUTE, Version=@ver, SystemIP=@sysIP, SystemName=@sysName WHERE id=@id",
                            minutes);
                        // The interval is formatted into the text, so with minutes 15 NextRunTime
                        // becomes the current time plus 15 minutes, with no extra minute added.
                        m_dbCommand.Parameters.Clear();
                        m_dbCommand.Parameters.AddWithValue("statusDetail", message);
                        m_dbCommand.Parameters.AddWithValue("status", status);
                        m_dbCommand.Parameters.AddWithValue("ver", Version);
                        m_dbCommand.Parameters.AddWithValue("sysIP", IpAddress);
                        m_dbCommand.Parameters.AddWithValue("sysName", SystemName);
                        m_dbCommand.Parameters.AddWithValue("id", useid);
                        m_dbCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        // Insert - May have closed automatically 
                        rdr.Close();
                        // A new row gets the same fields plus Module and UtilityName; StatusTime
                        // is not set here.
                        m_dbCommand.CommandText = string.Format(@"INSERT INTO utility_status 
                            (Module,  UtilityName, Status, StatusDetail, Version, SystemIP, SystemName, NextRunTime) VALUES 
                            (@module, @utilityName, @status, @statusDetail, @ver, @sysIP, @sysName, CURRENT_TIMESTAMP+INTERVAL {0} MINUTE)",
                            minutes);
                        m_dbCommand.Parameters.Clear();
                        m_dbCommand.Parameters.AddWithValue("module", ModuleName);
                        m_dbCommand.Parameters.AddWithValue("utilityName", UtilityName);
                        m_dbCommand.Parameters.AddWithValue("status", status);
                        m_dbCommand.Parameters.AddWithValue("statusDetail", message);
                        m_dbCommand.Parameters.AddWithValue("ver", Version);
                        m_dbCommand.Parameters.AddWithValue("sysIP", IpAddress);
                        m_dbCommand.Parameters.AddWithValue("sysName", SystemName);
                        m_dbCommand.ExecuteNonQuery();
                    }
                }
                else
                {
                    // DBConnect has already written errMsg; the connection never opened, so
                    // nothing is closed.
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The reader is closed first so the connection can be closed cleanly afterwards.
                if (rdr != null)
                {
                    if (rdr.IsClosed == false)
                    {
                        rdr.Close();
                    }
                }

                errMsg = ex.Message;
                DBDisconnect();
                return false;
            }

            // The connection is closed after every successful heartbeat and reopened by the next
            // call.
            DBDisconnect();
            return true;
        }

        //---------------------------------------------------
        /// <summary>
        /// Performs the database connection to the data database that has the source tables.
        /// </summary>
        /// <returns>true if connect worked, otherwise false</returns>
        private bool DBConnect()
        {
            try
            {
                // Skips Open when the connection is already open, so repeated calls are harmless.
                if (m_dbConn.State != System.Data.ConnectionState.Open)
                {
                    m_dbConn.Open();
                }
            }
            catch (Exception ex)
            {
                errMsg = "Error connecting to the database: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the connection to the data database with the source tables.
        /// </summary>
        /// <returns>true if disconnect worked, otherwise false</returns>
        private bool DBDisconnect()
        {
            try
            {
                // Guards the case where the MySqlConnection constructor in Init threw and left the
                // field null.
                if (m_dbConn != null)
                {
                    m_dbConn.Close();
                }
            }
            catch (Exception ex)
            {
                errMsg = "Error disconnecting to the database: " + ex.Message;
                return false;
            }
            return true;
        }
    }
}
