// Stands in for GstarCAD 2025's dialog handling (its host program), written for this project: real WinForms
// windows, and in script mode every window (ShowModalDialog, form.ShowDialog, MessageBox, file dialogs, modeless
// forms and palettes) printed field by field and answered from the command line:
//   Label=value      fills the field after that label (text, number, check box 1/0, list choice)
//   Column[row]=value a grid cell (row from 0; the row after the last adds one), or checks item row of a list
//   [Button text]    clicks that button (a window left open is printed again);   empty line: the accept button (or closes);   CANCEL: the cancel button
//   a file dialog takes the file name as the answer.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Gssoft.Gscad.Internal;
using Application = System.Windows.Forms.Application;

namespace Gssoft.Gscad.Interop
{
    internal static class Dialogs
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        static readonly HashSet<Form> driven = new HashSet<Form>(), printed = new HashSet<Form>();

        /// <summary>Watches, on the calling (UI) thread, for modal windows to answer from the command line.</summary>
        internal static void Install() => Application.Idle += (s, e) => { if (CommandLine.Script) DriveModal(); };

        internal static void Alert(string message)
        {
            if (CommandLine.Script) CommandLine.Write("\n** " + message + " **\n");
            else MessageBox.Show(message, "GstarCAD");
        }

        static void DriveModal()
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && Open(x) && !driven.Contains(x));
            if (f == null) return;
            driven.Add(f);
            try
            {
                var all = Controls(f).ToList();
                // A window with a progress bar gets no input while it runs: it is left open until
                // it closes or one second after every bar reaches its maximum, and only a window
                // still open after that is answered.
                if (all.OfType<ProgressBar>().Any()) { Print(f); var full = DateTime.MaxValue; while (Open(f) && DateTime.Now < full) { Application.DoEvents(); Thread.Sleep(20); if (full == DateTime.MaxValue && all.OfType<ProgressBar>().All(p => p.Value >= p.Maximum)) full = DateTime.Now.AddSeconds(1); } if (!Open(f)) return; }
                bool file = f.GetType().FullName.StartsWith("System.Windows.Forms.CommonDialog");
                if (file) CommandLine.Write("\n=== " + f.Text + " ===\n");
                else Print(f);
                var buttons = all.Where(IsButton).ToList();
                // A message box with a single button is clicked at once without asking, where the
                // host would wait for the user.
                if (f.GetType().Name == "MessageBoxForm" && buttons.Count == 1) { Click(buttons[0]); return; }
                while (Open(f))
                {
                    object a = CommandLine.Ask(file ? "File name: " : "Dialog> ", true);
                    string s = a as string;
                    if (s == null || s.Trim().Equals("CANCEL", StringComparison.OrdinalIgnoreCase)) Cancel(f);
                    else if (s.Trim() == "") Accept(f, buttons);
                    else if (file) { FileName(all).Text = s.Trim(); Accept(f, buttons); }
                    else if (!Apply(f, s.Trim())) CommandLine.Write("No such field or button: " + s + "\n");
                    else if (s.Trim().StartsWith("[") && Open(f)) Print(f);
                }
            }
            finally { driven.Remove(f); }
        }
        static bool Open(Form f) => !f.IsDisposed && f.Visible && f.DialogResult == DialogResult.None;

        /// <summary>At the command prompt: prints the modeless windows that appeared since the last prompt.</summary>
        internal static void ShowNew()
        {
            printed.RemoveWhere(f => f.IsDisposed || !f.Visible);
            foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x.Visible && !x.Modal && !printed.Contains(x)).ToList())
            { printed.Add(f); Print(f); }
        }

        /// <summary>At the command prompt: a window answer for the newest modeless window that has the field or button.</summary>
        internal static bool Answer(string line)
        {
            var forms = Application.OpenForms.Cast<Form>().Where(x => x.Visible && !x.Modal).Reverse().ToList();
            if (forms.Count == 0) return false;
            // CANCEL at the command prompt closes the newest modeless window with Close and does
            // not click its cancel button.
            if (line.Equals("CANCEL", StringComparison.OrdinalIgnoreCase)) { forms[0].Close(); return true; }
            return (line.StartsWith("[") && line.EndsWith("]") || line.Contains("=")) && forms.Any(f => Apply(f, line));
        }

        static IEnumerable<Control> Controls(Control p)
        {
            foreach (Control c in p.Controls)
            {
                yield return c;
                if (!(c is DataGridView || c is NumericUpDown || c is ComboBox))
                    foreach (var k in Controls(c)) yield return k;
            }
        }
        static bool IsButton(Control c) => c is ButtonBase && !(c is CheckBox) && !(c is RadioButton);
        static bool IsInput(Control c) => c is TextBoxBase || c is NumericUpDown || c is ComboBox || c is ListBox || c is CheckBox || c is RadioButton || c is DataGridView || c is DateTimePicker;
        static string Clean(string s) => (s ?? "").Replace("&", "").Trim().TrimEnd(':').Trim();

        /// <summary>The window's fields in order: (name, input) pairs, plain texts (null input) and buttons.</summary>
        static List<(string name, Control c)> Fields(Form f)
        {
            var r = new List<(string, Control)>();
            Label label = null;
            foreach (var c in Controls(f))
            {
                if (c is Label l) { if (label != null) r.Add((label.Text, null)); label = l; continue; }
                if (!IsInput(c) && !IsButton(c)) continue;
                string own = (c is CheckBox || c is RadioButton) && c.Text != "" ? c.Text : null;
                if (label != null && (own != null || IsButton(c))) { r.Add((label.Text, null)); label = null; }
                r.Add((IsButton(c) ? null : own ?? label?.Text ?? "#" + (r.Count(x => x.Item2 != null && IsInput(x.Item2)) + 1), c));
                label = null;
            }
            if (label != null) r.Add((label.Text, null));
            if (f.GetType().Name == "MessageBoxForm") r.Insert(0, (f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string, null));
            return r;
        }

        static void Print(Form f)
        {
            var o = new System.Text.StringBuilder("\n=== " + f.Text + " ===\n");
            var buttons = new List<string>();
            foreach (var (name, c) in Fields(f))
            {
                if (c == null) { if (!string.IsNullOrWhiteSpace(name)) o.Append("  " + name.Trim().Replace("\n", "\n  ") + "\n"); continue; }
                if (IsButton(c)) { buttons.Add("[" + Clean(c.Text) + "]"); continue; }
                o.Append("  " + Clean(name) + ": ");
                if (c is CheckBox cb) o.Append(cb.Checked ? "[x]" : "[ ]");
                else if (c is RadioButton rb) o.Append(rb.Checked ? "(x)" : "( )");
                else if (c is NumericUpDown n) o.Append(n.Value.ToString(C));
                else if (c is ComboBox co) o.Append(co.Text + "  {" + string.Join(" | ", co.Items.Cast<object>().Select(co.GetItemText)) + "}");
                else if (c is CheckedListBox cl) for (int i = 0; i < cl.Items.Count; i++) o.Append("\n    [" + i + "] " + (cl.GetItemChecked(i) ? "[x] " : "[ ] ") + cl.GetItemText(cl.Items[i]));
                else if (c is ListBox lb) o.Append(lb.Text + "  {" + string.Join(" | ", lb.Items.Cast<object>().Select(lb.GetItemText)) + "}");
                else if (c is DataGridView g)
                {
                    var cols = g.Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).OrderBy(x => x.DisplayIndex).ToList();
                    o.Append("\n    row | " + string.Join(" | ", cols.Select(x => x.HeaderText)));
                    foreach (DataGridViewRow row in g.Rows)
                        if (!row.IsNewRow) o.Append("\n    [" + row.Index + "] | " + string.Join(" | ", cols.Select(x => Convert.ToString(row.Cells[x.Index].FormattedValue, C))));
                }
                else o.Append(c.Text.Replace("\n", "\n    "));
                o.Append("\n");
            }
            if (buttons.Count > 0) o.Append("  " + string.Join(" ", buttons) + "\n");
            CommandLine.Write(o.ToString());
        }

        /// <summary>Applies one answer line to the window; false when it names no field or button of it.</summary>
        static bool Apply(Form f, string line)
        {
            var fields = Fields(f);
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var b = fields.FirstOrDefault(x => x.c != null && IsButton(x.c) && Clean(x.c.Text).Equals(Clean(line.Substring(1, line.Length - 2)), StringComparison.OrdinalIgnoreCase)).c;
                if (b != null) Click(b);
                return b != null;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) return false;
            string key = Clean(line.Substring(0, eq)), value = line.Substring(eq + 1).Trim();
            var cell = Regex.Match(key, @"^(.*)\[(\d+)\]$");
            var field = fields.FirstOrDefault(x => x.c != null && IsInput(x.c) && Clean(x.name).Equals(cell.Success ? Clean(cell.Groups[1].Value) : key, StringComparison.OrdinalIgnoreCase)).c;
            if (cell.Success)
            {
                int row = int.Parse(cell.Groups[2].Value, C);
                if (field is ListBox list && row < list.Items.Count)
                {
                    if (list is CheckedListBox cl) cl.SetItemChecked(row, Truth(value)); else list.SelectedIndex = row;
                    return true;
                }
                foreach (var g in fields.Select(x => x.c).OfType<DataGridView>())
                {
                    var col = g.Columns.Cast<DataGridViewColumn>().FirstOrDefault(x => Clean(x.HeaderText).Equals(Clean(cell.Groups[1].Value), StringComparison.OrdinalIgnoreCase) || x.Name == cell.Groups[1].Value);
                    if (col == null) continue;
                    int rows = g.Rows.Cast<DataGridViewRow>().Count(x => !x.IsNewRow);
                    if (row == rows) { if (g.DataSource is DataTable t) t.Rows.Add(t.NewRow()); else g.Rows.Add(); }
                    if (row > rows) return false;
                    if (g.Rows[row].DataBoundItem is DataRowView v)
                    { v[col.DataPropertyName] = To(value, v.Row.Table.Columns[col.DataPropertyName].DataType); v.EndEdit(); }
                    else g.Rows[row].Cells[col.Index].Value = To(value, col.ValueType);
                    g.Refresh();
                    return true;
                }
                return false;
            }
            // No field is checked for Enabled or ReadOnly, so an answer can change inputs that a
            // user could not change; for text boxes MaxLength is not applied either, because it
            // only limits typing.
            switch (field)
            {
                case null: return false;
                case CheckBox cb: cb.Checked = Truth(value); break;
                case RadioButton rb: rb.Checked = Truth(value); break;
                case NumericUpDown n: n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, decimal.Parse(value, NumberStyles.Float, C))); break;
                case ComboBox co:
                    int i = co.Items.Cast<object>().Select(co.GetItemText).ToList().FindIndex(x => x.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) co.SelectedIndex = i; else if (co.DropDownStyle != ComboBoxStyle.DropDownList) co.Text = value; else return false;
                    break;
                case ListBox lb:
                    int j = lb.Items.Cast<object>().Select(lb.GetItemText).ToList().FindIndex(x => x.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (j < 0) return false;
                    lb.SelectedIndex = j; break;
                default: field.Text = value; break;
            }
            return true;
        }

        static bool Truth(string v) => new[] { "1", "x", "true", "yes", "on", "evet" }.Contains(v.Trim().ToLowerInvariant());
        static object To(string v, Type t)
        {
            t = Nullable.GetUnderlyingType(t ?? typeof(string)) ?? t ?? typeof(string);
            if (t == typeof(string) || t == typeof(object)) return v;
            if (v == "") return DBNull.Value;
            return t == typeof(bool) ? Truth(v) : Convert.ChangeType(v, t, C);
        }

        /// <summary>
        /// Raising OnClick fires Click even on a disabled or hidden button, unlike a user's click
        /// or Button.PerformClick; a Button with a DialogResult still passes it to its form this
        /// way, which ends a modal window.
        /// </summary>
        static void Click(Control b) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
        static void Accept(Form f, List<Control> buttons)
        {
            var b = f.AcceptButton as Control ?? buttons.FirstOrDefault(x => ((IButtonControl)x).DialogResult == DialogResult.OK || ((IButtonControl)x).DialogResult == DialogResult.Yes);
            if (b != null) Click(b); else f.Close();
        }
        static void Cancel(Form f)
        {
            var b = f.CancelButton as Control ?? Controls(f).Where(IsButton).FirstOrDefault(x => ((IButtonControl)x).DialogResult == DialogResult.Cancel);
            if (b != null) Click(b);
            // Setting DialogResult ends a modal window even when it has no cancel button or when
            // that button left it open.
            if (Open(f)) f.DialogResult = DialogResult.Cancel;
        }
        /// <summary>The file name box of a file dialog: the combo box on the row of its "File name" label.</summary>
        static Control FileName(List<Control> all)
        {
            var label = all.OfType<Label>().First(l => l.Text.StartsWith("File name"));
            return all.OfType<ComboBox>().OrderBy(c => Math.Abs(c.Top - label.Top)).First();
        }
    }
}
