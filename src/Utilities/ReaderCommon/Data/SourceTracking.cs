using System;
using MySql.Data.MySqlClient;

namespace ReaderUtils
{
    /// <summary>
    /// Looks up or creates the data_source row for a source, scoped to the current app GUID.
    /// </summary>
    public class SourceTracking
    {
        #region SourceType
        /// <summary>
        /// This is the list of available types of sources/tables in the Reader.
        /// </summary>
        public enum SourceType
        {
            Weather,
            Story,
            Score,
            Event,
            Election,
            Closing,
            Finance,
            Traffic,
            Alert,
            Media,
        }
        #endregion

        #region Vars
        /// <summary>
        /// Set by each GetSourceId call, so it describes only the most recent one; false before the
        /// first call.
        /// </summary>
        private bool isNewId;

        /// <summary>
        /// Whether or not the startId was a new add to the database.
        /// </summary>
        public bool IsNew
        {
            get { return isNewId; }
        }

        private readonly MySqlDbHelper db;

        private readonly string appGuid = "";
        private readonly string appName = "";
        #endregion

        #region Constructors
        /// <summary>
        /// This is the main constructor for the class.
        /// </summary>
        /// <param name="dbHelper">The database helper that contains all the credential information.
        ///                        Usually called in the AppManagement class as:
        ///                        <code>new SourceTracking(dataDB)</code>
        ///                        where dataDB is the MySqlDbHelper containing database creds.</param>
        public SourceTracking(MySqlDbHelper dbHelper)
        {
            db = dbHelper;
            appGuid = ReaderHelper.AppGuid;
            appName = ReaderHelper.AppName;
        }

        /// <summary>
        /// This is the alternate constructor for the class.
        /// </summary>
        /// <param name="conn">The database connection with the credentials for the database.
        ///                    This will create a new database instance/helper so will also need instanceName.</param>
        /// <param name="instanceName">The name of the database helper instance.</param>
        public SourceTracking(MySqlConnection conn, string instanceName = "")
        {
            db = new MySqlDbHelper(conn, instanceName);
            appGuid = ReaderHelper.AppGuid;
            appName = ReaderHelper.AppName;
        }
        #endregion

        /// <summary>
        /// This will try to find the ID associated with the source. If it is not found, it will create a new
        ///   entry in the database.
        /// </summary>
        /// <param name="sourceName">The name of the source to look for in the database.
        ///                          This will be the name of the source, such as "NOAA", "Reuters", "DOT", etc.</param>
        /// <param name="sourceNameAbbreviation">An abbreviated name of the news source. This is used to uniquely
        ///                                      identify sources where the name may vary a bit.</param>
        /// <param name="sType">The enum that represents the data source type.</param>
        /// <param name="url">The main URL for the story.</param>
        /// <param name="customId">This is usually used to specify a unique id for a particular market.</param>
        /// <returns>The ID of the source from the database. If the source already existed in the database, then that
        ///    ID is returned. If not, an insert is attempted and if successful, the new ID is returned.</returns>
        public int GetSourceId(string sourceName,
                               string sourceNameAbbreviation,
                               SourceType sType,
                               string url = null,
                               string customId = null)
        {
            // Reachable only when the first constructor was given a null helper; the second one
            // always builds its own.
            if (db == null)
            {
                throw new InvalidOperationException("The database helper parameter is null so the source ID cannot be determined.");
            }

            // Remember whether the connection was already open so that only a connection opened
            // here is closed again.
            bool tempOpenedConnection = !db.IsConnectionOpen;
            if (!db.Connect())
            {
                throw new Exception("Failed trying to connect to database to find the source id.");
            }

            int resultId = 0;
            // A source is matched on app GUID, data type and short name, never on the full name,
            // so two calls with the same abbreviation but different names return the same ID. The
            // {0} slot adds the customID filter only when customId is non-empty; otherwise a row
            // matches whatever its customID holds.
            string cmd = "SELECT `ID` FROM `data_source` WHERE `app_guid`=@appGuid AND `data_type`=@dataType AND `short_name`=@shortName {0};";
            string custCmd = string.IsNullOrEmpty(customId) ? "" : " AND `customID`=@customId";
            string insertCmd = "INSERT INTO `data_source` (`data_type`,`name`,`short_name`,`app_guid`,`app_name`,`url`,`customID`) VALUES (@dataType, @sourceName, @shortName, @appGuid, @appName, @url, @customId);";
            using (var cmdSel = new MySqlCommand(string.Format(cmd, custCmd), db.GetConnection(true)))
            {
                cmdSel.Parameters.AddWithValue("appGuid", appGuid);
                // The type is stored by enum name, e.g. SourceType.Traffic as "Traffic". Renaming
                // a member stops existing rows from matching and causes new ones to be inserted,
                // while reordering members changes nothing.
                cmdSel.Parameters.AddWithValue("dataType", sType.ToString());
                cmdSel.Parameters.AddWithValue("customId", customId);
                cmdSel.Parameters.AddWithValue("shortName", sourceNameAbbreviation);
                var resId = cmdSel.ExecuteScalar();
                if (resId == null || resId == DBNull.Value)
                {
                    // Don't exist, need to insert a new one
                    isNewId = true;
                    // The insert reuses this command, so appGuid, dataType, shortName and customId
                    // carry over from the lookup and only the three missing parameters are added.
                    cmdSel.CommandText = insertCmd;
                    cmdSel.Parameters.AddWithValue("sourceName", sourceName);
                    cmdSel.Parameters.AddWithValue("appName", appName);
                    cmdSel.Parameters.AddWithValue("url", url);
                    cmdSel.ExecuteNonQuery();

                    // Get the new row for return
                    resultId = Convert.ToInt32(cmdSel.LastInsertedId);
                }
                else
                {
                    // Already exists
                    isNewId = false;
                    resultId = Convert.ToInt32(resId);
                }
            }

            if (tempOpenedConnection)
            {
                db.Disconnect();
            }

            return resultId;
        }
    }
}
