/*
 * Pairs an auto-reset new-event signal with a manual-reset exit signal and exposes both as an
 * array for WaitHandle.WaitAny, where index 0 means a new event and 1 means exit.
 */
using System.Threading;

namespace AlbeRo.Viper.LxEvents
{
    public class SyncEvents
    {
        private EventWaitHandle newEvent;
        private EventWaitHandle exitEvent;
        private WaitHandle[] eventArray;


        public SyncEvents()
        {
            newEvent = new AutoResetEvent(false);
            // Manual reset keeps exit signaled for every waiter, while each Set on newEvent
            // releases a single wait.
            exitEvent = new ManualResetEvent(false);
            eventArray = new WaitHandle[2];
            eventArray[0] = newEvent;
            eventArray[1] = exitEvent;
        }

        public EventWaitHandle NewEventHandle
        {
            get { return newEvent; }
        }

        public EventWaitHandle ExitThreadHandle
        {
            get { return exitEvent; }
        }

        public WaitHandle[] EventArray
        {
            get { return eventArray; }
        }
    }
}
