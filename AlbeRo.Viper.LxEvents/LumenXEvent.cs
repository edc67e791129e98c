using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;
using System;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// The base class for LumenXEvents
    /// </summary>
    [DataContract()]
    [KnownType("GetKnownTypes")]
    public class LumenXEvent
    {
        /// <summary>
        /// The packet number/ID/sequence number
        /// </summary>
        [DataMember(Name = "EventSequenceNumber")]
        public uint EventSequenceNumber;

        /// <summary>
        /// The actual event type, should match the type of the child object
        /// </summary>
        [DataMember(Name = "EventType")]
        public LumenXEventTypes EventType;

        /// <summary>
        /// The command type associated with the event
        /// </summary>
        [DataMember(Name = "CommandType")]
        public LumenXCommandTypes CommandType;

        /// <summary>
        /// The event source's IP
        /// </summary>
        [DataMember(Name = "EventSourceIP")]
        public string EventSourceIP;

        /// <summary>
        /// The Json encoded message body of the event packet
        /// </summary>
        [DataMember(Name = "Message")]
        public string Message;

        /// <summary>
        /// The UUT/DIB site ID associated with the message
        /// </summary>
        [DataMember(Name = "EventSiteID")]
        public uint EventSiteID;

        /// <summary>
        /// The time of the event
        /// </summary>
        [DataMember(Name = "EventTime")]
        public DateTime EventTime;

        /// <summary>
        /// Find all of the eventtypes so that the DataContract serializer knows what to look for
        /// </summary>
        private static IEnumerable<Type> GetKnownTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                      .SelectMany(
                          (Assembly asm) =>
                              asm.GetTypes().Where(
                                  (Type type) => type.IsSubclassOf(typeof(LumenXEvent))));
        }

        public LumenXEvent()
        {
            CommandType = LumenXCommandTypes.COMMAND_TYPE_NONE;
            EventSequenceNumber = 0;
            EventSourceIP = "-";
            Message = "-";
            EventSiteID = 0;
            EventTime = DateTime.Now;
        }
    }
}
