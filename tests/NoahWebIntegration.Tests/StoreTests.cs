/*
 * Calls the integration store and its main class directly and checks the results, some through raw
 * SQL on the same file with the fixture's Sql. The store is shared by all tests of the collection
 * and never emptied, so each test keys its rows by its own user name or ids and checks membership,
 * not totals. Inbox rows are put with a user, a category, a description and data, and the returned
 * row id ties them to later reads, flags and log rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using NOAHBSIntegServerDBCore;
using Xunit;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// The store's rules that the jobs rest on, and the inbox calls of NOAHBSIntegMain.
    /// </summary>
    [Collection("library")]
    public class StoreTests
    {
        private readonly LibraryFixture _lib;

        public StoreTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        [Fact]
        public void InboxRowsWaitForImportUntilTheirTriggerFlagIsSetWithALogRow()
        {
            var main = new NOAHBSIntegMain();
            var store = new NoahBSIntegServerDblayer();
            // Two users each get one row, so the per-user read below can be told apart from the
            // all-users read.
            int mine = store.PutINBOXData("store-user", 0, "Import", Encoding.UTF8.GetBytes("<a/>"));
            int other = store.PutINBOXData("store-other", 0, "Import", Encoding.UTF8.GetBytes("<b/>"));

            int[] rowIds;
            string[] data;
            // Only the row of store-user counts, and its data comes back as the text that was put.
            Assert.Equal(1, main.GetPatientsForImportforUser("store-user", out rowIds, out data));
            Assert.Equal(new[] { mine }, rowIds);
            Assert.Equal("<a/>", data[0]);
            // Rows from other tests may be listed too, hence Contains rather than equality.
            main.GetPatientsForImportforAllUsers(out rowIds, out data);
            Assert.Contains(mine, rowIds);
            Assert.Contains(other, rowIds);

            // Setting the flag takes the row out of the pending import and writes the text as a
            // log row keyed to the inbox row.
            main.UpdateTriggerFlag(mine, "Imported by link", true);
            Assert.Equal(0, main.GetPatientsForImportforUser("store-user", out rowIds, out data));
            Assert.Contains("Imported by link", _lib.Sql("SELECT Text FROM IFInboxLog WHERE FkInboxId = " + mine));
            string lmod;
            main.GetLmod(mine, out lmod);
            // The modification time comes back as text, which must parse and lie within a minute
            // of now.
            Assert.True(DateTime.Now - DateTime.Parse(lmod) < TimeSpan.FromMinutes(1));
            Assert.Equal(1, main.IsAlive());
        }

        [Fact]
        public void GetINBOXDataSelectsTheRowsOfTheGivenCondition()
        {
            var store = new NoahBSIntegServerDblayer();
            int row = store.PutINBOXData("condition-user", 3, "Import", Encoding.UTF8.GetBytes("<c/>"));
            string[] source, description, user;
            int[] category, rowIds;
            DateTime[] lmod;
            bool[] flags;
            // The first argument is a SQL condition on the inbox table; the out arrays run in
            // parallel, one entry per selected row.
            store.GetINBOXData("BsUser = 'condition-user'", out source, out category, out lmod, out flags, out description, out rowIds, out user);
            Assert.Equal(new[] { row }, rowIds);
            Assert.Equal(new[] { "<c/>" }, source);
            Assert.Equal(new[] { 3 }, category);
            // A newly put row starts with its flag cleared.
            Assert.Equal(new[] { false }, flags);
            Assert.Equal(new[] { "Import" }, description);
        }

        [Fact]
        public void DailyCleanUpDeletesTheInboxRowsOlderThanTheKeepPeriod()
        {
            var main = new NOAHBSIntegMain();
            var store = new NoahBSIntegServerDblayer();
            // Preference 4 holds the keep period as text, and it is read back before the clean-up
            // uses it.
            NoahBSIntegServerDblayer.PutPreference(4, Encoding.UTF8.GetBytes("30"));
            int old = store.PutINBOXData("cleanup-user", 0, "Import", Encoding.UTF8.GetBytes("<d/>"));
            int row = store.PutINBOXData("cleanup-user", 0, "Import", Encoding.UTF8.GetBytes("<e/>"));
            // Backdating one row far into the past puts it beyond the keep period, while the row
            // put just now stays inside it.
            _lib.Sql("UPDATE IFInbox SET LMOD = '2000-01-01 00:00:00' WHERE RowID = " + old);
            Assert.Equal(Encoding.UTF8.GetBytes("30"), main.GetNoahBsPreference(4));

            // DoCleanUp is called directly, with null for both arguments.
            main.DoCleanUp(null, null);

            Assert.Empty(_lib.Sql("SELECT RowID FROM IFInbox WHERE RowID = " + old));
            Assert.Equal(new[] { row.ToString() }, _lib.Sql("SELECT RowID FROM IFInbox WHERE RowID = " + row));
        }

        [Fact]
        public void LogsAreUnhandledUntilTheirEmailIsHandled()
        {
            // The returned id and the return code 100 identify this row among the unhandled logs.
            int inboxLog = NoahBSIntegServerDblayer.PutINBOXLogData(DateTime.Now, 100, "error", 0, "", "", "", "bad", "log-user");
            NoahBSIntegServerDblayer.PutTransmitLog("Error", "failed. Sending error email");
            WSIIFInboxLog[] inboxLogs;
            WSITransmitLog[] transmitLogs;
            NoahBSIntegServerDblayer.GetUnhandledIfInboxlogs(out inboxLogs);
            NoahBSIntegServerDblayer.GetUnhandledTransmitterlogs(out transmitLogs);
            Assert.Contains(inboxLogs, l => l.ID == inboxLog && l.ReturnCode == 100);
            // Last rather than Single, so a row with the same message from an earlier call does
            // not fail the test.
            WSITransmitLog transmitLog = transmitLogs.Last(l => l.Message == "failed. Sending error email");
            Assert.Equal("Error", transmitLog.LogType);

            NoahBSIntegServerDblayer.SetEmailHandledFlagIfInbox(inboxLog);
            NoahBSIntegServerDblayer.SetEmailHandledFlagTransmitLog(transmitLog.ID);
            NoahBSIntegServerDblayer.GetUnhandledIfInboxlogs(out inboxLogs);
            NoahBSIntegServerDblayer.GetUnhandledTransmitterlogs(out transmitLogs);
            Assert.DoesNotContain(inboxLogs, l => l.ID == inboxLog);
            Assert.DoesNotContain(transmitLogs, l => l.ID == transmitLog.ID);
        }

        [Fact]
        public void LastSendTimeIsTheNewestEmailSendRow()
        {
            DateTime sent = new DateTime(2030, 5, 6, 7, 8, 9);
            // Only the row with return code 500 and the send text counts as a send; the newer row
            // with code 100 is passed over. Times in the future keep rows that other tests add now
            // from being newer.
            NoahBSIntegServerDblayer.PutINBOXLogData(sent, 500, "E-mail send", 0, "", "", "", "", "");
            NoahBSIntegServerDblayer.PutINBOXLogData(sent.AddDays(1), 100, "error", 0, "", "", "", "", "");
            Assert.Equal(sent, NoahBSIntegServerDblayer.GetLastSendDateTimeStamp());
        }

        [Fact]
        public void PreferencesRoundTripAndAMissingOneIsNull()
        {
            // The second put on the same key replaces the first.
            NoahBSIntegServerDblayer.PutPreference(90, new byte[] { 1, 2, 3 });
            NoahBSIntegServerDblayer.PutPreference(90, new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, NoahBSIntegServerDblayer.GetPreference(90));
            Assert.Null(NoahBSIntegServerDblayer.GetPreference(91));
        }

        [Fact]
        public void TheFirstRunStoresTheTransmitterSettingsAndTheyReadBackWhole()
        {
            // Asking for level 2 through the web service makes the library store its settings; the
            // other fields checked are the values of the first run.
            _lib.Web().RequestWSIConformanceLevel(2);

            var stored = (ConfigurationSettings)new XmlSerializer(typeof(ConfigurationSettings))
                .Deserialize(new MemoryStream(NoahBSIntegServerDblayer.GetPreference((int)ConfigurationType.ConfigurationSettings)));
            Assert.Equal(2, stored.WSIConformanceLevel);
            Assert.Equal("localhost", stored.BackEndWebServiceName);
            // Assert.Single fails unless there is exactly one endpoint, and returns it.
            ConfigurationSettingsEndPoint endpoint = Assert.Single(stored.ClientEndpoints);
            Assert.Equal("DefaultExport", endpoint.EndPointConfigurationName);
            Assert.Equal("http://localhost:8001/NoahBSOtherEnd", endpoint.Address);
            ConfigurationSettingsBinding binding = Assert.Single(endpoint.BindingConfiguration);
            Assert.Equal(TimeSpan.FromMinutes(1), binding.CloseTimeout);
            Assert.Equal(TimeSpan.FromMinutes(1), binding.OpenTimeout);
            Assert.Equal(TimeSpan.FromMinutes(10), binding.ReceiveTimeout);
            Assert.Equal(TimeSpan.FromMinutes(1), binding.SendTimeout);
            Assert.Equal(HostNameComparisonModeEnum.Exact, binding.HostNameComparisonMode);
            Assert.Equal(1000000, binding.MaxReceivedMessageSize);
            Assert.True(binding.UseDefaultWebProxy);
        }
    }
}
