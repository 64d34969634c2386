// Stand-in for a business system: it serves the interface that the library sends patient actions
// to (DataFromNoah) and prints and keeps every call it receives.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using NoahWebIntegration.NoahBusinessSystemSide;

namespace BusinessSystem
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class BusinessSystemService : INoahBusinessIntegrationWebOtherSideInterface
    {
        public const string DefaultAddress = "http://localhost:8001/NoahBSOtherEnd";

        /// <summary>
        /// The calls received so far: location, Noah user, business-system user, message id, data.
        /// </summary>
        public readonly List<string[]> Received = new List<string[]>();

        public void DataFromNoah(string NoahLocation, string NoahUser, string BusinessSystemUser, int MessageID, string data)
        {
            lock (Received)
                Received.Add(new[] { NoahLocation, NoahUser, BusinessSystemUser, MessageID.ToString(), data });
            Console.WriteLine("DataFromNoah: NoahLocation={0} NoahUser={1} BusinessSystemUser={2} MessageID={3}", NoahLocation, NoahUser, BusinessSystemUser, MessageID);
            Console.WriteLine(data);
        }

        public static ServiceHost Start(BusinessSystemService service, string address)
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = 64 * 1024 * 1024, MaxBufferSize = 64 * 1024 * 1024 };
            binding.ReaderQuotas.MaxStringContentLength = 64 * 1024 * 1024;
            var host = new ServiceHost(service, new Uri(address));
            host.AddServiceEndpoint(typeof(INoahBusinessIntegrationWebOtherSideInterface), binding, "");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : DefaultAddress;
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            ServiceHost host = Start(new BusinessSystemService(), address);
            Console.WriteLine("Business system listens on {0}; Ctrl+C stops it.", address);
            stop.WaitOne();
            host.Close();
            Console.WriteLine("Business system stopped.");
        }
    }
}
