using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using NoahHost;
using NOAHBSIntegServerDBCore;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// Starts the library again in an application domain of its own, on its own store and ports,
    /// as a later start of the host would; unloading the domain ends all the threads it started.
    /// </summary>
    public class SecondStart : MarshalByRefObject
    {
        public const string WebAddress = "http://localhost:8010/NoahBSWeb";

        public static T Run<T>(Func<SecondStart, T> work)
        {
            string folder = Path.GetDirectoryName(typeof(SecondStart).Assembly.Location);
            AppDomain domain = AppDomain.CreateDomain("second start", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                var start = (SecondStart)domain.CreateInstanceAndUnwrap(typeof(SecondStart).Assembly.FullName, typeof(SecondStart).FullName);
                return work(start);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void Prepare(string folder, ConfigurationSettings settings)
        {
            NoahBSIntegServerDblayer.DatabaseFile = Path.Combine(folder, "second.db3");
            WSILicenseManager.lfPath = folder;
            settings.ServiceAddress = WebAddress;
            Put(ConfigurationType.ConfigurationSettings, settings);
            Put(ConfigurationType.PatientRecordTransferSettings, new PatientRecordTransferSettings { ServiceAddress = "http://localhost:8010/NoahPatientRecordTransfer" });
        }

        private static void Put<T>(ConfigurationType type, T settings)
        {
            var stream = new MemoryStream();
            new XmlSerializer(typeof(T)).Serialize(stream, settings);
            NoahBSIntegServerDblayer.PutPreference((int)type, stream.ToArray());
        }

        /// <summary>
        /// Starts twice, the first time with the control beside the library; returns the custom
        /// metadata that each start serves: name, control name, version and the bytes as base64.
        /// </summary>
        public string[][] CustomMetaDataOfTwoStarts(string folder, string control)
        {
            Prepare(folder, new ConfigurationSettings());
            string beside = Path.Combine(Path.GetDirectoryName(typeof(NoahWebIntegrationManager).Assembly.Location), "CustomWebMetaDataCtrl.dll");
            File.Copy(control, beside, true);
            var starts = new string[2][];
            try
            {
                starts[0] = CustomMetaData();
            }
            finally
            {
                File.Delete(beside);
            }
            starts[1] = CustomMetaData();
            return starts;
        }

        /// <summary>
        /// Starts with an e-mail server and a transmit endpoint where nobody listens, exports an
        /// action, and waits until the surveillance timer has mailed the transmit errors.
        /// </summary>
        public void FailASendWithMail(string folder, int smtpPort, MailReceiver mails)
        {
            var settings = new ConfigurationSettings();
            var binding = new ConfigurationSettingsBinding { BindingName = "Default", CloseTimeout = TimeSpan.FromSeconds(5), OpenTimeout = TimeSpan.FromSeconds(5), ReceiveTimeout = TimeSpan.FromSeconds(5), SendTimeout = TimeSpan.FromSeconds(5), MaxBufferSize = 1000000, MaxBufferPoolSize = 1000000, MaxReceivedMessageSize = 1000000 };
            var endpoint = new ConfigurationSettingsEndPoint { EndPointConfigurationName = "DefaultExport", Address = "http://localhost:8019/NoahBSOtherEnd" };
            endpoint.BindingConfiguration.Add(binding);
            settings.ClientEndpoints.Add(endpoint);
            Prepare(folder, settings);
            Put(ConfigurationType.EmailConfigurationSettings, new EmailConfigurationSettings { EMailServer = "localhost", EMailServerPort = smtpPort.ToString(), EMailSender = "wsi@example.org", Emails = new[] { "it@example.org" }, EMailConsecurtiveSend = "1" });
            var db = new NoahDatabase();
            using (var manager = new NoahWebIntegrationManager(db))
            {
                typeof(NoahWebIntegrationManager).GetProperty("IsValidLicense").SetValue(manager, true);
                int patient = db.PutNoah4Patient(new NoahSystemCS_SharedLib.Noah4Patient { LastName = "Mail", BackEndSystemPatientId = "MAIL-1" });
                try
                {
                    manager.ExportPatientActions(patient, new[] { -1 }, "SITE-3", "noah-user", "bs-user");
                }
                catch (Exception)
                {
                }
                DateTime end = DateTime.Now.AddSeconds(150);
                while (mails.CountContaining("Transmit errors") == 0 && DateTime.Now < end)
                    Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Imports settings that always ask to resolve, starts again and imports a new patient;
        /// returns whether the host got the patient, and whether the patient went to be resolved.
        /// </summary>
        public bool[] ImportAfterSettingsImport(string folder, string patientDocument)
        {
            Prepare(folder, new ConfigurationSettings());
            var binding = new System.ServiceModel.BasicHttpBinding();
            using (var first = new NoahWebIntegrationManager(new NoahDatabase()))
            {
                typeof(NoahWebIntegrationManager).GetProperty("IsValidLicense").SetValue(first, true);
                new System.ServiceModel.ChannelFactory<INoahBusinessIntegrationWebInterface>(binding, WebAddress).CreateChannel()
                    .ImportConfigurationSettings(ConfigurationType.ImportConfigurationSettings, "<ImportConfigurationSettings><!-- \u03A9 --><AlwaysPromptForImport>true</AlwaysPromptForImport></ImportConfigurationSettings>");
            }
            var db = new NoahDatabase();
            using (var manager = new NoahWebIntegrationManager(db))
            {
                typeof(NoahWebIntegrationManager).GetProperty("IsValidLicense").SetValue(manager, true);
                new System.ServiceModel.ChannelFactory<INoahBusinessIntegrationWebInterface>(binding, WebAddress).CreateChannel()
                    .ImportPatients("BS-SITE", "bs-user", patientDocument);
                return new[] { db.Patients.Count > 0, manager.IsResolveNeeded() };
            }
        }

        private static string[] CustomMetaData()
        {
            using (var manager = new NoahWebIntegrationManager(new NoahDatabase()))
                return new[] { manager.CustomMetaDataAssemblyName, manager.CustomMetaDataControlName, manager.CustomMetadataAssemblyVersion, Convert.ToBase64String(manager.CustomMetaDataAssembly) };
        }
    }
}
