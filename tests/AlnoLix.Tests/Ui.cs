using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Mono's Windows Forms wants one UI thread: window tests run one at a time on it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlnoLix.Tests
{
    /// <summary>The one Windows Forms thread every window test runs on, with its message loop.</summary>
    static class Ui
    {
        static readonly Form Host = Start();

        static Form Start()
        {
            Form host = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { host = new Form(); IntPtr handle = host.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return host;
        }

        public static T Run<T>(Func<T> work) { return (T)Host.Invoke(work); }

        public static void Run(Action work) { Host.Invoke(work); }

        /// <summary>Starts work on the UI thread without waiting, for a click that opens a modal box.</summary>
        public static void Post(Action work) { Host.BeginInvoke(work); }

        /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("The window did not reach the expected state.");
                Thread.Sleep(50);
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        public static Button Button(Control root, string text) { return Find<Button>(root, b => b.Text == text); }

        public static void Click(Control root, string text) { Run(() => Button(root, text).PerformClick()); }

        /// <summary>Answers the message box that is open now with the button of that text.</summary>
        public static void Answer(string button)
        {
            Until(() => Box() != null);
            Run(() => Button(Box(), button).PerformClick());
        }

        static Form Box()
        {
            foreach (Form form in Application.OpenForms) if (form.GetType().Name.Contains("MessageBox") && form.Visible) return form;
            return null;
        }
    }
}
