using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Quavavan.Tests
{
    /// <summary>
    /// Answers the modal dialogs that a command shows, in order: a Windows Forms timer started before the command
    /// finds each open dialog, records its text, and applies the next answer (Cancel when none is left).
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Queue<Action<Form>> answers;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, including inside a modal dialog's message
        /// loop. So it keeps running while the command waits on the dialog.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 30 };
        /// <summary>
        /// Each dialog is answered once. Without this, a dialog still closing on later ticks would
        /// use up further answers.
        /// </summary>
        private readonly HashSet<Form> seen = new HashSet<Form>();
        /// <summary>Each dialog's title, then its message for a message box.</summary>
        public List<string> Shown { get; } = new List<string>();

        public Dialogs(params Action<Form>[] answers)
        {
            this.answers = new Queue<Action<Form>>(answers);
            timer.Tick += (sender, e) => Answer();
            timer.Start();
        }

        private void Answer()
        {
            // The last open modal form is the newest, so a dialog opened from another dialog is
            // answered first.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
            if (form == null) return;
            seen.Add(form);
            // Non-public field read by reflection. Forms without it (anything but a message box)
            // record only their title.
            var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
            Shown.Add(form.Text + (message == null ? "" : ": " + message));
            // With no answers left, the dialog is cancelled so the command cannot wait forever.
            try { (answers.Count > 0 ? answers.Dequeue() : Press(DialogResult.Cancel))(form); }
            catch (Exception ex) { Shown.Add("answer failed: " + ex.Message); form.DialogResult = DialogResult.Cancel; } // fail, not hang
        }

        public static Action<Form> Press(DialogResult result) => form => form.DialogResult = result;

        /// <summary>Types the file's full path into the file dialog and presses Open.</summary>
        public static Action<Form> OpenFile(string path) => form =>
        {
            // The file name box is the combo box without a "*". The filter box shows patterns. A
            // full path makes the dialog's current folder irrelevant.
            All(form).First(c => c.GetType() == typeof(ComboBox) && !c.Text.Contains("*")).Text = Path.GetFullPath(path);
            Click("Open")(form);
        };

        /// <summary>Fills controls named (or, unnamed, of the type named) in the pairs: text boxes, check boxes, list boxes by
        /// item text; then clicks the button with that name or text.</summary>
        public static Action<Form> Fill(string button, params string[] nameValuePairs) => form =>
        {
            // A trailing name without a value is ignored.
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                // A missing control or list item makes First throw. Answer records the failure and
                // cancels. A list item is matched by the start of its text.
                var control = All(form).First(c => c.Name == nameValuePairs[i] || c.Name == "" && c.GetType().Name == nameValuePairs[i]);
                if (control is CheckBox box) box.Checked = bool.Parse(nameValuePairs[i + 1]);
                else if (control is ListBox list) list.SelectedItem = list.Items.Cast<object>().First(o => o.ToString().StartsWith(nameValuePairs[i + 1]));
                else control.Text = nameValuePairs[i + 1];
            }
            Click(button)(form);
        };

        public static Action<Form> Click(string button) => form =>
            All(form).OfType<Button>().First(b => b.Name == button || b.Text == button).PerformClick();

        /// <summary>
        /// Depth-first, each control before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public void Dispose()
        {
            // Stopped so no later tick answers dialogs of the next test.
            timer.Stop();
            timer.Dispose();
        }
    }
}
