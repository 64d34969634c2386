/*
 * Drives the export side of the library through LibraryFixture. AddPatient puts a patient and its
 * described actions into the host database and returns the action ids. An export is started
 * through the manager or through a query on the web service. Received and ReceivedWith read back
 * what the business system got. Immediate exports are checked at once, while queued or posted ones
 * are polled with WaitFor. Tests that halt the transmitter, stop the business system or raise the
 * conformance level undo it in finally, because the fixture outlives each test.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using NoahDataObjects;
using NoahSystemCS_SharedLib;
using Xunit;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// The jobs that send to the business system, and the transmitter's queue that they rest on.
    /// </summary>
    [Collection("library")]
    public class ExportTests
    {
        private readonly LibraryFixture _lib;

        public ExportTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        /// <summary>
        /// The blob is rewritten to carry a PrivateAudiogramData element, so the test can check
        /// that the export strips it and keeps Tone. There is no WaitFor: delivery is expected
        /// before ExportPatientActions returns. A received call holds site, Noah user and
        /// business-system user in its first three entries and the document in its fifth.
        /// </summary>
        [Fact]
        public void ExportPatientActionsSendsAtOnce()
        {
            int patient;
            int[] actions = _lib.AddPatient("EXP-1", out patient, "Manual export");
            Noah4Action withPrivateData = _lib.Db.GetNoah4ActionFromID(actions[0]);
            withPrivateData.PublicBlob = Encoding.UTF8.GetBytes(Documents.AudiogramData.Replace("</Audiogram>", "<PrivateAudiogramData>private</PrivateAudiogramData></Audiogram>"));
            _lib.Db.PutNoah4Action(withPrivateData);

            _lib.Manager.ExportPatientActions(patient, actions, "SITE-1", "noah-user", "bs-user");

            string[] call = _lib.Received().Single(r => r[4].Contains("Manual export"));
            Assert.Equal(new[] { "SITE-1", "noah-user", "bs-user" }, call.Take(3).ToArray());
            Assert.Contains("<pt:BackEndSystemPatientId>EXP-1</pt:BackEndSystemPatientId>", call[4]);
            Assert.Contains("<Tone>20</Tone>", call[4]);
            Assert.DoesNotContain("PrivateAudiogramData", call[4]);
            Assert.Contains(_lib.Db.HipaaLog, h => h.PatientNo == patient && h.ActivityInf == HIPAAActivityInf.NHAX_ACTION_EXPORT);
            // The outbox line names the first action id and the patient id. For example, action 7
            // of patient 3 gives "Sending Action:7, PatientID=3, NoahUserID=noah-user".
            Assert.Contains(string.Format("Sending Action:{0}, PatientID={1}, NoahUserID=noah-user", actions[0], patient), _lib.Sql("SELECT Message FROM OutboxLog"));
        }

        /// <summary>
        /// Posted exports are held back: nothing has arrived right after posting.
        /// RemoveExportPatientActionsPost withdraws the second post before it goes out. WaitFor
        /// gets a limit of 60 to allow for the delay.
        /// </summary>
        [Fact]
        public void PostedExportsAreSentAfterTheWaitUnlessRemoved()
        {
            int kept, removed, whole;
            int[] keptActions = _lib.AddPatient("POST-1", out kept, "Posted action");
            int[] removedActions = _lib.AddPatient("POST-2", out removed, "Removed action");
            _lib.AddPatient("POST-3", out whole);

            _lib.Manager.PostExportPatientActions(kept, keptActions, "SITE-1", "noah-user", "");
            _lib.Manager.PostExportPatientActions(removed, removedActions, "SITE-1", "noah-user", "");
            _lib.Manager.PostExportPatient(whole, "", "SITE-1", "noah-user");
            _lib.Manager.RemoveExportPatientActionsPost(removed, removedActions);
            Assert.Empty(_lib.ReceivedWith("Posted action"));

            // Matching on >POST-3< with the brackets finds the bespid only as whole element text,
            // so a value such as POST-30 would not count.
            Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Posted action").Count == 1 && _lib.ReceivedWith(">POST-3<").Count == 1, 60));
            Assert.Empty(_lib.ReceivedWith("Removed action"));
        }

        /// <summary>
        /// At conformance level 1 the sent document has no operation="Deleted" attribute. At level
        /// 2 the same call marks it.
        /// </summary>
        [Fact]
        public void DeletedActionsAreMarkedAboveLevelOne()
        {
            int patient;
            int[] actions = _lib.AddPatient("DEL-1", out patient, "Deleted at level 1");
            _lib.Manager.SendDeleteAction(patient, actions, "SITE-1", "noah-user", "bs-user");
            Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Deleted at level 1").Count == 1));
            Assert.DoesNotContain("operation=\"Deleted\"", _lib.ReceivedWith("Deleted at level 1")[0]);

            actions = _lib.AddPatient("DEL-2", out patient, "Deleted at level 2");
            _lib.Web().RequestWSIConformanceLevel(2);
            try
            {
                _lib.Manager.SendDeleteAction(patient, actions, "SITE-1", "noah-user", "bs-user");
                Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Deleted at level 2").Count == 1));
                Assert.Contains("operation=\"Deleted\"", _lib.ReceivedWith("Deleted at level 2")[0]);
            }
            finally
            {
                _lib.Web().RequestWSIConformanceLevel(1);
            }
        }

        /// <summary>
        /// DoQuery returns a job id. Only BES-1's Audiogram actions are sent, under the querying
        /// user, and the job ends with queued and pending both 0. A query that itself carries
        /// WSIConformanceLevel 4 is expected to send DataFormat 500.
        /// </summary>
        [Fact]
        public void ABesQuerySendsTheMatchingActionsUnderItsJob()
        {
            int patient;
            _lib.AddPatient("BES-1", out patient, "Queried action");
            _lib.AddPatient("BES-2", out patient, "Not queried action");

            string job = _lib.Web().DoQuery("bs-user", "<BESQuery xmlns=\"http://www.privevex.com/BESQuery.xsd\"><DataTypes><DataType>Audiogram</DataType></DataTypes><BESPIDS><BESPID>BES-1</BESPID></BESPIDS></BESQuery>");

            Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Queried action").Count == 1));
            Assert.Equal("bs-user", _lib.Received().Single(r => r[4].Contains("Queried action"))[2]);
            Assert.True(LibraryFixture.WaitFor(() => _lib.Web().Status(job).Single().queued == 0 && _lib.Web().Status(job).Single().pending == 0));
            Assert.Empty(_lib.ReceivedWith("Not queried action"));

            _lib.AddPatient("BES-3", out patient, "Level four action");
            _lib.Web().DoQuery("bs-user", "<BESQuery WSIConformanceLevel=\"4\" xmlns=\"http://www.privevex.com/BESQuery.xsd\"><BESPIDS><BESPID>BES-3</BESPID></BESPIDS></BESQuery>");
            Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Level four action").Count == 1));
            Assert.Contains("<pt:DataFormat>500</pt:DataFormat>", _lib.ReceivedWith("Level four action")[0]);
        }

        /// <summary>
        /// Twelve actions are added, yet the status is expected to show 11 queued, and 11 arrive
        /// once the halt is lifted. CancelJob returns true once and false on the second call. After
        /// it, pending is 0 and nothing has been sent while halted.
        /// </summary>
        [Fact]
        public void AHaltedTransmitterKeepsAJobQueuedAndACanceledJobStops()
        {
            int patient;
            _lib.AddPatient("HALT-1", out patient, Enumerable.Range(1, 12).Select(i => "Halted action " + i).ToArray());
            _lib.Web().HaltTransmitter(true);
            try
            {
                string job = _lib.Web().DoQuery("bs-user", "<BESQuery xmlns=\"http://www.privevex.com/BESQuery.xsd\"><BESPIDS><BESPID>HALT-1</BESPID></BESPIDS></BESQuery>");
                Assert.True(LibraryFixture.WaitFor(() => _lib.Web().Status(job).Single().queued == 11));
                Assert.Contains(_lib.Web().Status(""), s => s.jobid == job);

                Assert.True(_lib.Web().CancelJob(job));
                Assert.False(_lib.Web().CancelJob(job));
                Assert.Equal(0, _lib.Web().Status(job).Single().pending);
                Assert.Empty(_lib.ReceivedWith("Halted action"));
            }
            finally
            {
                _lib.Web().HaltTransmitter(false);
            }
            Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Halted action").Count == 11));
        }

        /// <summary>
        /// With the business system stopped, the export throws, TransmitLog gets an error
        /// mentioning the error email, and the queue row gets Failed = 1. The six-second sleep
        /// shows the row is not retried on its own in that time; Resend("") brings it through.
        /// </summary>
        [Fact]
        public void AFailedSendIsLoggedKeptAndResent()
        {
            int patient;
            int[] actions = _lib.AddPatient("FAIL-1", out patient, "Failed action");
            _lib.StopBusinessSystem();
            try
            {
                Assert.ThrowsAny<Exception>(() => _lib.Manager.ExportPatientActions(patient, actions, "SITE-1", "noah-user", "bs-user"));
            }
            finally
            {
                _lib.StartBusinessSystem();
            }
            Assert.Contains(_lib.Sql("SELECT Message FROM TransmitLog WHERE LogType = 'Error'"), m => m.Contains("Sending error email"));
            Assert.Contains("1", _lib.Sql("SELECT Failed FROM TransmitQueue WHERE Data LIKE '%Failed action%'"));
            Thread.Sleep(6000);
            Assert.Empty(_lib.ReceivedWith("Failed action"));

            Assert.True(_lib.Web().Resend(""));
            Assert.True(LibraryFixture.WaitFor(() => _lib.ReceivedWith("Failed action").Count == 1));
        }

        /// <summary>
        /// Defaults from the stored settings: all three transmit switches on, the machine name as
        /// site id and no default business-system user. Data type 303 and type 256 become
        /// exportable only at level 4.
        /// </summary>
        [Fact]
        public void TheExportSettingsAnswerFromTheStoredSettings()
        {
            Assert.True(_lib.Manager.IsPatientExportEnabled);
            Assert.True(_lib.Manager.IsAutomaticTransmitEnabled);
            Assert.True(_lib.Manager.IsManuelTransmitEnabled);
            Assert.Equal(Environment.MachineName, _lib.Manager.NoahSiteID);
            Assert.Equal("", _lib.Manager.DefaultBusinessSystemUserID);
            Assert.True(_lib.Manager.IsValidDataTypeCode4Export(1));
            Assert.False(_lib.Manager.IsValidDataTypeCode4Export(303));
            Assert.DoesNotContain(256, _lib.Manager.ValidWebExportDataTypes);
            _lib.Web().RequestWSIConformanceLevel(4);
            try
            {
                Assert.True(_lib.Manager.IsValidDataTypeCode4Export(303));
                Assert.Contains(256, _lib.Manager.ValidWebExportDataTypes);
            }
            finally
            {
                _lib.Web().RequestWSIConformanceLevel(1);
            }
        }
    }
}
