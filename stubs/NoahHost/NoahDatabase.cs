// Stand-in for the host program's database: an in-memory patient database that the web-integration
// library talks to through IWebDatabaseCallback. Every member does its plain work on lists and
// dictionaries held in memory; nothing is persisted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NoahDataObjects;
using NoahSystemCS_SharedLib;
using NoahWebIntegration;

namespace NoahHost
{
    /// <summary>
    /// In-memory patient database. Thread-safe: every member takes the one lock. Rows are stored as
    /// copies and handed out as copies, so a caller sees stored changes only through the put members.
    /// </summary>
    public class NoahDatabase : IWebDatabaseCallback
    {
        /// <summary>What the library handed over through InformNoahCloudOnChangeInBackendSystem.</summary>
        public class InboxHandOver
        {
            public int InboxId { get; set; }
            public Noah4Patient Patient { get; set; }
            public List<Noah4Action> Actions { get; set; }
            public byte[] Data { get; set; }
        }

        private readonly object _lock = new object();

        private readonly List<Noah4Patient> _patients = new List<Noah4Patient>();
        private readonly List<Noah4Session> _sessions = new List<Noah4Session>();
        private readonly List<Noah4Action> _actions = new List<Noah4Action>();
        private readonly Dictionary<int, List<int>> _actionRefs = new Dictionary<int, List<int>>();
        private readonly List<Noah4User> _users = new List<Noah4User>();
        private readonly List<Noah4Category> _categories = new List<Noah4Category>();
        private readonly List<Noah4CategoryReference> _categoryReferences = new List<Noah4CategoryReference>();
        private readonly List<Noah4PatientModuleSetupData> _moduleSetupData = new List<Noah4PatientModuleSetupData>();
        private readonly List<Noah4PatientComment> _comments = new List<Noah4PatientComment>();
        private readonly List<Noah4PatientIdentification> _identifications = new List<Noah4PatientIdentification>();
        private readonly List<Noah4PatientData> _patientData = new List<Noah4PatientData>();

        private readonly List<HIPAALogRec> _hipaaLog = new List<HIPAALogRec>();
        private readonly List<DatabaseNotification> _notifications = new List<DatabaseNotification>();
        private readonly List<InboxHandOver> _inboxHandOvers = new List<InboxHandOver>();

        private int _nextPatientId = 1;
        private int _nextSessionId = 1;
        private int _nextActionId = 1;
        private int _nextUserId = 1;
        private int _nextCategoryId = 1;

        private bool _autoNumbering = true;

        public NoahDatabase()
        {
            PutUser(new Noah4User
            {
                Initials = "ABC",
                Name = "Administrator",
                UserName = "Administrator",
                UserActive = true,
                CreateDate = DateTime.Now
            });
        }

        #region inspection

        public IReadOnlyList<Noah4Patient> Patients { get { lock (_lock) return _patients.Select(Copy).ToArray(); } }
        public IReadOnlyList<HIPAALogRec> HipaaLog { get { lock (_lock) return _hipaaLog.ToArray(); } }
        public IReadOnlyList<InboxHandOver> InboxHandOvers { get { lock (_lock) return _inboxHandOvers.ToArray(); } }

        #endregion

        /// <summary>True (default): the library numbers new patients; false: a new patient needs its own unique PatientNo.</summary>
        public bool IsAutoNumberingEnabled
        {
            get { lock (_lock) return _autoNumbering; }
            set { lock (_lock) _autoNumbering = value; }
        }

        #region logs and notifications

        public void HIPAALogAddRec(HIPAALogRec hlr)
        {
            lock (_lock) _hipaaLog.Add(hlr);
        }

        public void FireGPDPEvent(DatabaseNotification Event)
        {
            lock (_lock) _notifications.Add(Event);
        }

        public void InformNoahCloudOnChangeInBackendSystem(int inboxId, Noah4Patient noah4Patient, List<Noah4Action> actions, byte[] data)
        {
            lock (_lock)
            {
                _inboxHandOvers.Add(new InboxHandOver
                {
                    InboxId = inboxId,
                    Patient = noah4Patient,
                    Actions = actions,
                    Data = data
                });
            }
        }

        #endregion

        #region patients

