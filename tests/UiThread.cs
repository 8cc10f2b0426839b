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
