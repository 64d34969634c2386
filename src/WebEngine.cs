using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;
using NOAHBSIntegServerDBCore;
using HIMSA.Noah.CommonUtil;
using System.Security.Cryptography;
using System.Linq;

namespace NoahWebIntegration {
    /// <summary>
    /// instance of the WebEngine class. One per instance of the Service.
    /// </summary>
    internal class WebEngine {
        private string _BsUser = String.Empty;
        #region Public Properties

        /// <summary>
        /// To determine if the patient XML Validation was successful
        /// </summary>
        /// 
        bool isValidationSuccessful;
        /// <summary>
        /// To make it a singleton 
        /// </summary>
        static WebEngine instance;

        /// <summary>
        /// Public property of the class to determine if it is a singleton or not
        /// </summary>
        public static WebEngine Instance {
            get {
                lock (typeof(WebEngine)) {
                    if (instance == null) {
                        instance = new WebEngine();
                    }
                }
                return instance;
            }
        }


        /// <summary>
        /// This Function handles the different types of serverity working in tandem with the event
        /// </summary>
        public void handlingValidation(Object sender, System.Xml.Schema.ValidationEventArgs e) {
            switch (e.Severity) {
                case XmlSeverityType.Error: {
                        string message = e.Message;
                        NoahLog.l.ErrorFormat("WebEngine.handlingValidation: Serverity: {0}, Error Message: {1}", e.Severity, e.Message);
                        isValidationSuccessful = false;
                        if (message.Length > 254) message = message.Remove(254);
                        NoahBSIntegServerDblayer.PutINBOXLogData(System.DateTime.Now, 100, "error", 0, "", "", "", message, _BsUser);
                        break;
                    }
                case XmlSeverityType.Warning: {
                        string message = e.Message;
                        NoahLog.l.ErrorFormat("WebEngine.handlingValidation: Warning serverity: {0}, Message: {1}", e.Severity, e.Message);
                        if (message.Length > 254) message = message.Remove(254);
                        NoahBSIntegServerDblayer.PutINBOXLogData(System.DateTime.Now, 100, "Warning", 0, "", "", "", message, _BsUser);
                        break;
                    }
            }
        }
        #endregion


        #region Public Methods

        /// <summary>
        /// Implementation of the Public method for WebEngine Class to import XML Data
        /// for a file containing the patient data.
        /// </summary>
        /// <returns>true or false depending upon success of filename validation and file validation</returns>
        public bool ValidateImportData(string data, ref string result) {
            _BsUser = result;
            result = String.Empty;
            try {
                if (NoahLog.l.IsDebugEnabled) {
                    NoahLog.l.DebugFormat("WebEngine.ValidateImportData: Enter");
                }
                isValidationSuccessful = true;

                // first set up the settings for the validating reader
                XmlDocument doc = new XmlDocument();
                ValidationEventHandler eventHandler = new ValidationEventHandler(handlingValidation);

                // Create a validating reader 
                doc.LoadXml(data);
                int WSIConformanceLevel = Utility.GetWsiLevelAttribute(doc);
                foreach (var entry in Utility.schemadefs) {
                    var maxentry = entry.Value.LastOrDefault(pair => pair.Key <= WSIConformanceLevel);
                    // if 0 it 's gotta be a bug because it's not found in the dictionary
                    if (maxentry.Key != 0) {
                        string filepath = Path.Combine(GetSchemaFolderBase(), maxentry.Value);
                        if (File.Exists(filepath)) {
                            doc.Schemas.Add(entry.Key, filepath);
                        } else {
                            NoahLog.l.ErrorFormat("WebEngine.ValidateImportData: Error {0} file does not exist", filepath);
                        }
                    }
                }
                doc.Validate(eventHandler);
                if (NoahLog.l.IsDebugEnabled) {
                    NoahLog.l.DebugFormat("WebEngine.ValidateImportData: ValidationSuccess {0} Leave", isValidationSuccessful);
                }
                return isValidationSuccessful;
            } catch (Exception es) {
                result = es.Message;
                NoahLog.l.ErrorFormat("WebEngine.ValidateImportData: Exception {0}", es);
            }
            if (NoahLog.l.IsDebugEnabled) {
                NoahLog.l.DebugFormat("WebEngine.ValidateImportData: Returns false. Leave");
            }
            return false;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Get the install path from the registry
        /// </summary>
        /// <returns>path to Noah</returns>
        public static String GetSchemaFolderBase() {
            return Util.GetNoah4InstallationPath();
        }
        #endregion

    }
}