        public Noah4Patient GetNoah4Patient(int PatientID)
        {
            lock (_lock)
            {
                var p = FindPatient(PatientID);
                return p == null ? null : Copy(p);
            }
        }

        public int PutNoah4Patient(Noah4Patient patient)
        {
            if (patient == null)
                throw new ArgumentNullException(nameof(patient));
            lock (_lock)
            {
                var stored = patient.ID != 0 ? FindPatient(patient.ID) : null;
                if (stored != null)
                {
                    var updated = Copy(patient);
                    if (updated.PatientGUID == Guid.Empty)
                        updated.PatientGUID = stored.PatientGUID;
                    if (updated.CreateDate == DateTime.MinValue)
                        updated.CreateDate = stored.CreateDate;
                    _patients[_patients.IndexOf(stored)] = updated;
                    return updated.ID;
                }
                if (patient.ID != 0)
                    return -1; // no such patient to update

                if (!_autoNumbering &&
                    (string.IsNullOrWhiteSpace(patient.PatientNo) ||
                     _patients.Any(p => string.Equals(p.PatientNo, patient.PatientNo, StringComparison.Ordinal))))
                {
                    // Manual numbering needs a unique patient number.
                    return -1;
                }

                var added = Copy(patient);
                added.ID = _nextPatientId++;
                if (added.PatientGUID == Guid.Empty)
                    added.PatientGUID = Guid.NewGuid();
                if (added.CreateDate == DateTime.MinValue)
                    added.CreateDate = DateTime.Now;
                _patients.Add(added);
                return added.ID;
            }
        }

        public void DeletePatient(int patientId)
        {
            lock (_lock)
            {
                var sessionIds = new HashSet<int>(_sessions.Where(s => s.PatientID == patientId).Select(s => s.ID));
                var actionIds = new HashSet<int>(_actions.Where(a => sessionIds.Contains(a.SessionID)).Select(a => a.ID));

                _patients.RemoveAll(p => p.ID == patientId);
                _sessions.RemoveAll(s => sessionIds.Contains(s.ID));
                _actions.RemoveAll(a => actionIds.Contains(a.ID));
                foreach (var id in actionIds)
                    _actionRefs.Remove(id);
                foreach (var refs in _actionRefs.Values)
                    refs.RemoveAll(actionIds.Contains);
                _categoryReferences.RemoveAll(r => r.PatientId == patientId);
                _moduleSetupData.RemoveAll(m => m.PatientID == patientId);
                _comments.RemoveAll(c => c.PatientID == patientId);
                _identifications.RemoveAll(i => i.PatientID == patientId);
                _patientData.RemoveAll(d => d.PatientID == patientId);
            }
        }

        /// <summary>The id of the one patient with that bespid; -1 for none, -2 for several.</summary>
        public int GetPatientIdByBackEndSystemPatientId(string bespid)
        {
            if (string.IsNullOrEmpty(bespid))
                return -1;
            lock (_lock)
            {
                var found = PatientsWithBespid(bespid);
                return found.Count == 0 ? -1 : found.Count > 1 ? -2 : found[0].ID;
            }
        }

        public int[] GetPatientIdsByPatientFirstLastName(string firstname, string lastname)
        {
            lock (_lock)
            {
                var ids = _patients
                    .Where(p => string.Equals(p.FirstName, firstname, StringComparison.Ordinal) &&
                                string.Equals(p.LastName, lastname, StringComparison.Ordinal))
                    .Select(p => p.ID)
                    .ToArray();
                return ids.Length == 0 ? null : ids;
            }
        }

        /// <summary>The id of the one patient with that patient number; -1 for none, -2 for several.</summary>
        public int GetPatientIDByPatientNo(string patientno)
        {
            if (string.IsNullOrEmpty(patientno))
                return -1;
            lock (_lock)
            {
                var found = _patients.Where(p => string.Equals(p.PatientNo, patientno, StringComparison.Ordinal)).ToList();
                return found.Count == 0 ? -1 : found.Count > 1 ? -2 : found[0].ID;
            }
        }

