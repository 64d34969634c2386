/*
 * Connects an integration host to a database callback so that business-system data can flow into
 * the patient database and patient actions can flow back out. The constructor loads the stored
 * settings blobs, initializes the license, builds the WebTransmitter, attaches handlers to the
 * host's events and then opens it. After that it starts a license-reload thread, an export thread
 * and, when an email server is configured, a polling timer that mails error summaries. Incoming
 * host events pass through a license check and then into the XML parsing, patient-matching and
 * database writes, each followed by a HIPAA log record. Outgoing exports either go into a static
 * pending list that ExportThread drains once entries have been quiet long enough, or are sent at
 * once. BES query jobs run on their own threads and are tracked in JobList under
 * JobListLockObject.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Net.Mail;
using System.Threading;
using System.ServiceModel;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using log4net.Config;
using log4net.Util;
using System.Security.Principal;
using System.Xml;
using System.Diagnostics;
using NoahDataObjects;
using NoahSystemCS_SharedLib;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using CoreHelper;
using static log4net.l;

namespace NoahWebIntegration
{
    ///<summary>
    ///Class is used by an integration layer to send input to and receive output from a Noah system database.
    ///</summary>
    public class NoahWebIntegrationManager:IDisposable
    {
        /// <summary>
        /// Static logger, created in the static constructor after log4net has been configured, so
        /// it is ready before any instance constructor or static helper uses it.
        /// </summary>
        static readonly ILog _log;
        /// <summary>
        /// Source of the import, query, transmitter-control and record-transfer events. It is
        /// created and opened in the constructor, and InternalDispose unsubscribes, closes and
        /// nulls it.
        /// </summary>
        NOAHBSIntegHost _NOAHBSIntegHost;
        

        /// <summary>
        /// Inbox id of the import that PatientDataImport is handling at the moment. It is written
        /// and read only inside the lock(this) held by NOAHBSIntegHost_PatientDataImported, so two
        /// imports cannot overwrite each other's id.
        /// </summary>
        private int _InboxId;
        /// <summary>
        /// Built once by InitializeTransmitter from the email and endpoint settings. The export
        /// paths, the BES query jobs and the halt and resend handlers all send through it.
        /// </summary>
        private WebTransmitter transmitter;

        /// <summary>
        /// Created in the constructor only when an email server is configured and its port parses
        /// as an int. SendEmail sends through it asynchronously.
        /// </summary>
        private System.Net.Mail.SmtpClient smtClient;
        /// <summary>
        /// These four settings objects are filled by GetConfigurationSettingsForWSI from preference
        /// blobs. Apart from _ConfigurationSettings, each stays null when its blob is missing, and
        /// the code that reads them checks for null.
        /// </summary>
        private NOAHBSIntegServerDBCore.ConfigurationSettings _ConfigurationSettings;
        private NOAHBSIntegServerDBCore.ImportConfigurationSettings _ImportConfigurationSettings;
        private NOAHBSIntegServerDBCore.EmailConfigurationSettings _EmailConfigurationSettings;
        private NOAHBSIntegServerDBCore.PatientRecordTransferSettings _PatientRecordTransferSettings;
        /// <summary>
        /// Polls the inbox and transmit logs every two minutes. It exists only when email settings
        /// with a server name were loaded.
        /// </summary>
        private System.Timers.Timer _surveillancetimer;
        /// <summary>
        /// Watches the license file, so that a create, change or delete asks WSiworkthread to
        /// reload the license.
        /// </summary>
        private FileSystemWatcher lfWatcher;

        /// <summary>
        /// Runs once per process, before the first instance is built. It tags log output with the
        /// process id, configures log4net from the assembly's config file and watches that file for
        /// changes, then reads the version parts used in HIPAA records.
        /// </summary>
        static NoahWebIntegrationManager()
        {
            // Set before log4net is configured, so that layouts referring to the ProcessID
            // property already find a value.
            GlobalContext.Properties["ProcessID"] = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            // A relative FileInfo resolves against the process's current directory, so the config
            // file is looked up there under "<assembly short name>.dll.config".
            var logFile = new FileInfo(SystemInfo.AssemblyShortName(Assembly.GetExecutingAssembly()) + ".dll.config");
            XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(), logFile);
            _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("NoahWebIntegrationManager.NoahWebIntegrationManager: CTOR1");
            }
            // HIPAALogInit sets HIPAALogInitCalled as its first step, so the checks in the
            // instance constructor find the flag already set.
            HIPAALogInit();
        }

     
    

        /// <summary>
        /// Guards lic during LicenseInitialize and CheckWSIStatus. Because LicenseInitialize starts
        /// the status thread while it holds this lock, that thread waits until initialization has
        /// finished.
        /// </summary>
        object LicenseInitilalizeLock = new object();
      
        /// <summary>
        /// Shared by every instance. The version parts keep these defaults (4, 9, 0, 0) in HIPAA
        /// records until HIPAALogInit replaces them, and they stay at the defaults if the version
        /// query throws.
        /// </summary>
        static volatile bool HIPAALogInitCalled = false;
        static volatile string ComputerName = "";
        static volatile int _noahVersionMajor = 4;
        static volatile int _noahVersionMinor = 9;
        static volatile int _noahVersionBuild = 0;
        static volatile int _noahVersionPrivate = 0;
        /// <summary>
        /// GetDateTime tries this fixed en-US culture first, before the current culture and the
        /// invariant one.
        /// </summary>
        private static readonly CultureInfo MyCultureInfo = new CultureInfo("en-US");
                
        /// <summary>
        /// Supplied by the caller and used for all database reads and writes. InternalDispose
        /// disposes it, so the manager owns it once it has been passed in.
        /// </summary>
        private IWebDatabaseCallback m_DatabaseCallback;
        /// <summary>
        /// Created lazily by LicenseInitialize and reused by WSiworkthread for reloads and by
        /// CheckWSIStatus for its status check.
        /// </summary>
        private WSILicenseManager lic;
        /// <summary>
        /// Raw bytes of the custom metadata assembly, taken either from the file on disk or from
        /// the Base64 text stored in the database preference.
        /// </summary>
        private byte[] _CustomMetaDataAssembly;

        /// <summary>
        /// Lookup used by GetDataTypeCode to turn the text of a TypeOfData element into a code, for
        /// example "REMLeft" gives 3. Matching is exact and case-sensitive, and a name that is not
        /// listed gives 0.
        /// </summary>
        List<ActionType> _ActionTypes = new List<ActionType>
        {
            new ActionType{ ActionName = "Audiogram", DataTypeCode = 1 },
            new ActionType{ ActionName = "HearingInstrumentSelectionLeft", DataTypeCode = 129 },
            new ActionType{ ActionName = "HearingInstrumentSelectionRight", DataTypeCode = 130 },
            new ActionType{ ActionName = "HearingInstrumentFittingLeft", DataTypeCode = 131 },
            new ActionType{ ActionName = "HearingInstrumentFittingRight", DataTypeCode = 132 },
            new ActionType{ ActionName = "RemoteControlSelection", DataTypeCode = 133 },
            new ActionType{ ActionName = "ImpedanceLeft", DataTypeCode = 15 },
            new ActionType{ ActionName = "ImpedanceRight", DataTypeCode = 16 },
            new ActionType{ ActionName = "REMLeft", DataTypeCode = 3 },
            new ActionType{ ActionName = "REMRight", DataTypeCode = 4 },
            new ActionType{ ActionName = "HITLeft", DataTypeCode = 5 },
            new ActionType{ ActionName = "HITRight", DataTypeCode = 6 },
            new ActionType{ ActionName = "Tinnitus", DataTypeCode = 270 },
            new ActionType{ ActionName = "AudiogramMetadata", DataTypeCode = 269 },
            new ActionType{ ActionName = "CochlearImplantSoundProcessorSelectionLeft", DataTypeCode = 264 },
            new ActionType{ ActionName = "CochlearImplantSoundProcessorSelectionRight", DataTypeCode = 265 },
            new ActionType{ ActionName = "JournalData", DataTypeCode = 256 },
            new ActionType{ ActionName = "NotificationAction", DataTypeCode = 303 },
            new ActionType{ ActionName = "ScanMetaData", DataTypeCode = 263 },
        };

        /// <summary>
        /// Guards bReloadLicense and bInReloadLicense, which are shared between the
        /// FileSystemWatcher callback thread and WSiworkthread.
        /// </summary>
        readonly object ReloadLicenseLock = new object();
        /// <summary>
        /// Both background loops test this flag, so they stop after their current sleep once either
        /// disposal path has run.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Empty until InitializeCustomMetaDataFromDatabase loads them from the preference or
        /// CustomMetaDataConfiguration finds the assembly file. They are exposed read-only through
        /// the public properties.
        /// </summary>
        private string _CustomMetaDataAssemblyName = string.Empty;
        private string _CustomMetaDataControlName = string.Empty;
        private string _CustomMetaDataAssemblyVersion = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbcb">Object that talks to the database used by WSI</param>
        public NoahWebIntegrationManager(IWebDatabaseCallback dbcb)
        {
            // The order of these steps matters. The license is initialized first and does not need
            // the settings. The settings must be loaded before the transmitter and the email
            // client are built from them. The host's handlers must be attached before Open so that
            // events raised after opening are handled.
            Utility.UpdateWSIConfigFile();
            // Cleared before LicenseInitialize, so a failed initialization leaves entry points
            // such as BesQuery and the export methods turned off.
            IsValidLicense = false;
            LicenseInitialize();

            m_DatabaseCallback = dbcb;
            if (_log.IsDebugEnabled) {
                _log.DebugFormat("NoahWebIntegrationManager.NoahWebIntegrationManager: CTOR2");
            }
            // This call rethrows on failure, so an unreadable settings blob makes the constructor
            // throw, even though the license watcher has already been created by then.
            GetConfigurationSettingsForWSI();
            // Reads _EmailConfigurationSettings and _ConfigurationSettings, which is why it has to
            // come after GetConfigurationSettingsForWSI.
            InitializeTransmitter();

            // Skips the call when the static constructor has already run HIPAALogInit, because
            // that method sets the flag before doing anything else.
            if (!HIPAALogInitCalled)
            {
                HIPAALogInit();
            }

            // Every handler below is what the host calls back into. Patient imports, queries,
            // transmitter halts, job cancel, resend and status requests, and record transfers all
            // reach this class only through these subscriptions.
            _NOAHBSIntegHost = new NOAHBSIntegHost();
            _NOAHBSIntegHost.PatientDataImported += NOAHBSIntegHost_PatientDataImported;
            _NOAHBSIntegHost.doBesQuery += _NOAHBSIntegHost_doBesQuery;
            _NOAHBSIntegHost.doHaltTransmitter += _NOAHBSIntegHost_doHaltTransmitter;
            _NOAHBSIntegHost.doCancelJob += _NOAHBSIntegHost_doCancelJob;
            _NOAHBSIntegHost.doResendJob += NoahbsIntegHostOnDoResendJob;
            _NOAHBSIntegHost.doStatusJob += NoahbsIntegHostOnDoStatusJob;
            _NOAHBSIntegHost.aPatientRecordReceived += _NOAHBSIntegHost_aPatientRecordReceived;
            _NOAHBSIntegHost.aPatientRecordTransferred += _NOAHBSIntegHost_aPatientRecordTransferred;

            // Passes the loaded connection settings and the record-transfer settings.
            // _PatientRecordTransferSettings is still null when no preference for it is stored.
            _NOAHBSIntegHost.Open(_ConfigurationSettings, _PatientRecordTransferSettings); 
                
            if(!HIPAALogInitCalled)
            {
                HIPAALogInit();
            }
            
            // Drains pendingexports every five seconds. It is a background thread, so it does not
            // keep the process alive, and it loops until disposed is set.
            Thread exportthread = new Thread(ExportThread) { IsBackground = true, Name = "ExportThread" };
            exportthread.Start();

            // Checks every 30 seconds whether the license needs reloading, either because it is a
            // day old or because the license file changed.
            Thread workthread = new Thread(WSiworkthread) { IsBackground = true, Name = "WSiworkthread" };
            workthread.Start();
            
            // The email client and the error-polling timer exist only when email settings were
            // loaded and name a server. Without them, timer_Elapsed and the SMTP client are never
            // set up.
            if (_EmailConfigurationSettings != null && !string.IsNullOrEmpty(_EmailConfigurationSettings.EMailServer))
            {
                int port;
                // When the port text does not parse, no SMTP client is created and a warning is
                // logged. The surveillance timer below is still started.
                if (int.TryParse(_EmailConfigurationSettings.EMailServerPort, out port))
                {
                    smtClient = GetSMTPObject(_EmailConfigurationSettings.EMailServer, port);
                    smtClient.SendCompleted += new System.Net.Mail.SendCompletedEventHandler(smtClient_SendCompleted);
                }
                else
                {
                    _log.WarnFormat("NoahWebIntegrationManager.NoahWebIntegrationManager: Email server port not valid, EMailServerPort '{0}'", _EmailConfigurationSettings.EMailServerPort);
                }
                // 120000 ms is two minutes between polls of the inbox and transmit logs.
                int pollingtime = 120000; 
                _surveillancetimer = new System.Timers.Timer(pollingtime);
                _surveillancetimer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                if(_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegration.NoahWebIntegrationManager: Email surveillance timer is started, Polling time {0} ms", pollingtime);
                }
                // Starts the first poll. timer_Elapsed stops the timer while it works and restarts
                // it in its finally block, so polls do not overlap.
                _surveillancetimer.Start();
            }
            

        }

        /// <summary>
        /// Converts List to byte array
        /// </summary>
        /// <param name="datas"></param>
        /// <returns>byte[] with data</returns>
        byte[] GetByteArray(List<string> datas)
        {
            // Turns each string into one byte at the same position, so the result always has
            // datas.Count entries. A string that is not a number from 0 to 255 leaves 0 in its
            // slot, but the index still advances so later bytes stay aligned. For example
            // "12","abc","300" gives {12,0,0}.
            byte[] blob = new byte[datas.Count];
            int index = 0;
            foreach(string dataItem in datas)
            {
                byte data;
                if(Byte.TryParse(dataItem,out data))
                blob[index] = data;
                index++;
            }
            return blob;
        }


        /// <summary>
        /// get user GUID
        /// </summary>
        /// <param name="userID">user id</param>
        /// <returns></returns>
        private Guid GetUserGUID(int userID)
        {
            // Starts from a new random GUID and replaces it with the user's stored GUID when the
            // user exists and has a non-empty one. A lookup exception is logged and the random
            // GUID is returned, so an unknown user gets a different GUID on each call.
            Guid userGUID = Guid.NewGuid();
            try{
                Noah4User user = m_DatabaseCallback.GetUser(userID);
                if (user != null && user.UserGUID != Guid.Empty){
                    userGUID = user.UserGUID;
                }
            }
            catch(Exception e){
                log.ErrorFormat("NoahWebIntegrationManager.GetUserGUID: Exception {0}", e);
            }
            if (log.IsDebugEnabled){
                log.DebugFormat("NoahWebIntegrationManager.GetUserGUID: UserID {0}, UserGUID {1}", userID, userGUID);
            }
            
            return userGUID;
        }
        /// <summary>
        /// Handles 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread every two minutes. Once the configured number of hours has
            // passed since the last send, it counts the errors in unhandled inbox and transmit
            // logs, marks those logs handled and emails a summary if there is anything to report.
            // Stopping the timer first and restarting it in finally keeps runs from overlapping,
            // even on the early return or an exception.
            try
            {
                _surveillancetimer.Stop();
                bool sendInboxErrorMail = false;
                bool sendTransmitErrorMail = false;
                int inboxError100 = 0;
                int inboxError101 = 0;
                int inboxError103 = 0;
                int transmitError = 0;
                int transTime;
                NOAHBSIntegServerDBCore.WSIIFInboxLog[] inboxlogs = null;
                NOAHBSIntegServerDBCore.WSITransmitLog[] transmitlogs = null;
                
                // EMailConsecurtiveSend holds a whole number of hours between summaries. If it
                // does not parse, the block below is skipped, so no logs are counted or marked
                // handled and no mail is sent.
                bool EMailConsecurtiveSend = int.TryParse(_EmailConfigurationSettings.EMailConsecurtiveSend, out transTime);
                DateTime lastTimeForSend = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetLastSendDateTimeStamp();
                if (EMailConsecurtiveSend)
                {
                    // TimeSpan(0, transTime, 0, 0) is days, hours, minutes, seconds, so a setting
                    // of 4 means four hours.
                    TimeSpan timediff = new TimeSpan(0, transTime, 0, 0 );
                    TimeSpan diff = DateTime.Now - lastTimeForSend;
                    // With a setting of 4 and a last send 3 hours ago, 4h > 3h and the method
                    // returns, and finally restarts the timer. With a last send 5 hours ago it
                    // goes on to collect the logs.
                    if(timediff > diff)
                    {
                        return;
                    }
                    NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetUnhandledIfInboxlogs(out inboxlogs);
                    NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetUnhandledTransmitterlogs(out transmitlogs);
                    // Every unhandled inbox log is marked handled whatever its code. Only codes
                    // 100, 101 and 103 are counted, so other non-zero codes are consumed without
                    // being reported.
                    foreach(NOAHBSIntegServerDBCore.WSIIFInboxLog iflog in inboxlogs)
                    {
                        if(iflog.ReturnCode != 0)
                        {
                            switch(iflog.ReturnCode)
                            {
                                case 100:
                                    inboxError100 += 1;
                                    sendInboxErrorMail = true;
                                    break;
                                case 101:
                                    inboxError101 += 1;
                                    sendInboxErrorMail = true;
                                    break;
                                case 103:
                                    inboxError103 += 1;
                                    sendInboxErrorMail = true;
                                    break;
                            }

                        }
                        NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.SetEmailHandledFlagIfInbox(iflog.ID);
                    }

                    // A transmit log counts only when its LogType is "Error" and its message
                    // contains "Sending error email". All the others are still marked handled.
                    foreach (NOAHBSIntegServerDBCore.WSITransmitLog transmitlog in transmitlogs)
                    {
                        if (transmitlog.LogType != null)
                        {
                            if (transmitlog.LogType == "Error")
                            {
                                // Transmit error
                                if (transmitlog.Message.Contains("Sending error email"))
                                {
                                    sendTransmitErrorMail = true;
                                    transmitError += 1;
                                }
                            }
                        }
                        NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.SetEmailHandledFlagTransmitLog(transmitlog.ID);
                    }
                    string inBoxErrStr = string.Empty;
                    string transmitErrStr = string.Empty;
                    // Each text is built only when its own flag was set, so a mail can hold inbox
                    // errors, transmit errors or both.
                    if (sendTransmitErrorMail)
                    {
                        transmitErrStr = GetTransmitErrStr(transmitError);
                    }
                    if (sendInboxErrorMail)
                    {
                        inBoxErrStr = GetInBoxErrStr(inboxError100, inboxError101, inboxError103);
                    }

                    // Mails only when at least one of the two texts is non-empty, which means at
                    // least one counted error.
                    if(!string.IsNullOrEmpty(inBoxErrStr) || !string.IsNullOrEmpty(transmitErrStr))
                    {
                        SendEmail(inBoxErrStr, transmitErrStr);
                    }
                }
                return;

            }
            catch (Exception ex)
            {
                _log.ErrorFormat("NoahWebIntegration.NoahWebIntegrationManager.timer_Elapsed: {0}",ex);
                // The exception is logged and rethrown to the timer's caller, and finally still
                // restarts the timer.
                throw;
            }
            finally
            {
                _surveillancetimer.Start();
            }

        }

        /// <summary>
        /// For example, 3 gives "3 Transmit errors recived", the text SendEmail appends at the end
        /// of the mail body.
        /// </summary>
        private string GetTransmitErrStr(int transmitErrors)
        {
            return string.Format( "{0} Transmit errors recived", transmitErrors);
        }

        /// <summary>
        /// All three lines are always included, even for codes that never occurred. Counts of
        /// (2,0,1) give three lines showing 2, 0 and 1 times.
        /// </summary>
        private string GetInBoxErrStr(int inboxError100, int inboxError101, int inboxError103)
        {
            string errstr100 = string.Format("\r\nCould not validate the XML imported! Error code 100 received {0} times.",inboxError100) + "\r\n";
            string errstr101 = string.Format("\r\nBs patient id could not be validated! Error code 101 received {0} times.", inboxError101) + "\r\n";
            string errstr103 = string.Format("\r\nData received could not be inserted! Error code 103 received {0} times.", inboxError103) + "\r\n";
            return errstr100 + errstr101 + errstr103;
        }

        /// <summary>
        /// Runs the managed cleanup once and suppresses the finalizer, whose path would only set
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            InternalDispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// bInReloadLicense is true while WSiworkthread is reloading. During that time
        /// LicenseFile_Changed does not set a new request, so the reload's own file activity does
        /// not trigger another reload. bReloadLicense is the pending request that the work thread
        /// reads.
        /// </summary>
        bool bInReloadLicense;
        bool bReloadLicense;
 

        /// <summary>
        /// Every 30 seconds it decides under ReloadLicenseLock whether to reload: either the
        /// license is valid and was loaded a day or more ago, or the file watcher set a request. A
        /// reload marks itself in progress, reloads, rechecks the remote status and logs the
        /// outcome, then clears both flags. Exceptions in one pass are logged and the loop goes on
        /// until disposal.
        /// </summary>
        private void WSiworkthread()
        {
            while (!disposed)
            {
                try
                {
                    // The sleep comes first, so the first check happens 30 seconds after
                    // construction.
                    Thread.Sleep(new TimeSpan(0, 0, 0, 30));
                    bool procesreload;
                    lock (ReloadLicenseLock)
                    {
                        // The daily reload applies only while the license is valid. A request set
                        // by the file watcher is honoured even when the license is currently
                        // invalid, which lets a replaced license file re-enable the system.
                        TimeSpan ts = DateTime.Now.Subtract(lic.LastLicenseLoad);
                        if (IsValidLicense && (ts.TotalDays >= 1))
                            bReloadLicense = true;

                        procesreload = bReloadLicense;
                    }
                    if (procesreload)
                    {
                        lock (ReloadLicenseLock)
                        {
                            bInReloadLicense = true;
                        }
                        try
                        {
                            // Set to true before Reload so that a successful reload re-enables the
                            // gated entry points. CheckWSIStatus can clear it again for a blocked
                            // status, and the catch below clears it when the reload throws.
                            IsValidLicense = true;
                            lic.Reload();
                            CheckWSIStatus();
                            PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.InformationMessage, "License File reloaded", null);
                        }
                        catch (Exception ex)
                        {
                            _log.ErrorFormat("NoahWebIntegrationManager.WSiworkthread (1): Exception caught: {0}", ex);
                            PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage, "License File reload", ex);
                            IsValidLicense = false;
                        }
                        // Both flags are cleared after the reload, so file changes that happened
                        // during the reload do not cause a second reload.
                        lock (ReloadLicenseLock)
                        {
                            bInReloadLicense = false;
                            bReloadLicense = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("NoahWebIntegrationManager.WSiworkthread (2): Exception caught: {0}", ex);
                }
            }
        }

        public bool IsValidLicense { get; private set; }

        /// <summary>
        /// Works on a separate, temporary WSILicenseManager so that the shared lic is not
        /// disturbed. If Initialize throws because the license has expired, writing the new date
        /// still goes ahead. Any other failure uninitializes the manager and rethrows, leaving the
        /// date unchanged.
        /// </summary>
        private void SetExpireDate(DateTime ExpireDate)
        {
            var tlm = new WSILicenseManager();
            try
            {
                tlm.Initialize(false);
            }
            catch(Exception)
            {
                if (!tlm.InitThrowlicenseexpired)
                {
                    tlm.Uninitialize();
                    throw;
                }
            }

            tlm.SetExpireDate(ExpireDate);
            tlm.Uninitialize();
        }


        /// <summary>
        /// Holding LicenseInitilalizeLock, it skips demo licenses and asks for the remote status by
        /// the license serial number. For an OK status, it writes the remote expiry date into the
        /// license file when the two differ or an update is forced. A status of 5, which the log
        /// text calls blocked, turns the license off. Other statuses are only logged, and
        /// exceptions are caught here.
        /// </summary>
        private void CheckWSIStatus()
        {
            try
            {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("NoahWebIntegrationManager.CheckWSIStatus: starting");
                }
                lock (LicenseInitilalizeLock)
                {
                    if (lic.IsDemoLicense)
                    {
                        return;
                    }
                    Operating o = new Operating();
                    // Convert.ToInt32 throws a FormatException when the serial number is not
                    // numeric, and the outer catch absorbs it.
                    o.GetStatus(Convert.ToInt32(lic.licenseinfo.N3SerialNumber));

                    if (o.IsOK())
                    {
                        bool UpdateFileExpireDate = false;

                        DateTime FileDate = lic.licenseinfo.SuspiciousExpireDate.Value;
                        if (lic.licenseinfo.SuspiciousExpireDate.HasValue) {
                            _log.DebugFormat("NoahWebIntegrationManager.CheckWSIStatus: Date {0,4}-{1,2:00}-{2,2:00}", FileDate.Year, FileDate.Month, FileDate.Day);
                        }
                        else {
                            _log.InfoFormat("NoahWebIntegrationManager.CheckWSIStatus: File date is null");
                        }

                        // A null remote date means nothing is written. Only a value that differs
                        // from the file date, or a forced update, leads to SetExpireDate.
                        DateTime? wsi = o.WSIExipreDate();
                        
                        if (wsi.HasValue)
                        {
                            if (_log.IsDebugEnabled)
                                _log.DebugFormat("NoahWebIntegrationManager.CheckWSIStatus: WSI Date {0,4}-{1,2:00}-{2,2:00}", wsi.Value.Year, wsi.Value.Month, wsi.Value.Day);


                            // Comparing the nullable date with FileDate is equal only when both
                            // hold the same DateTime, including its time part.
                            if (o.ForceUpdateWSIExpireDate() || (wsi != FileDate))
                            {
                                UpdateFileExpireDate = true;
                            }
                        }
                        else
                        {
                            _log.ErrorFormat("NoahWebIntegrationManager.CheckWSIStatus: No date returned");
                            UpdateFileExpireDate = false;
                        }

                        if (UpdateFileExpireDate)
                        {
                            if (_log.IsDebugEnabled)
                                _log.DebugFormat("NoahWebIntegrationManager.CheckWSIStatus: Update file date");
                            // UpdateFileExpireDate becomes true only inside the wsi.HasValue
                            // branch, so the cast always has a value to unwrap here.
                            SetExpireDate((DateTime)wsi);
                        }
                    }
                    else
                    {
                        _log.ErrorFormat("NoahWebIntegrationManager.CheckWSIStatus: status {0} ", o.RecordStatus());

                        // Only this status turns the license off. The method returns at once, and
                        // the file date is left untouched.
                        if (o.RecordStatus() == 5)
                        {
                            _log.Error("NoahWebIntegrationManager.CheckWSIStatus: WSIIFInboxLog License is blocked");
                            IsValidLicense = false;
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("NoahWebIntegrationManager.CheckWSIStatus: Exception caught: ");
            }
            finally
            {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("NoahWebIntegrationManager.CheckWSIStatus: stopping");
                }
            }
        }

        /// <summary>
        /// Runs CheckWSIStatus on a background thread so that the remote status call does not block
        /// construction. Since CheckWSIStatus takes LicenseInitilalizeLock, it starts its work only
        /// after LicenseInitialize releases that lock.
        /// </summary>
        private void StartThread()
        {
            try
            {
                // Start in seperate thread
                Thread t = new Thread(new ThreadStart(CheckWSIStatus)) { IsBackground = true };
                t.Start();
            }
            catch (Exception e)
            {
                _log.ErrorFormat("NoahWebIntegrationManager.StarGettLicenseFromHIMSAthread: Exception caught: {0}", e);
            }
        }


        /// <summary>
        /// Creates lic once and initializes it. On success it marks the license valid and starts
        /// the status check. On failure it marks the license invalid and logs to the outbox. If the
        /// failure was an expiry on a non-demo license, it still starts the status check, so a
        /// renewed expiry date can be written back to the file. That rewrite fires the file
        /// watcher, which in turn asks for a reload.
        /// </summary>
        private void LicenseInitialize()
        {
            lock (LicenseInitilalizeLock)
            {
                try
                {
                    if (lic == null)
                    {
                        lic = new WSILicenseManager();
                    }

                    lic.Initialize(true);
                    IsValidLicense = true;
                    StartThread();
                }
                catch (Exception ex)
                {
                    IsValidLicense = false;
                    PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage, "License File", ex);
                    _log.ErrorFormat("NoahWebIntegrationManager.LicenseInitialize (1): Exception caught: {0}", ex);
                    try
                    {
                        if (lic.InitThrowlicenseexpired)
                        {
                            if (!lic.IsDemoLicense)
                            {
                                StartThread();
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        _log.ErrorFormat("NoahWebIntegrationManager.LicenseInitialize (2): Exception caught: {0}", ex2);
                    }
                }
                finally
                {
                    // Runs in finally, so the watcher is created whether or not initialization
                    // succeeded. An invalid license can therefore recover when the file named in
                    // the filter is replaced. The constructor is the only caller, so one watcher
                    // exists per instance.
                    lfWatcher = new FileSystemWatcher(WSILicenseManager.lfPath, "Noah4WSI.lf");
                    lfWatcher.Created += LicenseFile_Changed;
                    lfWatcher.Changed += LicenseFile_Changed;
                    lfWatcher.Deleted += LicenseFile_Changed;
                    lfWatcher.EnableRaisingEvents = true;
                }
            }
        }

		 /// <summary>
        /// eventhandler when the license file has is created,changed,deleted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LicenseFile_Changed(object sender, FileSystemEventArgs e)
        {
            lock (ReloadLicenseLock)
            {
                if (!bInReloadLicense)
                    bReloadLicense = true;
            }
        }

        /// <summary>
        /// Returns null before lic exists, otherwise the license information currently loaded.
        /// </summary>
        public NoahDataObjects.LicenseInfo WsiLicenseInfo { get { return lic == null ? null : lic.licenseinfo; } }

        /// <summary>
        /// On the Dispose path it unsubscribes the host handlers and disposes the timer, SMTP
        /// client and watcher. It then closes the host and disposes the caller's database callback.
        /// These disposals sit inside the host null check, so they happen only while the host still
        /// exists. The finalizer path only sets disposed.
        /// </summary>
        protected virtual void InternalDispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (_NOAHBSIntegHost != null)
                    {
                        _NOAHBSIntegHost.PatientDataImported -= new NOAHBSIntegHost.PatientDataReceived(NOAHBSIntegHost_PatientDataImported);
                        _NOAHBSIntegHost.doBesQuery -= _NOAHBSIntegHost_doBesQuery;
                        _NOAHBSIntegHost.doHaltTransmitter -= _NOAHBSIntegHost_doHaltTransmitter;
                        _NOAHBSIntegHost.doCancelJob -= _NOAHBSIntegHost_doCancelJob;
                        _NOAHBSIntegHost.doResendJob -= NoahbsIntegHostOnDoResendJob;
                        _NOAHBSIntegHost.doStatusJob -= NoahbsIntegHostOnDoStatusJob;
                        if (_surveillancetimer != null)
                            _surveillancetimer.Dispose();
                        if (smtClient != null)
                            smtClient.Dispose();
                        if (lfWatcher != null)
                            lfWatcher.Dispose();
                        _NOAHBSIntegHost.Close();
                        _NOAHBSIntegHost = null;
                    }
                    if (m_DatabaseCallback != null)
                    {
                        m_DatabaseCallback.Dispose();
                        m_DatabaseCallback = null;
                    }
                }
            }
            // Set on both paths, which tells ExportThread and WSiworkthread to leave their loops
            // after their next wake-up.
            disposed = true;
        }

        ~NoahWebIntegrationManager()
        {
            InternalDispose(false);
        }

        /// <summary>
        /// Static pass-through to the database layer's outbox log. It can be called from license
        /// code before any settings are loaded and from worker threads without touching instance
        /// state.
        /// </summary>
        internal static void PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType logtype, string msg, System.Exception exception)
        {
            NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.PutOUTBOXLogData(logtype, msg, exception);
        }

        /// <summary>
        /// Host callback for cancelling a BES query job. It returns whether a running job with that
        /// id was found and aborted.
        /// </summary>
        private bool _NOAHBSIntegHost_doCancelJob(string jobid)
        {
            return CancelJob(jobid);
        }

        /// <summary>
        /// Host callback that tells the transmitter to pause or resume sending, according to the
        /// flag.
        /// </summary>
        private void _NOAHBSIntegHost_doHaltTransmitter(bool bHalt)
        {
            transmitter.haltTransmitter(bHalt);
        }

        /// <summary>
        /// Host callback for a back-end query. It returns the new job id, or null when the license
        /// is invalid.
        /// </summary>
        private string _NOAHBSIntegHost_doBesQuery(string businesssystemuser, string data)
        {
            return BesQuery(businesssystemuser, data);
        }

        /// <summary>
        /// Host callback asking for a patient's exported record by business-system patient id. With
        /// an invalid license it throws to the host instead of returning data.
        /// </summary>
        private byte[] _NOAHBSIntegHost_aPatientRecordTransferred(object obj, PatientRecordTransferArg e)
        {
            string bespatid = e.BusinessSystemPatientId;
            if (log.IsDebugEnabled) {
                log.DebugFormat("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordTransferred: bespid {0}", bespatid);
            }
            if (!IsValidLicense){
                if (_log.IsDebugEnabled){
                    _log.DebugFormat("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordTransferred: License is invalid");
                }
                throw new Exception("WSI License is invalid");
            }
            return PatientRecord(bespatid);
        }

        /// <summary>
        /// Maps the business-system id to the local patient id, exports that patient with
        /// NHAX_Export and records a HIPAA export entry. Any exception is logged and the bytes
        /// obtained so far are returned. That means null if the export failed, or the exported data
        /// if only the HIPAA logging failed.
        /// </summary>
        private byte[] PatientRecord(string bespid)
        {
            byte[] data = null;
            try
            {
                if(_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager.PatientRecord: bespid {0}", bespid);
                }

                int patid = m_DatabaseCallback.GetPatientIdByBackEndSystemPatientId(bespid);

                NHAX_Export export = new NHAX_Export(m_DatabaseCallback);

                data = export.ExportPatient(patid);

                Noah4Patient patient = m_DatabaseCallback.GetNoah4Patient(patid);
                HIPAALogRec hipaaRec = new HIPAALogRec()
                {
                    UserInitials = "WSI_System",
                    ComputerName = Environment.MachineName,
                    PatientFirstName = patient.FirstName,
                    PatientLastName = patient.LastName,
                    PatientNo = patient.ID,
                    ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                    ActivityInf = HIPAAActivityInf.NHAX_PATIENT_EXPORT,
                    ActionDataTypeCode = 0,
                    NoahVersionMajorPart = _noahVersionMajor,
                    NoahVersionMinorPart = _noahVersionMinor,
                    NoahVersionBuildPart = _noahVersionBuild,
                    NoahVersionPrivatePart = _noahVersionPrivate,
                    Notes = string.Format("WSI Patient export : PatientID={0} bespid={1}", patient.ID, bespid),
                    PatientMiddleName = patient.MiddleName,
                    PatientNoNotId = patient.PatientNo
                };
                m_DatabaseCallback.HIPAALogAddRec(hipaaRec);

            }
            catch(Exception e)
            {
                _log.ErrorFormat("NoahWebIntegration.NoahWebIntegrationManager.PatientRecord: {0}", e);
            }
            return data;
        }

        /// <summary>
        /// Imports a pushed patient record through NHAX_Import. A negative result means the record
        /// needs manual resolution, so the raw data is put into the inbox with its trigger flag
        /// cleared and no HIPAA record is written. Otherwise a HIPAA entry matching the import kind
        /// is added. The returned value is the raw ImportPatient result, and 0 when that call
        /// throws.
        /// </summary>
        private int _NOAHBSIntegHost_aPatientRecordReceived(object obj, PatientRecordTransferArg e)
        {
            int patientid = 0;
            if(_log.IsDebugEnabled)
            {
                _log.DebugFormat("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordReceived: Enter");
            }
            if (IsValidLicense == false){
                if (_log.IsDebugEnabled){
                    _log.DebugFormat("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordReceived: License is invalid");
                }
                throw new Exception("WSI License is invalid");
            }
            try
            {

                NHAX_Import import = new NHAX_Import(e.patientData, m_DatabaseCallback, true);
                int patientinboxid; 
                // The return value is the patient id, or negative when resolution is needed. The
                // out value tells the switch below what happened: 0 for a new import, 1 for an
                // update, 2 for a merge.
                int returnCode  = import.ImportPatient(out patientinboxid);
                patientid = returnCode;
                if (returnCode < 0)
                {
                    // patient needs resolve
                    if(log.IsDebugEnabled) {
                        log.DebugFormat("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordReceived: Patient needs resolve");
                    }
                    // From here returnCode holds the value from InsertIntoInbox, which is the id
                    // the trigger flag is set on. patientinboxid is set to -1 so the switch picks
                    // the default branch and no HIPAA record is written.
                    returnCode = _NOAHBSIntegHost.InsertIntoInbox(e.patientData);
                    _NOAHBSIntegHost.UpdateTriggerFlag(returnCode, false);
                    patientinboxid = -1;
                }
                Noah4Patient patient = m_DatabaseCallback.GetNoah4Patient(returnCode);
                HIPAAActivityInf? importtype = null;
                string notes =string.Format("WSI Patient import PatientID={0}", returnCode);
                // Any patientinboxid other than 0, 1 or 2 leaves importtype null, which skips the
                // HIPAA record.
                switch(patientinboxid)
                {
                    case 0:
                        importtype = HIPAAActivityInf.NHAX_PATIENT_IMPORT;
                        notes = string.Format("WSI Patient import PatientID={0}", returnCode);
                        break;
                    case 1:
                        importtype = HIPAAActivityInf.NHAX_PATIENT_IMPORT_UPDATE;
                        notes = string.Format("WSI Patient import update PatientID={0}", returnCode);
                        break;
                    case 2:
                        importtype = HIPAAActivityInf.NHAX_PATIENT_IMPORT_MERGE;
                        notes = string.Format("WSI Patient import merge PatientID={0}", returnCode);
                        break;
                    default:
                        importtype = null;
                        break;
                }
                if (importtype.HasValue)
                {
                    HIPAALogRec hipaaRec = new HIPAALogRec()
                    {
                        UserInitials = "WSI_System",
                        ComputerName = Environment.MachineName,
                        PatientFirstName = patient.FirstName,
                        PatientLastName = patient.LastName,
                        PatientNo = patient.ID,
                        ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                        ActivityInf = importtype.Value,
                        ActionDataTypeCode = 0,
                        NoahVersionMajorPart = _noahVersionMajor,
                        NoahVersionMinorPart = _noahVersionMinor,
                        NoahVersionBuildPart = _noahVersionBuild,
                        NoahVersionPrivatePart = _noahVersionPrivate,
                        Notes = notes,
                        PatientMiddleName = patient.MiddleName,
                        PatientNoNotId = patient.PatientNo
                    };
                    m_DatabaseCallback.HIPAALogAddRec(hipaaRec);
                }
            }
            catch(Exception ex)
            {
                log.Error("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordReceived: Exception ", ex);
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager._NOAHBSIntegHost_aPatientRecordReceived: Leave:");
                }
            }
 
            return patientid;
        }
        /// <summary>
        /// The method is used the first time we run WSI. If no dafult settings
        /// for Transmitter is present in the database, they will be needed.
        /// </summary>
        private void InitialConfig4Transmit(){
            string endPointConfigurationName = "DefaultExport";
            string bindingname = "Default";
            NOAHBSIntegServerDBCore.ConfigurationSettingsBinding sBinding = new NOAHBSIntegServerDBCore.ConfigurationSettingsBinding();
            sBinding.BindingName = bindingname;
            sBinding.CloseTimeout = new System.TimeSpan(0, 1, 0);
            sBinding.OpenTimeout = new System.TimeSpan(0, 1, 0);
            sBinding.ReceiveTimeout = new System.TimeSpan(0, 10, 0);
            sBinding.SendTimeout = new System.TimeSpan(0, 1, 0);
            sBinding.UseCookies = false;
            sBinding.BypassProxyOnLocal = false;
            sBinding.HostNameComparisonMode = NOAHBSIntegServerDBCore.HostNameComparisonModeEnum.Exact;
            sBinding.MaxBufferSize = 1000000;
            sBinding.MaxBufferPoolSize = 5000000;
            sBinding.MaxReceivedMessageSize = 1000000;
            sBinding.MessageEncoding = NOAHBSIntegServerDBCore.MessageEncodingEnum.Text;
            sBinding.TextEncoding = "UTF8";
            sBinding.TranferMode = NOAHBSIntegServerDBCore.TranferModeEnum.Buffered;
            sBinding.UseDefaultWebProxy = true;
            NOAHBSIntegServerDBCore.ConfigurationSettingsEndPoint sEndPoint = new NOAHBSIntegServerDBCore.ConfigurationSettingsEndPoint();
            sEndPoint.Binding = NOAHBSIntegServerDBCore.BindingTypes.BasicHttpBinding;
            sEndPoint.BindingConfiguration.Add(sBinding);
            // The host part is localhost. InitializeTransmitter replaces it with
            // BackEndWebServiceName when it builds the endpoint address.
            sEndPoint.Address = @"http://localhost:8001/NoahBSOtherEnd";
            sEndPoint.EndPointConfigurationName = endPointConfigurationName;
            _ConfigurationSettings.ClientEndpoints.Add(sEndPoint);
            UpdateWebServiceDefConfig(_ConfigurationSettings);
            
        }

        /// <summary>
        /// XML-serializes the settings and stores them under the ConfigurationSettings preference
        /// id. GetConfigurationSettingsForWSI reads that same id back through DeserializeObject.
        /// </summary>
        internal static void UpdateWebServiceDefConfig(NOAHBSIntegServerDBCore.ConfigurationSettings settings)
        {
            using (System.IO.MemoryStream memstream = new MemoryStream())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(NOAHBSIntegServerDBCore.ConfigurationSettings));
                serializer.Serialize(memstream, settings);
                NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.PutPreference((int)NOAHBSIntegServerDBCore.ConfigurationType.ConfigurationSettings, memstream.ToArray());
            }
        }

        /// <summary>
        /// Builds the transmitter from the email settings, then applies the destination host,
        /// binding and endpoint found under the fixed names "DefaultExport" and "Default". When no
        /// such endpoint exists, the transmitter keeps whatever endpoint and binding its own
        /// constructor set. A false result from GetValidEmailSettings is ignored, and the
        /// transmitter gets whatever values were filled before that method returned.
        /// </summary>
        private void InitializeTransmitter()
        {
            string eMailSender;
            int eMailServerPort;
            string eMailServer;
            string[] eMailRecips;

            GetValidEmailSettings(out eMailServer, out eMailServerPort, out eMailRecips, out eMailSender);
            transmitter = new WebTransmitter(eMailServer, eMailServerPort, eMailRecips, eMailSender);

            string endPointConfigurationName = "DefaultExport";
            string bindingname = "Default";
            NOAHBSIntegServerDBCore.ConfigurationSettingsEndPoint proxy = null;

            // The destination host is set only when the stored name is not blank.
            if (_ConfigurationSettings != null && !String.IsNullOrWhiteSpace(_ConfigurationSettings.BackEndWebServiceName))
                transmitter.m_desthost = _ConfigurationSettings.BackEndWebServiceName;

            if (_ConfigurationSettings != null && (_ConfigurationSettings.ClientEndpoints != null))
            {
                proxy = _ConfigurationSettings.ClientEndpoints.Find(a1 => a1.EndPointConfigurationName == endPointConfigurationName);
            }
            if (proxy != null)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Found WebDb Transmit endpoint {0} in database", endPointConfigurationName);
                }
                // Only a BasicHttpBinding endpoint gets a binding here. The host-name comparison,
                // encoding and transfer mode are fixed below, whatever values are stored in the
                // configuration.
                NOAHBSIntegServerDBCore.ConfigurationSettingsBinding bconfig = proxy.BindingConfiguration.Find(lbc => lbc.BindingName == bindingname);
                if (bconfig != null)
                {
                    if (proxy.Binding == NOAHBSIntegServerDBCore.BindingTypes.BasicHttpBinding)
                    {
                        BasicHttpBinding BasicBinding = new BasicHttpBinding();
                        BasicBinding.CloseTimeout = bconfig.CloseTimeout;
                        BasicBinding.OpenTimeout = bconfig.OpenTimeout;
                        BasicBinding.ReceiveTimeout = bconfig.ReceiveTimeout;
                        BasicBinding.SendTimeout = bconfig.SendTimeout;
                        BasicBinding.AllowCookies = bconfig.UseCookies;
                        BasicBinding.BypassProxyOnLocal = bconfig.BypassProxyOnLocal;
                        BasicBinding.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
                        BasicBinding.MaxBufferSize = bconfig.MaxBufferSize;
                        BasicBinding.MaxBufferPoolSize = bconfig.MaxBufferPoolSize;
                        BasicBinding.MaxReceivedMessageSize = bconfig.MaxReceivedMessageSize;
                        BasicBinding.MessageEncoding = WSMessageEncoding.Text;
                        BasicBinding.TextEncoding = System.Text.Encoding.UTF8;
                        BasicBinding.TransferMode = TransferMode.Buffered;
                        BasicBinding.UseDefaultWebProxy = bconfig.UseDefaultWebProxy;
                        transmitter.m_binding = BasicBinding;
                    }
                }
                // Only logs whether the transmitter ends up with a binding after this step. The
                // endpoint address is set either way.
                if (transmitter.m_binding != null)
                {
                    if(_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Found WebDb Transmit binding {0} in database", bindingname);
                    }
                }
                else
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Did not find WebDb Transmit binding {0} in database", bindingname);
                    }
                }
                // Every occurrence of localhost in the stored address is replaced by
                // BackEndWebServiceName. If that name is null, String.Replace removes localhost
                // from the address instead.
                transmitter.m_endpoint = new System.ServiceModel.EndpointAddress(proxy.Address.Replace("localhost", _ConfigurationSettings.BackEndWebServiceName));
            }
            else
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Did not find WebDb Transmit endpoint {0} in database", endPointConfigurationName);
                }
            }

        }

        /// <summary>
        /// Loads the settings preferences in this order: connection, import, email, export, custom
        /// metadata, record transfer. A missing connection blob is replaced by defaults, which are
        /// saved through InitialConfig4Transmit. For the other blobs, a missing one leaves its
        /// field as it was. Exceptions are logged and rethrown. GetValidEmailSettings and SendEmail
        /// call this again when the email settings are null.
        /// </summary>
        private void GetConfigurationSettingsForWSI()
        {
            try
            {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: Enter:");
                }
                byte[] preference = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetPreference((int)NOAHBSIntegServerDBCore.ConfigurationType.ConfigurationSettings);
                
                if (preference != null)
                {
                    _ConfigurationSettings =
                      DeserializeObject(NOAHBSIntegServerDBCore.ConfigurationType.ConfigurationSettings, preference)
                      as NOAHBSIntegServerDBCore.ConfigurationSettings;
                }
                if (_ConfigurationSettings != null)
                {
                    // WebIntegrationSettings is static, so the settings loaded here are shared
                    // with the other code that reads WebConfigSettings.
                    WebIntegrationSettings.WebConfigSettings = _ConfigurationSettings;
                }
                else
                {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: No WebconfigurationSettings found");
                    }
                    // Assigns both the field and the shared static before InitialConfig4Transmit,
                    // which adds the default endpoint to this same object and saves it.
                    _ConfigurationSettings = WebIntegrationSettings.WebConfigSettings = new NOAHBSIntegServerDBCore.ConfigurationSettings();
                    InitialConfig4Transmit();
                }
                  preference = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetPreference((int)NOAHBSIntegServerDBCore.ConfigurationType.ImportConfigurationSettings);
                  if (preference != null)
                  {
                          _ImportConfigurationSettings =
                                DeserializeObject(NOAHBSIntegServerDBCore.ConfigurationType.ImportConfigurationSettings
                                   , preference) as NOAHBSIntegServerDBCore.ImportConfigurationSettings;
                  }
                 else
                  {
                       if (log.IsDebugEnabled) {
                            log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: No ImportConfigurationSettings found");
                        }
                  }
                  preference = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetPreference((int)NOAHBSIntegServerDBCore.ConfigurationType.EmailConfigurationSettings);
                  if(preference != null)
                  {
                      _EmailConfigurationSettings =
                                DeserializeObject(NOAHBSIntegServerDBCore.ConfigurationType.EmailConfigurationSettings
                                   , preference) as NOAHBSIntegServerDBCore.EmailConfigurationSettings;
                  }
                  else
                  {
                       if (log.IsDebugEnabled) {
                            log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: No EmailConfigurationSettings found");
                        }
                  }
                  // Deserialized inline because DeserializeObject has no case for
                  // ExportConfigurationSettings and would return null. If the blob is missing or
                  // empty, WebExportSettings keeps its earlier value, which the export properties
                  // below read.
                  preference = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetPreference((int)NOAHBSIntegServerDBCore.ConfigurationType.ExportConfigurationSettings);
                    if (preference != null)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(NOAHBSIntegServerDBCore.ExportConfigurationSettings));
                        using (MemoryStream memstream = new MemoryStream(preference))
                        {
                            // With XmlResolver null, the reader does not fetch external resources
                            // referenced by the stored XML.
                            using (XmlReader reader = new XmlTextReader(memstream) { XmlResolver = null })
                            {
                                NOAHBSIntegServerDBCore.ExportConfigurationSettings ExportConfigurationSettings = serializer.Deserialize(reader) as NOAHBSIntegServerDBCore.ExportConfigurationSettings;
                                if (ExportConfigurationSettings != null)
                                {
                                    WebIntegrationSettings.WebExportSettings = ExportConfigurationSettings;
                                }
                                else
                                {
                                    if (log.IsDebugEnabled) {
                                        log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: No WebExportSettings found ");
                                    }
                                }
                            }
                        }
                    }
               
                  // Loads the custom metadata descriptors, or creates and stores them from the
                  // assembly file when the database has none yet.
                  InitializeCustomMetaDataFromDatabase();

                preference = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetPreference((int)NOAHBSIntegServerDBCore.ConfigurationType.PatientRecordTransferSettings);
                if(preference != null)
                {
                    _PatientRecordTransferSettings =
                                DeserializeObject(NOAHBSIntegServerDBCore.ConfigurationType.PatientRecordTransferSettings
                                   , preference) as NOAHBSIntegServerDBCore.PatientRecordTransferSettings;
                }
                else
                {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: No PatientRecordTransferSettings found");
                    }
                }

            }
            catch(Exception ex)
            {
                log.Error("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: Exception ", ex);
                throw;
            }
            finally
            {
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("NoahWebIntegrationManager.GetConfigurationSettingsForWSI: Leave:");
                }
            }
                
        }

        /// <summary>
        /// Chooses a serializer by configuration type and deserializes the blob. A type without a
        /// case, such as the export settings, leaves the serializer null and returns null.
        /// Malformed XML makes Deserialize throw an InvalidOperationException, which the caller
        /// logs and rethrows.
        /// </summary>
        private object DeserializeObject(NOAHBSIntegServerDBCore.ConfigurationType type, byte[] preference)
        {
            XmlSerializer serializer = null;
            object settings = null;
            switch (type)
            {
                case NOAHBSIntegServerDBCore.ConfigurationType.ConfigurationSettings:
                    serializer = new XmlSerializer(typeof(NOAHBSIntegServerDBCore.ConfigurationSettings));
                    break;
                case NOAHBSIntegServerDBCore.ConfigurationType.ImportConfigurationSettings:
                    serializer = new XmlSerializer(typeof(NOAHBSIntegServerDBCore.ImportConfigurationSettings));
                    break;
                case NOAHBSIntegServerDBCore.ConfigurationType.EmailConfigurationSettings:
                    serializer = new XmlSerializer(typeof(NOAHBSIntegServerDBCore.EmailConfigurationSettings));
                    break;

                case NOAHBSIntegServerDBCore.ConfigurationType.PatientRecordTransferSettings:
                    serializer = new XmlSerializer(typeof(NOAHBSIntegServerDBCore.PatientRecordTransferSettings));
                    break;
            }

            XmlReader reader = new XmlTextReader( new MemoryStream(preference)) { XmlResolver = null };
            if(serializer != null)
            {
                settings = serializer.Deserialize(reader);
            }
            return settings;
        }

        /// <summary>
        /// Host callback for incoming business-system data. lock(this) serializes updates, imports
        /// and configuration imports, which keeps _InboxId consistent. With an invalid license the
        /// data is dropped silently. Enum values other than the three handled are ignored. On
        /// failure of a PatientUpdate, the inbox entry's trigger flag is cleared before the
        /// exception is thrown on to the host.
        /// </summary>
        private void NOAHBSIntegHost_PatientDataImported(object obj, PatientDataReceivedArg patientDataReceivedArg)
        {
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("NoahWebIntegrationManager.NOAHBSIntegHost_PatientDataImported: Enter:"); 
            }
            lock (this)
            {
                if (IsValidLicense == false){
                    if (_log.IsDebugEnabled){
                        _log.DebugFormat("NOAHBSIntegHost_PatientDataImported: License is invalid");
                    }
                    return;
                }
                try
                {
                    switch (patientDataReceivedArg.WebInputEnum)
                    {
                        case WebInputEnum.PatientUpdate:
                            PatientUpdate(patientDataReceivedArg);
                            break;
                        case WebInputEnum.PatientImport:
                            PatientDataImport(patientDataReceivedArg);
                            break;
                        case WebInputEnum.ConfigurationImport:
                            ConfigurationImport(patientDataReceivedArg);
                            break;
                    }
                }
                catch(Exception ex)
                {
                    log.Error("NoahWebIntegrationManager.NOAHBSIntegHost_PatientDataImported: Exception ", ex);
                    if (patientDataReceivedArg.WebInputEnum == WebInputEnum.PatientUpdate)
                        _NOAHBSIntegHost.UpdateTriggerFlag(patientDataReceivedArg.InboxId, false);
                    throw ex;
                }
                finally
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("NoahWebIntegrationManager.NOAHBSIntegHost_PatientDataImported: Leave:");
                    }
                }
            }
        }

        /// <summary>
        /// Handles a change of business-system id. It acts only when the old and new ids differ and
        /// the old one is not blank. If the new id already maps to a patient id above 0, it throws
        /// ArgumentOutOfRangeException. Otherwise it renames the id, reads the moved patient back
        /// under the new id and records a HIPAA move entry. Same or blank old ids fall through with
        /// no change.
        /// </summary>
        private void PatientUpdate(PatientDataReceivedArg patientDataReceivedArg)
        {
            try
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager.PatientUpdate: Enter:");
                }

                if (patientDataReceivedArg.OldBesPid != patientDataReceivedArg.BesPid)
                {
                    if (!string.IsNullOrWhiteSpace(patientDataReceivedArg.OldBesPid))
                    {
                        // Check if new bespid already exists
                        if (!string.IsNullOrWhiteSpace(patientDataReceivedArg.BesPid) &&
                            m_DatabaseCallback.GetPatientIdByBackEndSystemPatientId(patientDataReceivedArg.BesPid) > 0)
                        {
                            throw new ArgumentOutOfRangeException("The new BESPID is already exists in the database");
                        }

                        m_DatabaseCallback.UpdatePatientId(patientDataReceivedArg.OldBesPid,
                            patientDataReceivedArg.BesPid);

                        int patmoveid = m_DatabaseCallback.GetPatientIdByBackEndSystemPatientId(patientDataReceivedArg.BesPid);
                        Noah4Patient patMove = m_DatabaseCallback.GetNoah4Patient(patmoveid);
                        HIPAALogRec hipaaRec = new HIPAALogRec()
                        {
                            UserInitials = "WSI_System",
                            ComputerName = Environment.MachineName,
                            PatientFirstName = patMove.FirstName,
                            PatientLastName = patMove.LastName,
                            PatientNo = patMove.ID,
                            ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                            ActivityInf = HIPAAActivityInf.NHAX_PATIENT_MOVE,
                            ActionDataTypeCode = 0,
                            NoahVersionMajorPart = _noahVersionMajor,
                            NoahVersionMinorPart = _noahVersionMinor,
                            NoahVersionBuildPart = _noahVersionBuild,
                            NoahVersionPrivatePart = _noahVersionPrivate,
                            Notes = string.Format("WSI Patient update BesPid : old={0}, new={1}", patientDataReceivedArg.OldBesPid,patientDataReceivedArg.BesPid),
                            PatientMiddleName = patMove.MiddleName,
                            PatientNoNotId = patMove.PatientNo
                        };
                        m_DatabaseCallback.HIPAALogAddRec(hipaaRec);
                    }
                }
                
            }
            catch (Exception ex)
            {
                log.Error("NoahWebIntegrationManager.PatientUpdate: Exception ", ex);
                throw ex;
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager.PatientUpdate: Leave:");
                }
            }
            
        }

        /// <summary>
        /// Stores the Data text as UTF-8 bytes under the preference id given by
        /// TypeOfConfiguration. The settings already in memory are not reloaded, so the stored
        /// values take effect the next time GetConfigurationSettingsForWSI runs, for example when a
        /// new manager is constructed.
        /// </summary>
        private void ConfigurationImport(PatientDataReceivedArg patientDataReceivedArg){
            try
            {

                if(log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWebIntegrationManager.ConfigurationImport: Enter");
                }
                byte[] blob = System.Text.Encoding.UTF8.GetBytes(patientDataReceivedArg.Data);
                NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.PutPreference((Int32)patientDataReceivedArg.TypeOfConfiguration, blob);
            }
            catch (Exception ex)
            {
                log.Error("NoahWebIntegrationManager.ConfigurationImport: Exception ", ex);
                throw ex;
            }
            finally
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWebIntegrationManager.ConfigurationImport: Leave");
                }
            }
        }

        /// <summary>
        /// Parses the import XML into patients and handles them in order. Each patient is
        /// classified, then saved, linked and given its actions, and a HIPAA entry is recorded. A
        /// Resolve result hands the whole import to the cloud notification path and returns, so
        /// later patients in the same import are not stored here. Any exception is rethrown to
        /// NOAHBSIntegHost_PatientDataImported.
        /// </summary>
        private void PatientDataImport(PatientDataReceivedArg dataReceivedArg)
        {
            try
            {
                string actionErrorStr = string.Empty;
                bool actionFailed = false;
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: Enter:");
                }
                int[] patIDs = null;
                // Kept in a field so that the trigger-flag updates below all act on this import's
                // inbox entry.
                _InboxId = dataReceivedArg.InboxId;
                List<PatientSessionActions> patientsessionactions = GetPatientFromImport(dataReceivedArg.Data);
                // An import that yields no patients returns without touching the trigger flag.
                if (patientsessionactions == null || patientsessionactions.Count == 0)
                {
                    return;
                }
                foreach (PatientSessionActions patientActions in patientsessionactions)
                {
                    // PatientNo is taken from the database by business-system id before
                    // classification, replacing any PatientNo parsed from the XML.
                    patientActions.Patient.PatientNo = m_DatabaseCallback.GetPatientNoFromBespid(patientActions.Patient.BackEndSystemPatientId);

                    // patIDs may be filled by the name-based search inside GetImportPatientType.
                    // It is not used after that.
                    ImportPatientType updateOrInsertPatient = GetImportPatientType(patientActions.Patient, ref patIDs);
                    if (updateOrInsertPatient == ImportPatientType.Resolve)
                    {
                        if (log.IsDebugEnabled)
                            log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: Resolve. BespId {0} PatientNo {1}", patientActions.Patient.BackEndSystemPatientId, patientActions.Patient.PatientNo);

                        // Clears the inbox entry's trigger flag, the same value used below for
                        // failed actions. It then passes the raw data, UTF-8 encoded, together
                        // with the parsed patient and actions, to the cloud notification.
                        _NOAHBSIntegHost.UpdateTriggerFlag(_InboxId, false);
                        var enc = new System.Text.UTF8Encoding();
                        m_DatabaseCallback.InformNoahCloudOnChangeInBackendSystem(dataReceivedArg.InboxId, patientActions.Patient, patientActions.Actions, enc.GetBytes(dataReceivedArg.Data));
                        DatabaseNotification dbNotification = new DatabaseNotification();
                        dbNotification.SendTo = DatabaseNotification.SendOptions.None;
                        dbNotification.NotificationData = new NoahSystemCS_SharedLib.Noah4Notification()
                        {
                            NotificationType = NoahSystemCS_SharedLib.Noah4NotificationTypeEnum.CreateJobRequest
                        };
                        // Fires a CreateJobRequest notification with SendTo None after the data
                        // has been handed over.
                        m_DatabaseCallback.FireGPDPEvent(dbNotification);
                        return;
                    }
                    if (updateOrInsertPatient == ImportPatientType.Insert)
                    {
                        if (log.IsDebugEnabled)
                            log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: Insert. BespId {0} PatientNo {1}", patientActions.Patient.BackEndSystemPatientId, patientActions.Patient.PatientNo);
                        // An inserted patient does not carry a GUID over from the parsed data.
                        // GetPatientFromImport also sets PatientGUID to Guid.Empty.
                        patientActions.Patient.PatientGUID = Guid.Empty;
                    }
                    if (updateOrInsertPatient == ImportPatientType.Update)
                    {
                        if (log.IsDebugEnabled)
                            log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: Update. BespId {0} PatientNo {1}", patientActions.Patient.BackEndSystemPatientId, patientActions.Patient.PatientNo);
                        // Update and UpdateIncludingBespid keep the stored patient's GUID, so the
                        // save below does not change it. ID was set by GetImportPatientType.
                        Noah4Patient patientNoah = m_DatabaseCallback.GetNoah4Patient(patientActions.Patient.ID);
                        patientActions.Patient.PatientGUID = patientNoah.PatientGUID;
                    }
                    if (updateOrInsertPatient == ImportPatientType.UpdateIncludingBespid)
                    {
                        if (log.IsDebugEnabled)
                            log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: UpdateIncludingBespid. BespId {0} PatientNo {1}", patientActions.Patient.BackEndSystemPatientId, patientActions.Patient.PatientNo);
                        Noah4Patient patientNoah = m_DatabaseCallback.GetNoah4Patient(patientActions.Patient.ID);
                        patientActions.Patient.PatientGUID = patientNoah.PatientGUID;
                        // Records the new business-system id on the existing patient, which is
                        // what sets this case apart from a plain Update.
                        m_DatabaseCallback.UpdatePatientIdBackEndSystemPatientId(patientActions.Patient.ID,patientActions.Patient.BackEndSystemPatientId);
                    }
                    patientActions.Patient.LastModifiedDate = DateTime.Now;
                    // With auto numbering, the id returned here becomes the patient ID. PatientNo
                    // is then that ID padded to seven digits, for example 42 gives "0000042", and
                    // the patient is saved a second time with it.
                    int pid = m_DatabaseCallback.PutNoah4Patient(patientActions.Patient);
                    if(m_DatabaseCallback.IsAutoNumberingEnabled)
                    {
                       patientActions.Patient.ID = pid;
                       patientActions.Patient.PatientNo = patientActions.Patient.ID.ToString("D7");
                       m_DatabaseCallback.PutNoah4Patient(patientActions.Patient);
                    }
                    if (updateOrInsertPatient == ImportPatientType.Insert)
                    {
                        // After an insert, the returned id is linked to the business-system id, so
                        // a later import with the same id is classified as Update.
                        m_DatabaseCallback.UpdatePatientIdBackEndSystemPatientId(pid,patientActions.Patient.BackEndSystemPatientId);
                    }
                    if (patientActions.Actions != null)
                    {
                        foreach (Noah4Action a in patientActions.Actions)
                        {
                            if (log.IsDebugEnabled) {
                                log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: Import Action {0}", a.CreateDate);
                            }
                            
                            // Cleared for each action, so the error logged for a failed action
                            // comes from that action only.
                            actionErrorStr = string.Empty;

                            // Only actions whose public blob passes validation for their data type
                            // and format are stored. A failed one is skipped, the trigger flag is
                            // cleared and actionFailed is set.
                            if (NoahValidateXMLFormat.ValidateActionBlob(a.PublicBlob, a.DataTypeCode, a.DataFmtStd, ref actionErrorStr))
                            {
                                Noah4Session session = new Noah4Session();
                                session.CreateDate = a.CreateDate;
                                session.PatientID = patientActions.Patient.ID;
                                // The session is looked up or created from the action's create
                                // date and the patient id, and the returned session's ID is stored
                                // on the action.
                                session = m_DatabaseCallback.GetPutNoah4Session(session);
                                // Looks up the user id and GUID from the initials again, which
                                // replaces the values set while parsing.
                                a.UserID = m_DatabaseCallback.GetUserIdFromUserInitials(a.UserInitials);
                                a.UserGUID = GetUserGUID(a.UserID);
                                a.SessionID = session.ID;
                                a.LastModifiedDate = DateTime.Now;
                                m_DatabaseCallback.PutNoah4Action(a);
                            }
                            else
                            {
                                _NOAHBSIntegHost.UpdateTriggerFlag(_InboxId, false);
                                actionFailed = true;
                                _log.ErrorFormat("Public data in action could not be validated: {0}", actionErrorStr);
                            }
                        }
                    }

                    // Set once per patient after all its actions. actionFailed is not reset
                    // between patients, so after one failure the flag stays false for the patients
                    // that follow in the same import.
                    _NOAHBSIntegHost.UpdateTriggerFlag(_InboxId, !actionFailed);
                    string actionids = string.Empty;
                    if (patientActions.Actions != null)
                    {

                        // Joins the action ids with commas for the HIPAA notes, for example 5, 7
                        // and 9 give "5,7,9". Every parsed action is listed, including ones that
                        // failed validation.
                        int counter = 0;
                        foreach (Noah4Action a in patientActions.Actions)
                        {
                            if (counter == 0)
                            {
                                actionids = a.ID.ToString();
                            }
                            else
                            {
                                actionids = actionids + "," + a.ID.ToString();
                            }

                            counter += 1;
                        }
                    }
                    // Update gives IMPORT_UPDATE. Insert and UpdateIncludingBespid both give
                    // IMPORT, and Resolve never reaches this point.
                    HIPAAActivityInf importtype = HIPAAActivityInf.NHAX_PATIENT_IMPORT_UPDATE;
                    if (updateOrInsertPatient == ImportPatientType.Update)
                        importtype = HIPAAActivityInf.NHAX_PATIENT_IMPORT_UPDATE;
                    else
                        importtype = HIPAAActivityInf.NHAX_PATIENT_IMPORT;
                    HIPAALogRec hipaaRec = new HIPAALogRec()
                    {
                        UserInitials = "WSI_System",
                        ComputerName = Environment.MachineName,
                        PatientFirstName = patientActions.Patient.FirstName,
                        PatientLastName = patientActions.Patient.LastName,
                        PatientNo = patientActions.Patient.ID,
                        ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                        ActivityInf = importtype,
                        ActionDataTypeCode = 0,
                        NoahVersionMajorPart = _noahVersionMajor,
                        NoahVersionMinorPart = _noahVersionMinor,
                        NoahVersionBuildPart = _noahVersionBuild,
                        NoahVersionPrivatePart = _noahVersionPrivate,
                        Notes = string.Format("WSI Patient import : PatientID={0}, ActionIDs={1}",patientActions.Patient.ID,actionids),
                        PatientMiddleName = patientActions.Patient.MiddleName,
                        PatientNoNotId = patientActions.Patient.PatientNo
                    };
                    m_DatabaseCallback.HIPAALogAddRec(hipaaRec);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged only at debug level before it is rethrown.
                if (_log.IsDebugEnabled) {
                    _log.DebugFormat("NoahWebIntegrationManager.PatientDataImport: " + ex);
                }
                throw;
            }
        }



        /// <summary>
        /// Sets the flag before doing any work, so later calls skip it even if the version query
        /// fails. The version parts and machine name it stores are static and shared by every
        /// instance. On failure each value keeps its earlier content.
        /// </summary>
        private static void HIPAALogInit()
        {
            HIPAALogInitCalled = true; // Dont call it again

            try
            {
                string debugStr = "";
                int majorPart;
                int minorPart;
                int  buildPart;
                int revisionPart;
                HIMSA.Noah.CommonUtil.Util.GetNoahVersion(out majorPart, out minorPart, out buildPart, out revisionPart, out debugStr);
                
                _noahVersionMajor = majorPart;
                _noahVersionMinor = minorPart;
                _noahVersionBuild = buildPart;
                _noahVersionPrivate = revisionPart;
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("NoahWebIntegrationManager.HIPAALogInit: Failed to read Noah version, Exception {0}",ex);
            }

            try
            {
                ComputerName = System.Environment.MachineName;
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("NoahWebIntegrationManager.HIPAALogInit: Failed to read machine name, Exception {0}",ex);
            }


        }
        /// <summary>
        /// Designed to provide you wiith patients with actions from this interface, these patients and 
        /// actions will be candidates to export with WSI
        /// </summary>
        /// <returns>List of Noah4WSIPatientActions</returns>
        public List<Noah4WSIPatientActions> GetPatientsToResolve()
        {
            List<Noah4WSIPatientActions> patDatas = null;
            try
            {
                if(_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager.GetPatientsToResolve: Enter:");
                }
                List<string> data;
                List<int> ids;
                List<string> datatypes;
                _NOAHBSIntegHost.GetPatientsToResolve(out data, out ids, out datatypes);
                if(data == null)
                {
                    return null;
                }
                patDatas = new List<Noah4WSIPatientActions>(data.Count);

                int index = 0;
                Noah4WSIPatientActions noah4WSIPatientActions = null;
                foreach (var aPatMes in data)
                {
                    if (datatypes[index] == "Import")
                    {
                        List<PatientSessionActions> patientSessionActionses =
                        GetPatientFromImport(aPatMes);
                        noah4WSIPatientActions = new Noah4WSIPatientActions();
                        // Every parsed patient writes into the same object. With several patients
                        // it ends up holding the last one, plus the actions array of the last
                        // patient that had actions.
                        foreach (PatientSessionActions patientActions in patientSessionActionses)
                        {
                            patientActions.Patient.PatientNo = m_DatabaseCallback.GetPatientNoFromBespid(patientActions.Patient.BackEndSystemPatientId);
                            noah4WSIPatientActions.Noah4Patient = patientActions.Patient;
                            if (patientActions.Actions != null)
                            {
                                noah4WSIPatientActions.Noah4Actions = new Noah4Action[patientActions.Actions.Count];
                                int actionIndex = 0;
                                foreach (Noah4Action action in patientActions.Actions)
                                {
                                    noah4WSIPatientActions.Noah4Actions[actionIndex] = action;
                                    actionIndex++;
                                }
                            }
                        }
                        // Stores the inbox id at the same index, so the caller can pass it to
                        // UpdateResolvedPatientInWSI once resolved.
                        noah4WSIPatientActions.WSIDbId = ids[index];
                    }
                    else
                    {
                        // Each comma-separated value becomes one byte, for example "60,63,120"
                        // gives {60,63,120}. A value outside 0 to 255 becomes 0.
                        NHAX_Import import = new NHAX_Import(GetByteArray(aPatMes.Split(',').ToList()), m_DatabaseCallback, true);
                        noah4WSIPatientActions = new Noah4WSIPatientActions();
                        noah4WSIPatientActions.Noah4Patient = import.GetImportPatientForResolve();
                        noah4WSIPatientActions.FullPatientImport = GetByteArray(aPatMes.Split(',').ToList());
                        noah4WSIPatientActions.WSIDbId = ids[index];

                    }
                    index++;
                    patDatas.Add(noah4WSIPatientActions);
                }
                
            }
            catch (Exception ex)
            {
                log.Error("NoahWebIntegrationManager.GetPatientsToResolve: Exception ", ex);
            }
            finally
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("NoahWebIntegrationManager.GetPatientsToResolve: Leave");
                }
            }
            return patDatas;
        }

        /// <summary>
        /// Used by Resolve to update resolved patient if no actions are in this function.
        /// </summary>
        /// <param name="id"></param>
        public int UpdateResolvedPatientInWSI(int id)
        {
            int rtnVal = 1;
            try
            {
                _NOAHBSIntegHost.UpdateTriggerFlag(id, true);
            }
            catch(Exception e)
            {
                _log.ErrorFormat("NoahWebIntegration.NoahWebIntegrationManager: {0}", e);
                rtnVal = 0;
                
            }
            return rtnVal;
        }

        /// <summary>
        /// Passes the question straight to the host.
        /// </summary>
        public bool IsResolveNeeded()
        {
            return _NOAHBSIntegHost.IsResolveNeeded();
        }

        /// <summary>
        /// Returns false as soon as one matched patient has a null or empty business-system id, or
        /// one longer than four characters that starts with "noah" in any case. "NOAH-12" fails the
        /// test, while "noah" on its own, only four characters, passes. An empty array returns
        /// true.
        /// </summary>
        private bool AllPatientIDsContainsBespid(int[] patientIDs)
        {
            foreach (int patientId in patientIDs)
            {
                string bespid = m_DatabaseCallback.GetNoah4Patient(patientId).BackEndSystemPatientId;
                if (bespid == string.Empty || bespid == null)
                    return false;
                if (bespid.Length > 4 && bespid.Substring(0, 4).ToLower(CultureInfo.InvariantCulture) == "noah")
                    return false;
            }
            return true;

        }

        /// <summary>
        /// Decides how an incoming patient is stored. Always-prompt gives Resolve. A known
        /// business-system id gives Update and sets ID. Manual numbering gives Resolve. With auto
        /// numbering, the patient is searched by first and last name. No result gives Insert. One
        /// match with a real id of its own gives Insert. One match without a real id, but identical
        /// in every field when ImportAt100 is set, gives UpdateIncludingBespid. Several matches
        /// give Insert when all have real ids, and otherwise Resolve.
        /// </summary>
        private ImportPatientType GetImportPatientType(Noah4Patient noah4Patient, ref int[] patientIds)
        {
            if (_ImportConfigurationSettings != null && _ImportConfigurationSettings.AlwaysPromptForImport)
            {
                if (log.IsDebugEnabled) {
                    log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: AlwaysPromptForImport set. Resolve");
                }
                return ImportPatientType.Resolve;
            }
            int id = m_DatabaseCallback.GetPatientIdByBackEndSystemPatientId(noah4Patient.BackEndSystemPatientId);
            // Any id from 0 upward counts as found.
            if (id > -1){
                noah4Patient.ID = id;
                if (log.IsDebugEnabled){
                    log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: PatientFound #{0} from BespID {1}. Update", noah4Patient.BackEndSystemPatientId, id);
                }
                return ImportPatientType.Update;
            }
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: PatientNotFound from BespID {0}. Update", noah4Patient.BackEndSystemPatientId);
            }
            if (m_DatabaseCallback.IsAutoNumberingEnabled == false)
            {
                if (log.IsDebugEnabled) {
                    log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: Noah uses manual numbering. Resolve");
                }
                return ImportPatientType.Resolve;
            }
            if (log.IsDebugEnabled) {
                log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: Noah uses Autonumbering numbering.");
            }
            // Only -1 starts the name search. Any other negative id falls through to the final
            // Resolve.
            if (id == -1)
            {
                int[] patientsids = m_DatabaseCallback.GetPatientIdsByPatientFirstLastName(noah4Patient.FirstName, noah4Patient.LastName);

                if (patientsids == null)
                {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: PatientNotFound from FirstName and LastName. Insert");
                    }
                    return ImportPatientType.Insert;
                }
                else
                {
                    // Hands the name matches back to the caller through the ref parameter.
                    patientIds = patientsids;
                    
                    // An empty array is not length 1, so it goes to the else branch, where
                    // AllPatientIDsContainsBespid returns true for it and the result is Insert.
                    if (patientIds.Length == 1)
                    {
                        Noah4Patient selectedPatient = m_DatabaseCallback.GetNoah4Patient(patientIds[0]);
                        ImportPatientType selectedPatientType = CheckBespidForSelectedPatient(selectedPatient.BackEndSystemPatientId);
                        // Update here means the single match has no real business-system id, so it
                        // might be the same person. Insert means the match already belongs to
                        // another business-system record.
                        if (selectedPatientType != ImportPatientType.Insert)
                        {
                            if (_ImportConfigurationSettings != null && _ImportConfigurationSettings.ImportAt100)
                            {
                                if (log.IsDebugEnabled) {
                                    log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: ImportConfiguration and ImportAt100 is set. No of Patients 1");
                                }
                                // If ImportAt100 is off, or any field differs, the code falls
                                // through to the final Resolve.
                                if (CheckMatch(noah4Patient, selectedPatient) == ImportPatientType.Update)
                                {
                                    if (log.IsDebugEnabled) {
                                        log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: Mathing existing on many fields. UpdateIncludingBespid");
                                    }
                                    noah4Patient.ID = patientIds[0];
                                    return ImportPatientType.UpdateIncludingBespid;
                                }

                            }
                        }
                        else {
                            if (log.IsDebugEnabled) {
                                log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: Single Patient. BespID valid on existing. Insert. No of Patients 1");
                            }
                            return ImportPatientType.Insert;
                        }
                    }
                    else
                    {
                        if (AllPatientIDsContainsBespid(patientsids))
                        {
                            if (log.IsDebugEnabled) {
                                log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: All patients in DB has BespID without Noah in it. No of Patients {0} Insert", patientIds.Length);
                            }
                            return ImportPatientType.Insert;
                        }
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: Some patients dont have a valid BespID. Empty or Noah-. No of Patients {0} Resolve", patientIds.Length);
                            }
                            return ImportPatientType.Resolve;
                        }
                    }
                }
            }
            if (log.IsDebugEnabled) {
                log.DebugFormat("NoahWebIntegrationManager.GetImportPatientType: State could not be found. Resolve");
            }
            return ImportPatientType.Resolve;
        }

        /// <summary>
        /// Returns Update when the stored id is empty, null, or a "noah" prefix followed by more
        /// text, so the record has no real business-system id yet. Returns Insert for any other id.
        /// For example "noah123" gives Update, "AB12" gives Insert, and "noah" alone gives Insert
        /// because it is not longer than four characters.
        /// </summary>
        private ImportPatientType CheckBespidForSelectedPatient(string backEndSystemPatientId)
        {
            if (backEndSystemPatientId == string.Empty)
            {
                return ImportPatientType.Update;
            }
            if (backEndSystemPatientId == null)
            {
                return ImportPatientType.Update;
            }
            if (backEndSystemPatientId.Length > 4 && backEndSystemPatientId.Substring(0, 4).ToLower(CultureInfo.InvariantCulture) == "noah")
            {
                return ImportPatientType.Update;
            }
            return ImportPatientType.Insert;
        }

        /// <summary>
        /// Compares the stored patient with the incoming one field by field and returns Resolve at
        /// the first difference. A null stored patient also gives Resolve. String fields are
        /// compared with ==, which is ordinal and case-sensitive, so "Smith" and "smith" differ and
        /// so do null and "". Birth dates must match down to the time part.
        /// </summary>
        private ImportPatientType CheckMatch(Noah4Patient noah4Patient, Noah4Patient n4)
        {
            if (n4 == null) return ImportPatientType.Resolve;
            if (n4.FirstName != noah4Patient.FirstName) return ImportPatientType.Resolve;
            if (n4.LastName != noah4Patient.LastName) return ImportPatientType.Resolve;
            if (n4.MiddleName != noah4Patient.MiddleName) return ImportPatientType.Resolve;
            if (n4.Address1 != noah4Patient.Address1) return ImportPatientType.Resolve;
            if (n4.Address2 != noah4Patient.Address2) return ImportPatientType.Resolve;
            if (n4.Address3 != noah4Patient.Address3) return ImportPatientType.Resolve;
            if (n4.ActivePatient != noah4Patient.ActivePatient) return ImportPatientType.Resolve;
            if (n4.BirthDate != noah4Patient.BirthDate) return ImportPatientType.Resolve;
            if (n4.City != noah4Patient.City) return ImportPatientType.Resolve;
            if (n4.Country != noah4Patient.Country) return ImportPatientType.Resolve;
            if (n4.EMail != noah4Patient.EMail) return ImportPatientType.Resolve;
            if (n4.Gender != noah4Patient.Gender) return ImportPatientType.Resolve;
            if (n4.HomePhone != noah4Patient.HomePhone) return ImportPatientType.Resolve;
            if (n4.Insurance1 != noah4Patient.Insurance1) return ImportPatientType.Resolve;
            if (n4.Insurance2 != noah4Patient.Insurance2) return ImportPatientType.Resolve;
            if (n4.Gender != noah4Patient.Gender) return ImportPatientType.Resolve;
            if (n4.MobilePhone != noah4Patient.MobilePhone) return ImportPatientType.Resolve;
            if (n4.Other1 != noah4Patient.Other1) return ImportPatientType.Resolve;
            if (n4.Other2 != noah4Patient.Other2) return ImportPatientType.Resolve;
            if (n4.Physician != noah4Patient.Physician) return ImportPatientType.Resolve;
            if (n4.Province != noah4Patient.Province) return ImportPatientType.Resolve;
            if (n4.Referral != noah4Patient.Referral) return ImportPatientType.Resolve;
            if (n4.Salutation != noah4Patient.Salutation) return ImportPatientType.Resolve;
            if (n4.SSNumber != noah4Patient.SSNumber) return ImportPatientType.Resolve;
            if (n4.Title != noah4Patient.Title) return ImportPatientType.Resolve;
            if (n4.UserID != noah4Patient.UserID) return ImportPatientType.Resolve;
            if (n4.WorkPhone != noah4Patient.WorkPhone) return ImportPatientType.Resolve;
            if (n4.Zip != noah4Patient.Zip) return ImportPatientType.Resolve;
            return ImportPatientType.Update;
        }

        /// <summary>
        /// Converts a string with datetime to System.DateTime struct
        /// </summary>
        /// <param name="dateTime">string holding the DateTime</param>
        /// <returns>System.DateTime with input or MinValue if not set</returns>
        private DateTime ConvertToDateTime(string dateTime)
        {
            DateTime ret = DateTime.MinValue;
            if (!String.IsNullOrEmpty(dateTime))
            {
                ret = DateTime.Parse(dateTime);
            }
            return ret;
        }
        /// <summary>
        /// Streams the XML and fills one PatientSessionActions per Patient element. Only element
        /// names with exactly one colon are used, matched on the part after it. "x:Patient" is
        /// handled, but an unprefixed "Patient" is ignored, and so are self-closing elements. A
        /// field element that comes before the first Patient indexes an empty list and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private List<PatientSessionActions> GetPatientFromImport(string data)
        {
            if(log.IsDebugEnabled)
            {
                log.DebugFormat("NoahWebIntegrationManager.GetPatientFromImport: Enter");
            }
            List<PatientSessionActions> patientSessionActionses = new List<PatientSessionActions>();
            
            int actionListIndex = 0;
            int patientlistindex = 0;
            
            
            // XmlResolver null keeps the reader from fetching external resources referenced by the
            // import XML.
            var reader = new XmlTextReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data))) { XmlResolver = null };
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (!reader.IsEmptyElement)
                    {
                        string[] splitstr = reader.Name.Split(':');
                        if (splitstr.Length == 2)
                        {
                            switch (splitstr[1])
                            {
                                case "Patient":
                                    patientSessionActionses.Capacity += 1;
                                    // The index advances only after the first patient, so it
                                    // always equals Count-1 once Add runs. The third Patient
                                    // element gives index 2, and later fields go to the newest
                                    // patient.
                                    if (patientSessionActionses.Count > 0)
                                    {
                                        patientlistindex += 1;
                                    }
                                    patientSessionActionses.Add(new PatientSessionActions());
                                    patientSessionActionses[patientlistindex].Patient = new Noah4Patient();
                                    patientSessionActionses[patientlistindex].Patient.LastModifiedDate =
                                        DateTime.Now;
                                    // Defaults to active when no ActivePatient element follows.
                                    patientSessionActionses[patientlistindex].Patient.ActivePatient = 1;
                                    break;
                                case "ActivePatient":
                                    // "true" in any case gives 1. Any other text, including empty
                                    // text, gives 0.
                                    if (reader.ReadString().ToLower(CultureInfo.InvariantCulture)== "true")
                                    {
                                        patientSessionActionses[patientlistindex].Patient.ActivePatient = 1;
                                    }
                                    else
                                    {
                                        patientSessionActionses[patientlistindex].Patient.ActivePatient = 0;
                                    }
                                    break;
                                    
                                case "PatientGUID":
                                    // Any PatientGUID in the XML is ignored and the GUID is set to
                                    // Guid.Empty.
                                    patientSessionActionses[patientlistindex].Patient.PatientGUID = Guid.Empty;
                                    break;
                                case "PatientNo":
                                    patientSessionActionses[patientlistindex].Patient.PatientNo = reader.ReadString();
                                    break;
                                case "FirstName":
                                    patientSessionActionses[patientlistindex].Patient.FirstName = reader.ReadString();
                                    break;
                                case "LastName":
                                    patientSessionActionses[patientlistindex].Patient.LastName = reader.ReadString();
                                    break;
                                case "MiddleName":
                                    patientSessionActionses[patientlistindex].Patient.MiddleName = reader.ReadString();
                                    break;
                                case "Gender":
                                    // "Male" gives 1, "Female" gives 2 and "NotRecorded" gives 0.
                                    // Any other text leaves Gender at its current value.
                                    string gend = reader.ReadString();
                                    if(gend == "Male")
                                    {
                                        patientSessionActionses[patientlistindex].Patient.Gender = 1;
                                    }
                                    if (gend == "Female")
                                    {
                                        patientSessionActionses[patientlistindex].Patient.Gender = 2;
                                    }
                                    if (gend == "NotRecorded")
                                    {
                                        patientSessionActionses[patientlistindex].Patient.Gender = 0;
                                    }
                                    break;
                                case "BirthDate":
                                    patientSessionActionses[patientlistindex].Patient.BirthDate = ConvertToDateTime(reader.ReadString());
                                    break;
                                case "Address1":
                                    patientSessionActionses[patientlistindex].Patient.Address1 = reader.ReadString();
                                    break;
                                case "Address2":
                                    patientSessionActionses[patientlistindex].Patient.Address2 = reader.ReadString();
                                    break;
                                case "Address3":
                                    patientSessionActionses[patientlistindex].Patient.Address3 = reader.ReadString();
                                    break;
                                case "CreateDate":
                                    patientSessionActionses[patientlistindex].Patient.CreateDate = ConvertToDateTime(reader.ReadString());
                                    break;
                                case "Salutation":
                                    patientSessionActionses[patientlistindex].Patient.Salutation = reader.ReadString();
                                    break;
                                case "Zip":
                                    patientSessionActionses[patientlistindex].Patient.Zip = reader.ReadString();
                                    break;
                                case "City":
                                    patientSessionActionses[patientlistindex].Patient.City = reader.ReadString();
                                    break;
                                case "CreatedBy":
                                    patientSessionActionses[patientlistindex].Patient.CreatedBy = reader.ReadString();
                                    break;
                                case "Title":
                                    patientSessionActionses[patientlistindex].Patient.Title = reader.ReadString();
                                    break;
                                case "Province":
                                    patientSessionActionses[patientlistindex].Patient.Province = reader.ReadString();
                                    break;
                                case "Country":
                                    patientSessionActionses[patientlistindex].Patient.Country = reader.ReadString();
                                    break;
                                case "HomeTelephone":
                                    patientSessionActionses[patientlistindex].Patient.HomePhone = reader.ReadString();
                                    break;
                                case "WorkTelephone":
                                    patientSessionActionses[patientlistindex].Patient.WorkPhone = reader.ReadString();
                                    break;
                                case "SSNumber":
                                    patientSessionActionses[patientlistindex].Patient.SSNumber = reader.ReadString();
                                    break;
                                case "EMail":
                                    patientSessionActionses[patientlistindex].Patient.EMail = reader.ReadString();
                                    break;
                                case "Insurance1":
                                    patientSessionActionses[patientlistindex].Patient.Insurance1 = reader.ReadString();
                                    break;
                                case "Insurance2":
                                    patientSessionActionses[patientlistindex].Patient.Insurance2 = reader.ReadString();
                                    break;

                                case "Referral":
                                    patientSessionActionses[patientlistindex].Patient.Referral = reader.ReadString();
                                    break;
                                case "Physician":
                                    patientSessionActionses[patientlistindex].Patient.Physician = reader.ReadString();
                                    break;
                                case "MobileTelephone":
                                    patientSessionActionses[patientlistindex].Patient.MobilePhone = reader.ReadString();
                                    break;
                                case "Other1":
                                    patientSessionActionses[patientlistindex].Patient.Other1 = reader.ReadString();
                                    break;
                                case "Other2":
                                    patientSessionActionses[patientlistindex].Patient.Other2 = reader.ReadString();
                                    break;
                                case "BackEndSystemPatientId":
                                    patientSessionActionses[patientlistindex].Patient.BackEndSystemPatientId = reader.ReadString();
                                    // Copied to the wrapper's Bespid as well, so both hold the
                                    // same business-system id.
                                    patientSessionActionses[patientlistindex].Bespid = patientSessionActionses[patientlistindex].Patient.BackEndSystemPatientId;
                                    break;
                                // Starts a new action list and session for the current patient and
                                // resets the action index. Action elements that come before an
                                // Actions element are ignored, and a second Actions element
                                // replaces the list built so far.
                                case "Actions":
                                    patientSessionActionses[patientlistindex].Session = new Noah4Session();
                                    patientSessionActionses[patientlistindex].Actions = new List<Noah4Action>();
                                    actionListIndex = 0;
                                    break;
                                case "Action":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        patientSessionActionses[patientlistindex].Actions.Capacity += 1;
                                    }
                                    // Like the patient index, this stays equal to Count-1, so the
                                    // fields that follow fill the newest action.
                                    if (patientSessionActionses[patientlistindex].Actions != null && patientSessionActionses[patientlistindex].Actions.Count > 0)
                                    {
                                        actionListIndex += 1;
                                    }
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        patientSessionActionses[patientlistindex].Actions.Add(new Noah4Action());
                                    }
                                    break;
                                case "TypeOfData":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        // Below conformance level 4, the format defaults to 500
                                        // whenever TypeOfData is read. A DataFormat element that
                                        // comes after it overrides that value, while one that
                                        // comes before it is overwritten.
                                        if (WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel < 4) {
                                            patientSessionActionses[patientlistindex].Actions[actionListIndex].DataFmtStd = 500;
                                        }
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].DataTypeCode = GetDataTypeCode(reader.ReadString());
                                    }
                                    break;
                                case "DataFormat":
                                    // This case does not check for a null action list.
                                    // Convert.ToInt16 throws on non-numeric text or values outside
                                    // the short range, for example "40000".
                                    patientSessionActionses[patientlistindex].Actions[actionListIndex].DataFmtStd = System.Convert.ToInt16(reader.ReadString());
                                    break;
                                case "DeviceType":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        // The element's content is not read, and the device type
                                        // is always 0.
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].DeviceType = 0;
                                    }
                                    break;
                                case "Description":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].Description = reader.ReadString();
                                    }
                                    break;
                                case "ActionDate":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].CreateDate = ConvertToDateTime(reader.ReadString());
                                    }
                                    break;
                                case "LastModifiedDate":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].LastModifiedDate = ConvertToDateTime(reader.ReadString());
                                    }
                                    break;
                                case "ModuleId":
                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        // The element's content is not read, and the module id is
                                        // always 0.
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].ModuleID = 0;
                                    }
                                    break;
                                // The element holds user initials. Once an Actions element has
                                // been seen, the initials and their resolved id and GUID go to the
                                // current action. Before that they become the patient's CreatedBy
                                // and UserID.
                                case "UserId":
                                    {
                                        string initials = reader.ReadString();
                                        int userid = m_DatabaseCallback.GetUserIdFromUserInitials(initials);
                                        if (patientSessionActionses[patientlistindex].Actions != null)
                                        {
                                            patientSessionActionses[patientlistindex].Actions[actionListIndex].UserInitials = initials;
                                            patientSessionActionses[patientlistindex].Actions[actionListIndex].UserID = userid;
                                            patientSessionActionses[patientlistindex].Actions[actionListIndex].UserGUID = GetUserGUID(userid);
                                        }
                                        else
                                        {
                                            patientSessionActionses[patientlistindex].Patient.CreatedBy = initials;
                                            patientSessionActionses[patientlistindex].Patient.UserID = userid;
                                        }
                                        break;
                                    }
                                // The action group is stored as a DateTime parsed from the element
                                // text.
                                case "ActionGroup":

                                    if (patientSessionActionses[patientlistindex].Actions != null)
                                    {
                                        patientSessionActionses[patientlistindex].Actions[actionListIndex].ActionGroup =
                                            ConvertToDateTime(reader.ReadString());
                                    }
                                    break;
                                case "PublicData":
                                    
                                    // ReadInnerXml returns the element's inner markup as text and
                                    // moves the reader past the element, so nested elements are
                                    // kept in the blob and are not read as patient or action
                                    // fields. An empty result is not stored.
                                    byte[] blob = System.Text.Encoding.UTF8.GetBytes(reader.ReadInnerXml());
                                    if (blob.Length > 0){
                                        List<Noah4Action> n4a = patientSessionActionses[patientlistindex].Actions;
                                        if (n4a != null){
                                            n4a[actionListIndex].PublicBlob = blob;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            
            if(log.IsDebugEnabled)
            {
                log.DebugFormat("NoahWebIntegrationManager.GetPatientFromImport: Leave");
            }
            return patientSessionActionses;

        }

        /// <summary>
        /// Returns the code of the first entry whose name matches exactly, and 0 when none does.
        /// "Tinnitus" gives 270, but "tinnitus" gives 0.
        /// </summary>
        private short GetDataTypeCode(string actionTypeEnumValue)
        {
            short result = 0;
            if (log.IsDebugEnabled) {
                log.DebugFormat("NoahWebIntegrationManager.GetDataTypeCode: actionTypeEnumValue) {0}", actionTypeEnumValue);
            }
            foreach (var actionType in _ActionTypes.Where(actionType => actionType.ActionName == actionTypeEnumValue))
            {
                result = actionType.DataTypeCode;
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("DataTypeCode for action: {0}", result);
                }
                break;
            }
            return result;
        }

        /// <summary>
        /// Reads the shared export settings loaded by GetConfigurationSettingsForWSI, so the value
        /// follows whatever export preference was last stored.
        /// </summary>
        public bool IsPatientExportEnabled
        {
            get
            {
                return WebIntegrationSettings.WebExportSettings.EnablePatientExport;
            }
        }

        public bool IsAutomaticTransmitEnabled
        {
            get
            {
                return WebIntegrationSettings.WebExportSettings.EnableAutomaticExport;
            }
        }

        public bool IsManuelTransmitEnabled
        {
            get
            {
                return WebIntegrationSettings.WebExportSettings.EnableManuelExport;
            }
        }

        /// <summary>
        /// The set of valid codes depends on the current conformance level, so a code can be valid
        /// at one level and not at another.
        /// </summary>
        public bool IsValidDataTypeCode4Export(int datatypecode)
        {
            return WebIntegrationSettings.WebExportSettings.
                ValidDataTypes(WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel).Contains(datatypecode);
        }

        /// <summary>
        /// Returns the same level-dependent set as IsValidDataTypeCode4Export, as an array.
        /// </summary>
        public int[] ValidWebExportDataTypes
        {
            get { 
                return WebIntegrationSettings.WebExportSettings.ValidDataTypes(WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel).ToArray();
            }
        }

        /// <summary>
        /// Falls back to the machine name only while _ConfigurationSettings is null. After a
        /// successful construction the settings object always exists, so the stored
        /// NoahSiteIdentification is returned, which can itself be null.
        /// </summary>
        public string NoahSiteID 
        { 
            get
            {
                if (_ConfigurationSettings == null)
                {
                    return Environment.MachineName;
                }
                return _ConfigurationSettings.NoahSiteIdentification;
            }
        }
        /// <summary>
        /// Used by the export methods in place of a blank business-system user id.
        /// </summary>
        public string DefaultBusinessSystemUserID 
        { 
            get
            {
                return WebIntegrationSettings.WebExportSettings.DefaultBusinessSystemUserID;
            }
        }


        /// <summary>
        /// An optional element (bRequired false) with a blank value returns null, and AppendChild
        /// then skips it. A required element is always created, with a text child only when the
        /// value is non-empty, so null gives an empty element.
        /// </summary>
        static XmlElement CreateElement(XmlDocument doc, string name, string value, bool bRequired = true)
        {
            try
            {
                if (!bRequired && string.IsNullOrWhiteSpace(value))
                    return null;
                XmlElement node = doc.CreateElement(name);
                if (!String.IsNullOrEmpty(value))
                {
                    node.AppendChild(doc.CreateTextNode(value));
                }
                return node;
            }
            catch (Exception e)
            {
                _log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Tolerates a null child by returning null instead of appending, which lets optional
        /// elements from CreateElement be passed straight in.
        /// </summary>
        static XmlNode AppendChild(XmlNode parent, XmlNode child)
        {
            if (child != null) return parent.AppendChild(child);
            return null;
        }

        /// <summary>
        /// When the custom assembly file sits next to the executing assembly, this records its
        /// name, its fixed control name, its file version and its bytes. It writes them as XML into
        /// the CustomMetaDataAppInfo preference. When the file is missing, nothing is stored and
        /// the fields stay empty.
        /// </summary>
        private void CustomMetaDataConfiguration()
        {
            string customWebMetaDataExportCtrlAssemblyName = "CustomWebMetaDataCtrl.dll";
            string customWebMetaDataExportCtrlAssemblyPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), customWebMetaDataExportCtrlAssemblyName);
            if (File.Exists(customWebMetaDataExportCtrlAssemblyPath))
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(customWebMetaDataExportCtrlAssemblyPath);

                _CustomMetaDataAssemblyName = customWebMetaDataExportCtrlAssemblyName;
                _CustomMetaDataControlName = "SignAndExportCtrl";
                _CustomMetaDataAssemblyVersion = string.Format("{0}.{1}.{2}.{3}",
                    fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);

                using (System.IO.BinaryReader reader =
                    new System.IO.BinaryReader(new System.IO.FileStream(customWebMetaDataExportCtrlAssemblyPath, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                {
                    _CustomMetaDataAssembly = reader.ReadBytes((int)reader.BaseStream.Length);
                }

                using (System.IO.MemoryStream outputStream = new System.IO.MemoryStream())
                {
                    XmlDocument outputXml = new XmlDocument();
                    XmlDeclaration declaration = outputXml.CreateXmlDeclaration("1.0", "utf-8", null);
                    // The root is created with a null value, which is allowed because
                    // CreateElement's required default returns an empty element.
                    XmlNode xmlCodes = AppendChild(outputXml, CreateElement(outputXml, "CustomMetaDataAssemblyInfo", null));

                    // The declaration is inserted before the root so that it comes first in the
                    // saved document.
                    outputXml.InsertBefore(declaration, outputXml.DocumentElement);

                    AppendChild(xmlCodes, CreateElement(outputXml, "AssemblyName", _CustomMetaDataAssemblyName));
                    AppendChild(xmlCodes, CreateElement(outputXml, "AssemblyControlName", _CustomMetaDataControlName));
                    AppendChild(xmlCodes, CreateElement(outputXml, "AssemblyVersion", _CustomMetaDataAssemblyVersion));

                    // The assembly bytes are stored as Base64 text, which
                    // InitializeCustomMetaDataFromDatabase decodes back into bytes.
                    AppendChild(xmlCodes, CreateElement(outputXml, "Assembly", Convert.ToBase64String(_CustomMetaDataAssembly)));

                    outputXml.Save(outputStream);

                    NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.PutPreference((Int32)NOAHBSIntegServerDBCore.ConfigurationType.CustomMetaDataAppInfo, outputStream.ToArray());
                }
            }
        }

        /// <summary>
        /// A stored preference wins: its child elements fill the fields, a missing child gives an
        /// empty string or null, and a missing root leaves the fields unchanged. Only when no
        /// preference exists is the assembly file read and stored, so after the first run a newer
        /// file on disk is not picked up.
        /// </summary>
        private void InitializeCustomMetaDataFromDatabase()
        {
            byte[] outputData = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetPreference((Int32)NOAHBSIntegServerDBCore.ConfigurationType.CustomMetaDataAppInfo);
            if (outputData != null)
            {
                using (System.IO.MemoryStream inputStream = new System.IO.MemoryStream(outputData))
                {
                    XmlDocument inputXml = new XmlDocument();
                    inputXml.Load(inputStream);

                    XmlNode xmlRoot = inputXml.SelectSingleNode("//CustomMetaDataAssemblyInfo");
                    if (xmlRoot != null)
                    {
                        XmlElement xmlCode = xmlRoot["AssemblyName"]; _CustomMetaDataAssemblyName = xmlCode != null ? xmlCode.InnerText : string.Empty;
                        xmlCode = xmlRoot["AssemblyControlName"]; _CustomMetaDataControlName = xmlCode != null ? xmlCode.InnerText : string.Empty;
                        xmlCode = xmlRoot["AssemblyVersion"]; _CustomMetaDataAssemblyVersion = xmlCode != null ? xmlCode.InnerText : string.Empty;
                        // FromBase64String throws a FormatException on malformed text, which
                        // GetConfigurationSettingsForWSI logs and rethrows.
                        xmlCode = xmlRoot["Assembly"]; _CustomMetaDataAssembly = xmlCode != null ? Convert.FromBase64String(xmlCode.InnerText) : null;

                        _log.DebugFormat("CustomMetaDataAssemblyName {0}", _CustomMetaDataAssemblyName);
                        _log.DebugFormat("CustomMetaDataControlName {0}", _CustomMetaDataControlName);
                        _log.DebugFormat("CustomMetadataAssemblyVersion {0}", _CustomMetaDataAssemblyVersion);
                    }
                }
            }
            else
            {
                // Check for the Assembly in the Noah4WSI directory
                CustomMetaDataConfiguration();
            }
        }

        public string CustomMetaDataAssemblyName
        {
            get { return _CustomMetaDataAssemblyName; }
        }

        public string CustomMetaDataControlName
        {
            get { return _CustomMetaDataControlName; }
        }

        public string CustomMetadataAssemblyVersion
        {
            get { return _CustomMetaDataAssemblyVersion; }
        }

        public byte[] CustomMetaDataAssembly
        {
            get { return _CustomMetaDataAssembly; }
        }

        /// <summary>
        /// Every five seconds it moves entries that have waited longer than
        /// AutotransmitActionsAfter out of pendingexports, under the lock. It then exports them
        /// outside the lock, so posting threads are not blocked during sends. Reposting the same
        /// patient and actions resets LastTime and delays the send. With a 30-second limit and a
        /// repost after 20 seconds, the send happens about 50 seconds after the first post.
        /// </summary>
        private void ExportThread()
        {
            try
            {
                while (!disposed)
                {
                    try
                    {
                        Thread.Sleep(new TimeSpan(0, 0, 0, 5));
                        // Read on every pass, so a change to the export settings applies from the
                        // next pass.
                        var limit = WebIntegrationSettings.WebExportSettings.AutotransmitActionsAfter;
                        var ready = new List<PendingExportAction>();

                        lock (PendingExportsLockObject)
                        {
                            foreach (var pendingexport in pendingexports)
                            {
                                if (DateTime.Now.Subtract(pendingexport.LastTime) > limit)
                                {
                                    ready.Add(pendingexport);
                                }
                            }
                            // Removal matches with IsSame rather than by reference and removes the
                            // first matching entry.
                            foreach (var pendingexport in ready)
                            {
                                for (var i = 0; i < pendingexports.Count; ++i)
                                {
                                    if (pendingexport.IsSame(pendingexports[i]))
                                    {
                                        pendingexports.RemoveAt(i);
                                        break;
                                    }
                                }
                            }
                        }

                        if (ready.Count > 0)
                        {
                            try
                            {
                                foreach (var pendingexport in ready)
                                {
                                    // One export document is built per action id. Entries from
                                    // PostExportPatient carry the single id -1.
                                    foreach (var actionId in pendingexport.ActionIDs)
                                    {
                                        string pname, plast;
                                        string pmid;
                                        string ppno;

                                        var blob = ExportXmlCreator.CreateExportXml(m_DatabaseCallback, pendingexport.PatientID, new[] { actionId }, pendingexport.NoahSiteID, pendingexport.NoahUserID, pendingexport.BusinessSystemUserID, pendingexport.customwebdata, out pname, out plast, out pmid, out ppno);
                                        // A null document means nothing is logged or sent for that
                                        // action.
                                        if (blob != null)
                                        {
                                            m_DatabaseCallback.HIPAALogAddRec(new HIPAALogRec()
                                            {
                                                UserInitials = "WSI_System",
                                                ComputerName = pendingexport.NoahSiteID,
                                                PatientFirstName = pname,
                                                PatientLastName = plast,
                                                PatientNo = pendingexport.PatientID,
                                                ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                                                ActivityInf = HIPAAActivityInf.NHAX_ACTION_EXPORT,
                                                ActionDataTypeCode = -1,
                                                NoahVersionMajorPart = _noahVersionMajor,
                                                NoahVersionMinorPart = _noahVersionMinor,
                                                NoahVersionBuildPart = _noahVersionBuild,
                                                NoahVersionPrivatePart = _noahVersionPrivate,
                                                Notes = string.Format("WSI Export ({0})", pendingexport.NoahUserID),
                                                PatientMiddleName = pmid,
                                                PatientNoNotId = ppno
                                            });

                                            transmitter.Send(pendingexport.NoahSiteID, pendingexport.NoahUserID,
                                                pendingexport.BusinessSystemUserID, blob, false, "");

                                            PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ExportMessage,
                                                string.Format("Sending Action:{0}, PatientID={1}, NoahUserID={2}",
                                                    actionId, pendingexport.PatientID, pendingexport.NoahUserID), null);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Exception in ExportPatientActions()", ex);
                                PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage,
                                    string.Format("ExportThread"), ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Exception in ExportPatientActions()", ex);
                        PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage,
                            string.Format("ExportThread"), ex);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only if something escapes both inner handlers, and it ends the export
                // thread for good.
                _log.Fatal("NoahWebIntegrationManager.ExportThread: ", e);
            }
        }

        /// <summary>
        /// Static, like pendingexports, so every manager instance in the process shares one queue,
        /// and each instance's export thread drains it.
        /// </summary>
        private static readonly object PendingExportsLockObject = new object();
        /// <summary>
        /// A queued export request. IsSame compares only the patient and the action ids, as sets of
        /// equal length in any order, so {1,2} matches {2,1}. Site, users and custom data are not
        /// compared. LastTime starts at creation and is reset when a matching request is posted
        /// again.
        /// </summary>
        internal class PendingExportAction
        {
            internal int PatientID;
            internal int [] ActionIDs;
            internal string NoahSiteID;
            internal string NoahUserID;
            internal string BusinessSystemUserID;
            internal byte[] customwebdata;

            internal bool IsSame(PendingExportAction b)
            {
                if (PatientID != b.PatientID) return false;
                if (ActionIDs.Length != b.ActionIDs.Length) return false;
                foreach (var actionID in ActionIDs)
                {
                    if (!b.ActionIDs.Contains(actionID)) return false;
                }
                return true;
            }
            internal DateTime LastTime = DateTime.Now;

        }

        /// <summary>
        /// Shared queue of delayed exports, read and written only under PendingExportsLockObject.
        /// </summary>
        private static readonly List<PendingExportAction> pendingexports = new List<PendingExportAction>();

        /// <summary>
        /// Remove ActionIDs from pendingexports.
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="ActionIDs"></param>
        public void RemoveExportPatientActionsPost(int PatientID, int[] ActionIDs)
        {
            lock (PendingExportsLockObject)
            {
                for (var index = 0; index < pendingexports.Count();)
                {
                    var remove = true;
                    var p = pendingexports[index];
                    if (p.PatientID == PatientID)
                    {
                        var unqueued = p.ActionIDs.Except(ActionIDs);
                        if (!unqueued.Any())
                        {
                            p.ActionIDs = new int[0];
                            remove = false;
                            pendingexports.RemoveAt(index);
                        }
                        else
                        {
                            p.ActionIDs = unqueued.ToArray();
                        }
                    }
                    if (remove)
                        ++index;
                }
            }
        }

        /// <summary>
        /// Handles the export of patients, that if configured will export patient
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="BusinessSystemUserID"></param>
        /// <param name="noahsiteid"></param>
        /// <param name="NoahUserID"></param>
        /// <param name="customwebdata"></param>
        public void PostExportPatient(int PatientID, string BusinessSystemUserID, string noahsiteid, string NoahUserID, byte[] customwebdata = null)
        {
            // Queues a whole-patient export, marked by the single action id -1, with a blank
            // business-system user replaced by the default one. A matching queued entry is updated
            // in place, so repeated posts push the export back.
            if (String.IsNullOrWhiteSpace(BusinessSystemUserID))
                BusinessSystemUserID = WebIntegrationSettings.WebExportSettings.DefaultBusinessSystemUserID;
            lock (PendingExportsLockObject)
            {
                var pea = new PendingExportAction();
                pea.PatientID = PatientID;
                pea.ActionIDs = new[] { -1 };
                pea.BusinessSystemUserID = BusinessSystemUserID;
                pea.NoahUserID = NoahUserID;
                pea.NoahSiteID = noahsiteid;
                pea.customwebdata = customwebdata;
                var found = false;
                // Updating in place resets LastTime, which is what delays the export until posting
                // stops.
                foreach (var p in pendingexports)
                {
                    if (p.IsSame(pea))
                    {
                        p.LastTime = pea.LastTime;
                        p.PatientID = pea.PatientID;
                        p.ActionIDs = pea.ActionIDs;
                        p.BusinessSystemUserID = pea.BusinessSystemUserID;
                        p.NoahUserID = pea.NoahUserID;
                        p.NoahSiteID = pea.NoahSiteID;
                        p.customwebdata = pea.customwebdata;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    pendingexports.Add(pea);
                }
            }
        }

        /// <summary>
        /// Handles the export of actions, that if configured will export actions
        /// </summary>
        /// <param name="PatientID"></param>
        /// <param name="ActionIDs"></param>
        /// <param name="noahsiteid"></param>
        /// <param name="NoahUserID"></param>
        /// <param name="BusinessSystemUserID"></param>
        /// <param name="customwebdata"></param>
        public void PostExportPatientActions(int PatientID, int[] ActionIDs, string noahsiteid, string NoahUserID, string BusinessSystemUserID, byte[] customwebdata = null)
        {
            // Invalid licenses make this a silent no-op. Otherwise it queues or refreshes an entry
            // for these action ids. The caller's array is stored by reference, so changing it
            // later changes the queued entry.
            if (IsValidLicense == false){
                if (_log.IsDebugEnabled){
                    _log.DebugFormat("PostExportPatientActions: License is invalid");
                }
                return;
            }
            if (String.IsNullOrWhiteSpace(BusinessSystemUserID))
                BusinessSystemUserID = WebIntegrationSettings.WebExportSettings.DefaultBusinessSystemUserID;
            lock (PendingExportsLockObject)
            {
                var pea = new PendingExportAction();
                pea.PatientID = PatientID;
                pea.ActionIDs = ActionIDs;
                pea.BusinessSystemUserID = BusinessSystemUserID;
                pea.NoahUserID = NoahUserID;
                pea.NoahSiteID = noahsiteid;
                pea.customwebdata = customwebdata;
                var found = false;
                foreach (var p in pendingexports)
                {
                    if (p.IsSame(pea))
                    {
                        p.LastTime = pea.LastTime;
                        p.PatientID = pea.PatientID;
                        p.ActionIDs = pea.ActionIDs;
                        p.BusinessSystemUserID = pea.BusinessSystemUserID;
                        p.NoahUserID = pea.NoahUserID;
                        p.NoahSiteID = pea.NoahSiteID;
                        p.customwebdata = pea.customwebdata;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    pendingexports.Add(pea);
                }
            }
        }

        /// <summary>
        /// Removes any queued export of these actions first, so a delayed export is not sent after
        /// the delete. It then builds a delete document for each action, using the final true
        /// argument, and sends it at once with a HIPAA entry and an outbox log. Errors are logged
        /// and not rethrown.
        /// </summary>
        public void SendDeleteAction(int PatientID, int[] ActionIDs, string noahsiteid, string NoahUserID, string BusinessSystemUserID)
        {
            if (IsValidLicense == false){
                if (_log.IsDebugEnabled){
                    _log.DebugFormat("SendDeleteAction : License is invalid");
                }
                return;
            }
            if (String.IsNullOrWhiteSpace(BusinessSystemUserID))
                BusinessSystemUserID = WebIntegrationSettings.WebExportSettings.DefaultBusinessSystemUserID;
            try
            {
                RemoveExportPatientActionsPost(PatientID, ActionIDs);
                foreach (var actionId in ActionIDs)
                {
                    string pname, plast;
                    string pmid;
                    string ppno;

                    var blob = ExportXmlCreator.CreateExportXml(m_DatabaseCallback, PatientID, new[] { actionId }, noahsiteid, NoahUserID, BusinessSystemUserID, null, out pname, out plast, out pmid, out ppno, true);
                    if (blob != null)
                    {
                        m_DatabaseCallback.HIPAALogAddRec(new HIPAALogRec()
                        {
                            UserInitials = "WSI_System",
                            ComputerName = noahsiteid,
                            PatientFirstName = pname,
                            PatientLastName = plast,
                            PatientNo = PatientID,
                            ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                            ActivityInf = HIPAAActivityInf.NHAX_ACTION_EXPORT,
                            ActionDataTypeCode = 500,
                            NoahVersionMajorPart = _noahVersionMajor,
                            NoahVersionMinorPart = _noahVersionMinor,
                            NoahVersionBuildPart = _noahVersionBuild,
                            NoahVersionPrivatePart = _noahVersionPrivate,
                            Notes = "WSI SendDeleteAction",
                            PatientMiddleName = pmid,
                            PatientNoNotId = ppno
                        });

                        transmitter.Send(noahsiteid, NoahUserID, BusinessSystemUserID, blob, false, "");

                        PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ExportMessage,
                            string.Format("Sending Delete Action:{0}, PatientID={1}, NoahUserID={2}",
                                actionId, PatientID, NoahUserID), null);
                    }
                }

            }
            catch (Exception ex)
            {
                PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage,
                    string.Format("SendDeleteAction"), ex);
                _log.Error("Exception in SendDeleteAction()", ex);
            }
            
        }

        /// <summary>
        /// Sends each action at once instead of queueing it. Unlike SendDeleteAction, it rethrows
        /// after logging, and actions already sent before the failure stay sent.
        /// </summary>
        public void ExportPatientActions(int PatientID, int[] ActionIDs, string noahsiteid, string NoahUserID, string BusinessSystemUserID, byte[] customwebdata = null)
        {
            if (IsValidLicense == false){
                if (_log.IsDebugEnabled){
                    _log.DebugFormat("ExportPatientActions : License is invalid");
                }
                return;
            }
            if (String.IsNullOrWhiteSpace(BusinessSystemUserID))
                BusinessSystemUserID = WebIntegrationSettings.WebExportSettings.DefaultBusinessSystemUserID;
            try
            {
                foreach (var actionId in ActionIDs)
                {
                    string pname, plast;
                    string pmid;
                    string ppno;

                    var blob = ExportXmlCreator.CreateExportXml(m_DatabaseCallback, PatientID, new[] { actionId },noahsiteid, NoahUserID, BusinessSystemUserID, customwebdata, out pname, out plast, out pmid, out ppno);
                    if (blob != null)
                    {

                        m_DatabaseCallback.HIPAALogAddRec(new HIPAALogRec()
                        {
                            UserInitials = "WSI_System",
                            ComputerName = noahsiteid,
                            PatientFirstName = pname,
                            PatientLastName = plast,
                            PatientNo = PatientID,
                            ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                            ActivityInf = HIPAAActivityInf.NHAX_ACTION_EXPORT,
                            ActionDataTypeCode = -1,
                            NoahVersionMajorPart = _noahVersionMajor,
                            NoahVersionMinorPart = _noahVersionMinor,
                            NoahVersionBuildPart = _noahVersionBuild,
                            NoahVersionPrivatePart = _noahVersionPrivate,
                            Notes = "WSI ExportPatientActions",
                            PatientMiddleName = pmid,
                            PatientNoNotId = ppno
                        });

                        transmitter.Send(noahsiteid, NoahUserID, BusinessSystemUserID, blob, true, "");

                        PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ExportMessage,
                            string.Format("Sending Action:{0}, PatientID={1}, NoahUserID={2}",
                                actionId, PatientID, NoahUserID), null);
                    }
                }

            }
            catch (Exception ex)
            {
                PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage,
                    string.Format("ExportPatientActions"), ex);
                _log.Error("Exception in ExportPatientActions()", ex);
                throw;
            }
        }

        /// <summary>
        /// Tries the fixed formats in en-US, then in the current culture, then in the invariant
        /// culture. The last attempt uses ParseExact and throws a FormatException when nothing
        /// matches. An empty or missing node gives null, so that bound of the date range is left
        /// open.
        /// </summary>
        private static DateTime? GetDateTime(XmlNode node)
        {
            if (node != null && !string.IsNullOrWhiteSpace(node.InnerText))
            {
                var formats = new[] { "yyyyMMddTHH:mm:ss", "yyyyMMdd", "dd.MM.yy", "yyyyMMddTHH:mm:ss:fff", "yyyy-MM-ddTHH:mm:ss" };

                DateTime value;
                if (!DateTime.TryParseExact(node.InnerText, formats, MyCultureInfo, System.Globalization.DateTimeStyles.None, out value))
                {
                    if (!DateTime.TryParseExact(node.InnerText, formats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out value))
                    {
                        value = DateTime.ParseExact(node.InnerText, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                    }
                }
                return value;
            }
            return null;
        }

        /// <summary>
        /// Parses the query XML and reads its conformance level and an optional create-date range.
        /// Data type names are mapped to codes and only those valid at the current level are kept,
        /// with all valid codes used when no DataTypes are given. It also collects the requested
        /// business-system ids. The result maps patient id to action ids. Elements must be in the
        /// namespace bound to the noah prefix to match.
        /// </summary>
        private Dictionary<int, List<int>> HandleBesQuery(string query, out int BesQueryWSIConformanceLevel)
        {
            // Stays 1 if parsing fails before the attribute is read.
            BesQueryWSIConformanceLevel = 1;
            try
            {
                using (StringReader sr = new StringReader(query))
                {
                    XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
                    XmlReader xmlReader = XmlReader.Create(sr, xmlReaderSettings);
                    XmlDocument queryDoc = new XmlDocument();
                    XmlNamespaceManager qdns = new XmlNamespaceManager(queryDoc.NameTable);
                    qdns.AddNamespace("noah", "http://www.privevex.com/BESQuery.xsd");
                    queryDoc.Load(xmlReader);

                    BesQueryWSIConformanceLevel = Utility.GetWsiLevelAttribute(queryDoc);

                    var creatStartDate = GetDateTime(queryDoc.SelectSingleNode("//noah:CreateDate/noah:StartDate",qdns));
                    var creatEndDate = GetDateTime(queryDoc.SelectSingleNode("//noah:CreateDate/noah:EndDate", qdns));
                    var dataTypeNodes = queryDoc.SelectNodes("//noah:DataTypes/noah:DataType", qdns);
                    List<int> dataTypes = new List<int>();
                    if (dataTypeNodes != null && dataTypeNodes.Count > 0)
                    {
                        foreach (XmlNode datatype in dataTypeNodes)
                        {
                            if (Utility.DatatypeName2DatatypeCodeMapping.ContainsKey(datatype.InnerText))
                            {
                                foreach (var datatypecode in Utility.DatatypeName2DatatypeCodeMapping[datatype.InnerText])
                                {
                                    if (WebIntegrationSettings.WebExportSettings.ValidDataTypes(WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel).Contains(datatypecode))
                                    {
                                        dataTypes.Add(datatypecode);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Default datatypes
                        dataTypes.AddRange(WebIntegrationSettings.WebExportSettings.ValidDataTypes(WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel));
                    }
                    var besPidNodes = queryDoc.SelectNodes("//noah:BESPIDS/noah:BESPID", qdns);
                    List<String> besPids = new List<string>();
                    if (besPidNodes != null)
                    {
                        foreach (XmlNode besPid in besPidNodes)
                        {
                            besPids.Add(besPid.InnerText);
                        }
                    }
                    // For example, when every requested type is invalid at the current level,
                    // nothing is queried and null is returned.
                    if (dataTypes.Count == 0)
                    {
                        PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.WarningMessage, string.Format("HandleBesQuery() No valid Datatypes specified, returning none"), null);
                        _log.WarnFormat("HandleBesQuery() No valid Datatypes specified, returning none");
                        return null;
                    }
                    return m_DatabaseCallback.WSIBesQuery(creatStartDate, creatEndDate, dataTypes.ToArray(), besPids.ToArray());
                }
            }
            catch (Exception ex)
            {
                
                PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage, string.Format("HandleBesQuery"), ex);
                _log.Error("HandleBesQuery() ", ex);
                throw;
            }
        }

        /// <summary>
        /// Registers the job before starting its thread, so the thread's SetJobStatus and
        /// RemoveJobFromJobList calls always find it. Dictionary.Add throws on a duplicate id, but
        /// BesQuery passes a new GUID each time.
        /// </summary>
        private string StartJob(Thread job, string jobid)
        {
            lock (JobListLockObject)
            {
                JobList.Add(jobid, new JobStatus { thread = job, Status = 0 });
                PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.InformationMessage, string.Format("BESQuery start:{0}", jobid), null);
                job.Start();
            }
            if (_log.IsDebugEnabled)
            {
                _log.DebugFormat("Starting Job {0}. Current number of jobs {1}", jobid, JobList.Count);
            }
            return jobid;
        }

        /// <summary>
        /// Aborts the job thread, which raises ThreadAbortException inside it and lets its catch
        /// blocks stop the loop, then drops the entry. An unknown id returns false.
        /// </summary>
        private bool CancelJob(string jobid)
        {
            bool canceled = false;
            lock(JobListLockObject)
            {
                if (JobList.ContainsKey(jobid))
                {
                    PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.InformationMessage, string.Format("BESQuery cancel:{0}", jobid), null);
                    JobList[jobid].thread.Abort();
                    // The entry is removed here, so the job thread's own RemoveJobFromJobList
                    // later finds nothing left to remove.
                    JobList[jobid].thread = null;
                    JobList.Remove(jobid);
                    canceled = true;
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Canceling Job {0} from JobList, remaining jobs {1}", jobid, JobList.Count);
                    }
                }
            }
            return canceled;
        }

        /// <summary>
        /// Ignores ids that are no longer registered, for example jobs already cancelled.
        /// </summary>
        private void SetJobStatus(string jobid, int status)
        {
            lock (JobListLockObject)
            {
                if (JobList.ContainsKey(jobid))
                {
                    JobList[jobid].Status = status;
                }
            }
        }

        /// <summary>
        /// Logs completion and removes the job. An id that is no longer registered is ignored.
        /// </summary>
        private void RemoveJobFromJobList(string jobid)
        {
            lock (JobListLockObject)
            {
                if (JobList.ContainsKey(jobid))
                {
                    PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.InformationMessage, string.Format("BESQuery done:{0}", jobid), null);
                    JobList[jobid] = null;
                    JobList.Remove(jobid);
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("Removing Job {0} from JobList remaining, jobs {1}", jobid, JobList.Count);
                    }
                }
            }
        }

        /// <summary>
        /// JobList maps job id to its thread and its Status, the number of actions still to send,
        /// and is guarded by JobListLockObject.
        /// </summary>
        private readonly object JobListLockObject = new object();
        private readonly Dictionary<String, JobStatus> JobList = new Dictionary<string, JobStatus>();

        /// <summary>
        /// Internal bookkeeping per job. It is separate from NoahWebIntegration.JobStatus, which is
        /// what gets reported to the host.
        /// </summary>
        internal class JobStatus
        {
            internal Thread thread;
            internal int Status;
        }

        /// <summary>
        /// With a blank id, it reports every running job plus every transmit-queue tag with no
        /// running job, the latter with pending 0. With an id, it reports that one job. pending is
        /// the job's remaining action count and queued is the number of transmit-queue items
        /// carrying that tag.
        /// </summary>
        private NoahWebIntegration.JobStatus[] NoahbsIntegHostOnDoStatusJob(string jobid)
        {
            List<NoahWebIntegration.JobStatus> status = new List<NoahWebIntegration.JobStatus>();
            lock (JobListLockObject)
            {
                if (string.IsNullOrWhiteSpace(jobid))
                {
                    foreach (var key in JobList)
                    {
                        var items =  NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetTransmitQueueItemsByTag(key.Key);
                        status.Add(new NoahWebIntegration.JobStatus{ jobid = key.Key, pending = key.Value.Status, queued = items.Length});
                    }
                    var queues = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetTransmitQueueItemsTags();
                    foreach(var q in queues)
                    {
                        if (!JobList.ContainsKey(q))
                        {
                            var items = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetTransmitQueueItemsByTag(q);
                            status.Add(new NoahWebIntegration.JobStatus { jobid = q, pending = 0, queued = items.Length });
                        }
                    }
                }
                else
                {
                    var items = NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.GetTransmitQueueItemsByTag(jobid);
                    if (JobList.ContainsKey(jobid))
                    {
                        status.Add(new NoahWebIntegration.JobStatus { jobid = jobid, pending = JobList[jobid].Status, queued = items.Length });
                    }
                    else
                    {
                        status.Add(new NoahWebIntegration.JobStatus { jobid = jobid, pending = 0, queued = items.Length });
                    }
                }
            }
            return status.ToArray();
        }

        /// <summary>
        /// Asks the transmitter to resend failed items for the job and always reports true.
        /// </summary>
        private bool NoahbsIntegHostOnDoResendJob(string jobid)
        {
            transmitter.ResendFailedTransmissions(jobid);
            return true;
        }

        /// <summary>
        /// Returns null with an invalid license. Otherwise it starts a below-normal-priority
        /// background job and returns its GUID at once. The job runs the query and sends each
        /// resulting action as its own document, tagged "BESQuery:" plus the job id. A HIPAA entry
        /// and an outbox log follow each send. A failure on one action is logged and the loop moves
        /// on to the next.
        /// </summary>
        internal string BesQuery(string businesssystemuserid, string xml)
        {
            if (IsValidLicense == false){
                if (_log.IsInfoEnabled){
                    _log.InfoFormat("NoahWebIntegrationManager.BesQuery: License is invalid");
                }
                return null;
            }

            string jobid = Guid.NewGuid().ToString();
            Thread besquerythread = new Thread(arg =>
            {
                try
                {
                    bool canceled = false;
                    int BesQueryWSIConformanceLevel = 1;
                    var patients = HandleBesQuery(xml, out BesQueryWSIConformanceLevel);

                    // The level used for export is the lower of the query's level and the local
                    // level, so a query at 5 on a level-3 system exports at 3.
                    BesQueryWSIConformanceLevel = Math.Min(BesQueryWSIConformanceLevel, Utility.NoahWSIConformanceLevel);
                    
                    if (patients != null && !canceled)
                    {
                        int exports = 0;
                        foreach (var patient in patients)
                        {
                            exports += patient.Value.Count;
                        }
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat("BackEnd query results in {0} patients with total of {1} actions", patients.Count, exports);
                        }
                        // The status starts at the total number of actions and is decremented
                        // before each one, so three actions report 3, then 2, 1 and 0.
                        SetJobStatus(jobid, exports);

                        foreach (var patient in patients)
                        {
                            if (canceled) break;
                            foreach (var actionid in patient.Value)
                            {
                                if (canceled) break;
                                int[] actions = { actionid };
                                try
                                {
                                    SetJobStatus(jobid, --exports);
                                    string pname, plast;
                                    string pmid;
                                    string ppno;
                                    var blob = ExportXmlCreator.CreateExportXml(m_DatabaseCallback, patient.Key, actions, NoahSiteID, "", businesssystemuserid, null, out pname, out plast, out pmid, out ppno, useWSIConformanceLevel:BesQueryWSIConformanceLevel);
                                    // Waits while more than 10 items are queued, prodding the
                                    // transmitter and sleeping five seconds each time, so a large
                                    // query does not flood the transmit queue.
                                    while (transmitter.GetQueueLoad() > 10)
                                    {
                                        if (_log.IsDebugEnabled)
                                        {
                                            _log.DebugFormat("Transmitter queue is loaded {0}, so waiting", transmitter.GetQueueLoad());
                                        }
                                        transmitter.triggerTransmitter();
                                        Thread.Sleep(new TimeSpan(0, 0, 0, 5));
                                    }

                                    transmitter.Send(NoahSiteID, "", businesssystemuserid, blob, false, "BESQuery:"+jobid); 
                                         
                                    m_DatabaseCallback.HIPAALogAddRec(new HIPAALogRec()
                                    {
                                        UserInitials = "WSI_System",
                                        ComputerName = NoahSiteID,
                                        PatientFirstName = pname,
                                        PatientLastName = plast,
                                        PatientNo = patient.Key,
                                        ActivityType = HIPAAActivityType.HIPAA_ACTIVITY_TYPE_WSI,
                                        ActivityInf = HIPAAActivityInf.NHAX_ACTION_EXPORT,
                                        ActionDataTypeCode = -1,
                                        NoahVersionMajorPart = _noahVersionMajor,
                                        NoahVersionMinorPart = _noahVersionMinor,
                                        NoahVersionBuildPart = _noahVersionBuild,
                                        NoahVersionPrivatePart = _noahVersionPrivate,
                                        Notes = "BESQUERY WSI ExportImportPatients",
                                        PatientMiddleName = pmid,
                                        PatientNoNotId = ppno
                                    });
                                    

                                    PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ExportMessage,
                                        string.Format("BESQuery Sending Action:{0}, PatientID={1}, BusinessSystemUserID={2}",
                                            actionid, patient.Key, businesssystemuserid), null);
                                }
                                catch (ThreadAbortException)
                                {
                                    canceled = true;
                                    if (_log.IsDebugEnabled)
                                    {
                                        _log.DebugFormat("BackEnd query Canceled");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _log.Error(ex);
                                    PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage, string.Format("Transmit"), ex);
                                }
                            }
                        }
                        if (_log.IsDebugEnabled)
                        {
                            _log.DebugFormat("BackEnd query done");
                        }
                    }
                }
                catch (ThreadAbortException)
                {

                }
                catch (Exception ex)
                {
                    _log.Error("NoahWebIntegrationManager.BesQuery: ", ex);
                    PutOUTBOXLogData(NOAHBSIntegServerDBCore.OUTBOXLogType.ErrorMessage, string.Format("BesQueryHandler"), ex);
                }
                RemoveJobFromJobList(jobid);
            }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            

            return StartJob(besquerythread, jobid);
        }



        /// <summary>
        /// Fills the out values from the email settings, reloading all settings first if they are
        /// null. It returns false if they are still null, if the port does not parse, or if an
        /// exception occurs, such as a null Emails list. On false, the out values hold whatever was
        /// set before the failure.
        /// </summary>
        private bool GetValidEmailSettings(out string eMailServer, out int eMailPort, out string[] eMailRecips, out string eMailSender)
        {
            bool retVal = true;

            eMailServer = null;
            eMailPort = 0;
            eMailRecips = null;
            eMailSender = null;
            try
            {
                if (_EmailConfigurationSettings == null)
                {
                    GetConfigurationSettingsForWSI();
                    if (_EmailConfigurationSettings == null)
                    {
                        return false;
                    }
                }

                eMailServer = _EmailConfigurationSettings.EMailServer;
                int port;
                if (Int32.TryParse(_EmailConfigurationSettings.EMailServerPort, out port))
                {
                    eMailPort = port;
                }
                else
                {
                    return false;
                }
                eMailRecips = new string[_EmailConfigurationSettings.Emails.Length];
                int emailIndex = 0;

                foreach (string email in _EmailConfigurationSettings.Emails)
                {
                    eMailRecips[emailIndex] = email;
                    emailIndex++;
                }
                eMailSender = _EmailConfigurationSettings.EMailSender;
            }
            catch(Exception e)
            {
                retVal = false;
                _log.ErrorFormat("Error in GetValidEmailSettings: {0}", e);
            }
            return retVal;
        }

        /// <summary>
        /// Builds a mail from the configured sender to every configured recipient, with the inbox
        /// and transmit error texts appended to a fixed body. It then sends it asynchronously, with
        /// a descriptive state string that smtClient_SendCompleted logs. Exceptions are logged and
        /// not rethrown, including the FormatException that MailAddress throws for a malformed
        /// sender.
        /// </summary>
        public void SendEmail(string inBoxErr, string transmitErr)
        {
            try
            {

                if (_EmailConfigurationSettings == null)
                {
                    GetConfigurationSettingsForWSI();
                    if (_EmailConfigurationSettings == null)
                    {
                        return;
                    }
                }
                MailMessage mail = new MailMessage();
                MailAddress maSender = new MailAddress(_EmailConfigurationSettings.EMailSender);
                mail.From = maSender;
                string mailreceivers = string.Empty;
                foreach (string s in _EmailConfigurationSettings.Emails)
                {
                    mail.To.Add(s);
                    mailreceivers = mailreceivers + s + ";";
                }

                mail.Subject = "Noah 4 WSI export failed";

                mail.Body = "Noah 4 WSI export failed please contact your IT administrator" + "\r\n";
                mail.Body = mail.Body + "\r\n" + inBoxErr + "\r\n";
                mail.Body = mail.Body + transmitErr;

                string userState = string.Format("Email Server: {0} Email Server port: {1} Email sender {2}, EmailReceivers: {3}",
                     _EmailConfigurationSettings.EMailServer, _EmailConfigurationSettings.EMailServerPort, _EmailConfigurationSettings.EMailSender, mailreceivers);

                // SmtpClient allows only one pending SendAsync at a time, so a second call made
                // while one is in progress throws InvalidOperationException, which the catch below
                // logs.
                smtClient.SendAsync(mail, userState);
            }
            catch (Exception e)
            {
                log.Error("NoahWebIntegrationManager.SendEmail: Exception ", e);
            }

        }

        /// <summary>
        /// eventhandler for the smptclient
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void smtClient_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            String token = (string)e.UserState;
            if (_log.IsDebugEnabled)
            {
                if (e.Cancelled)
                {
                    _log.DebugFormat("[{0}] Send canceled.", token);
                }
                else
                {
                    _log.DebugFormat("Message sent with following param: {0}", token);
                }
                NOAHBSIntegServerDBCore.NoahBSIntegServerDblayer.PutINBOXLogData(DateTime.Now, 500, "E-mail send", 0, "", "", "", "", "");
                if (log.IsDebugEnabled) {
                    log.DebugFormat("NoahWebIntegrationManager.smtClient_SendCompleted: ");
                }
            }

            if (e.Error != null)
            {
                _log.ErrorFormat("NoahWebIntegrationManager.smtClient_SendCompleted: [{0}] {1}", token, e.Error.ToString());
            }

        }

        /// <summary>
        /// Returns null when no server is given. Otherwise it returns a client for the server and
        /// port that authenticates with the given user name and password.
        /// </summary>
        private SmtpClient GetSMTPObject(string eMailServer, int eMailServerPort, string userName, string passw)
        {
            SmtpClient oSMTP = null;
            if (eMailServer != null)
            {
                oSMTP = new SmtpClient(eMailServer, eMailServerPort);
                oSMTP.Credentials = new System.Net.NetworkCredential(userName, passw);
            }
            return oSMTP;
        }

        /// <summary>
        /// Returns null when no server is given. Otherwise it returns a client with
        /// UseDefaultCredentials off and no credentials set, which the constructor uses for error
        /// mail.
        /// </summary>
        private SmtpClient GetSMTPObject(string eMailServer, int eMailServerPort)
        {
            SmtpClient oSMTP = null;
            if (eMailServer != null)
            {
                oSMTP = new SmtpClient(eMailServer, eMailServerPort);
                oSMTP.UseDefaultCredentials = false;
            }
            return oSMTP;
        }


    }
}
