/*
 * Delivers outgoing messages to the business system's service by first storing each one in the
 * transmit queue and then calling DataFromNoah with it. A background thread started by the
 * constructor wakes on a signal or every five seconds, then sends the unfailed queued items in id
 * order unless halted. Send with sendNow delivers on the caller's thread instead. No delivery can
 * succeed until m_binding and m_endpoint are set. A delivered item is deleted and logged; a failed
 * one is flagged, logged and mailed, and waits for ResendFailedTransmissions.
 */
using log4net;
using System;
using System.Net.Mail;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using NOAHBSIntegServerDBCore;
using NoahWebIntegration.NoahBusinessSystemSide;

namespace NoahWebIntegration
{
    /// <summary>
    /// Sends messages to the business system through DataFromNoah. Messages wait in the store's
    /// transmit queue until a background sender delivers them; a failed message stays queued as
    /// failed until it is resent, and each failure is logged and mailed to the recipients.
    /// </summary>
    internal class WebTransmitter
    {
        internal string m_desthost = "localhost";
        internal Binding m_binding;
        internal EndpointAddress m_endpoint;

        private readonly string _eMailServer;
        private readonly int _eMailServerPort;
        private readonly string[] _eMailRecips;
        private readonly string _eMailSender;
        /// <summary>
        /// Wakes the sender early. Each Set releases one wait, and several Sets made before the
        /// sender waits count as one.
        /// </summary>
        private readonly AutoResetEvent _trigger = new AutoResetEvent(false);
        /// <summary>
        /// Held by immediate sends and by each background pass. An item queued by an immediate send
        /// is therefore deleted or flagged failed before a pass can read the queue, and no item is
        /// delivered by both at once.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Written by callers and read by the sender thread between items, hence volatile.
        /// </summary>
        private volatile bool _halted;

        internal WebTransmitter(string eMailServer, int eMailServerPort, string[] eMailRecips, string eMailSender)
        {
            _eMailServer = eMailServer;
            _eMailServerPort = eMailServerPort;
            _eMailRecips = eMailRecips;
            _eMailSender = eMailSender;
            // The thread never ends; IsBackground keeps it from holding the process open.
            new Thread(SendThread) { IsBackground = true, Name = "WebTransmitter" }.Start();
        }

        /// <summary>
        /// Queues a message. With sendNow it is sent at once and a failure throws; else the
        /// background sender takes it. The tag of a BES query ("BESQuery:jobid") keeps the job id.
        /// </summary>
        internal void Send(string noahLocation, string noahUser, string businessSystemUser, string data, bool sendNow, string tag)
        {
            // For example, tag "BESQuery:42" is stored as "42", the job id that
            // ResendFailedTransmissions matches.
            if (tag != null && tag.StartsWith("BESQuery:"))
                tag = tag.Substring("BESQuery:".Length);
            if (!sendNow)
            {
                NoahBSIntegServerDblayer.PutTransmitQueueItem(tag, noahLocation, noahUser, businessSystemUser, data);
                _trigger.Set();
                return;
            }
            lock (_sendLock)
            {
                // The item is queued first, so a failed immediate send leaves it in the queue
                // flagged failed, ready for a resend, before the error is rethrown.
                int id = NoahBSIntegServerDblayer.PutTransmitQueueItem(tag, noahLocation, noahUser, businessSystemUser, data);
                Exception error = SendItem(new WSITransmitQueueItem { ID = id, Tag = tag, NoahLocation = noahLocation, NoahUser = noahUser, BusinessSystemUser = businessSystemUser, Data = data });
                if (error != null)
                    throw error;
            }
        }

        internal void haltTransmitter(bool halt)
        {
            // Only the background sender checks this flag; immediate sends still go out while
            // halted.
            _halted = halt;
            NoahBSIntegServerDblayer.PutTransmitLog("Information", halt ? "Transmitter halted" : "Transmitter resumed");
            // Resuming signals the sender, so queued items go out without waiting for the
            // five-second timeout.
            if (!halt)
                _trigger.Set();
        }

        internal void triggerTransmitter()
        {
            _trigger.Set();
        }