        /// <summary>The PatientNo of the one patient with that bespid, else null.</summary>
        public string GetPatientNoFromBespid(string bespId)
        {
            if (string.IsNullOrEmpty(bespId))
                return null;
            lock (_lock)
            {
                var found = PatientsWithBespid(bespId);
                return found.Count == 1 ? found[0].PatientNo : null;
            }
        }

        /// <summary>Moves the one patient with the old bespid to the new bespid; its id, or -1.</summary>
        public int UpdatePatientId(string NoahPatientId, string BesPid)
        {
            if (string.IsNullOrEmpty(NoahPatientId))
                return -1;
            lock (_lock)
            {
                var found = PatientsWithBespid(NoahPatientId);
                if (found.Count != 1)
                    return -1;
                found[0].BackEndSystemPatientId = BesPid;
                return found[0].ID;
            }
        }

        /// <summary>Sets the bespid of the patient; its id, or -1 when there is no such patient.</summary>
        public int UpdatePatientIdBackEndSystemPatientId(int patientid, string BesPid)
        {
            lock (_lock)
            {
                var p = FindPatient(patientid);
                if (p == null)
                    return -1;
                p.BackEndSystemPatientId = BesPid;
                return p.ID;
            }
        }

        #endregion

        #region sessions and actions

        public Noah4Session[] GetNoah4SessionsForPatient(int PatientID)
        {
            lock (_lock)
                return _sessions.Where(s => s.PatientID == PatientID).Select(Copy).ToArray();
        }

        /// <summary>The patient's session of the same day as session.CreateDate, else the session stored as new; null for an unknown patient.</summary>
        public Noah4Session GetPutNoah4Session(Noah4Session session)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            lock (_lock)
            {
                if (FindPatient(session.PatientID) == null)
                    return null; // no such patient
                var existing = _sessions.FirstOrDefault(s => s.PatientID == session.PatientID &&
                                                             s.CreateDate.Date == session.CreateDate.Date);
                if (existing != null)
                    return Copy(existing);

                session.ID = _nextSessionId++;
                _sessions.Add(Copy(session));
                return session;
            }
        }

        public Noah4Action[] GetNoah4ActionsForSession(int SessionID)
        {
            lock (_lock)
                return _actions.Where(a => a.SessionID == SessionID).Select(Copy).ToArray();
        }

        public Noah4Action GetNoah4ActionFromID(int actionid)
        {
            lock (_lock)
            {
                var a = _actions.FirstOrDefault(x => x.ID == actionid);
                return a == null ? null : Copy(a);
            }
        }

        /// <summary>Stores the action (new when its ID is 0 or unknown, which assigns and sets its ID) and returns it.</summary>
        public Noah4Action PutNoah4Action(Noah4Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            lock (_lock)
            {
                int index = action.ID != 0 ? _actions.FindIndex(a => a.ID == action.ID) : -1;
                if (index >= 0)
                {
                    _actions[index] = Copy(action);
                }
                else
                {
                    action.ID = _nextActionId++;
                    _actions.Add(Copy(action));
                }
                return action;
            }
        }

        public int[] GetActionRefsForAction(int actionid)
        {
            lock (_lock)
                return _actionRefs.TryGetValue(actionid, out var refs) ? refs.ToArray() : new int[0];
        }

        /// <summary>Replaces the action's references; null or an empty array clears them.</summary>
        public void PutActionRefsForAction(int actionId, int[] refActionIds)
        {
            lock (_lock)
            {
                if (refActionIds == null || refActionIds.Length == 0)
                    _actionRefs.Remove(actionId);
                else
                    _actionRefs[actionId] = refActionIds.ToList();
            }
        }

