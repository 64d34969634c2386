/*
 * Builds a single XML document describing one patient and a chosen set of that patient's actions,
 * reading both through the supplied database callback, and returns it as a string. A wrapper root
 * carries protocol metadata such as site, user and an optional base64 signature. The patient
 * element and its actions go inside that metadata element. Each action embeds its public-data XML
 * after the type's private section is removed. An effective conformance level, taken from the
 * argument or from configuration, decides which attributes and elements are written and whether
 * action data is converted to format 500.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;

using log4net;

namespace NoahWebIntegration
{
    public class ExportXmlCreator
    {
        /// <summary>
        /// Each namespace maps to a (prefix, URI) pair. The wrapper uses an empty prefix, so its
        /// elements are written in the default namespace.
        /// </summary>
        private enum Namespaces { XMLWrapper, Signature, Patient };
        static readonly Dictionary<Namespaces, KeyValuePair<string, string>> namespaces = new Dictionary<Namespaces, KeyValuePair<string, string>>()
        { 
            { Namespaces.XMLWrapper, new KeyValuePair<string, string>(string.Empty, "http://www.privevex.com/XMLWrapper/XMLWrapper") },
            { Namespaces.Signature, new KeyValuePair<string, string>("si", "http://www.privevex.com/DataExchange/ExportSignature") },
            { Namespaces.Patient, new KeyValuePair<string, string>("pt", "http://www.privevex.com/PatientExport/PatientExport") }
        };

        /// <summary>
        /// Invariant-culture formats with no time-zone designator, used for every date written
        /// below.
        /// </summary>
        const string DateTimeXmlFormat = "yyyy-MM-ddTHH:mm:ss";
        const string DateXmlFormat = "yyyy-MM-dd";

        /// <summary>
        /// Logs any failure from the XmlDocument and then rethrows it unchanged.
        /// </summary>
        private static XmlElement CreateElement(XmlDocument doc, Namespaces namespaceidx, string name)
        {
            try
            {
                return doc.CreateElement(namespaces[namespaceidx].Key, name, namespaces[namespaceidx].Value);
            }
            catch (Exception ex)
            {
                l.log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Optional elements (bRequired false) whose value is null or whitespace return null, and
        /// AppendChild then skips them. Required elements are always created. A text node is added
        /// only for a non-empty value, so a required null or empty value produces an empty element.
        /// </summary>
        private static XmlElement CreateElement(XmlDocument doc, Namespaces namespaceidx, string name, string value, bool bRequired = true)
        {
            try
            {
                // Skip Non Required Empty Or Null Value
                if (!bRequired && string.IsNullOrWhiteSpace(value))
                    return null;

                XmlElement element = doc.CreateElement(namespaces[namespaceidx].Key, name, namespaces[namespaceidx].Value);
                if (!string.IsNullOrEmpty(value))
                    element.AppendChild(doc.CreateTextNode(value));
                return element;
            }
            catch (Exception ex)
            {
                l.log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Appends only when there is a child, returning the appended node or null. This lets
        /// optional CreateElement results be passed in without checking.
        /// </summary>
        private static XmlNode AppendChild(XmlNode parent, XmlNode child)
        {
            if (child != null)
                return parent.AppendChild(child);
            return null;
        }

        /// <summary>
        /// Every out parameter is set to an empty string first, so callers get defined values even
        /// when patientid is 0 and null is returned.
        /// </summary>
        public static string CreateExportXml(IWebDatabaseCallback dbCallback, int patientid, int[] actionids,
                                   string noahsiteid,
                                   string noahuserid,
                                   string businesssystemuserid,
                                   byte[] customwebdata, out string PatientFirstname, out string PatientLastName, out string PatientMiddlename, out string PatientNo, bool b4Delete = false, int useWSIConformanceLevel=0)
        {
            PatientFirstname = "";
            PatientLastName = "";
            PatientMiddlename = "";
            PatientNo = "";
            if (patientid == 0)
                return null;

            // Noah Patient
            NoahSystemCS_SharedLib.Noah4Patient patient = dbCallback.GetNoah4Patient(patientid);
            // A patient without a back-end id gets one built from its GUID with a fixed prefix.
            // The id is saved through the callback before the XML is built, so the update persists
            // even if the export later throws.
            if (string.IsNullOrWhiteSpace(patient.BackEndSystemPatientId))
            {
                patient.BackEndSystemPatientId = string.Format("Noah-{0}", patient.PatientGUID);
                dbCallback.UpdatePatientIdBackEndSystemPatientId(patient.ID, patient.BackEndSystemPatientId);
            }

            // Patients And Actions
            XmlDocument doc = new XmlDocument();

            //xml declaration
            XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            // XMLWrapper
            XmlElement xmlWrapperElement = CreateElement(doc, Namespaces.XMLWrapper, "NOAHDataExchange");
            // A positive argument overrides the configured level. Example: an argument of 0 with a
            // setting of 3 gives level 3 and writes the attribute "3". An argument of 1 gives
            // level 1 and writes no attribute, whatever the setting.
            int wsiConformanceLevel = useWSIConformanceLevel > 0 ? useWSIConformanceLevel : WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel;
            if (useWSIConformanceLevel > 0)
            {
                if (useWSIConformanceLevel > 1)
                {
                    XmlAttribute wsiAttribute = doc.CreateAttribute("WSIConformanceLevel");
                    wsiAttribute.Value = useWSIConformanceLevel.ToString();
                    xmlWrapperElement.Attributes.Append(wsiAttribute);
                }
            }
            else
            {
                if (WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel > 1)
                {
                    XmlAttribute wsiAttribute = doc.CreateAttribute("WSIConformanceLevel");
                    wsiAttribute.Value = WebIntegrationSettings.WebConfigSettings.WSIConformanceLevel.ToString();
                    xmlWrapperElement.Attributes.Append(wsiAttribute);
                }

            }
            AppendChild(doc, xmlWrapperElement);

            //XMLWrapper
            doc.InsertBefore(declaration, doc.DocumentElement);

            // NoahDataExchangeProtocol    
            XmlNode ndep = AppendChild(doc.DocumentElement, CreateElement(doc, Namespaces.XMLWrapper, "NoahDataExchangeProtocol"));

            // NoahSiteID and TransmissionID are required. TransmissionID is always "0".
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "NoahSiteID", noahsiteid));
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "NoahUserID", noahuserid, false));
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "BusinessSystemUserID", businesssystemuserid, false));
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "TransmissionID", "0"));
            // These four optional elements are passed empty values, so CreateElement returns null
            // for each and none of them is written.
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "MethodName", string.Empty, false));
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "ReturnCode", string.Empty, false));
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "ReturnCodeMessage", string.Empty, false));
            AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "TransactionType", string.Empty, false));
            // The custom web data, when present, is written base64-encoded as the wrapper's
            // Signature element. A null array omits the element.
            if (customwebdata != null)
            {
                string b64WebData = Convert.ToBase64String(customwebdata);
                AppendChild(ndep, CreateElement(doc, Namespaces.XMLWrapper, "Signature", b64WebData));
            }

            //patients
            XmlElement patientsElement = CreateElement(doc, Namespaces.Patient, "Patients");
            XmlElement patientElement = CreateElement(doc, Namespaces.Patient, "Patient");
            //patient basic data
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "PatientGUID", GetData(patient.PatientGUID)));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "FirstName", GetData(patient.FirstName), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "LastName", GetData(patient.LastName), false));
            // The out values receive the raw fields, not the GetData results, so they may be null
            // or whitespace.
            PatientFirstname = patient.FirstName;
            PatientLastName = patient.LastName;
            PatientMiddlename = patient.MiddleName;
            PatientNo = patient.PatientNo;
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "MiddleName", GetData(patient.MiddleName), false));
            // Any nonzero ActivePatient value is written as "true".
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "ActivePatient", GetData(patient.ActivePatient != 0), false));
            // Code 1 maps to Male, 2 to Female, and any other value stays NotRecorded.
            string gendertxt = "NotRecorded";
            switch (patient.Gender)
            {
                case 1:
                    gendertxt = "Male";
                    break;
                case 2:
                    gendertxt = "Female";
                    break;
            }
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Gender", gendertxt, false));
            DateTime dtBirth = patient.BirthDate;
            // The birth date is omitted when it equals either of the two sentinel values checked
            // here.
            if (dtBirth != DateTime.MinValue && dtBirth != new DateTime(1899, 12, 30)) // empty birthday in Access
                AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "BirthDate", GetDataAsDateTime(patient.BirthDate), false));
            // CreatedBy is passed without GetData and the element is required, so a blank value
            // still produces an empty UserId element.
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "UserId", patient.CreatedBy));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "CreateDate", GetDataAsDateTime(patient.CreateDate), false));

            //misc data
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Address1", GetData(patient.Address1), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Address2", GetData(patient.Address2), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Address3", GetData(patient.Address3), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Title", GetData(patient.Title), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Salutation", GetData(patient.Salutation), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "SSNumber", GetData(patient.SSNumber), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Zip", GetData(patient.Zip), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "City", GetData(patient.City), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Province", GetData(patient.Province), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Country", GetData(patient.Country), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "EMail", GetData(patient.EMail), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "HomeTelephone", GetData(patient.HomePhone), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "WorkTelephone", GetData(patient.WorkPhone), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "MobileTelephone", GetData(patient.MobilePhone), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Insurance1", GetData(patient.Insurance1), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Insurance2", GetData(patient.Insurance2), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Physician", GetData(patient.Physician), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Referral", GetData(patient.Referral), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Other1", GetData(patient.Other1), false));
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "Other2", GetData(patient.Other2), false));
            // Never blank at this point, because a missing id was generated at the start.
            AppendChild(patientElement, CreateElement(doc, Namespaces.Patient, "BackEndSystemPatientId", GetData(patient.BackEndSystemPatientId), false));

            XmlElement Actions = CreateElement(doc, Namespaces.Patient, "Actions");
            // Actions are exported in array order, so a repeated id is exported twice. The array
            // must not be null.
            foreach (int actionID in actionids)
            {
                NoahSystemCS_SharedLib.Noah4Action action = dbCallback.GetNoah4ActionFromID(actionID);

                // An id the callback cannot resolve is logged and skipped, and export continues
                // with the next id.
                if (action == null)
                {
                    l.log.ErrorFormat("ExportXmlCreator.CreateExportXml: GetNoah4ActionFromID(actionid={0}) returns no action", actionID);
                    continue;
                }
                // Data types that are absent from the table, or that have an empty TypeOfData, are
                // skipped without any log entry.
                string typeofdata = string.Empty;
                if (Utility.DatatypeCode2AllInfo.ContainsKey(action.DataTypeCode))
                    typeofdata = Utility.DatatypeCode2AllInfo[action.DataTypeCode].TypeOfData;

                //ignore all other actions => skip them
                if (String.IsNullOrEmpty(typeofdata))
                    continue;

                //export action data
                XmlElement ActionElement = CreateElement(doc, Namespaces.Patient, "Action");
                // The operation attribute is written only when deleting at a conformance level
                // above 1.
                if (b4Delete && wsiConformanceLevel > 1)
                {
                    ActionElement.SetAttribute("operation", "Deleted");
                }
                // The native format is kept only at a level above 3, when the forced-500 setting
                // is off, and for formats of 500 or more. Example: level 4 with format 600 gives
                // true, so DataFormat is "600" and the blob passes through. Format 400 gives
                // false, so DataFormat is "500" and the blob is converted from 400 to 500.
                bool bFieldDataFormatSupported = wsiConformanceLevel > 3 && !WebIntegrationSettings.WebConfigSettings.ForceFormat500 && ( action.DataFmtStd >= 500 );

                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "TypeOfData", typeofdata));                // Required Field
                // DataFormat is written only at a level above 3, and then holds either the native
                // format or 500.
                if ( wsiConformanceLevel > 3 )
                    AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "DataFormat", bFieldDataFormatSupported ? action.DataFmtStd.ToString() : 500.ToString()));
                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "Description", GetData(action.Description)));
                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "ActionDate", GetDataAsDateTime(action.CreateDate)));
                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "LastModifiedDate", GetDataAsDateTime(action.LastModifiedDate)));
                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "UserId", GetData(action.UserInitials)));
                // The blob is passed through when its native format is kept or is already 500;
                // otherwise it is converted to 500. A conversion error is logged and also written
                // as an XML comment in the action. The data then stays null and falls through to
                // the warning branch below.
                if (action.PublicBlob != null)
                {
                    byte[] actionPublicData = null;
                    if (bFieldDataFormatSupported)
                        actionPublicData = action.PublicBlob;
                    else if (action.DataFmtStd == 500)
                        actionPublicData = action.PublicBlob;
                    else
                    {
                        try
                        {
                            actionPublicData = Utility.ConvertData(action.DataTypeCode, action.DataFmtStd, 500, action.PublicBlob);
                        }
                        catch (Exception ex)
                        {
                            l.log.Error("ConvertData exception :", ex);
                            AppendChild(ActionElement, doc.CreateComment(string.Format("Convert Data Exception : {0}", ex)));
                        }
                    }
                    if (actionPublicData != null && actionPublicData.Length != 0)
                    {
                        // The blob must hold well-formed XML. A parse error here is not caught and
                        // ends the whole export.
                        using (MemoryStream ms = new MemoryStream(actionPublicData))
                        {
                            XmlReaderSettings rdrSettings = new XmlReaderSettings();
                            XmlReader tr = XmlReader.Create(ms, rdrSettings);

                            //load document from xml stream
                            XmlDocument xmldcPublicData = new XmlDocument();
                            xmldcPublicData.Load(tr);

                            //remove PrivateDataSection
                            StripPrivateDataSection(action.DataTypeCode, xmldcPublicData);

                            //add action public blob to actions
                            XmlNode dcImportedNode = doc.ImportNode(xmldcPublicData.DocumentElement, true);
                            XmlElement xelPublicData = CreateElement(doc, Namespaces.Patient, "PublicData");
                            AppendChild(xelPublicData, dcImportedNode);
                            AppendChild(ActionElement, xelPublicData);
                        }
                    }
                    else
                    {
                        // The format indexes follow the argument order: {0} is the id, {1} the
                        // data type code, {2} the module id and {3} the description, with null
                        // shown as "null".
                        if ( l.log.IsWarnEnabled )
                            l.log.WarnFormat("NoahWebIntegration.ExportXmlCreator: Action ID={0}, ModuleID={2}, DataTypeCode={1}, Description=\"{3}\" does not contain any publicdata",
                                             action.ID, action.DataTypeCode, action.ModuleID, action.Description != null ? action.Description : "null");
                    }
                }
                // The action group is a date-time value and uses the same format as the other
                // dates.
                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "ActionGroup", GetDataAsDateTime(action.ActionGroup)));
                AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "DeviceType", GetData(action.DeviceType)));
                // ModuleId is written only at a level above 2.
                if (wsiConformanceLevel > 2)
                    AppendChild(ActionElement, CreateElement(doc, Namespaces.Patient, "ModuleId", GetData(action.ModuleID)));

                AppendChild(Actions, ActionElement);
            }
            // The Actions element is appended even when every action was skipped, giving an empty
            // Actions element.
            AppendChild(patientElement, Actions);

            AppendChild(patientsElement, patientElement);
            AppendChild(ndep, patientsElement);
			// Returns the serialized text including the declaration. The encoding in the
			// declaration is only text, because the result is a string.
			return doc.InnerXml;
		}

        /// <summary>
        /// Looks up the private section name and namespace for the data type; if there is no name,
        /// it does nothing. The XPath matches only direct children of the root element in that
        /// namespace, and only the first match is removed. Example: a name of "X" removes the first
        /// root-level X element.
        /// </summary>
        private static void StripPrivateDataSection(short datatypecode, XmlDocument doc)
        {
            if (doc != null)
            {
                string privatesectionname = string.Empty;
                string datatypehttpnamespace = string.Empty;
                if (Utility.DatatypeCode2AllInfo.ContainsKey(datatypecode))
                {
                    privatesectionname = Utility.DatatypeCode2AllInfo[datatypecode].privatedatasectionname;
                    datatypehttpnamespace = Utility.DatatypeCode2AllInfo[datatypecode].httpnamespace;
                }
                if (!string.IsNullOrEmpty(privatesectionname))
                {
                    //create name space manager
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("noah", datatypehttpnamespace);

                    //get node
                    XmlNode noahXmlNode = doc.SelectSingleNode(string.Format("/*/noah:{0}", privatesectionname), nsmgr);

                    //remove node
                    if (noahXmlNode != null && noahXmlNode.ParentNode != null)
                        noahXmlNode.ParentNode.RemoveChild(noahXmlNode);
                }
            }
        }

        #region format data

        /// <summary>
        /// Null or whitespace becomes empty. Combined with bRequired false, this makes blank
        /// optional fields disappear from the output.
        /// </summary>
        private static string GetData(string s)
        {
            if (!string.IsNullOrWhiteSpace(s))
                return s;
            return string.Empty;
        }
        private static string GetData(int i) { return i.ToString(); }
        /// <summary>
        /// Produces the GUID's standard hyphenated text surrounded by braces.
        /// </summary>
        private static string GetData(Guid guid) { return string.Format("{0}{1}{2}", '{', guid, '}'); }
        /// <summary>
        /// Lower-cased to give "true" or "false" regardless of culture.
        /// </summary>
        private static string GetData(bool b) { return b.ToString().ToLower(CultureInfo.InvariantCulture); }
        private static string GetDataAsDate(DateTime dt) { return dt.ToString(DateXmlFormat, CultureInfo.InvariantCulture); }
        private static string GetDataAsDateTime(DateTime dt) { return dt.ToString(DateTimeXmlFormat, CultureInfo.InvariantCulture); }
        #endregion


    }
}
