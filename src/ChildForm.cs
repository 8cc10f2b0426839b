using System.Windows.Forms;

namespace PelveTra
{
    /// <summary>
    /// Borderless, non-top-level form that fills its parent, so it can sit inside another control.
    /// </summary>
    public class ChildForm : Form
    {
        public ChildForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopLevel = false;
            Dock = DockStyle.Fill;
            ShowInTaskbar = false;
            ControlBox = false;
        }
    }
}
