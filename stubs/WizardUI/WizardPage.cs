// Stands in for Wizard.UI's pages: WizardPage, InternalWizardPage (with its Banner) and the wizard event types.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard.UI
{
    [Flags]
    public enum WizardButtons
    {
        None = 0,
        Back = 1,
        Next = 2,
        Finish = 4
    }

    /// <summary>
    /// Carries only Cancel in this stub, whereas Wizard.UI's WizardPageEventArgs also has NewPage,
    /// which a WizardNext handler can set to jump to another page.
    /// </summary>
    public class WizardPageEventArgs : CancelEventArgs
    {
    }

    public delegate void WizardPageEventHandler(object sender, WizardPageEventArgs e);

    /// <summary>
    /// One page of a WizardSheet. The sheet raises SetActive when the page is shown, WizardNext
    /// before leaving it forward and WizardFinish on Finish; Cancel keeps the page.
    /// </summary>
    public class WizardPage : UserControl
    {
        public event CancelEventHandler SetActive;
        public event WizardPageEventHandler WizardNext;
        public event CancelEventHandler WizardFinish;

        protected WizardSheet GetWizard()
        {
            Control parent = this.Parent;
            while (parent != null && !(parent is WizardSheet))
            {
                parent = parent.Parent;
            }
            return (WizardSheet)parent;
        }

        protected void SetWizardButtons(WizardButtons buttons)
        {
            WizardSheet wizard = GetWizard();
            if (wizard != null)
            {
                wizard.SetWizardButtons(buttons);
            }
        }

        internal bool RaiseSetActive()
        {
            CancelEventArgs e = new CancelEventArgs();
            if (SetActive != null)
            {
                SetActive(this, e);
            }
            return !e.Cancel;
        }

        internal bool RaiseWizardNext()
        {
            WizardPageEventArgs e = new WizardPageEventArgs();
            if (WizardNext != null)
            {
                WizardNext(this, e);
            }
            return !e.Cancel;
        }

        internal bool RaiseWizardFinish()
        {
            CancelEventArgs e = new CancelEventArgs();
            if (WizardFinish != null)
            {
                WizardFinish(this, e);
            }
            return !e.Cancel;
        }
    }

    /// <summary>
    /// A page with a banner (title and subtitle) across its top.
    /// </summary>
    public class InternalWizardPage : WizardPage
    {
        protected WizardBanner Banner;

        public InternalWizardPage()
        {
            this.Banner = new WizardBanner();
            this.Banner.Dock = DockStyle.Top;
            this.Controls.Add(this.Banner);
        }
    }

    public class WizardBanner : Control
    {
        private string m_title = "";
        private string m_subtitle = "";

        public WizardBanner()
        {
            this.BackColor = Color.White;
            this.Height = 64;
            this.SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public string Title
        {
            get { return m_title; }
            set { m_title = value; Invalidate(); }
        }

        public string Subtitle
        {
            get { return m_subtitle; }
            set { m_subtitle = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Font titleFont = new Font(this.Font, FontStyle.Bold))
            {
                e.Graphics.DrawString(m_title, titleFont, Brushes.Black, 12, 10);
            }
            e.Graphics.DrawString(m_subtitle, this.Font, Brushes.Black, 24, 32);
            e.Graphics.DrawLine(Pens.Gray, 0, this.Height - 1, this.Width, this.Height - 1);
        }
    }
}
