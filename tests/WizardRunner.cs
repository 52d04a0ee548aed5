using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EvveLor;

namespace CobraSync.Tests
{
    /// <summary>
    /// Runs the setup wizard on its own UI thread (under Xvfb) and drives it through its controls.
    /// </summary>
    public class WizardRunner : IDisposable
    {
        public WeldevoWizardConfig Form;
        /// <summary>Exceptions that reached the message loop.</summary>
        public readonly System.Collections.Generic.List<Exception> Errors = new System.Collections.Generic.List<Exception>();
        readonly Thread UiThread;

        public WizardRunner()
        {
            var lShown = new ManualResetEvent(false);
            UiThread = new Thread(() =>
            {
                Application.ThreadException += (s, e) => Errors.Add(e.Exception);
                Form = new WeldevoWizardConfig();
                Form.Shown += (s, e) => lShown.Set();
                Application.Run(Form);
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.Start();
            if (!lShown.WaitOne(60000)) throw new TimeoutException("El asistente no abrió.");
        }

        public T Ui<T>(Func<T> aFunc) { return (T)Form.Invoke(aFunc); }

        public T Control<T>(string aName) where T : Control
        {
            return Field<T>(Form, aName);
        }

        /// <summary>A private field of a form or dialog.</summary>
        public static T Field<T>(object aOwner, string aName)
        {
            return (T)aOwner.GetType().GetField(aName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(aOwner);
        }

        public void Set(string aName, string aText) { Ui(() => Control<Control>(aName).Text = aText); }

        /// <summary>Clicks the wizard's button of that text; a dialog it opens is left open.</summary>
        public void Click(string aText)
        {
            Form.BeginInvoke((Action)(() => Buttons(Control<Control>("wizWeldevoSync")).First(b => b.Text == aText && b.Visible).PerformClick()));
            Ui(() => 0);
        }

        public static Button[] Buttons(Control aParent)
        {
            return aParent.Controls.Cast<Control>().SelectMany(c => c is Button ? new[] { (Button)c } : Buttons(c)).ToArray();
        }

        /// <summary>The forms open besides the wizard (dialogs, message boxes), waited for up to ten seconds.</summary>
        public Form Dialog(Func<Form, bool> aWhich = null)
        {
            for (int i = 0; i < 100; i++)
            {
                var lForm = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && !(f is CobraConfigSplash) && (aWhich == null || aWhich(f))));
                if (lForm != null) return lForm;
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>Answers the message box that is open and returns its text.</summary>
        public string CloseMessage(DialogResult aAnswer = DialogResult.OK)
        {
            var lBox = Dialog(f => f.GetType().Name == "MessageBoxForm");
            if (lBox == null) return null;
            var lText = Field<string>(lBox, "msgbox_text");
            Ui(() => { lBox.DialogResult = aAnswer; lBox.Close(); return 0; });
            Thread.Sleep(200);
            return lText;
        }

        /// <summary>Clicks a button of the form or of an open dialog.</summary>
        public void Press(Control aOwner, string aButton)
        {
            Form.BeginInvoke((Action)(() => Field<Button>(aOwner, aButton).PerformClick()));
            Ui(() => 0);
        }

        public int Page { get { return Ui(() => Control<AdvancedWizardControl.Wizard.AdvancedWizard>("wizWeldevoSync").WizardPages.FindIndex(p => p.Visible)); } }

        public void Dispose()
        {
            if (UiThread.IsAlive && Form.IsHandleCreated && !Form.IsDisposed) Form.BeginInvoke((Action)(() => Form.Close()));
            UiThread.Join(10000);
        }
    }
}
