// Starts the LumenX event source on this machine (net.tcp port 8099), connects clients
// to it over 127.0.0.1 and prints the events they receive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeRo.Viper.LxEvents;

public static class Program
{
    public static void Main()
    {
        LumenXEventSource source = LumenXEventSource.GetEventSource();

        var all = new LumenXEventClient(e => Print("all", e), "all-events");
        var filtered = new LumenXEventClient(e => Print("filtered", e), "programming-only",
            new[] { LumenXEventTypes.ProgramDataStartEvent, LumenXEventTypes.ProgramDataCompleteEvent });
        var dispatched = new LumenXEventClient("per-type", new Dictionary<LumenXEventTypes, Action<LumenXEvent>>
        {
            { LumenXEventTypes.InsertAdapter, e => Print("adapter handler", e) },
            { LumenXEventTypes.ProgramDataCompleteEvent, e => Print("complete handler", e) },
        });
        foreach (LumenXEventClient client in new[] { all, filtered, dispatched })
            client.ConnectToLxEvents("127.0.0.1");

        Send(source, LumenXEventTypes.InsertAdapter, "{\"Adapter\":140101}");
        Send(source, LumenXEventTypes.ProgramDataStartEvent, "{\"Dut\":1}");
        Send(source, LumenXEventTypes.ProgramDataCompleteEvent, "{\"Dut\":1,\"Result\":\"Pass\"}");
        Send(source, LumenXEventTypes.RemoveAdapter, "{\"Adapter\":140101}");

        Thread.Sleep(1000);     // the events are one-way calls: let them arrive
        // Under Mono a channel's Close waits for its timeout (a minute) before the client aborts it.
        Console.WriteLine("Disconnecting...");
        Task.WaitAll(new[] { all, filtered, dispatched }.Select(c => Task.Run(() => c.DisconnectFromLxEvents())).ToArray());
        Console.WriteLine("Disconnected.");
        Environment.Exit(0);
    }

    private static void Send(LumenXEventSource source, LumenXEventTypes type, string message)
    {
        source.SendEvent(new LumenXEvent { EventType = type, Message = message, EventSiteID = 1 });
    }

    private static void Print(string client, LumenXEvent e)
    {
        lock (typeof(Program))
            Console.WriteLine($"[{client}] #{e.EventSequenceNumber} {e.EventType} from {e.EventSourceIP}: {e.Message}");
    }
}