        /// <summary>
        /// Patient id -> ids of the patient's actions whose DataTypeCode is in DataTypeCodes and whose
        /// CreateDate lies within [startdate, enddate] (null bounds are open); when
        /// BusinessSystemPatientIDs is non-empty, only patients with one of those bespids.
        /// Patients without a matching action are left out.
        /// </summary>
        public Dictionary<int, List<int>> WSIBesQuery(DateTime? startdate, DateTime? enddate, int[] DataTypeCodes,
                                                      string[] BusinessSystemPatientIDs)
        {
            var result = new Dictionary<int, List<int>>();
            var codes = new HashSet<int>(DataTypeCodes ?? new int[0]);
            var bespids = BusinessSystemPatientIDs != null && BusinessSystemPatientIDs.Length > 0
                ? new HashSet<string>(BusinessSystemPatientIDs, StringComparer.Ordinal)
                : null;
            lock (_lock)
            {
                foreach (var patient in _patients)
                {
                    if (bespids != null && (patient.BackEndSystemPatientId == null || !bespids.Contains(patient.BackEndSystemPatientId)))
                        continue;
                    var sessionIds = new HashSet<int>(_sessions.Where(s => s.PatientID == patient.ID).Select(s => s.ID));
                    var actionIds = _actions
                        .Where(a => sessionIds.Contains(a.SessionID) &&
                                    codes.Contains(a.DataTypeCode) &&
                                    (!startdate.HasValue || a.CreateDate >= startdate.Value) &&
                                    (!enddate.HasValue || a.CreateDate <= enddate.Value))
                        .Select(a => a.ID)
                        .ToList();
                    if (actionIds.Count > 0)
                        result[patient.ID] = actionIds;
                }
            }
            return result;
        }

        #endregion

        #region patient module setup data, comments, identifications, patient data

        public Noah4PatientModuleSetupData[] GetPatientModuleSetupData(int PatientID)
        {
            lock (_lock)
                return _moduleSetupData.Where(m => m.PatientID == PatientID).Select(Copy).ToArray();
        }

        /// <summary>Stores the setup data, replacing the one of the same patient and module.</summary>
        public void PutPatientModuleSetupData(Noah4PatientModuleSetupData noah4PatientModuleSetupData)
        {
            if (noah4PatientModuleSetupData == null)
                throw new ArgumentNullException(nameof(noah4PatientModuleSetupData));
            lock (_lock)
            {
                _moduleSetupData.RemoveAll(m => m.PatientID == noah4PatientModuleSetupData.PatientID &&
                                                m.ModuleID == noah4PatientModuleSetupData.ModuleID);
                _moduleSetupData.Add(Copy(noah4PatientModuleSetupData));
            }
        }

        public Noah4PatientComment[] GetPatientComments(int PatientID)
        {
            lock (_lock)
                return _comments.Where(c => c.PatientID == PatientID).Select(Copy).ToArray();
        }

        /// <summary>Stores the comment, replacing the one of the same patient and format.</summary>
        public void PutPatientComment(Noah4PatientComment noah4PatientComment)
        {
            if (noah4PatientComment == null)
                throw new ArgumentNullException(nameof(noah4PatientComment));
            lock (_lock)
            {
                _comments.RemoveAll(c => c.PatientID == noah4PatientComment.PatientID &&
                                         c.Format == noah4PatientComment.Format);
                _comments.Add(Copy(noah4PatientComment));
            }
        }

        public Noah4PatientIdentification[] GetPatientIdentifications(int PatientID)
        {
            lock (_lock)
                return _identifications.Where(i => i.PatientID == PatientID).Select(Copy).ToArray();
        }

        /// <summary>Stores the identification, replacing the one of the same patient and manufacturer.</summary>
        public void PutPatientIdentification(Noah4PatientIdentification noah4PatientIdentification)
        {
            if (noah4PatientIdentification == null)
                throw new ArgumentNullException(nameof(noah4PatientIdentification));
            lock (_lock)
            {
                _identifications.RemoveAll(i => i.PatientID == noah4PatientIdentification.PatientID &&
                                                i.ManufactureID == noah4PatientIdentification.ManufactureID);
                _identifications.Add(Copy(noah4PatientIdentification));
            }
        }

        /// <summary>The stored patient data with the PatientID and DataType of the query, or null.</summary>
        public Noah4PatientData GetPatientData(Noah4PatientData patientData)
        {
            if (patientData == null)
                return null;
            lock (_lock)
            {
                var d = _patientData.FirstOrDefault(x => x.PatientID == patientData.PatientID && x.DataType == patientData.DataType);
                return d == null ? null : Copy(d);
            }
        }

