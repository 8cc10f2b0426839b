using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace PelveTra.Tests
{
    /// <summary>
    /// Mono's WinForms sends every Send/Post of its synchronization context (BackgroundWorker
    /// events, SynchronizationContext.Send) to the one thread that first created it. So every test
    /// that makes forms or controls runs its body here, on one long-lived STA thread with a
    /// message loop.
    /// </summary>
    internal static class UiThread
    {
        private static Control s_invoker;

        public static void Run(Action body)
        {
            Start();
            Exception failure = null;
            s_invoker.Invoke(new MethodInvoker(() =>
            {
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            }));
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Asks the UI thread every 100 ms, for up to 30 s, until done is true (the thread answers
        /// from within a modal loop too); returns whether it became true.
        /// </summary>
        public static bool WaitUntil(Func<bool> done)
        {
            bool result = false;
            for (int i = 0; i < 300 && !result; i++)
            {
                Thread.Sleep(100);
                Run(() => result = done());
            }
            return result;
        }

        private static void Start()
        {
            if (s_invoker != null)
                return;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                s_invoker = new Control();
                s_invoker.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
        }
    }
}
