using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using BusinessSystem;
using Mono.Data.Sqlite;
using NoahHost;
using NoahWebIntegration;
using NOAHBSIntegServerDBCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// The library started as the host starts it, on a new store in a temporary folder, with the
    /// business-system side listening where the first run points the transmitter. The licence
    /// refuses, so the tests that need to go past it set the manager's IsValidLicense by reflection.
    /// </summary>
    public sealed class LibraryFixture : IDisposable
    {
        public const string WebAddress = "http://localhost:8000/NoahBSWeb";
        public const string TransferAddress = "http://localhost:8000/NoahPatientRecordTransfer";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "wsi-tests-" + Guid.NewGuid().ToString("N"));
        public readonly NoahDatabase Db = new NoahDatabase();
        public readonly NoahWebIntegrationManager Manager;
        public readonly bool LicensedAtStart;
        public readonly BusinessSystemService BusinessSystem = new BusinessSystemService();
        private ServiceHost _businessSystemHost;

        public LibraryFixture()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(LibraryFixture).Assembly.Location));
            NoahBSIntegServerDblayer.DatabaseFile = Path.Combine(Folder, "store.db3");
            WSILicenseManager.lfPath = Folder;
            Manager = new NoahWebIntegrationManager(Db);
            LicensedAtStart = Manager.IsValidLicense;
            SetLicense(true);
            StartBusinessSystem();
        }

        public void SetLicense(bool valid)
        {
            typeof(NoahWebIntegrationManager).GetProperty("IsValidLicense").SetValue(Manager, valid);
        }

        public void StartBusinessSystem()
        {
            _businessSystemHost = BusinessSystemService.Start(BusinessSystem, BusinessSystemService.DefaultAddress);
        }

        public void StopBusinessSystem()
        {
            _businessSystemHost.Close();
        }

        public INoahBusinessIntegrationWebInterface Web()
        {
            return new ChannelFactory<INoahBusinessIntegrationWebInterface>(Binding(), WebAddress).CreateChannel();
        }

        public INoahBusinessPatientRecordTransferInteface Transfer()
        {
            return new ChannelFactory<INoahBusinessPatientRecordTransferInteface>(Binding(), TransferAddress).CreateChannel();
        }

        private static BasicHttpBinding Binding()
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = 64 * 1024 * 1024 };
            binding.ReaderQuotas.MaxArrayLength = 64 * 1024 * 1024;
            binding.ReaderQuotas.MaxStringContentLength = 64 * 1024 * 1024;
            return binding;
        }

        /// <summary>
        /// The first column of a query on the store, as text.
        /// </summary>
        public List<string> Sql(string query)
        {
            var rows = new List<string>();
            using (var connection = new SqliteConnection("Data Source=" + NoahBSIntegServerDblayer.DatabaseFile + ";Enlist=N"))
            {
                connection.Open();
                using (var command = new SqliteCommand(query, connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Convert.ToString(reader.GetValue(0)));
            }
            return rows;
        }

        public List<string[]> Received()
        {
            lock (BusinessSystem.Received)
                return new List<string[]>(BusinessSystem.Received);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            StopBusinessSystem();
            Manager.Dispose();
        }
    }

    [CollectionDefinition("library")]
    public class LibraryCollection : ICollectionFixture<LibraryFixture>
    {
    }
}
