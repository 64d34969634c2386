using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using NoahWebIntegration;

namespace NOAHBSIntegServerDBCore
{
    /// <summary>
    /// Preference ids of the settings kept in the store. Id 4 holds the inbox keep period in days.
    /// </summary>
    public enum ConfigurationType
    {
        ConfigurationSettings = 1,
        ImportConfigurationSettings = 2,
        EmailConfigurationSettings = 3,
        ExportConfigurationSettings = 5,
        PatientRecordTransferSettings = 6,
        CustomMetaDataAppInfo = 7
    }

    public enum BindingTypes
    {
        BasicHttpBinding
    }

    public enum HostNameComparisonModeEnum
    {
        StrongWildcard,
        Exact,
        WeakWildcard
    }

    public enum MessageEncodingEnum
    {
        Text,
        Mtom
    }

    public enum TranferModeEnum
    {
        Buffered,
        Streamed,
        StreamedRequest,
        StreamedResponse
    }

    /// <summary>
    /// The web-service settings: site, back-end host, conformance level, the endpoints that the
    /// transmitter sends to and the address that the NOAHBSWeb service listens on.
    /// </summary>
    public class ConfigurationSettings
    {
        public string NoahSiteIdentification = Environment.MachineName;
        public string BackEndWebServiceName = "localhost";
        public int WSIConformanceLevel = 1;
        public bool ForceFormat500;
        public string ServiceAddress = "http://localhost:8000/NoahBSWeb";
        public List<ConfigurationSettingsEndPoint> ClientEndpoints = new List<ConfigurationSettingsEndPoint>();
    }

    public class ConfigurationSettingsEndPoint
    {
        public string EndPointConfigurationName;
        public string Address;
        public BindingTypes Binding;
        public List<ConfigurationSettingsBinding> BindingConfiguration = new List<ConfigurationSettingsBinding>();
    }

    public class ConfigurationSettingsBinding
    {
        public string BindingName;
        [XmlIgnore] public TimeSpan CloseTimeout;
        [XmlIgnore] public TimeSpan OpenTimeout;
        [XmlIgnore] public TimeSpan ReceiveTimeout;
        [XmlIgnore] public TimeSpan SendTimeout;
        public bool UseCookies;
        public bool BypassProxyOnLocal;
        public HostNameComparisonModeEnum HostNameComparisonMode;
        public int MaxBufferSize;
        public long MaxBufferPoolSize;
        public long MaxReceivedMessageSize;
        public MessageEncodingEnum MessageEncoding;
        public string TextEncoding;
        public TranferModeEnum TranferMode;
        public bool UseDefaultWebProxy;

        // XmlSerializer writes no TimeSpan value, so the timeouts travel as xs:duration text.
        [XmlElement("CloseTimeout")] public string CloseTimeoutText { get { return XmlConvert.ToString(CloseTimeout); } set { CloseTimeout = XmlConvert.ToTimeSpan(value); } }
        [XmlElement("OpenTimeout")] public string OpenTimeoutText { get { return XmlConvert.ToString(OpenTimeout); } set { OpenTimeout = XmlConvert.ToTimeSpan(value); } }
        [XmlElement("ReceiveTimeout")] public string ReceiveTimeoutText { get { return XmlConvert.ToString(ReceiveTimeout); } set { ReceiveTimeout = XmlConvert.ToTimeSpan(value); } }
        [XmlElement("SendTimeout")] public string SendTimeoutText { get { return XmlConvert.ToString(SendTimeout); } set { SendTimeout = XmlConvert.ToTimeSpan(value); } }
    }

    public class ImportConfigurationSettings
    {
        public bool AlwaysPromptForImport;
        public bool ImportAt100;
    }

    public class EmailConfigurationSettings
    {
        public string EMailServer;
        public string EMailServerPort;
        public string EMailSender;
        public string[] Emails = new string[0];
        /// <summary>Hours that must pass after an e-mail before the next one is sent.</summary>
        public string EMailConsecurtiveSend;
    }

    public class PatientRecordTransferSettings
    {
        public string ServiceAddress = "http://localhost:8000/NoahPatientRecordTransfer";
    }

    /// <summary>
    /// What the host may export and when queued actions are sent.
    /// </summary>
    public class ExportConfigurationSettings
    {
        public bool EnablePatientExport = true;
        public bool EnableAutomaticExport = true;
        public bool EnableManuelExport = true;
        public string DefaultBusinessSystemUserID = string.Empty;
        public int[] DataTypes = Utility.DatatypeCode2AllInfo.Keys.ToArray();
        [XmlIgnore] public TimeSpan AutotransmitActionsAfter = TimeSpan.FromSeconds(30);

        [XmlElement("AutotransmitActionsAfter")]
        public string AutotransmitActionsAfterText { get { return XmlConvert.ToString(AutotransmitActionsAfter); } set { AutotransmitActionsAfter = XmlConvert.ToTimeSpan(value); } }

        /// <summary>
        /// The configured data types that a document of the given conformance level may carry:
        /// the data types of the format-500 namespaces only from level 4, where DataFormat is written.
        /// </summary>
        public List<int> ValidDataTypes(int level)
        {
            return DataTypes.Where(code => Utility.DatatypeCode2AllInfo.ContainsKey(code) &&
                (level > 3 || !Utility.DatatypeCode2AllInfo[code].httpnamespace.EndsWith("/500"))).ToList();
        }
    }
}
