using System;
using System.Collections.Generic;
using NoahDataObjects;
using NoahSystemCS_SharedLib;

namespace NoahWebIntegration
{
    /// <summary>
    /// Interface IWebDatabaseCallback.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public interface IWebDatabaseCallback : IDisposable
    {
        /// <summary>
        /// Function. HIPAA log add record.
        /// </summary>
        /// <param name="hlr">HIPAA Log Record.</param>
        void HIPAALogAddRec(HIPAALogRec hlr);

        /// <summary>
        /// Function. Informs Noah Cloud on change in backend system.
        /// </summary>
        /// <param name="inboxId">Inbox ID.</param>
        /// <param name="noah4Patient">Noah 4 Patient.</param>
        /// <param name="actions">Actions.</param>
        /// <param name="data">Data.</param>
        void InformNoahCloudOnChangeInBackendSystem(int inboxId, Noah4Patient noah4Patient, List<Noah4Action> actions, byte[] data);

        /// <summary>
        /// Function. Gets Noah 4 Patient.
        /// </summary>
        /// <param name="PatientID">Patient ID.</param>
        /// <returns>Returns Noah 4 Patient.</returns>
        Noah4Patient GetNoah4Patient(int PatientID);

        /// <summary>
        /// Function. Gets Noah 4 Sessions for Patient.
        /// </summary>
        /// <param name="PatientID">Patient ID.</param>
        /// <returns>Returns Noah 4 Session.</returns>
        Noah4Session[] GetNoah4SessionsForPatient(int PatientID);

        /// <summary>
        /// Function. Gets Noah 4 Actions for Session.
        /// </summary>
        /// <param name="SessionID">Session ID.</param>
        /// <returns>Returns Noah 4 Action.</returns>
        Noah4Action[] GetNoah4ActionsForSession(int SessionID);

        /// <summary>
        /// Function. Gets Noah 4 Action From ID.
        /// </summary>
        /// <param name="actionid">Action ID.</param>
        /// <returns>Returns Noah 4 Action.</returns>
        Noah4Action GetNoah4ActionFromID(int actionid);

        /// <summary>
        /// Function. Gets Action References for Action.
        /// </summary>
        /// <param name="actionid">Action ID.</param>
        /// <returns>Returns int[].</returns>
        int[] GetActionRefsForAction(int actionid);

        /// <summary>
        /// Function. Gets Patient Module Setup Data.
        /// </summary>
        /// <param name="PatientID">Patient ID.</param>
        /// <returns>Returns Noah 4 Patient Module Setup Data.</returns>
        Noah4PatientModuleSetupData[] GetPatientModuleSetupData(int PatientID);

        /// <summary>
        /// Function. Gets Patient Identifications.
        /// </summary>
        /// <param name="PatientID">Patient ID.</param>
        /// <returns>Returns Noah 4 Patient Identification.</returns>
        Noah4PatientIdentification[] GetPatientIdentifications(int PatientID);

        /// <summary>
        /// Function. Gets Patient Comments.
        /// </summary>
        /// <param name="PatientID">Patient ID.</param>
        /// <returns>Returns Noah 4 Patient Comment.</returns>
        Noah4PatientComment[] GetPatientComments(int PatientID);

        /// <summary>
        /// Function. Gets User.
        /// </summary>
        /// <param name="userID">User ID.</param>
        /// <returns>Returns Noah 4 User.</returns>
        Noah4User GetUser(int userID);

        /// <summary>
        /// Function. Gets Users.
        /// </summary>
        /// <returns>Returns Noah 4 Users array.</returns>
        Noah4User[] GetUsers();

        /// <summary>
        /// Function. Puts user.
        /// </summary>
        /// <param name="user">User.</param>
        void PutUser(Noah4User user);

        /// <summary>
        /// Puts the action references for action.
        /// </summary>
        /// <param name="actionId">The action identifier.</param>
        /// <param name="refActionIds">The reference action ids.</param>
        void PutActionRefsForAction(int actionId, int[] refActionIds);


        /// <summary>
        /// Function. Deletes patient.
        /// </summary>
        /// <param name="patientId">Patient ID.</param>
        void DeletePatient(int patientId);

        /// <summary>
        /// Puts the patient module setup data.
        /// </summary>
        /// <param name="noah4PatientModuleSetupData">The noah4 patient module setup data.</param>
        void PutPatientModuleSetupData(Noah4PatientModuleSetupData noah4PatientModuleSetupData);

        /// <summary>
        /// function. Puts patient comment.
        /// </summary>
        /// <param name="noah4PatientComment">Noah 4 Patient Comment.</param>
        void PutPatientComment(Noah4PatientComment noah4PatientComment);

        /// <summary>
        /// Puts the patient identification.
        /// </summary>
        /// <param name="noah4PatientIdentification">The noah4 patient identification.</param>
        void PutPatientIdentification(Noah4PatientIdentification noah4PatientIdentification);

        /// <summary>
        /// Function. Web Services Interoperability backend systen query.
        /// </summary>
        /// <param name="startdate">Start date.</param>
        /// <param name="enddate">End date.</param>
        /// <param name="DataTypeCodes">Data type codes array.</param>
        /// <param name="BusinessSystemPatientIDs">Business System Patient IDs.</param>
        /// <returns>Returns Dictionary.</returns>
        Dictionary<int, List<int>> WSIBesQuery(DateTime? startdate, DateTime? enddate, int[] DataTypeCodes,
                                                string[] BusinessSystemPatientIDs);

        /// <summary>
        /// Function. Updates the change to the back-end system’s patient ID name in Noah.
        /// </summary>
        /// <param name="NoahPatientId">Noah patient ID.</param>
        /// <param name="BesPid">The back-end system’s patient ID.</param>
        /// <returns>Returns int.</returns>
        int UpdatePatientId(string NoahPatientId, string BesPid);

        /// <summary>
        /// Updates the back-end patient ID stored in Noah.
        /// </summary>
        /// <param name="patientid">The patientid.</param>
        /// <param name="BesPid">The back-end system’s patient ID.</param>
        /// <returns>Returns int.</returns>
        int UpdatePatientIdBackEndSystemPatientId(int patientid, string BesPid);

        /// <summary>
        /// Function. Puts Noah 4 Patient.
        /// </summary>
        /// <param name="patient">Patient.</param>
        /// <returns>Returns int.</returns>
        int PutNoah4Patient(Noah4Patient patient);

        /// <summary>
        /// Function. Gets User ID From User Initials
        /// </summary>
        /// <param name="initials">Initials.</param>
        /// <returns>Returns int.</returns>
        int GetUserIdFromUserInitials(string initials);

        /// <summary>
        /// Function. Puts Noah 4 Action (only adds the action record, NOT any related records).
        /// </summary>
        /// <param name="action">Action.</param>
        /// <returns>Returns Noah 4 Action.</returns>
        Noah4Action PutNoah4Action(Noah4Action action);

        /// <summary>
        /// Function. Gets Put Noah 4 Session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <returns>Returns Noah 4 session.</returns>
        Noah4Session GetPutNoah4Session(Noah4Session session);

        /// <summary>
        /// Function. Gets Patient ID By Back End System ID.
        /// </summary>
        /// <param name="bespid">Business ystem (back-end) patient ID.</param>
        /// <returns>Returns int.</returns>
        int GetPatientIdByBackEndSystemPatientId(string bespid);

        /// <summary>
        /// Function. Gets Patient IDs By Patient First Last Name.
        /// </summary>
        /// <param name="firstname">First name.</param>
        /// <param name="lastname">Last name.</param>
        /// <returns>Returns int[].</returns>
        int[] GetPatientIdsByPatientFirstLastName(string firstname, string lastname);

        /// <summary>
        /// Gets a value indicating whether this instance is automatic numbering enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is auto numbering enabled; otherwise, <c>false</c>.</value>
        bool IsAutoNumberingEnabled { get; }

        /// <summary>
        /// Function. Gets Patient ID By Patient No.
        /// </summary>
        /// <param name="patientno">Patient no.</param>
        /// <returns>Returns int.</returns>
        int GetPatientIDByPatientNo(string patientno);

        /// <summary>
        /// Function. Gets Patient Data.
        /// </summary>
        /// <param name="patientData">Patient data.</param>
        /// <returns>Returns Noah 4 Patient Data.</returns>
        Noah4PatientData GetPatientData(Noah4PatientData patientData);

        /// <summary>
        /// Function. Puts patient data.
        /// </summary>
        /// <param name="patientData">Patient data.</param>
        void PutPatientData(Noah4PatientData patientData);

        /// <summary>
        /// Function. Gets Category References By Patient ID.
        /// </summary>
        /// <param name="patientId">Patient ID.</param>
        /// <returns>Returns list of Noah 4 Category Reference.</returns>
        List<Noah4CategoryReference> GetCategoryReferencesBypatientId(int patientId);

        /// <summary>
        /// Function. Gets Category By Category ID.
        /// </summary>
        /// <param name="categoryId">Category id.</param>
        /// <returns>Returns Noah 4 Category.</returns>
        Noah4Category GetCategoryByID(int categoryId);

        /// <summary>
        /// Function. Gets Categories.
        /// </summary>
        /// <returns>Returns Noah 4 Category.</returns>
        Noah4Category[] GetCategories();

        /// <summary>
        /// Function. Puts Category.
        /// </summary>
        /// <param name="noah4Category">Noah 4 Category.</param>
        /// <returns>Returns int.</returns>
        int PutCategory(Noah4Category noah4Category);

        /// <summary>
        /// Function. Puts category reference.
        /// </summary>
        /// <param name="noah4CategoryReference">Noah 4 Category Reference.</param>
        void PutCategoryReference(Noah4CategoryReference noah4CategoryReference);

        /// <summary>
        /// Function. Gets Patient Number From Bespid.
        /// </summary>
        /// <param name="bespId">Bes Patient ID.</param>
        /// <returns>Returns string.</returns>
        string GetPatientNoFromBespid(string bespId);

        /// <summary>
        /// Function. Fires the GPDP event.
        /// </summary>
        /// <param name="Event">Event.</param>
        void FireGPDPEvent(DatabaseNotification Event);
    } // Interface IWebDatabaseCallback
} // Namespace NoahWebIntegration
