// Stands in for Wizard.UI's WizardSheet: the form that shows wizard pages one at a time with Back, Next, Finish and Cancel.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Wizard.UI
{
    public class WizardSheet : Form
    {
        private readonly List<WizardPage> m_pages = new List<WizardPage>();
        private Panel m_pagePanel;
        private Panel m_buttonPanel;
        private WizardPage m_activePage;

        public Button BackButton;
        public Button NextButton;
        public Button FinishButton;
        public Button CancelWizardButton;

        public WizardSheet()
        {
            this.m_pagePanel = new Panel();
            this.m_buttonPanel = new Panel();
            this.BackButton = new Button();
            this.NextButton = new Button();
            this.FinishButton = new Button();
            this.CancelWizardButton = new Button();

            this.m_pagePanel.Dock = DockStyle.Fill;
            this.m_buttonPanel.Dock = DockStyle.Bottom;
            this.m_buttonPanel.Height = 44;

            AddButton(this.BackButton, "< &Back", 4);
            AddButton(this.NextButton, "&Next >", 3);
            AddButton(this.FinishButton, "&Finish", 2);
            AddButton(this.CancelWizardButton, "Cancel", 1);
            this.BackButton.Click += new EventHandler(BackButton_Click);
            this.NextButton.Click += new EventHandler(NextButton_Click);
            this.FinishButton.Click += new EventHandler(FinishButton_Click);
            this.CancelWizardButton.Click += new EventHandler(CancelButton_Click);

            this.Controls.Add(this.m_pagePanel);
            this.Controls.Add(this.m_buttonPanel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        public IList<WizardPage> Pages
        {
            get { return m_pages; }
        }

        public WizardPage ActivePage
        {
            get { return m_activePage; }
        }

        private void AddButton(Button button, string text, int slotFromRight)
        {
            button.Text = text;
            button.Size = new Size(84, 26);
            button.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            button.Location = new Point(m_buttonPanel.Width - slotFromRight * 92, 9);
            m_buttonPanel.Controls.Add(button);
        }

        internal void SetWizardButtons(WizardButtons buttons)
        {
            this.BackButton.Enabled = (buttons & WizardButtons.Back) != 0 && m_pages.IndexOf(m_activePage) > 0;
            this.NextButton.Enabled = (buttons & WizardButtons.Next) != 0;
            this.FinishButton.Enabled = (buttons & WizardButtons.Finish) != 0;
        }

        protected override void OnLoad(EventArgs e)
        {
            // The sheet is sized to hold its largest page.
            Size pageSize = new Size(0, 0);
            foreach (WizardPage page in m_pages)
            {
                pageSize = new Size(Math.Max(pageSize.Width, page.Width), Math.Max(pageSize.Height, page.Height));
            }
            this.ClientSize = new Size(pageSize.Width, pageSize.Height + m_buttonPanel.Height);
            base.OnLoad(e);
            if (m_pages.Count > 0)
            {
                ActivatePage(0);
            }
        }

        private void ActivatePage(int index)
        {
            WizardPage page = m_pages[index];
            if (m_activePage != null)
            {
                m_activePage.Visible = false;
            }
            m_activePage = page;
            if (page.Parent != m_pagePanel)
            {
                page.Dock = DockStyle.Fill;
                m_pagePanel.Controls.Add(page);
            }
            page.Visible = true;
            SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
            // The result is ignored, so a cancelled SetActive still leaves this page shown,
            // whereas Wizard.UI hides it again and keeps the previous page active.
            page.RaiseSetActive();
        }

        /// <summary>
        /// No WizardBack event is raised on the page before going back, unlike Wizard.UI's sheet.
        /// </summary>
        private void BackButton_Click(object sender, EventArgs e)
        {
            int index = m_pages.IndexOf(m_activePage);
            if (index > 0)
            {
                ActivatePage(index - 1);
            }
        }

        private void NextButton_Click(object sender, EventArgs e)
        {
            int index = m_pages.IndexOf(m_activePage);
            // Next always moves exactly one page on, since a handler here can only cancel and has
            // no NewPage to choose another target.
            if (m_activePage.RaiseWizardNext() && index + 1 < m_pages.Count)
            {
                ActivatePage(index + 1);
            }
        }

        private void FinishButton_Click(object sender, EventArgs e)
        {
            if (m_activePage.RaiseWizardFinish())
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