        /// <summary>
        /// The number of messages that wait to be sent.
        /// </summary>
        internal int GetQueueLoad()
        {
            // Failed items are not counted.
            return NoahBSIntegServerDblayer.GetTransmitQueueItemsToSend().Length;
        }

        /// <summary>
        /// Queues the failed messages of the job again, all failed messages for an empty job id.
        /// </summary>
        internal void ResendFailedTransmissions(string jobid)
        {
            NoahBSIntegServerDblayer.ResetFailedTransmitQueueItems(jobid);
            _trigger.Set();
        }

        private void SendThread()
        {
            while (true)
            {
                // Returns on a signal or after five seconds, so items queued without a signal
                // still go out.
                _trigger.WaitOne(TimeSpan.FromSeconds(5));
                try
                {
                    lock (_sendLock)
                    {
                        // The list is read once per pass, so items queued during the pass wait for
                        // the next one. Failed items are never in the list, so a failure is not
                        // retried until it is reset.
                        foreach (var item in NoahBSIntegServerDblayer.GetTransmitQueueItemsToSend())
                        {
                            if (_halted)
                                break;
                            SendItem(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error outside SendItem, such as a database failure, is logged, and the
                    // loop goes on to the next wait.
                    l.log.Error("WebTransmitter.SendThread: ", ex);
                }
            }
        }

        /// <summary>
        /// Delivers one queued message; returns the error of a failed delivery, else null.
        /// </summary>
        private Exception SendItem(WSITransmitQueueItem item)
        {
            try
            {
                // Without a binding and an endpoint, every message fails here and takes the
                // failure path below.
                if (m_binding == null || m_endpoint == null)
                    throw new InvalidOperationException("No transmit endpoint is configured");
                var client = new NoahBusinessIntegrationWebOtherSideInterfaceClient(m_binding, m_endpoint);
                try
                {
                    // The queue id doubles as the message id sent to the business system.
                    client.DataFromNoah(item.NoahLocation, item.NoahUser, item.BusinessSystemUser, item.ID, item.Data);
                    client.Close();
                }
                catch
                {
                    // Abort rather than Close after a failed call, since Close on a faulted WCF
                    // channel throws.
                    client.Abort();
                    throw;
                }
                // The item is deleted only after DataFromNoah has returned, so any failure leaves
                // it queued.
                NoahBSIntegServerDblayer.DeleteTransmitQueueItem(item.ID);
                NoahBSIntegServerDblayer.PutTransmitLog("Information", string.Format("Message {0} sent to {1}", item.ID, m_endpoint.Uri));
                return null;
            }
            catch (Exception ex)
            {
                l.log.Error(string.Format("WebTransmitter: message {0} could not be sent", item.ID), ex);
                NoahBSIntegServerDblayer.SetTransmitQueueItemFailed(item.ID);
                NoahBSIntegServerDblayer.PutTransmitLog("Error", string.Format("Message {0} could not be sent: {1}. Sending error email", item.ID, ex.Message));
                SendErrorEmail(item, ex);
                return ex;
            }
        }

        private void SendErrorEmail(WSITransmitQueueItem item, Exception error)
        {
            // With no server or no recipients, failures are only logged and stored.
            if (string.IsNullOrEmpty(_eMailServer) || _eMailRecips == null || _eMailRecips.Length == 0)
                return;
            try
            {
                using (var mail = new MailMessage { From = new MailAddress(_eMailSender) })
                using (var smtp = new SmtpClient(_eMailServer, _eMailServerPort))
                {
                    foreach (string recipient in _eMailRecips)
                        mail.To.Add(recipient);
                    mail.Subject = "Noah 4 WSI transmit failed";
                    mail.Body = string.Format("Message {0} could not be sent to {1}: {2}", item.ID, m_endpoint, error.Message);
                    smtp.Send(mail);
                }
            }
            catch (Exception ex)
            {
                // A mail failure is only logged, so it never changes what SendItem returns.
                l.log.Error("WebTransmitter.SendErrorEmail: ", ex);
            }
        }
    }
}
