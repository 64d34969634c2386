// Stand-in for the host program's database: the host's start, which runs the web-integration library on
// the in-memory patient database (NoahDatabase), prints where its two services listen and runs until stopped.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using NOAHBSIntegServerDBCore;
using NoahWebIntegration;

namespace NoahHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            if (Type.GetType("Mono.Runtime") != null)
                WatchUnixSignals(stop);

            var db = new NoahDatabase();
            var manager = new NoahWebIntegrationManager(db);

            var web = ReadPreference<ConfigurationSettings>(ConfigurationType.ConfigurationSettings) ?? new ConfigurationSettings();
            var transfer = ReadPreference<PatientRecordTransferSettings>(ConfigurationType.PatientRecordTransferSettings) ?? new PatientRecordTransferSettings();
            Console.WriteLine("NOAHBSWeb listens on " + web.ServiceAddress);
            Console.WriteLine("NoahPatientRecordTransfer listens on " + transfer.ServiceAddress);
            Console.WriteLine("Running; stop with Ctrl+C (SIGINT).");

            stop.WaitOne();
            manager.Dispose();
            Console.WriteLine("NoahHost stopped.");
        }

        /// <summary>
        /// Mono delivers SIGINT to Console.CancelKeyPress only when the console is a terminal, and
        /// raises no ProcessExit on SIGTERM; so under Mono both signals are watched here as well.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WatchUnixSignals(ManualResetEvent stop)
        {
            var signals = new[] { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM) };
            new Thread(() => { Mono.Unix.UnixSignal.WaitAny(signals, -1); stop.Set(); }) { IsBackground = true, Name = "SignalWatch" }.Start();
        }

        /// <summary>The stored preference deserialized, or null when it is missing or unreadable.</summary>
        private static T ReadPreference<T>(ConfigurationType type) where T : class
        {
            byte[] data = NoahBSIntegServerDblayer.GetPreference((int)type);
            if (data == null || data.Length == 0)
                return null;
            try
            {
                using (var stream = new MemoryStream(data))
                using (var reader = new XmlTextReader(stream) { XmlResolver = null })
                    return new XmlSerializer(typeof(T)).Deserialize(reader) as T;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
