/*
 * Builds patients in the host database through the fixture and moves them as whole XML records
 * through the transfer service: out with PatientRecordTransfer, and back in with
 * PatientRecordReceive, which creates, merges, skips or parks a record for resolving. The host
 * database and the store are shared by the collection, so each test uses its own back-end id, from
 * TR-1 to TR-5. Each path is checked against the patient's sections and against the HIPAA log
 * entry it leaves.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using NoahDataObjects;
using NoahSystemCS_SharedLib;
using Xunit;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// Whole patient records out of and into the host's database.
    /// </summary>
    [Collection("library")]
    public class TransferTests
    {
        private readonly LibraryFixture _lib;

        public TransferTests(LibraryFixture lib)
        {
            _lib = lib;
        }

        /// <summary>
        /// A patient with two sessions, three actions (the last referring to the first) and every other section.
        /// </summary>
        private int AddFullPatient(string bespid)
        {
            int patient;
            // The fixture puts both actions in one session, each carrying the audiogram text as
            // public data.
            int[] first = _lib.AddPatient(bespid, out patient, "First action", "Second action");
            Noah4Session later = _lib.Db.GetPutNoah4Session(new Noah4Session { PatientID = patient, CreateDate = new DateTime(2026, 12, 5) });
            Noah4Action third = _lib.Db.PutNoah4Action(new Noah4Action { SessionID = later.ID, UserID = 1, DataTypeCode = 129, Description = "Third action", CreateDate = new DateTime(2026, 12, 5, 9, 0, 0), PrivateBlob = new byte[] { 7, 8 } });
            // The third action refers to the first, which the export must carry as a reference and
            // the import must map to the new action id.
            _lib.Db.PutActionRefsForAction(third.ID, new[] { first[0] });
            // Each remaining call fills one more section with one row, so every part of the record
            // is present.
            _lib.Db.PutPatientModuleSetupData(new Noah4PatientModuleSetupData { PatientID = patient, ModuleID = 42, SetupData = new byte[] { 1, 2, 3 } });
            _lib.Db.PutPatientComment(new Noah4PatientComment { PatientID = patient, Format = 1, Comment = Encoding.UTF8.GetBytes("A comment") });
            int category = _lib.Db.PutCategory(new Noah4Category { Name = "Category of " + bespid, Color = "Red", Order = 2 });
            _lib.Db.PutCategoryReference(new Noah4CategoryReference { CategoryId = category, PatientId = patient });
            _lib.Db.PutPatientData(new Noah4PatientData { PatientID = patient, DataType = 1, Data = new byte[] { 9 } });
            _lib.Db.PutPatientIdentification(new Noah4PatientIdentification { PatientID = patient, ManufactureID = 5, IdentificationData = "ID-5" });
            return patient;
        }

        [Fact]
        public void PatientRecordTransferHandsOutTheWholeRecord()
        {
            int patient = AddFullPatient("TR-1");

            // The record comes back as the bytes of an XML document.
            byte[] record = _lib.Transfer().PatientRecordTransfer("TR-1");

            var doc = new XmlDocument();
            doc.Load(new MemoryStream(record));
            XmlElement root = doc.DocumentElement;
            Assert.Equal("TR-1", root.GetAttribute("BackEndSystemPatientId"));
            // Paths are relative to the root element; the three actions are spread over the two
            // sessions.
            Assert.Equal(2, root.SelectNodes("Sessions/Session").Count);
            Assert.Equal(3, root.SelectNodes("Sessions/Session/Action").Count);
            // The first action in document order must hold the audiogram text, base64-encoded.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(Documents.AudiogramData)), root.SelectSingleNode("Sessions/Session/Action/PublicData").InnerText);
            Assert.NotNull(root.SelectSingleNode("Sessions/Session/Action/UniqueIDRef"));
            Assert.Equal("42", ((XmlElement)root.SelectSingleNode("PatientModuleSetupData")).GetAttribute("ModuleId"));
            Assert.NotNull(root.SelectSingleNode("PatientComments/Comment"));
            Assert.Equal("Category of TR-1", ((XmlElement)root.SelectSingleNode("PatientCategories")).GetAttribute("Name"));
            Assert.NotNull(root.SelectSingleNode("PatientData/Data"));
            Assert.Equal("ID-5", ((XmlElement)root.SelectSingleNode("PatientIdentification")).GetAttribute("IdentificationData"));
            // The export leaves an export entry for this patient in the HIPAA log.
            Assert.Contains(_lib.Db.HipaaLog, h => h.PatientNo == patient && h.ActivityInf == HIPAAActivityInf.NHAX_PATIENT_EXPORT);
        }

        [Fact]
        public void PatientRecordReceiveImportsARecordWholeAndMergesItAgainWithoutDuplicates()
        {
            int source = AddFullPatient("TR-2");
            byte[] record = _lib.Transfer().PatientRecordTransfer("TR-2");
            // Deleting the source makes the receive create a new patient instead of merging into
            // the old one.
            _lib.Db.DeletePatient(source);

            int received = _lib.Transfer().PatientRecordReceive("SITE-2", "bs-user", record);

            int patient = _lib.Db.GetPatientIdByBackEndSystemPatientId("TR-2");
            Assert.Equal(patient, received);
            Assert.NotEqual(source, patient);
            Noah4Action[] actions = _lib.Db.GetNoah4SessionsForPatient(patient).SelectMany(s => _lib.Db.GetNoah4ActionsForSession(s.ID)).ToArray();
            // Descriptions are sorted first, as the order of sessions and actions is not part of
            // the check.
            Assert.Equal(new[] { "First action", "Second action", "Third action" }, actions.Select(a => a.Description).OrderBy(d => d));
            Noah4Action third = actions.Single(a => a.Description == "Third action");
            // The reference points to the new id of the first action, not the id it had in the
            // deleted patient.
            Assert.Equal(new[] { actions.Single(a => a.Description == "First action").ID }, _lib.Db.GetActionRefsForAction(third.ID));
            Assert.Equal(new byte[] { 7, 8 }, third.PrivateBlob);
            Assert.Equal(new byte[] { 1, 2, 3 }, _lib.Db.GetPatientModuleSetupData(patient).Single().SetupData);
            Assert.Equal("A comment", Encoding.UTF8.GetString(_lib.Db.GetPatientComments(patient).Single().Comment));
            Assert.Equal("Category of TR-2", _lib.Db.GetCategoryByID(_lib.Db.GetCategoryReferencesBypatientId(patient).Single().CategoryId).Name);
            Assert.Equal(new byte[] { 9 }, _lib.Db.GetPatientData(new Noah4PatientData { PatientID = patient, DataType = 1 }).Data);
            Assert.Equal("ID-5", _lib.Db.GetPatientIdentifications(patient).Single().IdentificationData);
            Assert.Contains(_lib.Db.HipaaLog, h => h.PatientNo == patient && h.ActivityInf == HIPAAActivityInf.NHAX_PATIENT_IMPORT);

            // Only the last name changes, by a text replace in the record; the back-end id stays
            // the same, so this receive is a merge.
            byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(record).Replace("LastName=\"TR-2\"", "LastName=\"Merged\""));
            _lib.Transfer().PatientRecordReceive("SITE-2", "bs-user", changed);

            Assert.Equal(patient, _lib.Db.GetPatientIdByBackEndSystemPatientId("TR-2"));
            Assert.Equal("Merged", _lib.Db.GetNoah4Patient(patient).LastName);
            // Still three actions: the merge does not add the record's actions a second time.
            Assert.Equal(3, _lib.Db.GetNoah4SessionsForPatient(patient).SelectMany(s => _lib.Db.GetNoah4ActionsForSession(s.ID)).Count());
            Assert.Contains(_lib.Db.HipaaLog, h => h.PatientNo == patient && h.ActivityInf == HIPAAActivityInf.NHAX_PATIENT_IMPORT_MERGE);
        }

        [Fact]
        public void ARecordWhoseBespidSeveralPatientsHoldIsSkipped()
        {
            int source = AddFullPatient("TR-3");
            byte[] record = _lib.Transfer().PatientRecordTransfer("TR-3");
            // A second holder of TR-3 makes the back-end id ambiguous, so the receive leaves both
            // patients as they were.
            _lib.Db.PutNoah4Patient(new Noah4Patient { FirstName = "Twin", LastName = "TR-3", BackEndSystemPatientId = "TR-3" });

            _lib.Transfer().PatientRecordReceive("SITE-2", "bs-user", Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(record).Replace("LastName=\"TR-3\"", "LastName=\"Skipped\"")));

            Assert.Equal(2, _lib.Db.Patients.Count(p => p.BackEndSystemPatientId == "TR-3"));
            Assert.DoesNotContain(_lib.Db.Patients, p => p.LastName == "Skipped");
        }

        [Fact]
        public void ARecordThatCannotBeStoredWaitsInTheInboxToBeResolved()
        {
            AddFullPatient("TR-4");
            byte[] record = _lib.Transfer().PatientRecordTransfer("TR-4");
            _lib.Db.PutNoah4Patient(new Noah4Patient { FirstName = "Other", LastName = "Holder", PatientNo = "TR-4-NO" });
            // The record gets a new back-end id and the patient number the other patient holds,
            // inserted as an attribute of the Patient element.
            byte[] conflicting = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(record).Replace("BackEndSystemPatientId=\"TR-4\"", "BackEndSystemPatientId=\"TR-5\"").Replace("<Patient ", "<Patient PatientNo=\"TR-4-NO\" "));

            int hipaaRecords = _lib.Db.HipaaLog.Count;
            // Auto numbering is switched off for this receive only, and turned back on even if the
            // call throws.
            _lib.Db.IsAutoNumberingEnabled = false;
            try
            {
                _lib.Transfer().PatientRecordReceive("SITE-2", "bs-user", conflicting);
            }
            finally
            {
                _lib.Db.IsAutoNumberingEnabled = true;
            }

            Assert.Equal(-1, _lib.Db.GetPatientIdByBackEndSystemPatientId("TR-5"));
            Noah4WSIPatientActions waiting = _lib.Manager.GetPatientsToResolve().Single(p => p.Noah4Patient != null && p.Noah4Patient.BackEndSystemPatientId == "TR-5");
            // The parked entry keeps the exact bytes that were sent, and no HIPAA entry is added
            // while the patient waits.
            Assert.Equal(conflicting, waiting.FullPatientImport);
            Assert.Equal(hipaaRecords, _lib.Db.HipaaLog.Count);

            // Marking the entry resolved reports 1 and takes it off the list of patients to
            // resolve.
            Assert.Equal(1, _lib.Manager.UpdateResolvedPatientInWSI(waiting.WSIDbId));
            Assert.DoesNotContain(_lib.Manager.GetPatientsToResolve(), p => p.Noah4Patient != null && p.Noah4Patient.BackEndSystemPatientId == "TR-5");
        }
    }
}
