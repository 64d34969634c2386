/*
 * Keeps the integration's persistent state in one SQLite file: preference blobs by id, inbox rows
 * with their handled flag, the inbox and outbox logs, and the transmit queue and its log. Every
 * public method goes through Run, which takes a process-wide lock, opens a fresh connection,
 * creates the tables on first use of a file and hands a command to one unit of work. Execute,
 * Insert and Query wrap Run for plain statements, for inserts that need the new id and for row
 * reads. Values are bound by position as @p0, @p1 and so on. The EmailHandled flags let a mailer
 * pick up each log row once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Mono.Data.Sqlite;

namespace NOAHBSIntegServerDBCore
{
    /// <summary>
    /// Stored in OutboxLog.LogType by name, e.g. "ErrorMessage".
    /// </summary>
    public enum OUTBOXLogType
    {
        InformationMessage,
        WarningMessage,
        ErrorMessage,
        ExportMessage
    }

    /// <summary>
    /// A row of the inbox log.
    /// </summary>
    public class WSIIFInboxLog
    {
        public int ID;
        public int ReturnCode;
        public string Text;
    }

    /// <summary>
    /// A row of the transmit log. LogType is "Information" or "Error".
    /// </summary>
    public class WSITransmitLog
    {
        public int ID;
        public string LogType;
        public string Message;
    }

    /// <summary>
    /// A message waiting in the transmit queue. Failed messages wait for a resend.
    /// </summary>
    public class WSITransmitQueueItem
    {
        /// <summary>
        /// Key of the TransmitQueue row; WebTransmitter also passes it as the message id on
        /// delivery.
        /// </summary>
        public int ID;
        public string Tag;
        public string NoahLocation;
        public string NoahUser;
        public string BusinessSystemUser;
        public string Data;
        /// <summary>
        /// True once a delivery attempt has failed; GetTransmitQueueItemsToSend skips such items
        /// until ResetFailedTransmitQueueItems clears the flag.
        /// </summary>
        public bool Failed;
    }

    /// <summary>
    /// The library's own store: preferences, the inbox and its log, the outbox log and the
    /// transmit queue and log, in one SQLite file that is created when missing.
    /// </summary>
    public class NoahBSIntegServerDblayer
    {
        /// <summary>
        /// The database file; by default beside the library.
        /// </summary>
        public static string DatabaseFile = Path.Combine(Path.GetDirectoryName(typeof(NoahBSIntegServerDblayer).Assembly.Location), "NoahWSI.db3");

        /// <summary>
        /// Serialises every database call in the process, so only one connection is open at a time
        /// and the schema check in Run is never raced.
        /// </summary>
        private static readonly object DbLock = new object();
        /// <summary>
        /// The file path the schema was last created for; changing DatabaseFile makes the next call
        /// create the tables in the new file.
        /// </summary>
        private static string _createdFor;

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running the script against a file that already
        /// holds the tables changes nothing. TriggerFlag, Failed and EmailHandled default to 0, so
        /// new rows start unhandled, unfailed and unmailed.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Preference (ID INTEGER PRIMARY KEY, Data BLOB);
CREATE TABLE IF NOT EXISTS IFInbox (RowID INTEGER PRIMARY KEY AUTOINCREMENT, BsUser TEXT, Category INTEGER, Type TEXT, Data BLOB, TriggerFlag INTEGER NOT NULL DEFAULT 0, LMOD DATETIME);
CREATE TABLE IF NOT EXISTS IFInboxLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, LogTime DATETIME, ReturnCode INTEGER, Text TEXT, FkInboxId INTEGER, OldBespid TEXT, NewBespid TEXT, Data TEXT, Message TEXT, BsUser TEXT, EmailHandled INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS OutboxLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, LogTime DATETIME, LogType TEXT, Message TEXT, Exception TEXT);
CREATE TABLE IF NOT EXISTS TransmitQueue (ID INTEGER PRIMARY KEY AUTOINCREMENT, Tag TEXT, NoahLocation TEXT, NoahUser TEXT, BsUser TEXT, Data TEXT, Failed INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS TransmitLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, LogTime DATETIME, LogType TEXT, Message TEXT, EmailHandled INTEGER NOT NULL DEFAULT 0);";

        /// <summary>
        /// Opens a new connection per call and disposes it before returning, so work must read
        /// everything it needs inside and return no open reader.
        /// </summary>
        private static T Run<T>(Func<SqliteCommand, T> work)
        {
            lock (DbLock)
            {
                using (var connection = new SqliteConnection("Data Source=" + DatabaseFile + ";Version=3;Enlist=N"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // The schema is created once per file per process, not per connection; the
                        // command is then reused for the work, which sets its own text.
                        if (_createdFor != DatabaseFile)
                        {
                            command.CommandText = Schema;
                            command.ExecuteNonQuery();
                            _createdFor = DatabaseFile;
                        }
                        return work(command);
                    }
                }
            }
        }

        private static SqliteCommand Prepare(SqliteCommand command, string sql, params object[] values)
        {
            command.CommandText = sql;
            command.Parameters.Clear();
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        private static int Execute(string sql, params object[] values)
        {
            return Run(c => Prepare(c, sql, values).ExecuteNonQuery());
        }

        /// <summary>
        /// last_insert_rowid belongs to the connection, so it is read on the same connection and
        /// under the same lock as the insert; a new row with key 7 returns 7.
        /// </summary>
        private static int Insert(string sql, params object[] values)
        {
            return Run(c =>
            {
                Prepare(c, sql, values).ExecuteNonQuery();
                c.CommandText = "SELECT last_insert_rowid()";
                c.Parameters.Clear();
                return Convert.ToInt32(c.ExecuteScalar());
            });
        }

        /// <summary>
        /// All rows are copied into the list before the connection closes, so callers get data that
        /// no longer depends on the reader.
        /// </summary>
        private static List<T> Query<T>(Func<IDataRecord, T> read, string sql, params object[] values)
        {
            return Run(c =>
            {
                var rows = new List<T>();
                using (var reader = Prepare(c, sql, values).ExecuteReader())
                    while (reader.Read())
                        rows.Add(read(reader));
                return rows;
            });
        }

        /// <summary>
        /// Maps SQL NULL to null instead of letting GetString throw.
        /// </summary>
        private static string Text(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        #region preferences

        public static byte[] GetPreference(int id)
        {
            // A missing row, or a Data value that is not a blob, gives null through the as cast.
            return Run(c => Prepare(c, "SELECT Data FROM Preference WHERE ID = @p0", id).ExecuteScalar() as byte[]);
        }

        public static void PutPreference(int id, byte[] data)
        {
            // INSERT OR REPLACE overwrites any existing row with the same id, so each id holds at
            // most one blob.
            Execute("INSERT OR REPLACE INTO Preference (ID, Data) VALUES (@p0, @p1)", id, data);
        }

        #endregion

        #region inbox

        /// <summary>
        /// Adds an inbox row, not yet handled (trigger flag false), and returns its row id.
        /// </summary>
        public int PutINBOXData(string bsUser, int category, string type, byte[] data)
        {
            // LMOD takes the local time of the insert. The row key comes from AUTOINCREMENT, so
            // ids are not reused after deletes.
            return Insert("INSERT INTO IFInbox (BsUser, Category, Type, Data, TriggerFlag, LMOD) VALUES (@p0, @p1, @p2, @p3, 0, @p4)",
                bsUser, category, type, data, DateTime.Now);
        }

        public void UpdateTriggerFlagIFInbox(int rowId, bool flag)
        {
            // Setting the flag also refreshes LMOD, so GetLmodInBox reports when the row was last
            // marked handled or reopened.
            Execute("UPDATE IFInbox SET TriggerFlag = @p0, LMOD = @p1 WHERE RowID = @p2", flag ? 1 : 0, DateTime.Now, rowId);
        }

        public void DeleteFromIFInbox(int rowId)
        {
            Execute("DELETE FROM IFInbox WHERE RowID = @p0", rowId);
        }

        public void GetLmodInBox(int rowId, out DateTime lmod)
        {
            var rows = Query(r => r.GetDateTime(0), "SELECT LMOD FROM IFInbox WHERE RowID = @p0", rowId);
            // A missing row throws instead of leaving lmod at its default.
            if (rows.Count == 0)
                throw new ArgumentException("No inbox row " + rowId);
            lmod = rows[0];
        }

        /// <summary>
        /// The rows that the condition selects; the condition is the WHERE clause as given, its
        /// values the parameters @p0, @p1, ...
        /// </summary>
        public void GetINBOXData(string condition, out string[] source, out int[] category, out DateTime[] logTime, out bool[] triggerFlags, out string[] description, out int[] rowIds, out string[] user, params object[] values)
        {
            // The condition is pasted into the WHERE clause as SQL text, and values fill its @p
            // placeholders. All seven arrays are parallel and ordered by RowID.
            var rows = ReadInbox(condition, values);
            source = rows.ConvertAll(r => r.Data).ToArray();
            category = rows.ConvertAll(r => r.Category).ToArray();
            logTime = rows.ConvertAll(r => r.LMOD).ToArray();
            triggerFlags = rows.ConvertAll(r => r.TriggerFlag).ToArray();
            description = rows.ConvertAll(r => r.Type).ToArray();
            rowIds = rows.ConvertAll(r => r.RowID).ToArray();
            user = rows.ConvertAll(r => r.BsUser).ToArray();
        }

        /// <summary>
        /// The data of the user's rows that are not handled yet; returns their number.
        /// </summary>
        public int GetInboxBlob(string userId, out int[] rowIds, out string[] data)
        {
            // Both blob methods share Blobs, so the count they return equals the length of each
            // array.
            return Blobs(ReadInbox("TriggerFlag = 0 AND BsUser = @p0", userId), out rowIds, out data);
        }

        /// <summary>
        /// The data of all rows that are not handled yet; returns their number.
        /// </summary>
        public int GetAllInboxBlob(out int[] rowIds, out string[] data)
        {
            return Blobs(ReadInbox("TriggerFlag = 0"), out rowIds, out data);
        }

        private static int Blobs(List<InboxRow> rows, out int[] rowIds, out string[] data)
        {
            rowIds = rows.ConvertAll(r => r.RowID).ToArray();
            data = rows.ConvertAll(r => r.Data).ToArray();
            return rows.Count;
        }

        private class InboxRow
        {
            public int RowID;
            public string BsUser;
            public int Category;
            public string Type;
            public string Data;
            public bool TriggerFlag;
            public DateTime LMOD;
        }

        /// <summary>
        /// The stored blob is decoded as UTF-8, the reverse of how InsertIntoInbox on the host
        /// encodes its comma-separated text. Rows come in RowID order.
        /// </summary>
        private static List<InboxRow> ReadInbox(string condition, params object[] values)
        {
            return Query(r => new InboxRow
            {
                RowID = r.GetInt32(0),
                BsUser = Text(r, 1),
                Category = r.GetInt32(2),
                Type = Text(r, 3),
                Data = r.IsDBNull(4) ? null : Encoding.UTF8.GetString((byte[])r.GetValue(4)),
                TriggerFlag = r.GetInt32(5) != 0,
                LMOD = r.GetDateTime(6)
            }, "SELECT RowID, BsUser, Category, Type, Data, TriggerFlag, LMOD FROM IFInbox WHERE " + condition + " ORDER BY RowID", values);
        }

        #endregion

        #region inbox log

        /// <summary>
        /// Adds an inbox log row and returns its id.
        /// </summary>
        public static int PutINBOXLogData(DateTime logTime, int returnCode, string text, int inboxRowId, string oldBespid, string newBespid, string data, string message, string bsUser)
        {
            // Returns the AUTOINCREMENT id of the new log row; UpdateFkInboxId can later point
            // that row at another inbox row.
            return Insert("INSERT INTO IFInboxLog (LogTime, ReturnCode, Text, FkInboxId, OldBespid, NewBespid, Data, Message, BsUser) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                logTime, returnCode, text, inboxRowId, oldBespid, newBespid, data, message, bsUser);
        }

        /// <summary>
        /// Points a log row at the inbox row that it tells of.
        /// </summary>
        public void UpdateFkInboxId(int logId, int inboxRowId)
        {
            Execute("UPDATE IFInboxLog SET FkInboxId = @p0 WHERE ID = @p1", inboxRowId, logId);
        }

        public static void GetUnhandledIfInboxlogs(out WSIIFInboxLog[] logs)
        {
            // Returns rows with EmailHandled 0 in id order; once SetEmailHandledFlagIfInbox marks
            // a row, it is not returned again.
            logs = Query(r => new WSIIFInboxLog { ID = r.GetInt32(0), ReturnCode = r.GetInt32(1), Text = Text(r, 2) },
                "SELECT ID, ReturnCode, Text FROM IFInboxLog WHERE EmailHandled = 0 ORDER BY ID").ToArray();
        }

        public static void SetEmailHandledFlagIfInbox(int id)
        {
            Execute("UPDATE IFInboxLog SET EmailHandled = 1 WHERE ID = @p0", id);
        }

        /// <summary>
        /// The time of the last error e-mail (return code 500), or DateTime.MinValue.
        /// </summary>
        public static DateTime GetLastSendDateTimeStamp()
        {
            // Return code 500 is bound as a parameter, the rows are sorted newest LogTime first,
            // and only one row is kept.
            var times = Query(r => r.GetDateTime(0), "SELECT LogTime FROM IFInboxLog WHERE ReturnCode = @p0 ORDER BY LogTime DESC LIMIT 1", 500);
            return times.Count == 0 ? DateTime.MinValue : times[0];
        }

        #endregion

        #region outbox log

        public static void PutOUTBOXLogData(OUTBOXLogType logType, string message, Exception exception)
        {
            // The exception is stored through ToString, which includes its type, message and stack
            // trace; a null exception stores NULL.
            Execute("INSERT INTO OutboxLog (LogTime, LogType, Message, Exception) VALUES (@p0, @p1, @p2, @p3)",
                DateTime.Now, logType.ToString(), message, exception == null ? null : exception.ToString());
        }

        #endregion

        #region transmit queue and log

        public static int PutTransmitQueueItem(string tag, string noahLocation, string noahUser, string bsUser, string data)
        {
            // New items start with Failed 0, so the next GetTransmitQueueItemsToSend call includes
            // them; the item's new id is returned.
            return Insert("INSERT INTO TransmitQueue (Tag, NoahLocation, NoahUser, BsUser, Data) VALUES (@p0, @p1, @p2, @p3, @p4)",
                tag, noahLocation, noahUser, bsUser, data);
        }

        /// <summary>
        /// As in ReadInbox, the condition becomes SQL text and rows come in ID order, so the oldest
        /// queued message comes first.
        /// </summary>
        private static WSITransmitQueueItem[] ReadQueue(string condition, params object[] values)
        {
            return Query(r => new WSITransmitQueueItem
            {
                ID = r.GetInt32(0),
                Tag = Text(r, 1),
                NoahLocation = Text(r, 2),
                NoahUser = Text(r, 3),
                BusinessSystemUser = Text(r, 4),
                Data = Text(r, 5),
                Failed = r.GetInt32(6) != 0
            }, "SELECT ID, Tag, NoahLocation, NoahUser, BsUser, Data, Failed FROM TransmitQueue WHERE " + condition + " ORDER BY ID", values).ToArray();
        }

        /// <summary>
        /// The queued messages that wait to be sent, oldest first.
        /// </summary>
        public static WSITransmitQueueItem[] GetTransmitQueueItemsToSend()
        {
            return ReadQueue("Failed = 0");
        }

        public static WSITransmitQueueItem[] GetTransmitQueueItemsByTag(string tag)
        {
            return ReadQueue("Tag = @p0", tag);
        }

        public static string[] GetTransmitQueueItemsTags()
        {
            // Null and empty tags are left out, and DISTINCT lists each tag once however many
            // items carry it.
            return Query(r => r.GetString(0), "SELECT DISTINCT Tag FROM TransmitQueue WHERE Tag IS NOT NULL AND Tag <> ''").ToArray();
        }

        public static void DeleteTransmitQueueItem(int id)
        {
            Execute("DELETE FROM TransmitQueue WHERE ID = @p0", id);
        }

        public static void SetTransmitQueueItemFailed(int id)
        {
            Execute("UPDATE TransmitQueue SET Failed = 1 WHERE ID = @p0", id);
        }

        /// <summary>
        /// Queues the failed messages of the tag again; all of them where the tag is empty.
        /// </summary>
        public static void ResetFailedTransmitQueueItems(string tag)
        {
            // A null, empty or whitespace tag clears the flag on every item, not only on untagged
            // ones.
            if (string.IsNullOrWhiteSpace(tag))
                Execute("UPDATE TransmitQueue SET Failed = 0");
            else
                Execute("UPDATE TransmitQueue SET Failed = 0 WHERE Tag = @p0", tag);
        }

        public static void PutTransmitLog(string logType, string message)
        {
            // Rows start with EmailHandled 0, so GetUnhandledTransmitterlogs returns them until
            // SetEmailHandledFlagTransmitLog marks them.
            Execute("INSERT INTO TransmitLog (LogTime, LogType, Message) VALUES (@p0, @p1, @p2)", DateTime.Now, logType, message);
        }

        public static void GetUnhandledTransmitterlogs(out WSITransmitLog[] logs)
        {
            logs = Query(r => new WSITransmitLog { ID = r.GetInt32(0), LogType = Text(r, 1), Message = Text(r, 2) },
                "SELECT ID, LogType, Message FROM TransmitLog WHERE EmailHandled = 0 ORDER BY ID").ToArray();
        }

        public static void SetEmailHandledFlagTransmitLog(int id)
        {
            Execute("UPDATE TransmitLog SET EmailHandled = 1 WHERE ID = @p0", id);
        }

        #endregion
    }
}
