// Stand-in for WPFMediaKit's player thread (not served): one background thread running the
// delegates posted to it, in order.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace WPFMediaKit.DirectShow.Interop
{
    public sealed class WorkDispatcher
    {
        private readonly BlockingCollection<Delegate> queue = new BlockingCollection<Delegate>();
        private readonly Thread thread;

        public WorkDispatcher(string name)
        {
            thread = new Thread(Run) { IsBackground = true, Name = name };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public bool ShuttingDown { get; private set; }

        public bool Shutdown { get; private set; }

        public void BeginInvoke(Delegate method)
        {
            if (!ShuttingDown)
                queue.Add(method);
        }

        public void BeginInvokeShutdown()
        {
            ShuttingDown = true;
            queue.CompleteAdding();
        }

        public void VerifyAccess()
        {
            if (Thread.CurrentThread != thread)
                throw new InvalidOperationException("The calling thread is not the player's thread.");
        }

        private void Run()
        {
            foreach (var method in queue.GetConsumingEnumerable())
                method.DynamicInvoke();
            Shutdown = true;
        }
    }
}
