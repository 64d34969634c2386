/*
 * Drives the import side: documents from Documents go to the NOAHBSWeb service through Web().
 * Results are read back from the host database, its HIPAA log and the IFInbox and IFInboxLog
 * tables through Sql. A refused document is expected to raise a FaultException and leave return
 * codes in IFInboxLog, but no patient. Tests that turn off auto-numbering or change the
 * conformance level restore it in finally, since the fixture outlives the test.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using NoahDataObjects;
using NoahSystemCS_SharedLib;
using NOAHBSIntegServerDBCore;
using Xunit;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// The jobs that a business system calls on NOAHBSWeb.
    /// </summary>
    [Collection("library")]
    public class ImportTests
    {
        private readonly LibraryFixture _lib;

        public ImportTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        /// <summary>
        /// An id of 0 or below means no patient has that bespid, so this returns null. The resolve
        /// test uses that to show no patient was created.
        /// </summary>
        private Noah4Patient Patient(string bespid)
        {
            int id = _lib.Db.GetPatientIdByBackEndSystemPatientId(bespid);
            return id > 0 ? _lib.Db.GetNoah4Patient(id) : null;
        }

        /// <summary>
        /// The first import should store Female as gender 2 and one action of data type 1, whose
        /// blob is the Audiogram markup byte for byte. It should also log NHAX_PATIENT_IMPORT and
        /// leave an inbox row with TriggerFlag 1 plus a "Row inserted" entry with return code 0.
        /// </summary>
        [Fact]
        public void ImportPatientsPutsThePatientAndItsActionsIntoTheHost()
        {
            _lib.Web().ImportPatients("BS-SITE", "import-user", Documents.Import("IMP-1", "Ida", "Import", Documents.Action("Tone audiogram")));

            Noah4Patient patient = Patient("IMP-1");
            Assert.Equal("Ida", patient.FirstName);
            Assert.Equal("Springfield", patient.City);
            Assert.Equal(2, patient.Gender);
            Noah4Action action = _lib.Db.GetNoah4SessionsForPatient(patient.ID).SelectMany(s => _lib.Db.GetNoah4ActionsForSession(s.ID)).Single();
            Assert.Equal("Tone audiogram", action.Description);
            Assert.Equal(1, action.DataTypeCode);
            Assert.Equal(Documents.AudiogramData, Encoding.UTF8.GetString(action.PublicBlob));
            Assert.Contains(_lib.Db.HipaaLog, h => h.PatientNo == patient.ID && h.ActivityInf == HIPAAActivityInf.NHAX_PATIENT_IMPORT);
            Assert.Equal(new[] { "1" }, _lib.Sql("SELECT TriggerFlag FROM IFInbox WHERE BsUser = 'import-user'"));
            Assert.Contains("Row inserted", _lib.Sql("SELECT Text FROM IFInboxLog WHERE BsUser = 'import-user' AND ReturnCode = 0"));

            // The Omega character checks that non-ASCII text survives UTF-8. The action with empty
            // PublicData is not stored, so Single still finds one action, and this row's
            // TriggerFlag is expected as 0.
            string omega = Documents.AudiogramData.Replace("20", "20 \u03A9");
            _lib.Web().ImportPatients("BS-SITE", "import-user-2", Documents.Import("IMP-3", "Ida", "Import", Documents.Action("Omega audiogram", omega) + Documents.Action("Empty audiogram", "")));
            action = _lib.Db.GetNoah4SessionsForPatient(Patient("IMP-3").ID).SelectMany(s => _lib.Db.GetNoah4ActionsForSession(s.ID)).Single();
            Assert.Equal(omega, Encoding.UTF8.GetString(action.PublicBlob));
            Assert.Equal(new[] { "0" }, _lib.Sql("SELECT TriggerFlag FROM IFInbox WHERE BsUser = 'import-user-2'"));
        }

        /// <summary>
        /// Each row pairs a bespid with the distinct return codes expected, ascending and
        /// comma-joined. No bespid, NOAH-0001 or two patients give 101 and 103. A schema break
        /// gives 100 and 103. Non-well-formed XML gives only 103.
        /// </summary>
        [Theory]
        [InlineData(null, "101,103")]
        [InlineData("NOAH-0001", "101,103")]
        [InlineData("SCHEMA-1", "100,103")]
        [InlineData("BROKEN-1", "103")]
        [InlineData("TWO-1", "101,103")]
        public void RefusedDocumentsAreLoggedWithTheirCodeAndFault(string bespid, string codes)
        {
            // A fresh user per run keeps these log rows apart, since the query filters on BsUser.
            string user = "refused-" + Guid.NewGuid().ToString("N");
            string document = Documents.Import(bespid, "Rita", "Refused");
            // Renaming City to Town keeps the XML well-formed but breaks the schema.
            if (bespid == "SCHEMA-1")
                document = document.Replace("pt:City", "pt:Town");
            // Part 1 of the split is a second document's whole Patient element. Inserting it
            // before the closing Patients tag gives two patients.
            if (bespid == "TWO-1")
                document = document.Replace("</pt:Patients>", Documents.Import("NOAH-0002", "Rita", "Refused").Split(new[] { "<pt:Patients>", "</pt:Patients>" }, StringSplitOptions.None)[1] + "</pt:Patients>");
            // Dropping 10 characters cuts the 19-character closing tag </NOAHDataExchange> down to
            // </NOAHDat, so the document is no longer well-formed.
            if (bespid == "BROKEN-1")
                document = document.Substring(0, document.Length - 10);

            Assert.ThrowsAny<FaultException>(() => _lib.Web().ImportPatients("BS-SITE", user, document));

            Assert.Equal(codes, string.Join(",", _lib.Sql("SELECT DISTINCT ReturnCode FROM IFInboxLog WHERE BsUser = '" + user + "' ORDER BY ReturnCode")));
            Assert.DoesNotContain(_lib.Db.Patients, p => p.LastName == "Refused");
        }

        /// <summary>
        /// Importing the same bespid again updates the patient in place: same id, new last name,
        /// and still only one patient with that bespid.
        /// </summary>
        [Fact]
        public void AKnownBespidUpdatesItsPatient()
        {
            _lib.Web().ImportPatients("BS-SITE", "update-user", Documents.Import("IMP-2", "Uwe", "Update"));
            int id = Patient("IMP-2").ID;
            _lib.Web().ImportPatients("BS-SITE", "update-user", Documents.Import("IMP-2", "Uwe", "Updated"));

            Assert.Equal(id, Patient("IMP-2").ID);
            Assert.Equal("Updated", Patient("IMP-2").LastName);
            Assert.Single(_lib.Db.Patients, p => p.BackEndSystemPatientId == "IMP-2");
        }

        /// <summary>
        /// With auto-numbering off, the import is expected to leave the patient in the inbox: no
        /// patient exists and IsResolveNeeded is true. The waiting entry carries its action and a
        /// hand-over keyed by its WSIDbId. UpdateResolvedPatientInWSI returns 1 and drops the
        /// entry.
        /// </summary>
        [Fact]
        public void APatientThatNeedsResolvingStaysInTheInboxUntilResolved()
        {
            _lib.Db.IsAutoNumberingEnabled = false;
            try
            {
                _lib.Web().ImportPatients("BS-SITE", "resolve-user", Documents.Import("RES-1", "Rolf", "Resolve", Documents.Action("To resolve")));
            }
            finally
            {
                _lib.Db.IsAutoNumberingEnabled = true;
            }

            Assert.Null(Patient("RES-1"));
            Assert.True(_lib.Manager.IsResolveNeeded());
            Noah4WSIPatientActions waiting = _lib.Manager.GetPatientsToResolve().Single(p => p.Noah4Patient != null && p.Noah4Patient.BackEndSystemPatientId == "RES-1");
            Assert.Equal("To resolve", waiting.Noah4Actions.Single().Description);
            Assert.Contains(_lib.Db.InboxHandOvers, h => h.InboxId == waiting.WSIDbId);

            Assert.Equal(1, _lib.Manager.UpdateResolvedPatientInWSI(waiting.WSIDbId));
            Assert.DoesNotContain(_lib.Manager.GetPatientsToResolve(), p => p.WSIDbId == waiting.WSIDbId);
        }

        /// <summary>
        /// Moving onto a bespid another patient holds raises a fault, leaves the patient where it
        /// was and logs 103 against that bespid.
        /// </summary>
        [Fact]
        public void PatientUpdateMovesThePatientToTheNewIdButNotOntoATakenOne()
        {
            int moved = _lib.Db.PutNoah4Patient(new Noah4Patient { FirstName = "Mia", LastName = "Move", BackEndSystemPatientId = "OLD-1" });
            _lib.Db.PutNoah4Patient(new Noah4Patient { FirstName = "Tom", LastName = "Taken", BackEndSystemPatientId = "TAKEN-1" });

            _lib.Web().PatientUpdate("OLD-1", "NEW-1");
            Assert.Equal(moved, _lib.Db.GetPatientIdByBackEndSystemPatientId("NEW-1"));
            Assert.Contains(_lib.Db.HipaaLog, h => h.PatientNo == moved && h.ActivityInf == HIPAAActivityInf.NHAX_PATIENT_MOVE);

            Assert.ThrowsAny<FaultException>(() => _lib.Web().PatientUpdate("NEW-1", "TAKEN-1"));
            Assert.Equal(moved, _lib.Db.GetPatientIdByBackEndSystemPatientId("NEW-1"));
            Assert.Contains("103", _lib.Sql("SELECT ReturnCode FROM IFInboxLog WHERE NewBespid = 'TAKEN-1'"));
        }

        /// <summary>
        /// SecondStart runs a second start with a settings folder under the fixture's folder. Its
        /// two flags for the PROMPT-1 import are expected as false, then true.
        /// </summary>
        [Fact]
        public void ImportedSettingsAreUsedAtTheNextStart()
        {
            string folder = System.IO.Path.Combine(_lib.Folder, "settings");
            System.IO.Directory.CreateDirectory(folder);
            bool[] gotPatientAndResolve = SecondStart.Run(s => s.ImportAfterSettingsImport(folder, Documents.Import("PROMPT-1", "Paul", "Prompt")));
            Assert.Equal(new[] { false, true }, gotPatientAndResolve);
        }

        /// <summary>
        /// A request for 9 is capped at 5. That value is returned, written into the stored
        /// ConfigurationSettings XML and stamped on export documents. A request for 3 is granted as
        /// it is.
        /// </summary>
        [Fact]
        public void TheConformanceLevelIsCappedStoredAndShapesExports()
        {
            int id = _lib.Db.PutNoah4Patient(new Noah4Patient { FirstName = "Lea", LastName = "Level", BackEndSystemPatientId = "LEVEL-1" });
            try
            {
                Assert.Equal(5, _lib.Web().RequestWSIConformanceLevel(9));
                Assert.Contains("<WSIConformanceLevel>5</WSIConformanceLevel>", Encoding.UTF8.GetString(NoahBSIntegServerDblayer.GetPreference((int)ConfigurationType.ConfigurationSettings)));
                string f, l, m, n;
                Assert.Contains("WSIConformanceLevel=\"5\"", ExportXmlCreator.CreateExportXml(_lib.Db, id, new int[0], "site", "", "", null, out f, out l, out m, out n));
                Assert.Equal(3, _lib.Web().RequestWSIConformanceLevel(3));
            }
            finally
            {
                _lib.Web().RequestWSIConformanceLevel(1);
            }
        }

        /// <summary>
        /// The result is a base64 PNG, whose IHDR holds width in bytes 16 to 19 and height in 20 to
        /// 23, big-endian. The low two bytes give width 60 and height 40, the fifth and fourth
        /// arguments. Data type 2 raises a fault.
        /// </summary>
        [Fact]
        public void GetImageOfDataDrawsAudiogramsOnly()
        {
            string image = _lib.Web().GetImageOfData(1, 500, Convert.ToBase64String(Encoding.UTF8.GetBytes(Documents.AudiogramData)), 40, 60, 96, "png", 0, 0, null);
            byte[] png = Convert.FromBase64String(image);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            Assert.Equal(60, (png[18] << 8) | png[19]);
            Assert.Equal(40, (png[22] << 8) | png[23]);

            Assert.ThrowsAny<FaultException>(() => _lib.Web().GetImageOfData(2, 500, null, 40, 60, 96, "png", 0, 0, null));
        }
    }
}
