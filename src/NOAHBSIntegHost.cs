/*
 * Opens two WCF service hosts over basic HTTP, one for the NOAHBSWeb instance and one for the
 * NoahPatientRecordTransfer instance. Their events are re-exposed here, so callers subscribe on
 * the host instead of on the services. Open must run before the services answer, and Close tears
 * both hosts down again. The inbox methods store patient records that await resolution in the
 * SQLite store, read back the unhandled ones and set their trigger flag through the
 * NOAHBSIntegMain instance.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using NOAHBSIntegServerDBCore;

namespace NoahWebIntegration
{
    /// <summary>
    /// Hosts the two services that business systems call, NOAHBSWeb and NoahPatientRecordTransfer,
    /// hands their events on to the manager and serves the manager's inbox calls.
    /// </summary>
    public class NOAHBSIntegHost
    {
        public delegate void PatientDataReceived(object obj, PatientDataReceivedArg e);

        /// <summary>
        /// These are single instances that live as long as this object; the event accessors and
        /// OpenHost use these same objects, so a handler attached before or after Open is on the
        /// instance being hosted.
        /// </summary>
        private readonly NOAHBSWeb _web = new NOAHBSWeb();
        private readonly NoahPatientRecordTransfer _transfer = new NoahPatientRecordTransfer();
        private readonly NOAHBSIntegMain _main = new NOAHBSIntegMain();
        private NoahServiceHost _webHost;
        private NoahServiceHost _transferHost;

        /// <summary>
        /// The inbox type of a patient record that waits to be resolved; its data is the record's
        /// bytes as comma-separated numbers.
        /// </summary>
        private const string PatientRecordType = "PatientRecord";

        public event PatientDataReceived PatientDataImported
        {
            // Subscribers use the host's own delegate type, and each handler is wrapped in the
            // service's delegate type before it is attached.
            add { _web.PatientDataImported += new NOAHBSWeb.NewPatientDataReceived(value); }
            remove { _web.PatientDataImported -= new NOAHBSWeb.NewPatientDataReceived(value); }
        }

        public event NOAHBSWeb.delBesQuery doBesQuery { add { _web.doBesQuery += value; } remove { _web.doBesQuery -= value; } }
        public event NOAHBSWeb.delHaltTransmitter doHaltTransmitter { add { _web.doHaltTransmitter += value; } remove { _web.doHaltTransmitter -= value; } }
        public event NOAHBSWeb.delCancelJob doCancelJob { add { _web.doCancelJob += value; } remove { _web.doCancelJob -= value; } }
        public event NOAHBSWeb.delResendJob doResendJob { add { _web.doResendJob += value; } remove { _web.doResendJob -= value; } }
        public event NOAHBSWeb.delStatusJob doStatusJob { add { _web.doStatusJob += value; } remove { _web.doStatusJob -= value; } }
        public event NoahPatientRecordTransfer.NewPatientRecordReceived aPatientRecordReceived { add { _transfer.delPatientRecordReceived += value; } remove { _transfer.delPatientRecordReceived -= value; } }
        public event NoahPatientRecordTransfer.NewPatientRecordTransfer aPatientRecordTransferred { add { _transfer.delPatientRecordTransfer += value; } remove { _transfer.delPatientRecordTransfer -= value; } }

        /// <summary>
        /// Starts both services on the addresses of the settings, or on their defaults.
        /// </summary>
        public void Open(ConfigurationSettings settings, PatientRecordTransferSettings transferSettings)
        {
            // A null settings object falls back to a new default one. If opening the second host
            // throws, the first is already open and kept in _webHost, so Close still shuts it.
            _webHost = OpenHost(_web, typeof(INoahBusinessIntegrationWebInterface), (settings ?? new ConfigurationSettings()).ServiceAddress);
            _transferHost = OpenHost(_transfer, typeof(INoahBusinessPatientRecordTransferInteface), (transferSettings ?? new PatientRecordTransferSettings()).ServiceAddress);
        }

        private static NoahServiceHost OpenHost(object service, Type contract, string address)
        {
            // All size limits are 64 MiB (67,108,864 bytes). MaxBufferSize and
            // MaxReceivedMessageSize are kept equal, which buffered transfer over BasicHttpBinding
            // requires.
            var binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = 64 * 1024 * 1024,
                MaxBufferSize = 64 * 1024 * 1024,
                MaxBufferPoolSize = 64 * 1024 * 1024
            };
            binding.ReaderQuotas.MaxStringContentLength = 64 * 1024 * 1024;
            binding.ReaderQuotas.MaxArrayLength = 64 * 1024 * 1024;
            var host = new NoahServiceHost(service, new Uri(address));
            // The empty relative address puts the endpoint at the base address itself.
            host.AddServiceEndpoint(contract, binding, "");
            host.Open();
            // This line is written only after Open returns, so it means the host is listening.
            l.log.InfoFormat("NOAHBSIntegHost.Open: {0} listens on {1}", service.GetType().Name, address);
            return host;
        }

        public void Close()
        {
            // Each host is closed on its own, so a failure on the first does not keep the second
            // open; a host that throws on Close is aborted instead.
            foreach (var host in new[] { _webHost, _transferHost })
            {
                if (host == null)
                    continue;
                try
                {
                    host.Close();
                }
                catch (Exception ex)
                {
                    l.log.Error("NOAHBSIntegHost.Close: ", ex);
                    host.Abort();
                }
            }
            // Clearing both fields makes a second Close a no-op and lets Open run again.
            _webHost = _transferHost = null;
        }

        /// <summary>
        /// Puts a patient record that needs resolving into the inbox; returns its row id.
        /// </summary>
        public int InsertIntoInbox(byte[] data)
        {
            // string.Join binds to its IEnumerable<byte> overload, so bytes {1, 200} become the
            // text "1,200". That text is stored as its UTF-8 bytes, with an empty user and
            // category 0.
            byte[] text = Encoding.UTF8.GetBytes(string.Join(",", data));
            return new NoahBSIntegServerDblayer().PutINBOXData(string.Empty, 0, PatientRecordType, text);
        }

        public void UpdateTriggerFlag(int rowId, bool flag)
        {
            // The flag carries a text with it: true gives "Handled", false gives "Resolve needed".
            _main.UpdateTriggerFlag(rowId, flag ? "Handled" : "Resolve needed", flag);
        }

        /// <summary>
        /// The inbox rows that are not handled: their data, row ids and types.
        /// </summary>
        public void GetPatientsToResolve(out List<string> data, out List<int> ids, out List<string> datatypes)
        {
            string[] source, description, user;
            int[] category, rowIds;
            DateTime[] lmod;
            bool[] flags;
            // Only unhandled rows are read. The three lists are parallel and in ascending row id
            // order; the category, time, flag and user arrays are dropped.
            new NoahBSIntegServerDblayer().GetINBOXData("TriggerFlag = 0", out source, out category, out lmod, out flags, out description, out rowIds, out user);
            data = new List<string>(source);
            ids = new List<int>(rowIds);
            datatypes = new List<string>(description);
        }

        public bool IsResolveNeeded()
        {
            int[] rowIds;
            string[] data;
            // True when the manager's count of patients waiting for import across all users is
            // above zero; the row ids and data are discarded.
            return _main.GetPatientsForImportforAllUsers(out rowIds, out data) > 0;
        }
    }
}
