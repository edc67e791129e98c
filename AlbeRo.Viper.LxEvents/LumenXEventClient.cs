using System;
using System.Collections.Generic;
using System.ServiceModel;
using AlbeRo.Logger;
using AlbeRo.Viper.Utils;
using static AlbeRo.Viper.Utils.MiscTools;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// The connection from an LxEvent client to a LxEventSource. Not meant to be created directly
    /// by programmers; will be called by the more comprehensive client classes. Can subscribe to multiple publishers.
    /// </summary>
    public class LumenXEventClient : ILumenXEvents
    {
        // This represents the connection to the station's LxEventSourceWcf
        private DuplexChannelFactory<ILumenXEventSource> factory;

        // This is passed into the DuplexChannelFactory constructor and must match the class for which we 
        // implement the ILumenXEvents interface
        private InstanceContext context;

        // Configurable parameters of the DuplexChannelFactory
        private NetTcpBinding binding;

        // The delegate that's called when an event has been received (we get to customize this)
        private readonly Action<LumenXEvent> _onReceiveEvent;

        // An identifier to allow the source to identify multiple clients on one machine
        private readonly string _clientId;

        // A dictionary mapping programmer IPs to connections (of type LxEventSourceWcf ~ ILumenXEventSource)
        private Dictionary<string, ILumenXEventSource> _channels =
            new Dictionary<string, ILumenXEventSource>();

        private readonly HashSet<LumenXEventTypes> _acceptedEvents;
        private readonly Dictionary<LumenXEventTypes, Action<LumenXEvent>> _eventHandlers;

        // Initializer that passes every event coming onto this pipe to a single handler.
        public LumenXEventClient(Action<LumenXEvent> onReceiveEvent, string clientId)
        {
            context = new InstanceContext(this);
            binding = new NetTcpBinding(SecurityMode.None);
            factory = new DuplexChannelFactory<ILumenXEventSource>(context, binding);
            _onReceiveEvent = onReceiveEvent;
            _clientId = clientId;
        }

        public LumenXEventClient(Action<LumenXEvent> onReceiveEvent, string clientId, IEnumerable<LumenXEventTypes> acceptedEvents)
            : this(onReceiveEvent, clientId)
        {
            _acceptedEvents = new HashSet<LumenXEventTypes>(acceptedEvents);
        }

        public LumenXEventClient(Action<LumenXEvent> onReceiveEvent, string clientId, LumenXEventTypes acceptedEvent)
            : this(onReceiveEvent, clientId)
        {
            _acceptedEvents = new HashSet<LumenXEventTypes>(new[] { acceptedEvent });
        }

        private void DispatchEvents(LumenXEvent e)
        {
            Action<LumenXEvent> h;
            if (_eventHandlers.TryGetValue(e.EventType, out h))
            {
                h(e);
            }
        }

        public LumenXEventClient(string clientId, Dictionary<LumenXEventTypes, Action<LumenXEvent>> eventHandlers)
        {
            context = new InstanceContext(this);
            binding = new NetTcpBinding(SecurityMode.None);
            factory = new DuplexChannelFactory<ILumenXEventSource>(context, binding);
            _onReceiveEvent = DispatchEvents;
            _clientId = clientId;
            _eventHandlers = eventHandlers;
        }

        /// <summary>
        /// Connect the LxEventClient to the programmer with string address `programmerIp`. Will stop
        /// any previously existing connections to that programmer. Multiple connections to different programmers
        /// can exist simultaneously.
        /// </summary>
        /// <param name="programmerIp"></param>
        public void ConnectToLxEvents(string programmerIp)
        {
            if (_channels.ContainsKey(programmerIp))
            {
                try
                {
                    var oldChannel = _channels[programmerIp] as IDuplexContextChannel;
                    oldChannel.Close();
                }
                catch (Exception e)
                {
                    var oldChannel = _channels[programmerIp] as IDuplexContextChannel;
                    oldChannel.Abort();
                }
                finally
                {
                    _channels.Remove(programmerIp);
                }

            }
            EndpointAddress ea = new EndpointAddress($"net.tcp://{programmerIp}:8099/LumenXEventSourceProgrammer");
            ILumenXEventSource channel = factory.CreateChannel(ea);
            (channel as IDuplexContextChannel).Open();
            string clientIp = GetLocalIPAddressMatching(programmerIp);
            try
            {
                channel.StartLxEvents(clientIp, _clientId);
            }
            catch (Exception)
            {
                (channel as IDuplexContextChannel).Abort();
                throw;
            }
            _channels[programmerIp] = channel;
        }

        /// <summary>
        /// Connect the LxEventClient to all of the programmers in the IEnumerable<string> programmerIps. Will stop
        /// any previously existing connections to the programmers. Multiple connections to different programmers
        /// can exist simultaneously.
        /// </summary>
        /// <param name="programmerIps"></param>
        public void ConnectToLxEvents(IEnumerable<string> programmerIps)
        {
            foreach (string programmerIp in programmerIps)
            {
                ConnectToLxEvents(programmerIp);
            }
        }

        /// <summary>
        /// Unsubscribe the client from a particular ILumenXEventSource
        /// </summary>
        /// <param name="eventSource"></param>
        private void DisconnectFromLxEvents(ILumenXEventSource eventSource)
        {
            try
            {
                eventSource.StopLxEvents();
                var oldChannel = eventSource as IDuplexContextChannel;
                oldChannel.Close();
            }
            catch (Exception e)
            {
                var oldChannel = eventSource as IDuplexContextChannel;
                oldChannel.Abort();
            }
        }

        /// <summary>
        /// Close the connection to the LxEvent client on the programmer with IP `programmerIp`
        /// and remove it from the dictionary.
        /// </summary>
        /// <param name="programmerIp"></param>
        public void DisconnectFromLxEvents(string programmerIp)
        {
            ILumenXEventSource channel = _channels[programmerIp];
            DisconnectFromLxEvents(channel);
            _channels.Remove(programmerIp);
        }

        /// <summary>
        /// Close the connection to the LxEvent client on all of the programmers in `programmerIps`
        /// and remove them from the dictionary
        /// </summary>
        /// <param name="programmerIps"></param>
        public void DisconnectFromLxEvents(IEnumerable<string> programmerIps)
        {
            foreach (string programmerIp in programmerIps)
            {
                DisconnectFromLxEvents(programmerIp);
            }
        }

        /// <summary>
        /// Close all of the connections to the LxEvent clients and clear the dictionary
        /// </summary>
        public void DisconnectFromLxEvents()
        {
            foreach (ILumenXEventSource channel in _channels.Values)
            { DisconnectFromLxEvents(channel); }

            _channels = new Dictionary<string, ILumenXEventSource>();
        }

        /// <summary>
        /// Called by the event source for each event; passes accepted events on to the handler
        /// </summary>
        /// <param name="e"></param>
        public void EventReceived(LumenXEvent e)
        {
            if (_acceptedEvents == null || _acceptedEvents.Contains(e.EventType))
            {
                _onReceiveEvent(e);
            }
        }
    }
}
