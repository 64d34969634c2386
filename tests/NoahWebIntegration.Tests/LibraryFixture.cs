using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using BusinessSystem;
using Mono.Data.Sqlite;
using NoahHost;
using NoahSystemCS_SharedLib;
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

        // Mono's ServiceHost leaves a transaction scope on the thread that opens or closes it, so
        // the business system is started and stopped on threads of their own.
        public void StartBusinessSystem()
        {
            OnOwnThread(() => _businessSystemHost = BusinessSystemService.Start(BusinessSystem, BusinessSystemService.DefaultAddress));
        }

        public void StopBusinessSystem()
        {
            OnOwnThread(() => _businessSystemHost.Close());
        }

        private static void OnOwnThread(ThreadStart work)
        {
            var thread = new Thread(work);
            thread.Start();
            thread.Join();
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

        /// <summary>
        /// A host patient with one session and one audiogram action per description; returns the action ids.
        /// </summary>
        public int[] AddPatient(string bespid, out int patientId, params string[] descriptions)
        {
            patientId = Db.PutNoah4Patient(new Noah4Patient { FirstName = "Pat", LastName = bespid, BackEndSystemPatientId = bespid, UserID = 1 });
            Noah4Session session = Db.GetPutNoah4Session(new Noah4Session { PatientID = patientId, CreateDate = new DateTime(2026, 12, 1) });
            return descriptions.Select(d => Db.PutNoah4Action(new Noah4Action
            {
                SessionID = session.ID,
                UserID = 1,
                UserInitials = "ABC",
                DataTypeCode = 1,
                DataFmtStd = 500,
                Description = d,
                CreateDate = new DateTime(2026, 12, 1, 10, 0, 0),
                LastModifiedDate = new DateTime(2026, 12, 1, 10, 0, 0),
                ActionGroup = new DateTime(2026, 12, 1, 10, 0, 0),
                PublicBlob = System.Text.Encoding.UTF8.GetBytes(Documents.AudiogramData)
            }).ID).ToArray();
        }

        /// <summary>
        /// The data of the messages that the business system received and that contain the text.
        /// </summary>
        public List<string> ReceivedWith(string text)
        {
            return Received().Select(r => r[4]).Where(d => d.Contains(text)).ToList();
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
