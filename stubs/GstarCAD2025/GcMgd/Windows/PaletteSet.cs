// Stands in for GstarCAD 2025's .NET API (Gssoft.Gscad.Windows.PaletteSet), written for this project from its
// calls: a tool window holding the controls added to it; closing it only hides it.
using System.Drawing;
using System.Windows.Forms;

namespace Gssoft.Gscad.Windows
{
    public class PaletteSet
    {
        readonly Form window;
        public PaletteSet(string name)
        {
            window = new Form { Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual };
            window.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; window.Hide(); } };
        }
        public void Add(string name, Control control) { control.Dock = DockStyle.Fill; window.Controls.Add(control); }
        public bool Visible { get => window.Visible; set { if (value) window.Show(); else window.Hide(); } }
        public Size Size { get => window.Size; set => window.Size = value; }
        public Size MinimumSize { get => window.MinimumSize; set => window.MinimumSize = value; }
        public Point Location { get => window.Location; set => window.Location = value; }
    }
}
