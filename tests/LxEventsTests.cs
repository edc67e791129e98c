/*
 * Checks that the LumenX event source delivers events to clients subscribed in three ways: to
 * every event, to one event type, and through a per-type handler table. It also checks that local
 * address matching maps a local address to itself. Handlers run off the test thread, so they
 * collect events into concurrent queues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlbeRo.Viper.LxEvents;
using AlbeRo.Viper.Utils;
using Xunit;

public class LxEventsTests
{
    [Fact]
    public void SourceDeliversEventsInSequenceFilteredAndDispatchedByType()
    {
        LumenXEventSource source = LumenXEventSource.GetEventSource();
        var all = new ConcurrentQueue<LumenXEvent>();
        var filtered = new ConcurrentQueue<LumenXEvent>();
        var adapter = new ConcurrentQueue<LumenXEvent>();
        var complete = new ConcurrentQueue<LumenXEvent>();
        var clients = new[]
        {
            new LumenXEventClient(all.Enqueue, "test-all"),
            new LumenXEventClient(filtered.Enqueue, "test-filtered", LumenXEventTypes.ProgramDataCompleteEvent),
            new LumenXEventClient("test-dispatch", new Dictionary<LumenXEventTypes, Action<LumenXEvent>>
            {
                { LumenXEventTypes.InsertAdapter, adapter.Enqueue },
                { LumenXEventTypes.ProgramDataCompleteEvent, complete.Enqueue },
            }),
        };
        foreach (LumenXEventClient client in clients)
            client.ConnectToLxEvents("127.0.0.1");

        var types = new[] { LumenXEventTypes.InsertAdapter, LumenXEventTypes.ProgramDataStartEvent,
            LumenXEventTypes.ProgramDataCompleteEvent, LumenXEventTypes.RemoveAdapter };
        foreach (LumenXEventTypes type in types)
            source.SendEvent(new LumenXEvent { EventType = type, Message = type.ToString() });
        // Polls every 100 ms for up to ten seconds, until each queue that must receive something
        // has it.
        for (int i = 0; i < 100 && (all.Count < 4 || filtered.Count < 1 || complete.Count < 1); i++)
            Thread.Sleep(100);
        // The extra pause gives any unwanted delivery time to arrive, so the single-item
        // assertions below would catch it.
        Thread.Sleep(300);

        // Clients are left connected: under Mono a channel's Close waits a minute.
        LumenXEvent[] received = all.OrderBy(e => e.EventSequenceNumber).ToArray();
        Assert.Equal(types, received.Select(e => e.EventType).ToArray());
        // The four sequence numbers must be consecutive from whatever the first one is, for
        // example 7, 8, 9, 10.
        Assert.Equal(Enumerable.Range((int)received[0].EventSequenceNumber, 4).ToArray(),
            received.Select(e => (int)e.EventSequenceNumber).ToArray());
        Assert.Equal("ProgramDataCompleteEvent", Assert.Single(filtered).Message);
        Assert.Equal(LumenXEventTypes.InsertAdapter, Assert.Single(adapter).EventType);
        Assert.Equal(LumenXEventTypes.ProgramDataCompleteEvent, Assert.Single(complete).EventType);
    }

    [Fact]
    public void LocalAddressMatchingAnswersTheAddressThatReachesThisMachine()
    {
        // Loopback and the machine's own address must both map back to themselves.
        Assert.Equal("127.0.0.1", MiscTools.GetLocalIPAddressMatching("127.0.0.1"));
        Assert.Equal(MiscTools.LocalIPAddress(), MiscTools.GetLocalIPAddressMatching(MiscTools.LocalIPAddress()));
    }
}
