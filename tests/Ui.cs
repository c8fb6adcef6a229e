using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectorCast.Tests
{
    /// <summary>Drives the program's forms as a user would: private controls by name, a message loop, dialogs answered.</summary>
    static class Ui
    {
        public static T Get<T>(object owner, string field)
        {
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Runs the message loop until the condition holds or the time is up; answers the condition.</summary>
        public static bool Wait(Func<bool> condition, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            // The condition is checked once more, so it counts even if it becomes true right at
            // the deadline.
            return condition();
        }

        /// <summary>Answers the next modal dialog (a MessageBox or an InputBox) once it is shown; typed text goes into its text box.</summary>
        public static void Answer(DialogResult result, string typed = null)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    // Answers whichever modal form is open first. The timer is disposed, so only
                    // one dialog is answered.
                    if (!f.Modal) continue;
                    t.Dispose();
                    if (typed != null) foreach (Control c in f.Controls) if (c is TextBox) c.Text = typed;
                    f.DialogResult = result;
                    return;
                }
            };
            t.Start();
        }
    }
}
