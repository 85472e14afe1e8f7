using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Bot.Tests
{
    /// <summary>
    /// Plays the program's message loop on the test thread: runs awaited continuations and Invoke
    /// calls, and closes each dialog shown, keeping its caption.
    /// </summary>
    public sealed class Ui : SynchronizationContext, IDisposable
    {
        private readonly SynchronizationContext previous = Current;
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new();
        private readonly System.Windows.Forms.Timer closer = new() { Interval = 50 };
        public List<string> Dialogs { get; } = new();

        public Ui()
        {
            SetSynchronizationContext(this);
            closer.Tick += (s, e) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Dialogs.Add(dialog.Text);
                    dialog.Close();
                }
            };
            closer.Start();
        }

        public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue((callback, state));

        public void Until(Func<bool> done, double seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                while (posted.TryDequeue(out var work))
                {
                    // As in the program's loop, a callback that finds its control without a
                    // handle (a timer of a tab that an earlier test closed) does not end the loop.
                    try { work.Item1(work.Item2); }
                    catch (InvalidOperationException) { }
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Wait(double seconds) => Until(() => false, seconds);

        public void Dispose()
        {
            closer.Dispose();
            SetSynchronizationContext(previous);
        }
    }
}
