using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GarbeZa.Tests
{
    /// <summary>
    /// Runs a Form1 with Application.Run, as Program does, and reaches its state and buttons from
    /// the test thread. All windows run one after another on one UI thread, since Mono posts
    /// await continuations to the first UI thread. The stand-ins' logs come from stubs/run.
    /// </summary>
    sealed class LauncherWindow : IDisposable
    {
        static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();
        internal readonly Form1 Form;
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        static LauncherWindow()
        {
            var thread = new Thread(() => { foreach (var run in Runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal LauncherWindow()
        {
            var shown = new ManualResetEventSlim();
            Form1 form = null;
            Runs.Add(() => { form = new Form1(); form.Shown += (s, e) => shown.Set(); Application.Run(form); closed.Set(); });
            Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
            Form = form;
        }

        internal static string StubLog(string name) => File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUBS_WORK"), name + ".log"));

        internal static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        internal static string StatusLog() => File.ReadAllText(Path.Combine(Program.GetInstanceDataPath(), "launcher-status.log"));

        internal static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        internal T Read<T>(Func<T> read) => (T)Form.Invoke(new Func<object>(() => read()));

        internal void Do(Action action) => Form.Invoke(action);

        internal T Field<T>(string name) => Read(() => (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));

        internal void SetField(string name, object value) => Do(() => typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));

        /// <summary>Clicks the button with this text without waiting, since it may open a modal question.</summary>
        internal void Click(string text) => Form.BeginInvoke(new Action(() =>
            Find(Form).OfType<Button>().First(b => b.Text == text).PerformClick()));

        static System.Collections.Generic.IEnumerable<Control> Find(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Find(c)));

        /// <summary>Answers the modal question that is open over the window.</summary>
        internal void Answer(DialogResult result)
        {
            Form question = null;
            WaitUntil(() => (question = Read(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form))) != null);
            Do(() => question.DialogResult = result);
        }

        internal void SignIn(string user, string password)
        {
            Do(() => { Field<TextBox>("username").Text = user; Field<TextBox>("password").Text = password; });
            Do(() => Field<Button>("enter").PerformClick());
            WaitUntil(() => !Field<bool>("busy"));
        }

        public void Dispose()
        {
            // A window left busy by a failed test refuses to close, so it is disposed instead.
            Do(() => Form.Close());
            if (!closed.Wait(TimeSpan.FromSeconds(5))) Do(() => Form.Dispose());
            closed.Wait();
        }
    }
}
