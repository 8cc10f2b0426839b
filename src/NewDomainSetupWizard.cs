/*
 * A two-page wizard for adding a domain. On Next, the admin page stores the account and the domain
 * part after its last "@" in static fields, and makes sure the user database exists. On Finish,
 * the users page saves the chosen users, and the wizard's handler then records the domain in
 * memory and in the config. The static fields are the only link between the pages, so they must be
 * set before Finish.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Wizard.UI;

namespace PelveTra
{
    /// <summary>
    /// Adds a domain: the first page takes the new domain's administrator account, AddUsers
    /// ("Step 3") saves the domain's users to backup; on Finish the domain joins the config's
    /// additionalDomains.
    /// </summary>
    public class NewDomainSetupWizard : WizardSheet
    {
        /// <summary>
        /// These are static, so they outlive each wizard instance and keep the last values entered
        /// until the next run overwrites them.
        /// </summary>
        public static string NewDomainAdminAccount;
        public static string NewDomainName;

        private AddUsers m_addUsersPage;

        public NewDomainSetupWizard()
        {
            this.Text = "Add a domain";
            this.m_addUsersPage = new AddUsers();
            // Runs after AddUsers' own Finish handler has saved the users.
            this.m_addUsersPage.WizardFinish += new CancelEventHandler(this.addUsersPage_WizardFinish);
            // The admin page must come first because its Next handler sets the fields that the
            // Finish handler reads.
            this.Pages.Add(new NewDomainAdminPage());
            this.Pages.Add(this.m_addUsersPage);
        }

        private void addUsersPage_WizardFinish(object sender, CancelEventArgs e)
        {
            // Any entry with the same name is removed before adding, so adding a domain again
            // keeps one entry with the new admin account. The comparison is case-sensitive, so
            // "a.org" and "A.org" both stay.
            GlobalVars.AdditionalDomains.RemoveAll(d => d.domainName == NewDomainName);
            GlobalVars.AdditionalDomains.Add(new DomainInfo { adminAccount = NewDomainAdminAccount, domainName = NewDomainName });
            AppConfigManagement.SaveAdditionalDomain(NewDomainAdminAccount, NewDomainName);
        }
    }

    /// <summary>The new domain's administrator account.</summary>
    public class NewDomainAdminPage : InternalWizardPage
    {
        private Label accountLabel;
        private TextBox accountTextBox;

        public NewDomainAdminPage()
        {
            this.accountLabel = new Label();
            this.accountTextBox = new TextBox();
            this.SuspendLayout();

            this.Banner.Size = new Size(667, 64);
            this.Banner.Title = "Add a domain";
            this.Banner.Subtitle = "Administrator account of the domain to add";
            this.accountLabel.AutoSize = true;
            this.accountLabel.Location = new Point(40, 100);
            this.accountLabel.Text = "Administrator account:";
            this.accountTextBox.Location = new Point(180, 97);
            this.accountTextBox.Size = new Size(280, 20);
            this.accountTextBox.TextChanged += new EventHandler(this.accountTextBox_TextChanged);
            this.Controls.Add(this.accountLabel);
            this.Controls.Add(this.accountTextBox);
            this.Size = new Size(667, 490);
            this.SetActive += new CancelEventHandler(this.NewDomainAdminPage_SetActive);
            this.WizardNext += new WizardPageEventHandler(this.NewDomainAdminPage_WizardNext);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// The buttons are re-checked each time the page is shown, including on a return with text
        /// already entered.
        /// </summary>
        private void NewDomainAdminPage_SetActive(object sender, CancelEventArgs e)
        {
            EnableControls();
        }

        private void accountTextBox_TextChanged(object sender, EventArgs e)
        {
            EnableControls();
        }

        private void EnableControls()
        {
            // Trimming means text of only spaces counts as empty and keeps Next disabled.
            if (string.IsNullOrEmpty(this.accountTextBox.Text.Trim()))
            {
                SetWizardButtons(WizardButtons.None);
            }
            else
            {
                SetWizardButtons(WizardButtons.Next);
            }
        }

        private void NewDomainAdminPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            string adminAccount = this.accountTextBox.Text.Trim();
            NewDomainSetupWizard.NewDomainAdminAccount = adminAccount;
            NewDomainSetupWizard.NewDomainName = adminAccount.Substring(adminAccount.LastIndexOf("@") + 1);

            // AddUsers saves into the users database on Finish, so it must exist.
            new UserDBManagement().CreateSQLiteDBIfNotExist();
        }
    }
}
