/*
 * Hosts one WCF net.tcp service that remote clients subscribe to, and pushes events to them
 * through duplex callbacks. GetEventSource builds the single instance on first use, and the
 * constructor opens a ServiceHost around that instance, so every incoming call runs on the same
 * object. StartLxEvents records the caller's callback under its WCF session ID, and StopLxEvents
 * removes it. SendEvent stamps a sequence number and source IP on an event, then calls each stored
 * callback, dropping any subscriber whose call throws. All three lock the _subscribers dictionary,
 * so subscription changes never interleave with a send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using AlbeRo.Logger;
using System.Xml;
using AlbeRo.Viper.Utils;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// The connection from an LxEvent source to local AlbeRo clients listening to it. Not meant to be created directly
    /// by programmers; will be called by the more comprehensive source classes.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class LumenXEventSource : ILumenXEventSource
    {
        /// <summary>
        /// Per-session subscriber record; EventHandler is EventReceived bound to that client's
        /// callback channel, so invoking it sends a one-way message back to the client.
        /// </summary>
        private struct SubscriberInfo
        {
            public Action<LumenXEvent> EventHandler;
            public string IpAddress;
            public string Identifier;
        }

        private static readonly FENBENOLogger _logger = FENBENOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lazily created singleton guarded by _lockObject; stays null if the constructor throws,
        /// so a later GetEventSource call tries again.
        /// </summary>
        private static LumenXEventSource _onlyInstance = null;
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Read once at type initialization and written into EventSourceIP of every event SendEvent
        /// sends.
        /// </summary>
        private static readonly string _selfIp = MiscTools.LocalIPAddress();
        private static readonly string hostname = "localhost";
        /// <summary>
        /// Same port that LumenXEventClient dials on each programmer IP.
        /// </summary>
        private static readonly int port = 8099;
        /// <summary>
        /// Used only in the startup log message.
        /// </summary>
        private static readonly string endpoint = "";

        /// <summary>
        /// The lock makes concurrent first calls build one host only, since a second ServiceHost on
        /// the same port would fail to open.
        /// </summary>
        public static LumenXEventSource GetEventSource()
        {
            lock (_lockObject)
            {
                return _onlyInstance ?? (_onlyInstance = new LumenXEventSource());
            }
        }

        /// <summary>
        /// Keyed by the WCF session ID of the subscribing call, so each open client channel maps to
        /// one entry.
        /// </summary>
        private Dictionary<string, SubscriberInfo> _subscribers =
            new Dictionary<string, SubscriberInfo>();

        /// <summary>
        /// Private so the only instance comes from GetEventSource; the host is opened here and
        /// never closed by this class.
        /// </summary>
        private LumenXEventSource()
        {
            ServiceHost host = new ServiceHost(this,
                new Uri[] { new Uri($"net.tcp://{hostname}:{port}/") });
            // Whether or not the behavior is already present, exception details are kept out of
            // faults returned to clients.
            ServiceDebugBehavior debugBehavior = host.Description.Behaviors.Find<ServiceDebugBehavior>();

            if (debugBehavior == null)
            {
                host.Description.Behaviors.Add(
                     new ServiceDebugBehavior { IncludeExceptionDetailInFaults = false });
            }
            else
            {
                debugBehavior.IncludeExceptionDetailInFaults = false;
            }
            // Adds or updates the throttle so up to 1000 calls, sessions and instances are
            // allowed; each subscribed client holds a session while its channel is open, so the
            // session limit caps concurrent subscribers.
            ServiceThrottlingBehavior throttle = host.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (throttle == null)
            {
                throttle = new ServiceThrottlingBehavior
                {
                    MaxConcurrentCalls = 1000,
                    MaxConcurrentInstances = 1000,
                    MaxConcurrentSessions = 1000,
                };
                host.Description.Behaviors.Add(throttle);
            }
            else
            {
                throttle.MaxConcurrentCalls = 1000;
                throttle.MaxConcurrentSessions = 1000;
                throttle.MaxConcurrentInstances = 1000;
            }

            try
            {
                NetTcpBinding tcp = new NetTcpBinding(SecurityMode.None);
                // 16 * 1024 * 1024 = 16,777,216 bytes; the string content quota below gets the
                // same value so long string arguments within an accepted message are not rejected
                // by the reader.
                tcp.MaxReceivedMessageSize = 16 * 1024 * 1024;
                XmlDictionaryReaderQuotas q = new XmlDictionaryReaderQuotas()
                {
                    MaxStringContentLength = 16 * 1024 * 1024
                };
                tcp.ReaderQuotas = q;
                host.AddServiceEndpoint(typeof(ILumenXEventSource), tcp,
                    "LumenXEventSourceProgrammer");
                host.Open();
            }
            catch (Exception)
            {
                _logger.Error("Error in adding service endpoint.");
                // Abort releases the partly opened host; rethrowing makes GetEventSource fail
                // instead of storing a dead instance.
                host.Abort();
                throw;
            }

            _logger.Info($"LumenX Event Source Service Started at http://{hostname}:{port}/{endpoint}");
        }

        /// <summary>
        /// OperationContext.Current belongs to the incoming call, so the callback and session ID
        /// captured here are those of the client making it.
        /// </summary>
        public void StartLxEvents(string clientIp, string clientId)
        {
            // Grab the callback channel and create a SubscriberInfo obj for this connection
            ILumenXEvents callback = OperationContext.Current.
                                                GetCallbackChannel<ILumenXEvents>();
            SubscriberInfo info = new SubscriberInfo()
            {
                Identifier = clientId,
                IpAddress = clientIp,
                EventHandler = callback.EventReceived
            };

            lock (_subscribers)
            {
                // Check to see if we're already subscribed with the same name and address (happens if the previous 
                // channel's StopLxEvents wasn't called to close the connection)
                string key = "";
                // Linear scan for an existing entry with the same IP and client ID; if several
                // match, the last one seen is the one removed.
                foreach (KeyValuePair<string, SubscriberInfo> kv in _subscribers)
                {
                    if (kv.Value.IpAddress == info.IpAddress && kv.Value.Identifier == info.Identifier)
                    {
                        key = kv.Key;
                    }
                }

                // If we have, remove the old subscriber info for that connection
                SubscriberInfo prior_info;
                // Lets a client reconnect under a new session without leaving its old entry to
                // receive duplicate events.
                if (_subscribers.TryGetValue(key, out prior_info))
                {
                    _logger.Warn($"Host {prior_info.IpAddress} (client \"{prior_info.Identifier}\") was already subscribed " +
                        $"at session ID {key}. Removing the subscription.");
                    _subscribers.Remove(key);
                }

                // Add the new subscriber info to the dict using the service-assigned session ID as the unique identifier
                _subscribers[OperationContext.Current.SessionId] = info;

                _logger.Info($"Subscribing host {clientIp} (client \"{clientId}\") as session ID " +
                    $"{OperationContext.Current.SessionId}");
            }
        }

        /// <summary>
        /// Only the caller's own session ID is looked up, so a client can remove just its own
        /// subscription.
        /// </summary>
        public void StopLxEvents()
        {
            lock (_subscribers)
            {
                // Check to see if the call failed because the client is already unsubscribed
                SubscriberInfo info;
                if (_subscribers.TryGetValue(OperationContext.Current.SessionId, out info))
                {
                    _logger.Info($"Host {info.IpAddress} (client \"{info.Identifier}\") at session ID " +
                        $"{OperationContext.Current.SessionId} has unsubscribed.");
                    _subscribers.Remove(OperationContext.Current.SessionId);
                }
                else
                {
                    _logger.Warn($"Host {info.IpAddress} (client \"{info.Identifier}\") at session ID " +
                            $"{OperationContext.Current.SessionId} had already unsubscribed!");
                }
            }
        }

        /// <summary>
        /// Shared by all sends and only changed under the _subscribers lock; the first event gets
        /// 1, and a uint wraps to 0 after 4,294,967,295 unless the build checks overflow.
        /// </summary>
        private uint _eventSequenceNumber = 0;

        /// <summary>
        /// Sends the LxEvent e to all of the subscribed sources
        /// </summary>
        /// <param name="e"></param>
        public void SendEvent(LumenXEvent e)
        {
            // The passed-in event object itself is modified; callbacks run while the lock is held,
            // so StartLxEvents and StopLxEvents wait until the whole send loop ends.
            lock (_subscribers)
            {
                // Increment the package number and add the source IP
                e.EventSequenceNumber = ++_eventSequenceNumber;
                e.EventSourceIP = _selfIp;

                // Iterate over the subscribers and send the event; removing the subcriber if there's a problem
                foreach (string key in _subscribers.Keys.ToList())
                {
                    // Iterating a copied key list lets entries be removed inside the loop;
                    // TryGetValue re-reads the record for each key.
                    if (_subscribers.TryGetValue(key, out SubscriberInfo info))
                    {
                        Action<LumenXEvent> callback = info.EventHandler;
                        try
                        {
                            // The call is one-way, so exceptions here come from sending on the
                            // channel, not from the client's handler.
                            callback(e);
                        }
                        catch (TimeoutException tox)
                        {
                            _logger.Warn($"Connection to host {info.IpAddress} (client \"{info.Identifier}\") at session ID " +
                                $"{key} has timed out.");
                            _subscribers.Remove(key);
                        }
                        catch (CommunicationException ex)
                        {
                            _logger.Warn($"Error in connection to host {info.IpAddress} (client \"{info.Identifier}\") at session ID " +
                                $"{key}.");
                            _subscribers.Remove(key);
                        }
                        catch (ObjectDisposedException ode)
                        {
                            _logger.Debug($"Host {info.IpAddress} (client \"{info.Identifier}\") at session ID " +
                                $"{key} exited without shutting down properly. Removing dangling subscription.");
                            _subscribers.Remove(key);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Unexpected error in connection to host {info.IpAddress} (client \"{info.Identifier}\") at session ID " +
                                $"{key}!");
                            _logger.Error(ex.GetType().FullName);
                            _logger.Error(ex.Message);
                            _logger.Error(ex.StackTrace);
                            // Every failure type drops the subscriber; the client has to call
                            // StartLxEvents again, as ConnectToLxEvents does, to receive events
                            // again.
                            _subscribers.Remove(key);
                        }
                    }
                }
            }
        }
    }
}
