/*
 * Builds three modal WinForms dialogs for managing connection types and for picking one. Each
 * public method creates a fixed-size form through NewForm and the Add helpers. Every button is
 * wired to a lambda that writes the method's local response and then closes the form, and the
 * method returns response once ShowDialog comes back. Answers that carry data join their fields
 * with semicolons after a fixed command word.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Hubbell
{
    // The connection dialogs; each answers with the text that torlelinAutoConnect parses, "" when closed.
    public class FormController
    {
        public static string ConnectionManagerDialog(List<string> types, List<string> defaults)
        {
            string response = "";
            using (Form form = NewForm("Connection Manager", 420))
            {
                AddLabel(form, "Connection types (name, layer, colour):", 12);
                ListBox typeList = AddList(form, "Types", types, 30);
                AddLabel(form, "Default connections (first, second, type):", 190);
                ListBox defaultList = AddList(form, "Defaults", defaults, 208);
                // Buttons start at x 12, 132, 252 and 372, 120 apart, so 100-wide buttons leave 20
                // between them.
                AddButton(form, "Add", "Add type", 12, () => response = "ADD_LINETYPE_TO_CONNECTION_MANAGER");
                // With nothing selected, SelectedItem is null and the concatenation gives only the
                // command word and its semicolon, e.g. "DELETE_LINETYPE_FROM_CONNECTION_MANAGER;".
                AddButton(form, "DeleteType", "Delete type", 132, () => response = "DELETE_LINETYPE_FROM_CONNECTION_MANAGER;" + typeList.SelectedItem);
                AddButton(form, "DeleteDefault", "Delete default", 252, () => response = "DELETE_DEFAULT_CONNECTION_FROM_CONNECTION_MANAGER;" + defaultList.SelectedItem);
                AddButton(form, "Close", "Close", 372, () => response = "");
                form.ShowDialog();
                return response;
            }
        }

        public static string AddConnectionToConnectionManager()
        {
            string response = "";
            using (Form form = NewForm("Add Connection Type", 180))
            {
                AddLabel(form, "Name:", 12);
                TextBox name = AddText(form, "ConnectionName", 30);
                AddLabel(form, "Layer:", 58);
                TextBox layer = AddText(form, "Layer", 76);
                AddLabel(form, "Colour:", 104);
                TextBox colour = AddText(form, "Colour", 122);
                // The three boxes are joined in order: name Data, layer E-DATA and colour 3 give
                // "ADD_CONNECTION_TO_CONNECTION_MANAGER;Data;E-DATA;3".
                AddButton(form, "Add", "Add", 252, () => response = "ADD_CONNECTION_TO_CONNECTION_MANAGER;" + name.Text + ";" + layer.Text + ";" + colour.Text);
                AddButton(form, "Back", "Back", 372, () => response = "BACK_TO_CONNECTION_MANAGER");
                form.ShowDialog();
                return response;
            }
        }

        public static string ConnectionSelector(string firstName, string secondName, List<string> types)
        {
            string response = "";
            using (Form form = NewForm("Connection Selector", 250))
            {
                AddLabel(form, "Connect " + firstName + " to " + secondName + " with:", 12);
                ListBox typeList = AddList(form, "Types", types, 30);
                // The check box sits at y 186, just under the list that ends at 180 and above the
                // buttons, which NewForm's height of 250 puts at 218.
                CheckBox setAsDefault = new CheckBox() { Name = "SetAsDefault", Text = "Save as the default connection", AutoSize = true, Location = new Point(12, 186) };
                form.Controls.Add(setAsDefault);
                // Connect with no type chosen answers "" like a plain close. Otherwise it answers
                // the type and the check box state, e.g. "Data;True", because bool.ToString gives
                // True or False.
                AddButton(form, "Connect", "Connect", 212, () => response = typeList.SelectedItem == null ? "" : typeList.SelectedItem + ";" + setAsDefault.Checked);
                // This button ignores the selection and the check box and answers a fixed text.
                AddButton(form, "Manager", "Connection Manager", 332, () => response = "RESTART_CONNECTION_SELECTOR");
                form.ShowDialog();
                return response;
            }
        }

        private static Form NewForm(string title, int height)
        {
            Form form = new Form();
            form.Text = title;
            form.ClientSize = new Size(484, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            return form;
        }

        private static void AddLabel(Form form, string text, int y)
        {
            form.Controls.Add(new Label() { Text = text, AutoSize = true, Location = new Point(9, y) });
        }

        private static ListBox AddList(Form form, string name, List<string> items, int y)
        {
            // Each list gets its own monospace font. A control does not dispose a font assigned to
            // it, so the Disposed handler frees that font when the form disposes the list.
            ListBox list = new ListBox() { Name = name, Font = new Font(FontFamily.GenericMonospace, 9), Bounds = new Rectangle(12, y, 460, 150) };
            // Nothing is preselected, so a delete or connect click without a pick sees a null
            // SelectedItem.
            list.Items.AddRange(items.ToArray());
            list.Disposed += (sender, e) => list.Font.Dispose();
            form.Controls.Add(list);
            return list;
        }

        private static TextBox AddText(Form form, string name, int y)
        {
            TextBox text = new TextBox() { Name = name, Bounds = new Rectangle(12, y, 460, 20) };
            form.Controls.Add(text);
            return text;
        }

        private static void AddButton(Form form, string name, string text, int x, Action onClick)
        {
            // Buttons sit 32 above the bottom of the client area, e.g. at 388 in the 420-high
            // manager. AutoSize lets a longer caption such as Connection Manager grow wider than
            // 100.
            Button button = new Button() { Name = name, Text = text, Bounds = new Rectangle(x, form.ClientSize.Height - 32, 100, 23), AutoSize = true };
            // onClick runs before Close, so the captured response is already set when ShowDialog
            // returns in the calling method.
            button.Click += (sender, e) => { onClick(); form.Close(); };
            form.Controls.Add(button);
        }
    }
}
