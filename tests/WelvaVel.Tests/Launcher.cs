using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvaVel.Tests
{
    /// <summary>
    /// The launcher window as the program opens it. The test build's folder is its root, as
    /// stubs/run lays the stand-ins out there; every test starts from a root without the
    /// files the launcher writes.
    /// </summary>
    sealed class Launcher : IDisposable
    {
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public readonly LoaderForm Form;
        /// <summary>The texts of the message boxes answered so far.</summary>
        public readonly List<string> Messages = new List<string>();
        /// <summary>The answer given to the next message boxes.</summary>
        public DialogResult Answer = DialogResult.OK;
        /// <summary>Handles a dialog itself (filling it in, pressing its buttons) when it returns true.</summary>
        public Func<Form, bool> Dialog;
        readonly System.Windows.Forms.Timer answering;

        public Launcher(bool clean = true)
        {
            if (clean) Clean();
            Form = new LoaderForm { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(0, 0) };
            // Message boxes and dialogs are modal: this timer answers them from inside their loop.
            answering = new System.Windows.Forms.Timer { Interval = 50 };
            answering.Tick += delegate { AnswerDialogs(); };
            answering.Start();
            Form.Show();
            Pump();
        }

        /// <summary>Removes what the launcher writes under the root.</summary>
        public static void Clean()
        {
            foreach (string file in new[] { "WelvaVel7.ini", "WelvaVel.ini", "ryty-input.ini", "ryty-wheel.ini", "community.txt", "online.ini" })
                File.Delete(Path.Combine(Root, file));
            foreach (string folder in new[] { "user", "logs", "app0", "dlss", "temp", Path.Combine("server", "server-data") })
                if (Directory.Exists(Path.Combine(Root, folder))) Directory.Delete(Path.Combine(Root, folder), true);
        }

        /// <summary>Runs the window's messages for a while.</summary>
        public static void Pump(int ms = 100)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < until);
        }

        /// <summary>Pumps messages until the condition holds; false when it did not within the time.</summary>
        public static bool WaitFor(Func<bool> condition, int ms = 10000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Pump(20);
            }
            return true;
        }

        void AnswerDialogs()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open == Form || !open.Modal) continue;
                if (Dialog != null && Dialog(open)) continue;
                FieldInfo text = open.GetType().GetField("msgbox_text", Any);
                Messages.Add(text != null ? (string)text.GetValue(open) : open.Text);
                open.DialogResult = Answer;
            }
        }

        public T Get<T>(string field)
        {
            return (T)typeof(LoaderForm).GetField(field, Any).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            try { return typeof(LoaderForm).GetMethod(method, Any).Invoke(Form, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Every control in the window, depth first.</summary>
        public IEnumerable<Control> All(Control parent = null)
        {
            foreach (Control child in (parent ?? Form).Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>The control of that type showing that text, on the page named (or anywhere).</summary>
        public T Find<T>(string text, string page = null) where T : Control
        {
            Control within = page == null ? Form : Get<Dictionary<string, Panel>>("pages")[page];
            return All(within).OfType<T>().First(c => c.Text == text);
        }

        /// <summary>Clicks the button, showing its page first (a hidden button takes no click).</summary>
        public void Click(string button, string page = null)
        {
            if (page != null) Form.ShowSettings(page, false);
            Find<Button>(button, page).PerformClick();
            Pump();
        }

        public void Dispose()
        {
            answering.Stop();
            Form.Close();
            Form.Dispose();
            Pump(20);
        }
    }
}
