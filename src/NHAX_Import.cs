/*
 * Imports one patient's record from an XML export into a database that is reached only through
 * IWebDatabaseCallback. It can also import a user list stored as a blob, located through a header
 * that the constructor raw-deserializes from the same buffer. ImportPatient first classifies the
 * patient with GetPatientDirectory by back-end system ID (new, merge or skip) and writes or
 * updates the patient row. It then walks sessions and actions, skipping actions that match one
 * already stored in the same session, and afterwards stores setup data, comments, patient data,
 * categories and identifications. Action cross-references are collected by the file's UniqueId
 * during the walk and are translated into database IDs by UpdateActionRefs only after every
 * session is done. The static get* helpers read attributes with trimming, defaults and logging.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using System.Xml;
using System.IO;
using log4net;
using System.ServiceProcess;
using System.Text;
using System.ServiceModel;
using NOAHBSIntegServerDBCore;
using NoahSystemCS_SharedLib;



namespace NoahWebIntegration
{
    /// <summary>
    /// Keeps per-file import state: the parsed header, the user cache and the UniqueId maps that
    /// ImportPatient resets at the start of each call.
    /// </summary>
    public class NHAX_Import : IDisposable
    {
        /// <summary>
        /// Every read and write of users, patients, sessions, actions, categories and patient
        /// details goes through this callback.
        /// </summary>
        private IWebDatabaseCallback m_DatabaseCallback;
        /// <summary>
        /// Filled during the action walk, keyed by the file's UniqueId with the database action ID
        /// as value (0 when no action was stored or matched).
        /// </summary>
        private Dictionary<int, int> m_ActionID2UniqueID;
        /// <summary>
        /// Maps a source action's UniqueId to the UniqueIds it references, each listed once; these
        /// are still file IDs, not database IDs.
        /// </summary>
        private Dictionary<int, List<int>> m_ActionRefs;
        /// <summary>
        /// Reads blobs by offset from the import buffer; used only through ReadBlob.
        /// </summary>
        private BlobReaderBase reader;
        /// <summary>
        /// When true, ImportPatient rewrites PatientNo to the zero-padded database ID after the
        /// patient is stored.
        /// </summary>
        private bool bUseAutoNumbering;
        
        /// <summary>
        /// Initials-to-user-ID cache for getUserID; it lives as long as the instance and only ever
        /// holds positive IDs.
        /// </summary>
        private readonly SortedList<string, int> cachedUsers = new SortedList<string, int>();
        /// <summary>
        /// First culture tried by getDate, before the current culture and the invariant culture.
        /// </summary>
        private readonly System.Globalization.CultureInfo MyCultureInfo = new System.Globalization.CultureInfo("en-US");
        
        internal const Int64 MagicNumber = 0x00aabbccdd009988L;
        /// <summary>
        /// Header raw-deserialized from Data in the constructor; NHAx_ImportUserSection takes
        /// UserOffset from it.
        /// </summary>
        internal RootxSection rootsection;

        /// <summary>
        /// Raw import buffer; the constructor deserializes the header from it, and ImportPatient
        /// and GetImportPatientForResolve load the same bytes as XML.
        /// </summary>
        public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Builds the blob reader, stores the buffer and deserializes the header; any failure,
        /// including a null buffer, surfaces as one ArgumentException.
        /// </summary>
        public NHAX_Import(byte[] importData, IWebDatabaseCallback databaseCallback, bool bUseAutoNumbering)
        {
            // Whatever throws inside this block, including the explicit null check, is caught
            // below and replaced by the same ArgumentException, so callers see one error for every
            // kind of bad input.
            try
            {
                m_DatabaseCallback = databaseCallback;
                this.bUseAutoNumbering = bUseAutoNumbering;
                this.reader = new BlobReaderBase(importData);
                this.Data = importData;

                if (this.Data == null)
                    throw new ArgumentException("ErrorMessagesRes:tbInvalidImportFile");

                // Reinterprets the start of the buffer as a RootxSection structure; a buffer that
                // is too short or malformed throws here and is turned into the ArgumentException.
                this.rootsection = (RootxSection)Nha_utils.RawDeserialize(this.Data, typeof(RootxSection));
            }
            catch (System.Exception ex)
            {
                // The original exception is kept only in the log; the rethrown ArgumentException
                // carries just the resource-key message.
                log4net.l.log.ErrorFormat("Error importing Nhax file {0}", ex);
                throw new ArgumentException("ErrorMessagesRes:tbInvalidImportFile");
            }
        }

        /// <summary>
        /// Adds users from the file's user blob that are not yet in the database, matched only by
        /// Initials; existing users are never changed.
        /// </summary>
        public void NHAx_ImportUserSection()
        {
            NoahSystemCS_SharedLib.Noah4User[] users = m_DatabaseCallback.GetUsers();
            // The blob location comes from the header parsed in the constructor, so this method
            // relies on rootsection having been set.
            byte[] doc = ReadBlob(rootsection.UserOffset);
            
            //we got users
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // document.
            xmlDoc.XmlResolver = null;
         
            MemoryStream ms = new MemoryStream(doc);
            xmlDoc.Load(ms);

            // Relative to the document, so the root element must be Users; a different root gives
            // an empty list and no users are added.
            XmlNodeList nodeList = xmlDoc.SelectNodes("Users/User");
            if (nodeList != null)
            {
                foreach (XmlNode node in nodeList)
                {
                    // A missing Initials element yields "", which is then compared like any other
                    // value.
                    string s = getElementData(node, "Initials");

                    bool found = false;

                    // The existing list is fetched once before the loop, so it does not contain
                    // users added earlier in this loop; the comparison is exact and
                    // case-sensitive.
                    if (users != null)
                    {
                        foreach (NoahSystemCS_SharedLib.Noah4User u in users)
                        {
                            if (u.Initials == s)
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        NoahSystemCS_SharedLib.Noah4User user = new NoahSystemCS_SharedLib.Noah4User();
                        user.Initials = s;
                        user.Name = getElementData(node, "Name");
                        user.UserName = getElementData(node, "UserName");
                        // New users get fixed rights, ID 0, an empty password and inactive status;
                        // only Initials, Name and UserName come from the file.
                        user.Rights = 2;
                        user.ID = 0; //new user
                        user.UserActive = false;
                        user.Password = "";
                        user.CreateDate = DateTime.Now;
                       
                        m_DatabaseCallback.PutUser(user);
                    }

                }
            }

        }

        public void NHAx_ImportFinalize(bool SendEventDone=true)
        {
            return;
        }

        /// <summary>
        /// Fetches the whole user list on every call and returns the ID of the first user whose
        /// Initials match exactly, or 0 when none matches or the list is null.
        /// </summary>
        int GetUserFromUserInitials(string s)
        {
            
            NoahSystemCS_SharedLib.Noah4User[] users = m_DatabaseCallback.GetUsers();

            if (users != null)
            {
                foreach (Noah4User u in users)
                {
                    if (u.Initials == s)
                    {
                        return u.ID;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// For an attribute node, Value is the attribute's text.
        /// </summary>
        private static string getText(XmlNode objNode)
        {
            return objNode.Value;
        }

        /// <summary>
        /// Returns the attribute text, cut to MaxLength characters when MaxLength is not 0; a
        /// missing attribute yields null, or "" when bAllownull is false.
        /// </summary>
        private static string getAttributeData(XmlNode objNode, string AttributeName, bool bAllownull = true, int MaxLength = 0)
        {
            XmlNamedNodeMap attributes = objNode.Attributes;
            if (attributes != null)
            {
                XmlNode oNode = attributes.GetNamedItem(AttributeName);
                if (oNode != null)
                {
                    string sData = getText(oNode);
                    // MaxLength 0 means no limit; with MaxLength 3, the value "ABCDEFG" comes back
                    // as "ABC", while "AB" is returned unchanged.
                    if (MaxLength != 0)
                    {
                        if (!string.IsNullOrEmpty(sData))
                        {
                            if (sData.Length > MaxLength)
                            {
                                return sData.Substring(0, MaxLength);
                            }
                        }
                    }

                    return sData;
                }

            }
            // Reached only when the node has no attributes or lacks this one; an attribute that is
            // present but empty returns "" from the branch above.
            if (!bAllownull)
            {
                return "";
            }

            return null;
        }

        /// <summary>
        /// Shorthand that keeps null for a missing attribute and applies the length limit.
        /// </summary>
        private static string getAttributeData(System.Xml.XmlNode objNode, string AttributeName, int MaxLength)
        {
            return getAttributeData(objNode, AttributeName, true, MaxLength);
        }


        /// <summary>
        /// Evaluates ElementName as an XPath relative to objNode and returns the first match's
        /// InnerText; a missing element and an empty one both give "".
        /// </summary>
        private static string getElementData(System.Xml.XmlNode objNode, string ElementName)
        {
            XmlNode o = objNode.SelectSingleNode(ElementName);
            if (o != null)
            {
                return o.InnerText;
            }
            return ""; 
        }

        /// <summary>
        /// Decodes the child element's text as Base64; a missing, empty or whitespace-only element
        /// yields null, and text that is not valid Base64 throws FormatException.
        /// </summary>
        private static byte[] GetBlobData(System.Xml.XmlNode objNode, string ElementName)
        {
            string sData = getElementData(objNode, ElementName);
            if (!string.IsNullOrWhiteSpace(sData))
            {
                return System.Convert.FromBase64String(sData);
            }
            return null;
        }

        /// <summary>
        /// Same as GetBlobData but reads an attribute; callers use it as a fallback when the
        /// element form is absent.
        /// </summary>
        private static byte[] GetBlobDataAttribute(System.Xml.XmlNode objNode, string AttributeName)
        {
            string sData = getAttributeData(objNode, AttributeName);
            if (!string.IsNullOrWhiteSpace(sData))
            {
                return System.Convert.FromBase64String(sData);
            }
            return null;
        }

        /// <summary>
        /// Parses a date from an attribute (or from objNode itself when it is an attribute node)
        /// and never throws; a missing attribute or unparsable text yields DateTime.MinValue.
        /// </summary>
        private DateTime getDate(System.Xml.XmlNode objNode, string token, bool bDateOnly = false)
        {
            string sData = "Empty";
            DateTime d = DateTime.MinValue;
            try
            {
                // Lets callers pass an attribute node directly, in which case token is ignored.
                if (objNode.NodeType == XmlNodeType.Attribute)
                {
                    sData = objNode.Value;
                }
                else
                {
                    sData = getAttributeData(objNode, token);
                }
                if (sData != null)
                {
                    // trim it
                    char[] trimchars = { ' ', '\n', '\r' };
                    sData = sData.Trim(trimchars);

                    string[] formats = { 
                                       "yyyyMMddTHH:mm:ss", 
                                       "yyyyMMdd", 
                                       "dd.MM.yy", 
                                       "yyyyMMddTHH:mm:ss:fff",
                                       // 2012-07-24T09:21:54
                                       "yyyy-MM-ddTHH:mm:ss",
                                       // 2012-07-17
                                       "yyyy-MM-dd", 
                                       "yyyy-MM-ddTHH:mm:ss:fff",
                                       // 2012-09-25T07.45.01
                                       "yyyy-MM-ddTHH.mm.ss",
              };

                    // Tries the same format list with en-US, then the current culture, then the
                    // invariant culture; for example "20120724" matches "yyyyMMdd" in the first
                    // pass and gives midnight on that day.
                    if (!DateTime.TryParseExact(sData, formats, MyCultureInfo, System.Globalization.DateTimeStyles.None, out d))
                    {
                        if (!DateTime.TryParseExact(sData, formats, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out d))
                        {
                            // Unlike the two tries above, this throws on failure; the catch below
                            // logs it, and d is still DateTime.MinValue because the failed
                            // TryParseExact calls left it at its default.
                            d = DateTime.ParseExact(sData, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                        }
                    }
                    // A parsed date of 30 December 1899 is treated as no date and returned as
                    // DateTime.MinValue.
                    if (d.Year == 1899 && d.Month == 12 && d.Day == 30)
                    {
                        d = DateTime.MinValue;
                    }

                    // Session dates use this to drop the time, so 2012-07-24T09:21:54 becomes
                    // 2012-07-24 00:00:00.
                    if (bDateOnly)
                    {
                        d = d.Date;
                    }

                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed, so a bad date never stops an import; callers
                // cannot tell a failed parse from a missing value.
                log4net.l.log.DebugFormat("NHAX_Import.getDate: " + sData);
                log4net.l.log.ErrorFormat("NHAX_Import.getDate: " + ex);
                // swallow it on purpose!
            }
            return d;
        }

        /// <summary>
        /// Reads a flag: "true"/"t" and "false"/"f" in any case, otherwise an integer where any
        /// non-zero value is true; a missing or empty attribute gives def.
        /// </summary>
        private static bool getBoolean(System.Xml.XmlNode objNode, string token, bool def)
        {
            string sData = "";
            bool b = def;
            try
            {
                sData = getAttributeData(objNode, token);
                if (sData != null)
                {
                    // trim it
                    char[] trimchars = { ' ', '\n', '\r' };
                    sData = sData.Trim(trimchars);

                    switch (sData.ToLower(System.Globalization.CultureInfo.InvariantCulture))
                    {
                        case "false":
                        case "f": b = false;
                            break;
                        case "true":
                        case "t": b = true;
                            break;
                        default:
                            if (sData.Length > 0)
                            {
                                // For example "0" gives false and "2" gives true; text like "yes"
                                // is not a number, so short.Parse throws, the value is logged and
                                // the exception propagates to the caller.
                                b = 0 != short.Parse(sData);
                            }
                            break;
                    }
                }
            }
            catch
            {
                log4net.l.log.DebugFormat("Import exception in getBoolean() Element {0} had value {1}", token, sData);
                throw;
            }
            return b;
        }

        /// <summary>
        /// Parses a 16-bit integer attribute, returning def when it is missing or empty; "-5"
        /// parses, while "40000" overflows and the exception is logged and rethrown.
        /// </summary>
        private static Int16 getShort(System.Xml.XmlNode objNode, string token, Int16 def)
        {
            string sData = "Empty";
            Int16 sh = def;
            try
            {
                sData = getAttributeData(objNode, token);
                if (sData != null)
                {
                    // trim it
                    char[] trimchars = { ' ', '\n', '\r' };
                    sData = sData.Trim(trimchars);

                    if (sData.Length > 0)
                    {
                        if (sData.IndexOf('-')>0 )
                        {
                            sh = Int16.Parse(sData);
                        }
                        else
                        {
                            sh = Int16.Parse(sData);
                        }
                    }
                }
            }
            catch
            {
                log4net.l.log.DebugFormat("Import exception in getShort() Element {0} had value {1}", token, sData);
                throw;
            }
            return sh;
        }

        /// <summary>
        /// Parses a GUID attribute; a missing or blank attribute yields a newly generated GUID
        /// rather than an empty one, and malformed text is logged and rethrown.
        /// </summary>
        private static Guid getGuid(System.Xml.XmlNode objNode, string token)
        {
            string sData = "Empty";
            Guid g = Guid.NewGuid();

            try
            {
                sData = getAttributeData(objNode, token);
                if (sData != null)
                {
                    // trim it
                    char[] trimchars = { ' ', '\n', '\r' };
                    sData = sData.Trim(trimchars);

                    if (sData.Length > 0)
                    {
                        g = Guid.Parse(sData);
                    }
                }
            }
            catch
            {
                log4net.l.log.DebugFormat("Import exception in getGuid() Element {0} had value {1}", token, sData);
                throw;
            }
            return g;
        }

        /// <summary>
        /// Parses an int attribute with def for missing or empty text; non-numeric text is logged
        /// and the exception rethrown, which ends ImportPatient.
        /// </summary>
        private static int getInt(System.Xml.XmlNode objNode, string token, int def)
        {
            string sData = "Empty";
            int i = def;
            try
            {
                sData = getAttributeData(objNode, token);
                if (sData != null)
                {
                    // trim it
                    char[] trimchars = { ' ', '\n', '\r' };
                    sData = sData.Trim(trimchars);

                    if (sData.Length > 0)
                    {
                        i = int.Parse(sData);
                    }
                }
            }
            catch
            {
                log4net.l.log.DebugFormat("Import exception in getInt() Element {0} had value {1}", token, sData);
                throw;
            }
            return i;
        }

        /// <summary>
        /// Translates a file UniqueId into the stored action ID, returning 0 for an ID that was
        /// never recorded.
        /// </summary>
        private int LookUpActionID(int UniqueID)
        {
            
            int actionid;
            return m_ActionID2UniqueID.TryGetValue(UniqueID, out actionid) ? actionid : 0;
        }

        /// <summary>
        /// Writes the collected action references once all sessions are imported, so a reference to
        /// an action that appears later in the file still resolves.
        /// </summary>
        private void UpdateActionRefs()
        {
           if (m_ActionRefs.Count == 0)
               return;

            foreach (KeyValuePair<int, List<int>> kp in m_ActionRefs)
            {
                try
                {
                    int a = LookUpActionID(kp.Key);
                    List<int> refs = new List<int>();

                    foreach (int r in kp.Value)
                    {
                        // Example: entry 5 -> [7, 9, 12] where 7 maps to 301, 9 to 0 and 12 to 301
                        // gives refs [301]; unknown targets and targets that map to the same
                        // action are dropped.
                        int newrefid = LookUpActionID(r);

                        if (newrefid > 0)
                        {
                            if (!refs.Contains(newrefid))
                            {
                                refs.Add(newrefid);
                            }
                        }
                    }

                    // When no target resolves, nothing is written and any references already
                    // stored for the action stay as they are.
                    if (refs.Count > 0)
                    {
                        // Writes an empty set first and then the new one, so the stored references
                        // are replaced rather than added to.
                        m_DatabaseCallback.PutActionRefsForAction(a, new int[] { });
                        m_DatabaseCallback.PutActionRefsForAction(a, refs.ToArray());
                    }

                }
                catch (System.Exception ex)
                {
                    // Each entry has its own try, so a failure is logged and the remaining entries
                    // are still written.
                    log4net.l.log.ErrorFormat("PatientManagerServer.ImportExport.Nhax_import::UpdateActionRef: {0}", ex);

                }

            }

        }


        /// <summary>
        /// Records the UniqueIDRef child values of an action under its UniqueId, skipping blank
        /// entries and values already listed; refs "7", "7", "9" under UniqueId 5 give
        /// m_ActionRefs[5] = [7, 9].
        /// </summary>
        private void importActionRefs(XmlNode objNode, int UniqueID)
        {
            XmlNodeList referencedActions = objNode.SelectNodes("UniqueIDRef");

            if (referencedActions != null)
            {
                for (int refactloop = 0, refactcount = referencedActions.Count; refactloop < refactcount; refactloop++)
                {
                    XmlNode referencedAction = referencedActions.Item(refactloop);

                    if (referencedAction != null)
                    {
                        string sData = referencedAction.InnerText;
                        if (sData != null)
                        {
                            // trim it
                            char[] trimchars = { ' ', '\n', '\r', '\t' };
                            sData = sData.Trim(trimchars);
                            if (sData.Length > 0)
                            {

                                if (!m_ActionRefs.ContainsKey(UniqueID))
                                {
                                    m_ActionRefs.Add(UniqueID, new List<int>());
                                }
                            
                                // Non-numeric text throws FormatException here; nothing catches
                                // it, so it ends the import.
                                int r = int.Parse(sData);

                                if (!m_ActionRefs[UniqueID].Contains(r))
                                {
                                    m_ActionRefs[UniqueID].Add(r);
                                }
                            }
                        }
                    }
                }
            }


        }


        /// <summary>
        /// Resolves the attribute's initials to a user ID through the cache, falling back to a
        /// default user when the initials are missing or unknown.
        /// </summary>
        private int getUserID(XmlNode objNode, string elementname)
        {
            int UserID = 0;

            string sData = getAttributeData(objNode, elementname);
            if (sData != null)
            {
                // trim it
                char[] trimchars = { ' ', '\n', '\r' };
                sData = sData.Trim(trimchars);

                // Any exception from the lookup is swallowed, leaving UserID at 0 so the
                // default-user fallback below applies.
                try
                {
                    if (cachedUsers.ContainsKey(sData))
                    {
                        UserID = cachedUsers[sData];
                    }
                    else
                    {
                        UserID = GetUserFromUserInitials(sData);
                        // Only hits are cached, so unknown initials query the full user list again
                        // on every action that carries them.
                        if (UserID > 0)
                        {
                            cachedUsers.Add(sData, UserID);
                        }
                    }
                }
                catch 
                {
                }
            }

            if (UserID == 0)
            {
                try
                {
                    // The fallback is looked up on every call and is not cached.
                    UserID = GetUserFromUserInitials("ABC"); // use default user
                }
                catch
                {
                    // Fixed ID used only when the default-user lookup itself throws.
                    UserID = 8;
                }
            }

            return UserID;

        }

        /// <summary>
        /// Actions already stored in the session being imported; set per session in ImportPatient
        /// and cleared in its finally block.
        /// </summary>
        NoahSystemCS_SharedLib.Noah4Action[] SnapshotOfActionsForSession = null;
        /// <summary>
        /// Returns the first stored action in the current session whose metadata matches the
        /// incoming one, or null; blobs and IsArchived are not compared, so a match is reused even
        /// if its data differs.
        /// </summary>
        private NoahSystemCS_SharedLib.Noah4Action GetActionIfWeAlreadyHaveIt(NoahSystemCS_SharedLib.Noah4Action action)
        {
            if (SnapshotOfActionsForSession != null)
            {
                foreach (NoahSystemCS_SharedLib.Noah4Action act in SnapshotOfActionsForSession)
                {
                    // Starts as a match and is cleared by any differing field; dates are compared
                    // only down to the second.
                    bool found = true; // innocent until proven guilty
                    if (action.ModuleID != act.ModuleID) found = false;
                    if (!IsSameDateTimeEx(action.ActionGroup, act.ActionGroup)) found = false;
                    if (!IsSameDateTime(action.CreateDate, act.CreateDate)) found = false;
                    if (action.DataFmtExt != act.DataFmtExt) found = false;
                    if (action.DataFmtStd != act.DataFmtStd) found = false;
                    if (action.DataTypeCode != act.DataTypeCode) found = false;
                    if (action.Description != act.Description) found = false;
                    if (action.DeviceType != act.DeviceType) found = false;
                    if (!IsSameDateTime(action.LastModifiedDate, act.LastModifiedDate)) found = false;
                    if (action.Removed != act.Removed) found = false;
                    if (action.Hidden != act.Hidden) found = false;
                    if (action.UserID != act.UserID) found = false;


                    if (found)
                    {
                        return act;
                    }

                }
            }
            
            return null;
        }
        /// <summary>
        /// Compares calendar date and time to the second, ignoring milliseconds and Kind:
        /// 10:00:00.100 and 10:00:00.900 on the same day are equal.
        /// </summary>
        private static bool IsSameDateTime(DateTime a, DateTime b)
        {
            if (a.Year != b.Year) return false;
            if (a.Month != b.Month) return false;
            if (a.Day != b.Day) return false;
            if (a.Hour != b.Hour) return false;
            if (a.Minute != b.Minute) return false;
            if (a.Second != b.Second) return false;
            return true;
        }

        /// <summary>
        /// Like IsSameDateTime, but milliseconds also count when both values have a non-zero
        /// millisecond part.
        /// </summary>
        private static bool IsSameDateTimeEx(DateTime a, DateTime b)
        {
            if (a.Year != b.Year) return false;
            if (a.Month != b.Month) return false;
            if (a.Day != b.Day) return false;
            if (a.Hour != b.Hour) return false;
            if (a.Minute != b.Minute) return false;
            if (a.Second != b.Second) return false;
            // Example: .000 against .500 still matches because one side is zero, while .250
            // against .500 does not.
            if (a.Millisecond != 0 && b.Millisecond != 0)
            {
                if (a.Millisecond != b.Millisecond) return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the Patient element's attributes onto p; missing text fields become null, and a
        /// missing or unparsable date becomes DateTime.MinValue.
        /// </summary>
        void GetNoah4Patient(XmlNode patient, ref  NoahSystemCS_SharedLib.Noah4Patient p)
        {
            // Always use the current time when data is sent over the network.
            p.LastModifiedDate = DateTime.Now;
            // A missing PatientGUID attribute yields a fresh random GUID, see getGuid.
            p.PatientGUID = getGuid(patient, "PatientGUID");
            // UserID is resolved through getUserID, while CreatedBy keeps the raw initials text.
            p.UserID = getUserID(patient, "UserInitials");
            p.CreatedBy = getAttributeData(patient, "UserInitials");
            p.PatientNo = getAttributeData(patient, "PatientNo");

            // Defaults when the attribute is absent: active (1) and gender -1.
            p.ActivePatient = getShort(patient, "ActivePatient", 1);

            p.FirstName = getAttributeData(patient, "FirstName");
            p.LastName = getAttributeData(patient, "LastName");
            p.MiddleName = getAttributeData(patient, "MiddleName");
            p.Gender = getShort(patient, "Gender", -1);

            p.BirthDate = getDate(patient, "BirthDate");
            p.Address1 = getAttributeData(patient, "Address1");
            p.Address2 = getAttributeData(patient, "Address2");
            p.Address3 = getAttributeData(patient, "Address3");
            p.CreateDate = getDate(patient, "CreateDate");
            p.Zip = getAttributeData(patient, "Zip");
            p.City = getAttributeData(patient, "City");
            p.Province = getAttributeData(patient, "Province");
            p.Country = getAttributeData(patient, "Country");
            p.HomePhone = getAttributeData(patient, "HomePhone");
            p.WorkPhone = getAttributeData(patient, "WorkPhone");
            p.MobilePhone = getAttributeData(patient, "MobilePhone");
            p.Title = getAttributeData(patient, "Title");
            p.SSNumber = getAttributeData(patient, "SSNumber");
            p.Salutation = getAttributeData(patient, "Salutation");
            p.Referral = getAttributeData(patient, "Referral");
            p.Physician = getAttributeData(patient, "Physician");
            p.Other1 = getAttributeData(patient, "Other1");
            p.Other2 = getAttributeData(patient, "Other2");
            p.Insurance2 = getAttributeData(patient, "Insurance2");
            p.Insurance1 = getAttributeData(patient, "Insurance1");
            p.EMail = getAttributeData(patient, "EMail");
            p.BackEndSystemPatientId = getAttributeData(patient, "BackEndSystemPatientId");
        }

        /// <summary>
        /// Reads the patient from the XML without storing it; classifying it through
        /// GetPatientDirectory still queries the database by back-end system ID.
        /// </summary>
        public Noah4Patient GetImportPatientForResolve()
        {
            if (log4net.l.log.IsDebugEnabled)
            {
                log4net.l.log.DebugFormat("NHAX_Import.GetImportPatientForResolve: Enter");
            }

            m_ActionRefs = new Dictionary<int, List<int>>();
            m_ActionID2UniqueID = new Dictionary<int, int>();
            

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            // Loading from the raw stream lets XmlDocument pick the encoding from the byte order
            // mark or XML declaration.
            MemoryStream ms = new MemoryStream(Data);
            doc.Load(ms);

            Noah4PatientDirectory idirectory = GetPatientDirectory(doc);

            // The flag is set on the directory object, but only ImportPatient acts on it.
            idirectory.ForceUseThisPatientNo = m_DatabaseCallback.IsAutoNumberingEnabled;

            // patient - only one!

            XmlNode patientNode = doc.SelectSingleNode("Patient");

            NoahSystemCS_SharedLib.Noah4Patient p = null;

            if (patientNode != null)
            {
                p = new NoahSystemCS_SharedLib.Noah4Patient();
                GetNoah4Patient(patientNode, ref p);
            }

            if (log4net.l.log.IsDebugEnabled)
            {
                log4net.l.log.DebugFormat("NHAX_Import.GetImportPatientForResolve: Leave");
            }
            return p;
        }

        /// <summary>
        /// Appends every database user to m_Users, creating the collection on first use;
        /// ImportPatient calls it before the action walk so that m_Users.Find can see them.
        /// </summary>
        private void LoadUsers()
        {
            NoahSystemCS_SharedLib.Noah4User[] users = m_DatabaseCallback.GetUsers();
            if (m_Users == null)
            {
                m_Users = new Users();
            }
            foreach(Noah4User u in users)
            {
                m_Users.Add(u);
            }
        }
        Users m_Users=null;

        /// <summary>
        /// Imports the whole patient and returns its database ID, or -1 when the XML has no Patient
        /// element; mergeUpdateNew reports 0 for a new patient, 1 for a replace, 2 for a merge and
        /// -1 when none applied.
        /// </summary>
        public int ImportPatient(out int mergeUpdateNew)
        {
            // fill maps
            mergeUpdateNew = -1;
            int iret = -1;
            // Reset on every call so that UniqueIds from an earlier import do not leak into this
            // one.
            m_ActionRefs = new Dictionary<int, List<int>>();
            m_ActionID2UniqueID = new Dictionary<int, int>();

            if (log4net.l.log.IsDebugEnabled)
            {
                log4net.l.log.DebugFormat("NHAX_Import.ImportPatient: ");
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            // The bytes are decoded as UTF-8 (or by byte order mark) before the XML parser sees
            // them.
            using(StreamReader reader = new StreamReader(new MemoryStream(Data), Encoding.UTF8))
            {
                doc.Load(reader);
            }

            // Decides between New, Merge and Skip by looking the patient up through the back-end
            // system ID.
            Noah4PatientDirectory idirectory = GetPatientDirectory(doc);
            
            idirectory.ForceUseThisPatientNo = m_DatabaseCallback.IsAutoNumberingEnabled;

            // patient - only one!

            XmlNode patientNode = doc.SelectSingleNode("Patient");
            if (patientNode != null)
            {
                
                NoahSystemCS_SharedLib.Noah4Patient p = null;

                // Skip has no case, so p stays null and the check below throws
                // ApplicationException before anything is written.
                switch(idirectory.ImportOption)
                {
                    // No duplicates.
                    case NativeImportOptions.New:
                        p = new NoahSystemCS_SharedLib.Noah4Patient();
                        GetNoah4Patient(patientNode, ref p);
                        // New patient
                        p.ActivePatient = 1;

                        if(p.PatientGUID ==Guid.Empty)
                        {
                            p.PatientGUID = System.Guid.NewGuid();
                        }
                        
                        // Set from IsAutoNumberingEnabled above; PatientNo comes from the
                        // directory object, which was filled from the same Patient element.
                        if (idirectory.ForceUseThisPatientNo)
                        {
                            p.PatientNo = idirectory.PatientNo;
                        }

                        // PutNoah4Patient returns the stored ID, which every later row in this
                        // import uses as its patient ID.
                        p.ID = m_DatabaseCallback.PutNoah4Patient(p);
                        mergeUpdateNew = 0;
                        break;
                  
                    // Replace
                    case NativeImportOptions.Replace:
                        // With forcedid 0 nothing is deleted or written, p stays null and the
                        // check below throws.
                        if (idirectory.forcedid != 0)
                        {
                            //this is duplicate patient
                            m_DatabaseCallback.DeletePatient(idirectory.forcedid);
                            
                            p = new NoahSystemCS_SharedLib.Noah4Patient();
                            GetNoah4Patient(patientNode, ref p);
                            if (idirectory.ForceUseThisPatientNo)
                            {
                                p.PatientNo = idirectory.PatientNo;
                            }
                            p.ActivePatient = 1;
                            // The replacement keeps the GUID read from the file into the directory
                            // object, not the deleted row's GUID.
                            p.PatientGUID = idirectory.PatientGUID;
                            if(p.PatientGUID == Guid.Empty){
                                p.PatientGUID = System.Guid.NewGuid();
                            }
                            p.ID = m_DatabaseCallback.PutNoah4Patient(p);
                            mergeUpdateNew = 1;
                        }
                        break;

                    // Merge
                    case NativeImportOptions.Merge:
                        // Loads the stored patient, overlays the non-empty incoming values and
                        // writes it back under the same ID.
                        p = m_DatabaseCallback.GetNoah4Patient(idirectory.forcedid);
                        p = SetIncomingValues(p, idirectory);
                        
                        p.ID = m_DatabaseCallback.PutNoah4Patient(p);
                        mergeUpdateNew = 2;
                        break;
                }

                if (p == null)
                    throw new System.ApplicationException("Import error issue");

                iret = p.ID;
            
                // Example: ID 42 gives "0000042"; the patient is written a second time only when
                // PatientNo differs from that.
                if (bUseAutoNumbering)
                {
                    string sNumberedPatID = p.ID.ToString("D7");
                    if (string.IsNullOrEmpty(p.PatientNo) || p.PatientNo != sNumberedPatID)
                    {
                        p.PatientNo = sNumberedPatID;
                        m_DatabaseCallback.PutNoah4Patient(p);
                    }
                }

                LoadUsers();

                // sessions
                XmlNodeList sessions = patientNode.SelectNodes("Sessions/Session");
                if (sessions != null)
                {
                    foreach (XmlNode session in sessions)
                    {

                        NoahSystemCS_SharedLib.Noah4Session w = new NoahSystemCS_SharedLib.Noah4Session();
                        w.CreateDate = getDate(session, "CreateDate", true);
                        w.PatientID = p.ID;

                        // Sessions are keyed by patient and the date-only CreateDate, so several
                        // sessions from one day in the file land in the same stored session; a
                        // null result skips that session's actions.
                        NoahSystemCS_SharedLib.Noah4Session storedSession = m_DatabaseCallback.GetPutNoah4Session(w);
                        
                        if (storedSession != null)
                        {
                            // Taken once per session, so actions stored earlier in the same loop
                            // are not in it and two identical actions in one file are both stored.
                            SnapshotOfActionsForSession = m_DatabaseCallback.GetNoah4ActionsForSession(storedSession.ID);
                            
                            try
                            {
                              
                                XmlNodeList actions = session.SelectNodes("Action");
                                if (actions != null)
                                {
                                    foreach (XmlNode action in actions)
                                    {
                                        int UserID = getUserID(action, "UserInitials");


                                        NoahSystemCS_SharedLib.Noah4Action a = new NoahSystemCS_SharedLib.Noah4Action();
                                        a.CreateDate = getDate(action, "CreateDate");
                                        a.ModuleID = getInt(action, "ModuleId", 0);
                                        a.Description = getAttributeData(action, "Description");
                                        a.LastModifiedDate = getDate(action, "LastModifiedDate");
                                        a.DataTypeCode = getShort(action, "DataTypeCode", 0);
                                        a.DataFmtExt = getShort(action, "DataFmtCodePriv", 0);
                                        a.DataFmtStd = getShort(action, "DataFmtCodeStd", 0);
                                        a.DeviceType = getShort(action, "DevTypeCode", 0);

                                        a.ActionGroup = getDate(action, "ActionGroup");

                                        a.Hidden = getBoolean(action, "Hidden", false);
                                        a.Removed = getBoolean(action, "Removed", false);
                                        // The parsed IsArchived value is overwritten below, so
                                        // every imported action is stored with IsArchived false.
                                        a.IsArchived = getBoolean(action, "IsArchived", false);
                                        a.PublicBlob = GetBlobData(action, "PublicData");
                                        a.PrivateBlob = GetBlobData(action, "PrivateData");

                                        a.UserID = UserID;

                                        a.IsArchived = false;

                                        a.SessionID = storedSession.ID;

                                        // A matching action already in the session is reused and
                                        // not written again; its ID still feeds the UniqueId map.
                                        NoahSystemCS_SharedLib.Noah4Action myAction =  GetActionIfWeAlreadyHaveIt(a);
                                        if (myAction == null)
                                        {

                                            // With bAllownull false, a missing attribute gives ""
                                            // and the GUID lookup is skipped.
                                            string initials = getAttributeData(action, "UserInitials",false);
                                            if (initials != "")
                                            {
                                                // Relies on LoadUsers having run above.
                                                NoahSystemCS_SharedLib.Noah4User u =  m_Users.Find(initials);
                                                a.UserGUID = u.UserGUID;
                                            }

                                            myAction = m_DatabaseCallback.PutNoah4Action(a);
                                        }

                                        // An action that could not be stored maps to 0, which
                                        // UpdateActionRefs treats as unresolved.
                                        int actionid = (myAction != null) ? myAction.ID : 0;

                                        int uniqueID = getInt(action, "UniqueId", 0);
                                        if (uniqueID != 0)
                                        {
                                            // Dictionary.Add throws on a repeated key, so a
                                            // UniqueId appearing twice in the file ends the import
                                            // at that point.
                                            m_ActionID2UniqueID.Add(uniqueID, actionid);

                                            importActionRefs(action, uniqueID);
                                        }
                                    }


                                    continue;
                                }
                            }
                            finally
                            {
                                 // Cleared even when an action throws, so a later call never
                                 // compares against another session's actions.
                                 SnapshotOfActionsForSession = null;
                            }
                        }
          
                    }

                    // Runs after every session, then both maps are emptied.
                    UpdateActionRefs();
                    m_ActionID2UniqueID.Clear();
                    m_ActionRefs.Clear();

                    // Each setup row takes its blob from a SetupData child element, or from a
                    // SetupData attribute when the element is missing or blank.
                    XmlNodeList setups = patientNode.SelectNodes("PatientModuleSetupData");
                    if (setups != null)
                    {
                        foreach (XmlNode setup in setups)
                        {
                            NoahSystemCS_SharedLib.Noah4PatientModuleSetupData a = new Noah4PatientModuleSetupData();
                            a.PatientID = p.ID;
                            a.ModuleID = getInt(setup, "ModuleId", 0);
                            a.SetupData = GetBlobData(setup, "SetupData");
                            if (a.SetupData == null)
                            {
                                a.SetupData = GetBlobDataAttribute(setup, "SetupData");
                            }
                            m_DatabaseCallback.PutPatientModuleSetupData(a);
                        }
                    }
                    
                    XmlNodeList comments = patientNode.SelectNodes("PatientComments");
                    
                    if (comments != null)
                    {
                        foreach (XmlNode comment in comments)
                        {
                            NoahSystemCS_SharedLib.Noah4PatientComment c = new Noah4PatientComment();

                            c.PatientID = p.ID;
                            // Comment blobs use the same element-then-attribute lookup as setup
                            // data.
                            c.Format = getInt(comment, "Format", 0);

                            c.Comment = GetBlobData(comment, "Comment");
                            if (c.Comment == null)
                            {
                                c.Comment = GetBlobDataAttribute(comment, "Comment");
                            }

                            m_DatabaseCallback.PutPatientComment(c);
                        }
                    }

                    // data

                    XmlNodeList data = patientNode.SelectNodes("PatientData");

                    if (data != null)
                    {
                        foreach (XmlNode dat in data)
                        {
                            NoahSystemCS_SharedLib.Noah4PatientData d = new NoahSystemCS_SharedLib.Noah4PatientData();

                            d.PatientID = p.ID;
                            d.DataType =  getInt(dat, "DataType", 0);

                            // Patient data blobs use the same element-then-attribute lookup.
                            d.Data = GetBlobData(dat, "Data");
                            if (d.Data == null)
                            {
                                d.Data = GetBlobDataAttribute(dat, "Data");
                            }

                            m_DatabaseCallback.PutPatientData(d);
                        }
                    }

                    // categories

                    XmlNodeList cats = patientNode.SelectNodes("PatientCategories");
                    if (cats != null)
                    {
                        foreach (XmlNode cat in cats)
                        {
                            NoahSystemCS_SharedLib.Noah4Category c = new NoahSystemCS_SharedLib.Noah4Category();

                            c.Name = getAttributeData(cat, "Name");
                            c.Color = getAttributeData(cat, "Color");
                            c.Order = getInt(cat, "Order", 0);
                            // A positive result is used directly as the category ID; otherwise the
                            // category is looked up by exact Name below, and with no match the
                            // patient gets no reference.
                            int catid = m_DatabaseCallback.PutCategory(c);
                            if (catid > 0)
                            {
                                NoahSystemCS_SharedLib.Noah4CategoryReference r = new Noah4CategoryReference();
                                r.CategoryId = catid;
                                r.PatientId = p.ID;
                                m_DatabaseCallback.PutCategoryReference(r);
                            }
                            else
                            {
                                // lookup name in cats and use that as the CategoryID - if possible
                                Noah4Category[] currcats = m_DatabaseCallback.GetCategories();
                                if (currcats != null)
                                {
                                    foreach (Noah4Category  currcat in currcats)
                                    {
                                        if (currcat.Name == c.Name)
                                        {
                                            Noah4CategoryReference r = new Noah4CategoryReference();
                                            r.CategoryId = currcat.id;
                                            r.PatientId = p.ID;
                                            m_DatabaseCallback.PutCategoryReference(r);
                                            // Only the first category with that name is
                                            // referenced.
                                            break;
                                        }
                                    }
                                }
                            }


                        }
                    }
                        
                    // identifications
                        
                    XmlNodeList ids = patientNode.SelectNodes("PatientIdentification");

                    if (ids != null)
                    {
                        foreach (XmlNode id in ids)
                        {
                            // Each identification row is written as read; IdentificationData stays
                            // null when the attribute is missing.
                            NoahSystemCS_SharedLib.Noah4PatientIdentification o = new NoahSystemCS_SharedLib.Noah4PatientIdentification();
                            o.PatientID = p.ID;
                            o.ManufactureID =  getInt(id, "ManufactureID", 0);
                            o.IdentificationData = getAttributeData(id, "IdentificationData");
                            m_DatabaseCallback.PutPatientIdentification(o);
                        }
                    }
                }
                        
                    
                
            }

            // The patient ID stored above, or -1 when the file has no Patient element.
            return iret;
        }
                
        /// <summary>
        /// Copies incoming values onto the stored patient and returns that same object; empty
        /// strings and DateTime.MinValue dates keep the stored value, and Gender, ActivePatient,
        /// PatientGUID, UserID and BackEndSystemPatientId are left unchanged.
        /// </summary>
        private NoahSystemCS_SharedLib.Noah4Patient SetIncomingValues(NoahSystemCS_SharedLib.Noah4Patient noah4Patient, Noah4PatientDirectory iDirectory)
        {
            NoahSystemCS_SharedLib.Noah4Patient  dbpatient = noah4Patient;

            // The merged record is always stamped with the current time, whatever the file says.
            dbpatient.LastModifiedDate = DateTime.Now;            
            
            
            if (!String.IsNullOrEmpty(iDirectory.FirstName) && noah4Patient.FirstName != iDirectory.FirstName)
            {
                dbpatient.FirstName = iDirectory.FirstName;
            }

            if (!String.IsNullOrEmpty(iDirectory.LastName) && noah4Patient.LastName != iDirectory.LastName)
            {
                dbpatient.LastName = iDirectory.LastName;
            }

            if (!String.IsNullOrEmpty(iDirectory.Address1) && noah4Patient.LastName != iDirectory.Address1)
            {
                dbpatient.Address1 = iDirectory.Address1;
            }

            if (!String.IsNullOrEmpty(iDirectory.CreatedBy) && noah4Patient.CreatedBy != iDirectory.CreatedBy)
            {
                dbpatient.CreatedBy = iDirectory.CreatedBy;
            }

            if (!String.IsNullOrEmpty(iDirectory.PatientNo) && noah4Patient.PatientNo != iDirectory.PatientNo)
            {
                dbpatient.PatientNo = iDirectory.PatientNo;
            }

            if (!String.IsNullOrEmpty(iDirectory.MiddleName) && noah4Patient.MiddleName != iDirectory.MiddleName)
            {
                dbpatient.MiddleName = iDirectory.MiddleName;
            }

            // getDate returns MinValue for a missing or unreadable date, so such dates never
            // overwrite stored ones.
            if (iDirectory.BirthDate != DateTime.MinValue && noah4Patient.BirthDate != iDirectory.BirthDate)
            {
                dbpatient.BirthDate = iDirectory.BirthDate;
            }

            if (!String.IsNullOrEmpty(iDirectory.Address1) && noah4Patient.Address1 != iDirectory.Address1)
            {
                dbpatient.Address1 = iDirectory.Address1;
            }

            if (!String.IsNullOrEmpty(iDirectory.Address2) && noah4Patient.Address2 != iDirectory.Address2)
            {
                dbpatient.Address2 = iDirectory.Address2;
            }

            if (!String.IsNullOrEmpty(iDirectory.Address3) && noah4Patient.Address3 != iDirectory.Address3)
            {
                dbpatient.Address3 = iDirectory.Address3;
            }

            if (iDirectory.CreateDate != DateTime.MinValue && noah4Patient.CreateDate != iDirectory.CreateDate)
            {
                dbpatient.CreateDate = iDirectory.CreateDate;
            }

            if (!String.IsNullOrEmpty(iDirectory.Zip) && noah4Patient.Zip != iDirectory.Zip)
            {
                dbpatient.Zip = iDirectory.Zip;
            }

            if (!String.IsNullOrEmpty(iDirectory.City) && noah4Patient.City != iDirectory.City)
            {
                dbpatient.City = iDirectory.City;
            }

            if (!String.IsNullOrEmpty(iDirectory.Province) && noah4Patient.Province != iDirectory.Province)
            {
                dbpatient.Province = iDirectory.Province;
            }

            if (!String.IsNullOrEmpty(iDirectory.Country) && noah4Patient.Country != iDirectory.Country)
            {
                dbpatient.Country = iDirectory.Country;
            }

            if (!String.IsNullOrEmpty(iDirectory.HomePhone) && noah4Patient.HomePhone != iDirectory.HomePhone)
            {
                dbpatient.HomePhone = iDirectory.HomePhone;
            }            

            if (!String.IsNullOrEmpty(iDirectory.WorkPhone) && noah4Patient.WorkPhone != iDirectory.WorkPhone)
            {
                dbpatient.WorkPhone = iDirectory.WorkPhone;
            }

            if (!String.IsNullOrEmpty(iDirectory.MobilePhone) && noah4Patient.MobilePhone != iDirectory.MobilePhone)
            {
                dbpatient.MobilePhone = iDirectory.MobilePhone;
            }

            if (!String.IsNullOrEmpty(iDirectory.Title) && noah4Patient.Title != iDirectory.Title)
            {
                dbpatient.Title = iDirectory.Title;
            }            
              

            if (!String.IsNullOrEmpty(iDirectory.SSNumber) && noah4Patient.SSNumber != iDirectory.SSNumber)
            {
                dbpatient.SSNumber = iDirectory.SSNumber;
            }

            if (!String.IsNullOrEmpty(iDirectory.Salutation) && noah4Patient.Salutation != iDirectory.Salutation)
            {
                dbpatient.Salutation = iDirectory.Salutation;
            }

            if (!String.IsNullOrEmpty(iDirectory.Referral) && noah4Patient.Referral != iDirectory.Referral)
            {
                dbpatient.Referral = iDirectory.Referral;
            }

            if (!String.IsNullOrEmpty(iDirectory.Physician) && noah4Patient.Physician != iDirectory.Physician)
            {
                dbpatient.Physician = iDirectory.Physician;
            }

            if (!String.IsNullOrEmpty(iDirectory.Other1) && noah4Patient.Other1 != iDirectory.Other1)
            {
                dbpatient.Other1 = iDirectory.Other1;
            }

            if (!String.IsNullOrEmpty(iDirectory.Other2) && noah4Patient.Other2 != iDirectory.Other2)
            {
                dbpatient.Other2 = iDirectory.Other2;
            }

            if (!String.IsNullOrEmpty(iDirectory.Insurance1) && noah4Patient.Insurance1 != iDirectory.Insurance1)
            {
                dbpatient.Insurance1 = iDirectory.Insurance1;
            }

            if (!String.IsNullOrEmpty(iDirectory.Insurance2) && noah4Patient.Insurance2 != iDirectory.Insurance2)
            {
                dbpatient.Insurance2 = iDirectory.Insurance2;
            }

            if (!String.IsNullOrEmpty(iDirectory.EMail) && noah4Patient.EMail != iDirectory.EMail)
            {
                dbpatient.EMail = iDirectory.EMail;
            }

            return dbpatient;
            
        }

        

        /// <summary>
        /// Reads the Patient element into a Noah4PatientDirectory and chooses the import option
        /// from a lookup by BackEndSystemPatientId; returns null when there is no Patient element.
        /// </summary>
        public Noah4PatientDirectory GetPatientDirectory(XmlDocument document)
        {
            Noah4PatientDirectory p = null;

            XmlNode patientNode = document.SelectSingleNode("Patient");
            if (patientNode != null)
            {
                NoahSystemCS_SharedLib.Noah4Patient iPatient = null;
                // Both variables point to the same object, so GetNoah4Patient fills the
                // directory's patient fields through the base-typed reference.
                iPatient = p = new Noah4PatientDirectory();
                GetNoah4Patient(patientNode, ref iPatient);


                int patid = m_DatabaseCallback.GetPatientIdByBackEndSystemPatientId(iPatient.BackEndSystemPatientId);
                // The callback returns -2 when the back-end ID matches several patients; the
                // import is then marked Skip, which makes ImportPatient throw.
                if (patid == -2)
                {
                    log4net.l.log.ErrorFormat("NHAX_Import.GetPatientDirectory: The import was skipped - More then one patient has the same Bespid in the Noah Db");
                    p.ImportOption = NativeImportOptions.Skip;
                }
                else if (patid > 0)
                {   
                   // A single match gives Merge, and forcedid carries the stored patient's ID for
                   // ImportPatient.
                   p.ImportOption = NativeImportOptions.Merge;
                   p.forcedid = patid;
                }             
                else
                {
                    // Every other result, including 0 or -1, means no stored patient matched and a
                    // new one is created.
                    p.ImportOption = NativeImportOptions.New;                    
                }

            }

            return p;
        }

        /// <summary>
        /// Delegates to the blob reader built over the same buffer in the constructor.
        /// </summary>
        internal byte[] ReadBlob(long offset)
        {
            return reader.ReadBlob(offset);
        }

        public void Dispose()
        {

        }


 
    }
}
