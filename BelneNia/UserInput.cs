/*
 * Builds and shows a modal prompt with a label, a text box and OK and Cancel buttons, and returns
 * the typed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BelneNia
{
    class UserInput
    {
        /// <summary>
        /// Returns the text only when the dialog closes with OK; Cancel, Escape or closing the
        /// window gives "".
        /// </summary>
        public static string InputBox(string title, string promptText)
        {

            using (Form1 form = new Form1())
            {
                Label label = new Label();
                TextBox textBox = new TextBox();
                Button buttonOk = new Button();
                Button buttonCancel = new Button();

                form.Text = title;
                label.Text = promptText;
                textBox.Text = "";
                buttonOk.Text = "OK";
                buttonCancel.Text = "Cancel";
                buttonOk.DialogResult = DialogResult.OK;
                buttonCancel.DialogResult = DialogResult.Cancel;

                label.SetBounds(9, 20, 372, 13);
                textBox.SetBounds(12, 38, 372, 20);
                buttonOk.SetBounds(228, 72, 75, 23);
                buttonCancel.SetBounds(309, 72, 75, 23);

                // The label sizes itself to the prompt, so its right edge later sets the dialog
                // width.
                label.AutoSize = true;
                textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
                buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                form.ClientSize = new System.Drawing.Size(396, 107);
                form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
                // Widens the dialog to fit a long prompt with 10 pixels of margin, never going
                // below 300; for example, a label ending at 350 gives a width of 360.
                form.ClientSize = new System.Drawing.Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                // Enter triggers OK and Escape triggers Cancel.
                form.AcceptButton = buttonOk;
                form.CancelButton = buttonCancel;

                DialogResult dialogResult = form.ShowDialog();
                // The text box is read after ShowDialog returns but before the using block
                // disposes the form.
                string inputResult = textBox.Text;
                return (dialogResult == DialogResult.OK ? inputResult : "");
            }
        }
    }
}
