/*
 * Holds static lookup tables that tie data type names to codes and codes to their XML prefix,
 * namespace and private section name, plus a table of schema files per namespace and version.
 * UpdateWSIConfigFile copies the installed WSI configuration file, found through
 * InstalledWSIConfigFile, to the shared location given by WSIConfigFile, under a lock.
 * GetWsiLevelAttribute reads the conformance level from an XML document, and
 * WebEngine.ValidateImportData uses that level to pick, for each namespace in schemadefs, the
 * highest schema version not above it. ConvertData hands conversion straight to
 * ServerActionConverter.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using HIMSA.Noah.CommonUtil;
using NOAHBSIntegServerDBCore;
using System.Xml.Schema;
using CoreHelper;


namespace NoahWebIntegration
{
    using NoahSystemCS_SharedLib;

    // Deal with limited things such as mapping data type code to blob names
    public class Utility
    {
        /// <summary>
        /// Matches the highest version key, 5, in both schemadefs tables.
        /// </summary>
        public static readonly int NoahWSIConformanceLevel = 5;

        /// <summary>
        /// Names of data that come in a left and right pair list both codes, e.g.
        /// "HearingInstrumentSelection" gives 129 and 130, which DatatypeCode2AllInfo names as the
        /// Left and Right variants; single-sided data lists one code.
        /// </summary>
        public static Dictionary<String, List<int>> DatatypeName2DatatypeCodeMapping = new Dictionary<string, List<int>>()
        {
            { "Audiogram", new List<int>(){1}}, // kept for historical reasons only (reading only)
            { "HearingInstrumentSelection", new List<int>(){129, 130}},
            { "HearingInstrumentFitting", new List<int>(){131, 132}},
            { "RemoteControlSelection", new List<int>(){133}},
            { "ImpedanceLeft", new List<int>(){15, 16}}, // kept for historical reasons only (reading only)
            { "REM", new List<int>(){3, 4}},             // kept for historical reasons only (reading only)
            { "HIT", new List<int>(){5, 6}},             // kept for historical reasons only (reading only)
            { "Tinnitus", new List<int>(){270}},         // kept for historical reasons only (reading only)
            { "AudiogramMetadata", new List<int>(){269}},// kept for historical reasons only (reading only)
            { "CochlearImplantSoundProcessorSelection", new List<int>(){264, 265}},
            { "JournalData", new List<int>(){256}},
            { "NotificationAction", new List<int> {303}},
            { "ScanMetaData", new List<int> {263}}
        };

        /// <summary>
        /// Describes one data type code: its type name, the XML prefix and namespace URI of its
        /// public blob, and the name of its private data section.
        /// </summary>
        public class PublicBlobInfo
        {
            public String TypeOfData { get; set; }
            public String prefix { get; set; }
            public String httpnamespace { get; set; }
            public String privatedatasectionname { get; set; }
        }

        /// <summary>
        /// Left and right codes of one kind share prefix, namespace and private section name and
        /// differ only in TypeOfData; e.g. 131 and 132 both use prefix "fit" and
        /// "PrivateFittingData".
        /// </summary>
        public static readonly Dictionary<int, PublicBlobInfo> DatatypeCode2AllInfo = new Dictionary<int, PublicBlobInfo>
        {
            {1, new PublicBlobInfo {TypeOfData = "Audiogram", prefix = "aud", httpnamespace = "http://www.himsa.com/Measurement/Audiogram", privatedatasectionname = "PrivateAudiogramData"}}, // kept for historical reasons only (reading only)
            {3, new PublicBlobInfo {TypeOfData = "REMLeft", prefix = "rem", httpnamespace = "http://www.himsa.com/Measurement/RealEar", privatedatasectionname = "PrivateREM"}}, // kept for historical reasons only (reading only)
            {4, new PublicBlobInfo {TypeOfData = "REMRight", prefix = "rem", httpnamespace = "http://www.himsa.com/Measurement/RealEar", privatedatasectionname = "PrivateREM"}}, // kept for historical reasons only (reading only)
            {5, new PublicBlobInfo {TypeOfData = "HITLeft", prefix = "hit", httpnamespace = "http://www.himsa.com/Measurement/HearingInstrumentTest", privatedatasectionname = "PrivateHIT"}}, // kept for historical reasons only (reading only)
            {6, new PublicBlobInfo {TypeOfData = "HITRight", prefix = "hit", httpnamespace = "http://www.himsa.com/Measurement/HearingInstrumentTest", privatedatasectionname = "PrivateHIT"}}, // kept for historical reasons only (reading only)
            {15, new PublicBlobInfo {TypeOfData = "ImpedanceLeft", prefix = "imp", httpnamespace = "http://www.himsa.com/Measurement/Impedance", privatedatasectionname = "PrivateImpedanceData"}}, // kept for historical reasons only (reading only)
            {16, new PublicBlobInfo {TypeOfData = "ImpedanceRight", prefix = "imp", httpnamespace = "http://www.himsa.com/Measurement/Impedance", privatedatasectionname = "PrivateImpedanceData"}}, // kept for historical reasons only (reading only)
            {129, new PublicBlobInfo {TypeOfData = "HearingInstrumentSelectionLeft", prefix = "his", httpnamespace = "http://www.himsa.com/Instrument/Selection", privatedatasectionname = "PrivateSelectionData"}},
            {130, new PublicBlobInfo {TypeOfData = "HearingInstrumentSelectionRight", prefix = "his", httpnamespace = "http://www.himsa.com/Instrument/Selection", privatedatasectionname = "PrivateSelectionData"}},
            {131, new PublicBlobInfo {TypeOfData = "HearingInstrumentFittingLeft", prefix = "fit", httpnamespace = "http://www.himsa.com/Instrument/Fitting", privatedatasectionname = "PrivateFittingData"}},
            {132, new PublicBlobInfo {TypeOfData = "HearingInstrumentFittingRight", prefix = "fit", httpnamespace = "http://www.himsa.com/Instrument/Fitting", privatedatasectionname = "PrivateFittingData"}},
            {133, new PublicBlobInfo {TypeOfData = "RemoteControlSelection", prefix = "rc", httpnamespace = "http://www.himsa.com/Instrument/RemoteControl", privatedatasectionname = "PrivateSelectionData"}},
            {263, new PublicBlobInfo {TypeOfData = "ScanMetaData", prefix = "smd", httpnamespace = "http://www.himsa.com/Scan/ScanMetaData", privatedatasectionname = "PrivateScanMetaDataStandardData"}},
            {264, new PublicBlobInfo {TypeOfData = "CochlearImplantSoundProcessorSelectionLeft", prefix = "cis", httpnamespace = "http://www.himsa.com/CochlearImplantSoundProcessorSelection/500", privatedatasectionname = "PrivateCochlearImplantSoundProcessorSelectionData"}},
            {265, new PublicBlobInfo {TypeOfData = "CochlearImplantSoundProcessorSelectionRight", prefix = "cis", httpnamespace = "http://www.himsa.com/CochlearImplantSoundProcessorSelection/500", privatedatasectionname = "PrivateCochlearImplantSoundProcessorSelectionData"}},
            {256, new PublicBlobInfo {TypeOfData = "JournalData", prefix = "jou", httpnamespace = "http://www.himsa.com/other/Journal/500", privatedatasectionname = "PrivateJournalData"}},
            {269, new PublicBlobInfo {TypeOfData = "AudiogramMetadata", prefix = "amd", httpnamespace = "http://www.himsa.com/Measurement/AudiogramMetadata/500", privatedatasectionname = "PrivateAudiogramMetadataData"}}, // kept for historical reasons only (reading only)
            {270, new PublicBlobInfo {TypeOfData = "Tinnitus", prefix = "tin", httpnamespace = "http://www.himsa.com/measurement/Tinnitus/500", privatedatasectionname = "PrivateTinnitusData"}}, // kept for historical reasons only (reading only)
            {303, new PublicBlobInfo {TypeOfData = "NotificationAction", prefix = "nta", httpnamespace = "http://www.himsa.com/AlertDashboard/Notification/500", privatedatasectionname = "PrivateNotificationActionData"}},
        };

        // objects used to lock when doing file operations
        private static readonly Object UpdateWSIConfigFileLock = new Object();

        /// <summary>
        /// dict where key = namspace, and value is a sorted dict, with
        /// key = patientexport version <== is the same as HIMSADxv#-1
        ///value is a path to the schema filoe relative to the installed schema directory
        /// </summary>
        internal static readonly Dictionary<String, SortedDictionary<int, String>> schemadefs = new Dictionary<string, SortedDictionary<int, string>>()
        {
            {"http://www.privevex.com/XMLWrapper/XMLWrapper" , new SortedDictionary<int, string>()
                {
                    { 1, @"WSI\NoahDataExchangeV1-1.xsd"},
                    { 2, @"WSI\NoahDataExchangeV2-1.xsd"},
                    { 3, @"WSI\NoahDataExchangeV3-1.xsd"},
                    { 4, @"WSI\NoahDataExchangeV4-1.xsd"},
                    { 5, @"WSI\NoahDataExchangeV5-1.xsd"}
                }
            },
            { "http://www.privevex.com/PatientExport/PatientExport" , new SortedDictionary<int, string>()
                {
                    { 1, @"WSI\PatientExportV1-1.xsd"},
                    { 2, @"WSI\PatientExportV2-1.xsd"},
                    { 3, @"WSI\PatientExportV3-1.xsd"},
                    { 4, @"WSI\PatientExportV4-1.xsd"},
                    { 5, @"WSI\PatientExportV5-1.xsd"}
                }
            }
        };


        /// <summary>
        /// Adds no checks of its own; the result is whatever ServerActionConverter.Convert returns
        /// for the code, the two format values and the data.
        /// </summary>
        public static byte[] ConvertData(short datatypecode, short fromFmt, short toFmt, byte[] data)
        {

            return ServerActionConverter.Convert(datatypecode, fromFmt, toFmt, data);
        }

        /// <summary>
        /// This function copies the default config file to Noah's agreed upon place if one does not exist.
        /// </summary>
        internal static bool UpdateWSIConfigFile()
        {
            // Serializes callers so that two threads cannot both see the destination missing and
            // both copy; File.Copy without overwrite throws IOException when the target already
            // exists.
            lock (UpdateWSIConfigFileLock)
            {
                string destFile = WSIConfigFile;
                // An existing file is kept as it is, with no comparison to the installed one, so a
                // local copy is never overwritten here.
                if (File.Exists(destFile)) return true;
                // Can be null when the registry key or InstallPath value is missing;
                // File.Exists(null) returns false, so that case takes the warning branch.
                string sourceFile = InstalledWSIConfigFile;
                if (!File.Exists(sourceFile))
                {
                    NoahLog.l.WarnFormat("Default WSI configuration file NOT FOUND : {0}", sourceFile);
                    return false;
                }
                try
                {
                    // Also fails, for example with DirectoryNotFoundException, when the
                    // ConfigFiles folder does not exist; every such error is logged below and
                    // reported as false.
                    File.Copy(sourceFile, destFile); // if any problems just catch them
                    return true;
                }
                catch (Exception ex)
                {
                    NoahLog.l.Error("Copying WSI configuration", ex);
                }
                // Reached only when the copy threw.
                return false;
            }
        }

        internal static String WSIConfigFile
        {
            get
            {
                // Appends ".config" to the full file name of the executing assembly, so
                // "Example.dll" gives "Example.dll.config".
                string filename = Path.GetFileName(Assembly.GetExecutingAssembly().Location) + ".config";
                // CommonApplicationData is the all-users application data folder, so every user
                // and service on the machine resolves the same path.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"HIMSA\Noah\ConfigFiles");
                return Path.Combine(directory, filename);
            }
        }

        internal static String InstalledWSIConfigFile
        {
            get
            {
                try
                {
                    // Opens the 32-bit registry view explicitly, so a 64-bit process reads the
                    // same key that a 32-bit installer writes; OpenSubKey returns null when the
                    // key is absent, which is checked next.
                    using (RegistryKey noahKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\HIMSA\Installationinfo\Noah\v4"))
                    {
                        if (noahKey32 != null)
                        {
                            // The as-cast gives null when the value is missing or not a string,
                            // and blank paths are rejected as well.
                            string installdir = noahKey32.GetValue("InstallPath") as string;
                            if (!string.IsNullOrWhiteSpace(installdir))
                            {
                                // Uses the same file name as WSIConfigFile, so the copy keeps its
                                // name and only changes folder.
                                string filename = Path.GetFileName(Assembly.GetExecutingAssembly().Location) + ".config";
                                return Path.Combine(installdir, filename);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Registry failures such as access errors are logged and handled like a
                    // missing installation, returning null.
                    NoahLog.l.Error("Utility.InstalledWSIConfigFile: ", ex);
                }
                return null;
            }
        }

        internal static int GetWsiLevelAttribute(XmlDocument doc)
        {
            // Level 1, the oldest schema version, is the default when the attribute is absent or
            // unreadable.
            int retval = 1;
            // The XPath selects the attribute only on the document's root element, not on nested
            // elements.
            XmlNode node = doc.SelectSingleNode("/*/@WSIConformanceLevel");
            if (node != null)
            {
                // TryParse sets retval to 0 on failure, so it must be reset; "abc" gives 0 and
                // then 1. Numbers such as "0" or "-3" parse and are returned as they are.
                if (!Int32.TryParse(node.Value, out retval))
                {
                    retval = 1;
                    if (NoahLog.l.IsDebugEnabled)
                    {
                        NoahLog.l.DebugFormat("Utility.GetWsiLevelAttribute: Unable to parse WSIConformanceLevel", node.Value);
                    }
                }
            }
            // No upper bound is applied: a level of 7 is returned as 7, and WebEngine then picks
            // version 5, the highest key not above it; a level of 0 matches no entry, so no schema
            // is added for that namespace.
            return retval;
        }
    }
}
