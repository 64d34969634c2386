using System;
using NOAHBSIntegServerDBCore;

namespace NoahWebIntegration
{
    /// <summary>
    /// This class passed to the OnPatientDataReceived Event
    /// so that the CS Service Side can get its relavant information.
    /// It will have all of the XMl that is sent by the web.
    /// </summary>
    public class PatientDataReceivedArg : EventArgs
    {
        private string _NoahLocation;
        private string _BusinessSystemUser;
        private string _BesPid;
        private string _OldBesPid;
        private string _Data;
        private int _InboxId;
        private WebInputEnum _WebInputEnum;
        private ConfigurationType _configurationType;

        /// <summary>
        /// This is the XML data sent by the web suing an HTTP POST.
        /// </summary>
        public string Data
        {
            get { return _Data; }
            set { _Data = value; }
        }

        /// <summary>
        /// This is the Noah Location.
        /// </summary>
        public string NoahLocation
        {
            get { return this._NoahLocation; }
            set { this._NoahLocation = value; }
        }

        /// <summary>
        /// This is the Business System User ID of the Current User before they logged out.
        /// </summary>
        public string BusinessSystemUser
        {
            get { return this._BusinessSystemUser; }
            set { this._BusinessSystemUser = value; }
        }

        /// <summary>
        /// This is the Inbox_Id of the INBOX where the InboxHandler sent the XML to the DataHandler because it was
        /// of BDT_EXPORT_PATIENT_DATA type.
        /// </summary>
        public int InboxId
        {
            get { return this._InboxId; }
            set { this._InboxId = value; }
        }

        /// <summary>
        /// This is the BesPid of the Database (SQL Lite) Patient record
        /// </summary>
        public string BesPid
        {
            get { return this._BesPid; }
            set { this._BesPid = value; }
        }

        /// <summary>
        /// This is the old BesPid of the Database (SQL Lite) Patient record
        /// </summary>
        public string OldBesPid
        {
            get { return this._OldBesPid; }
            set { this._OldBesPid = value; }
        }

        /// <summary>
        /// This is the type of input. If equal to WebInput.Import, it is for data that will get
        /// uploaded to Noah4. Otherwise it is for patient record transfer between to BSs
        /// </summary>
        public WebInputEnum WebInputEnum
        {
            get { return this._WebInputEnum; }
            set { this._WebInputEnum = value; }
        }

        /// <summary>
        /// This is the type of XML Configuration File that has the specification for
        /// mapping the LocalId to the BesPid. If it is set to Import than it is for Import
        /// It if it set to Export, it is for an EXPORT.
        /// </summary>
        public ConfigurationType TypeOfConfiguration
        {
            get { return this._configurationType; }
            set { this._configurationType = value; }
        }
    }
}