        /// <summary>Stores the patient data, replacing the one of the same PatientID and DataType.</summary>
        public void PutPatientData(Noah4PatientData patientData)
        {
            if (patientData == null)
                throw new ArgumentNullException(nameof(patientData));
            lock (_lock)
            {
                _patientData.RemoveAll(d => d.PatientID == patientData.PatientID && d.DataType == patientData.DataType);
                _patientData.Add(Copy(patientData));
            }
        }

        #endregion

        #region users

        public Noah4User GetUser(int userID)
        {
            lock (_lock)
            {
                var u = _users.FirstOrDefault(x => x.ID == userID);
                return u == null ? null : Copy(u);
            }
        }

        public Noah4User[] GetUsers()
        {
            lock (_lock)
                return _users.Select(Copy).ToArray();
        }

        /// <summary>Stores the user: new when its ID is 0 or unknown (assigns an id and, if empty, a UserGUID), else an update.</summary>
        public void PutUser(Noah4User user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            lock (_lock)
            {
                int index = user.ID != 0 ? _users.FindIndex(u => u.ID == user.ID) : -1;
                if (index >= 0)
                {
                    var updated = Copy(user);
                    if (updated.UserGUID == Guid.Empty)
                        updated.UserGUID = _users[index].UserGUID;
                    _users[index] = updated;
                    return;
                }
                user.ID = _nextUserId++;
                if (user.UserGUID == Guid.Empty)
                    user.UserGUID = Guid.NewGuid();
                _users.Add(Copy(user));
            }
        }

        /// <summary>The id of the user with those initials; 0 when none.</summary>
        public int GetUserIdFromUserInitials(string initials)
        {
            lock (_lock)
            {
                var u = _users.FirstOrDefault(x => string.Equals(x.Initials, initials, StringComparison.Ordinal));
                return u == null ? 0 : u.ID;
            }
        }

        #endregion

        #region categories

        public Noah4Category[] GetCategories()
        {
            lock (_lock)
                return _categories.Select(Copy).ToArray();
        }

        public Noah4Category GetCategoryByID(int categoryId)
        {
            lock (_lock)
            {
                var c = _categories.FirstOrDefault(x => x.id == categoryId);
                return c == null ? null : Copy(c);
            }
        }

        /// <summary>Stores a new category and returns its id; 0 when a category of that Name exists already.</summary>
        public int PutCategory(Noah4Category noah4Category)
        {
            if (noah4Category == null)
                throw new ArgumentNullException(nameof(noah4Category));
            lock (_lock)
            {
                if (_categories.Any(c => string.Equals(c.Name, noah4Category.Name, StringComparison.Ordinal)))
                    return 0;
                var added = Copy(noah4Category);
                added.id = _nextCategoryId++;
                _categories.Add(added);
                return added.id;
            }
        }

        public List<Noah4CategoryReference> GetCategoryReferencesBypatientId(int patientId)
        {
            lock (_lock)
                return _categoryReferences.Where(r => r.PatientId == patientId).Select(Copy).ToList();
        }

        /// <summary>Stores the reference unless the patient already has that category.</summary>
        public void PutCategoryReference(Noah4CategoryReference noah4CategoryReference)
        {
            if (noah4CategoryReference == null)
                throw new ArgumentNullException(nameof(noah4CategoryReference));
            lock (_lock)
            {
                if (!_categoryReferences.Any(r => r.PatientId == noah4CategoryReference.PatientId &&
                                                  r.CategoryId == noah4CategoryReference.CategoryId))
                    _categoryReferences.Add(Copy(noah4CategoryReference));
            }
        }

        #endregion

        /// <summary>The database is held in memory only; there is nothing to release.</summary>
        public void Dispose()
        {
        }

        #region helpers (call with the lock held)

        private Noah4Patient FindPatient(int id)
        {
            return _patients.FirstOrDefault(p => p.ID == id);
        }

        private List<Noah4Patient> PatientsWithBespid(string bespid)
        {
            return _patients.Where(p => string.Equals(p.BackEndSystemPatientId, bespid, StringComparison.Ordinal)).ToList();
        }

        /// <summary>A shallow copy: every public read-write property of the row.</summary>
        private static T Copy<T>(T source) where T : class, new()
        {
            var copy = new T();
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    property.SetValue(copy, property.GetValue(source));
            }
            return copy;
        }

        #endregion
    }
}
