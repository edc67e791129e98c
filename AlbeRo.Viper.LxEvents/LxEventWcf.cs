/*
 * Defines the event and command enumerations carried by LumenXEvent, and the duplex WCF contract
 * pair: ILumenXEventSource is the service a client calls to subscribe and unsubscribe, with
 * ILumenXEvents as its callback contract. LumenXEventSource implements the service side and
 * LumenXEventClient implements the callback side.
 */
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Runtime.Serialization.Json;
using AlbeRo.Logger;

namespace AlbeRo.Viper.LxEvents
{
    /// <summary>
    /// The types of events that are possible on the LxEvents bus
    /// </summary>
    public enum LumenXEventTypes
    {
        /// <summary>
        /// Members count up from 0 in declaration order, so inserting one mid-list shifts every
        /// later numeric value; DataContractSerializer sends enum members by name, so renaming one
        /// breaks peers using the old name.
        /// </summary>
        RemoveAdapter = 0,
        InsertAdapter,
        OverCurrent,
        SystemHalt,
        CrcFault,
        AdapterPowerFault,
        AllDutsFailed,
        AdapterValidationStarted,
        SingleAdapterValidationComplete,
        AllAdapterValidationCompleted,
        ProgrammingCompleteEvent,
        CacheProgrammingCompleteEvent,
        DeviceProgrammingCompleteEvent,
        SmartEraseBlankCheckFail,
        BlankCheckStartEvent,
        BlankCheckCompleteEvent,
        SmartEraseStartEvent,
        SmartEraseCompleteEvent,
        ProgramDataStartEvent,
        ProgramDataCompleteEvent,
        ProgramVerifyStartEvent,
        ProgramVerifyCompleteEvent,
        SecureVerifyStartEvent,
        SecureVerifyCompleteEvent,
        PostRegionCompleteEvent,
        SetCacheStartEvent,
        SetCacheEndEvent,
        RunCacheStartEvent,
        RunCacheEndEvent,
        ProgrammerConnectEvent,
        ProgrammerDisconnectEvent,
        ProgrammerMetricUpdate,
        AuditDataAvailable,
        DownloadCompleteEvent,
        DownloadFailEvent,
        DownloadCrcFailEvent
    }

    public enum LumenXCommandTypes
    {
        COMMAND_TYPE_NONE = 0,
        COMMAND_TYPE_START_DOWNLOAD = 1,
        COMMAND_TYPE_START_JOB = 2,
        COMMAND_TYPE_READ_DEVICE = 3,
        COMMAND_TYPE_ABORT = 4,
        COMMAND_TYPE_StartLxEvents = 5,
        COMMAND_TYPE_StopLxEvents = 6,
        COMMAND_TYPE_RunCache = 7,
        COMMAND_TYPE_EndSetCache = 8,
        /// <summary>
        /// Two members share the value 9, so they compare equal at runtime.
        /// </summary>
        COMMAMD_TYPE_EndRunCache = 9,
        COMMAND_TYPE_EndRunCache = 9,
        COMMAND_TYPE_LoadDriverPackage = 10,
        COMMAND_TYPE_SaveJobDescription = 11,
        COMMAND_TYPE_SetCache = 12,
        COMMAND_TYPE_SetCacheRegionInternalChecksum = 13,
        COMMAND_TYPE_RunRead = 14,
        COMMAND_TYPE_EndDriver = 15,
        COMMAND_TYPE_RunEmptySocketCheck = 16,
        COMMAND_TYPE_OpenSockets = 17,
        COMMAND_TYPE_CloseSockets = 18,
        COMMAND_TYPE_StartDriver = 19,
        COMMAND_TYPE_LoadDriverFile = 20,
        COMMAND_TYPE_StartDriverForReadingDevice = 21
    }

  

    /// <summary>
    /// The callback interface through which subscribed clients receive events
    /// from an ILumenXEventSource.
    /// </summary>
    public interface ILumenXEvents
    {
        /// <summary>
        /// One-way, so the source's SendEvent returns once the message is sent and never gets a
        /// reply or a fault from the client's handler.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void EventReceived(LumenXEvent e);
    }

    
    /// <summary>
    /// An interface that refers to the LumenXEventSource (the pusher)
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ILumenXEvents))]
    public interface ILumenXEventSource
    {
        /// <summary>
        /// Not terminating: the session stays open after this call, which keeps the session ID that
        /// the source uses as the subscriber key.
        /// </summary>
        [OperationContract(IsTerminating = false)]
        void StartLxEvents(string clientIp, string clientId);

        /// <summary>
        /// The session also stays open after unsubscribing; the client closes or aborts its channel
        /// itself afterwards.
        /// </summary>
        [OperationContract(IsTerminating = false)]
        void StopLxEvents();
    }
}
