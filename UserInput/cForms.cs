/*
 * Shows two small modal prompts, a choice from a list and a one-line text entry, that share
 * ShowDialog. Each public method creates its input control in a using block and hands it to
 * ShowDialog, which places it between a label and OK and Cancel buttons. The method then reads the
 * answer from that control after the dialog returns, and any result other than OK gives an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace UserInput
{
    public class cForms
    {
        public static string SelectItemFrom(string title, string promptText, List<string> items)
        {
            using (ListBox listBox = new ListBox())
            {
                listBox.Name = "Items";
                listBox.Items.AddRange(items.ToArray());
                // Preselecting the first item lets OK without a click return it.
                if (listBox.Items.Count > 0) listBox.SelectedIndex = 0;
                // An empty list returns "" even after OK, since nothing can be selected.
                if (ShowDialog(title, promptText, listBox, 120) != DialogResult.OK || listBox.SelectedItem == null) return "";
                return listBox.SelectedItem.ToString();
            }
        }

        public static string SingleLineInput(string title, string promptText, string defaultText)
        {
            using (TextBox textBox = new TextBox())
            {
                textBox.Name = "Input";
                textBox.Text = defaultText;
                // OK with the text untouched returns defaultText.
                return (ShowDialog(title, promptText, textBox, 20) == DialogResult.OK ? textBox.Text : "");
            }
        }

        private static DialogResult ShowDialog(string title, string promptText, Control input, int inputHeight)
        {
            using (Form form = new Form())
            {
                Label label = new Label();
                Button buttonOk = new Button();
                Button buttonCancel = new Button();

                form.Text = title;
                label.Text = promptText;
                buttonOk.Text = "OK";
                buttonCancel.Text = "Cancel";
                // Setting DialogResult on the buttons makes a click close the form with that
                // result, with no handlers.
                buttonOk.DialogResult = DialogResult.OK;
                buttonCancel.DialogResult = DialogResult.Cancel;

                label.SetBounds(9, 12, 372, 18);
                input.SetBounds(12, 32, 372, inputHeight);
                // Buttons sit 14 below the input, which starts at 32. The form adds 12 below them,
                // so a list 120 high puts the buttons at 166 in a form 201 high.
                buttonOk.SetBounds(228, inputHeight + 46, 75, 23);
                buttonCancel.SetBounds(309, inputHeight + 46, 75, 23);

                form.ClientSize = new System.Drawing.Size(396, inputHeight + 81);
                form.Controls.AddRange(new Control[] { label, input, buttonOk, buttonCancel });
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                // Enter presses OK and Escape presses Cancel.
                form.AcceptButton = buttonOk;
                form.CancelButton = buttonCancel;

                // the caller reads the input afterwards: take it off the form, so that disposing the form leaves it whole
                DialogResult result = form.ShowDialog();
                form.Controls.Remove(input);
                return result;
            }
        }
    }
}
