using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Windows.Forms;
using Wizard.UI;
using System.Diagnostics;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Contacts;
using Google.GData.Documents;
using System.Net.Mail;
using PelveTra.Properties;

namespace PelveTra
{
    public class SigninPage : InternalWizardPage
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.LinkLabel oauthConsumerLink;
        private System.Windows.Forms.TextBox secretTextBox;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox accountTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.LinkLabel moreInfolink;
        private System.Windows.Forms.Label ErrMsglabel;

        
        #region Component Designer generated code
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.oauthConsumerLink = new System.Windows.Forms.LinkLabel();
            this.secretTextBox = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.accountTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.moreInfolink = new System.Windows.Forms.LinkLabel();
            this.ErrMsglabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // Banner
            // 
            this.Banner.Size = new System.Drawing.Size(493, 58);
            this.Banner.Subtitle = "Sign in using Google Apps Administrator account";
            this.Banner.Title = "Sign in";
            // 
            // oauthConsumerLink
            // 
            this.oauthConsumerLink.AutoSize = true;
            this.oauthConsumerLink.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.oauthConsumerLink.Location = new System.Drawing.Point(187, 122);
            this.oauthConsumerLink.Name = "oauthConsumerLink";
            this.oauthConsumerLink.Size = new System.Drawing.Size(181, 15);
            this.oauthConsumerLink.TabIndex = 12;
            this.oauthConsumerLink.TabStop = true;
            this.oauthConsumerLink.Text = "What\'s OAuth consumer secret?";
            this.oauthConsumerLink.LinkClicked += 
                new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.oauthConsumerLink_LinkClicked);
            // 
            // secretTextBox
            // 
            this.secretTextBox.Location = new System.Drawing.Point(36, 141);
            this.secretTextBox.Name = "secretTextBox";
            this.secretTextBox.Size = new System.Drawing.Size(243, 20);
            this.secretTextBox.TabIndex = 11;
            this.secretTextBox.TextChanged += new System.EventHandler(this.secretTextBox_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(33, 123);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(137, 15);
            this.label3.TabIndex = 10;
            this.label3.Text = "OAuth consumer secret:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.Gray;
            this.label2.Location = new System.Drawing.Point(222, 73);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(173, 15);
            this.label2.TabIndex = 9;
            this.label2.Text = "( e.g. admin@mydomain.com)";
            // 
            // accountTextBox
            // 
            this.accountTextBox.Location = new System.Drawing.Point(35, 92);
            this.accountTextBox.Name = "accountTextBox";
            this.accountTextBox.Size = new System.Drawing.Size(246, 20);
            this.accountTextBox.TabIndex = 8;
            this.accountTextBox.TextChanged += new System.EventHandler(this.accountTextBox_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(32, 73);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(178, 15);
            this.label1.TabIndex = 7;
            this.label1.Text = "Domain administrator account: ";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.ForeColor = System.Drawing.Color.Gray;
            this.label5.Location = new System.Drawing.Point(33, 192);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(436, 15);
            this.label5.TabIndex = 14;
            this.label5.Text = "make sure that \"Allow access to all APIs\" is checked in \"Manage OAuth key and ";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = System.Drawing.Color.Gray;
            this.label4.Location = new System.Drawing.Point(32, 175);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(452, 15);
            this.label4.TabIndex = 13;
            this.label4.Text = "Note: Two-legged OAuth is used to access Google APIs in your domain, so please ";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.ForeColor = System.Drawing.Color.Gray;
            this.label6.Location = new System.Drawing.Point(33, 209);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(162, 15);
            this.label6.TabIndex = 15;
            this.label6.Text = "secret for this domain\" page.";
            // 
            // moreInfolink
            // 
            this.moreInfolink.AutoSize = true;
            this.moreInfolink.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.moreInfolink.Location = new System.Drawing.Point(217, 209);
            this.moreInfolink.Name = "moreInfolink";
            this.moreInfolink.Size = new System.Drawing.Size(110, 15);
            this.moreInfolink.TabIndex = 16;
            this.moreInfolink.TabStop = true;
            this.moreInfolink.Text = "More information...";
            this.moreInfolink.LinkClicked +=
                new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.moreInfolink_LinkClicked);
            // 
            // ErrMsglabel
            // 
            this.ErrMsglabel.AutoSize = true;
            this.ErrMsglabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, 
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ErrMsglabel.ForeColor = System.Drawing.Color.Crimson;
            this.ErrMsglabel.Location = new System.Drawing.Point(34, 237);
            this.ErrMsglabel.Name = "ErrMsglabel";
            this.ErrMsglabel.Size = new System.Drawing.Size(381, 15);
            this.ErrMsglabel.TabIndex = 17;
            this.ErrMsglabel.Text = "Failed on Google authorization, please check your input and settings.";
            this.ErrMsglabel.Visible = false;
            // 
            // SigninPage
            // 
            this.Controls.Add(this.ErrMsglabel);
            this.Controls.Add(this.moreInfolink);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.oauthConsumerLink);
            this.Controls.Add(this.secretTextBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.accountTextBox);
            this.Controls.Add(this.label1);
            this.Name = "SigninPage";
            this.Size = new System.Drawing.Size(493, 268);
            this.SetActive += 
                new System.ComponentModel.CancelEventHandler(this.SigninPage_SetActive);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.SigninPage_WizardNext);
            this.Controls.SetChildIndex(this.Banner, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.accountTextBox, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.label3, 0);
            this.Controls.SetChildIndex(this.secretTextBox, 0);
            this.Controls.SetChildIndex(this.oauthConsumerLink, 0);
            this.Controls.SetChildIndex(this.label4, 0);
            this.Controls.SetChildIndex(this.label5, 0);
            this.Controls.SetChildIndex(this.label6, 0);
            this.Controls.SetChildIndex(this.moreInfolink, 0);
            this.Controls.SetChildIndex(this.ErrMsglabel, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region Ctor
        public SigninPage()
        {
            this.InitializeComponent();

            return;
        }
        #endregion

        #region Wizard events

        private void SigninPage_SetActive(object sender, CancelEventArgs e)
        {
            this.EnableControls();
            return;
        }

        private void accountTextBox_TextChanged(object sender, EventArgs e)
        {
            this.EnableControls();
            return;
        }

        private void secretTextBox_TextChanged(object sender, EventArgs e)
        {
            this.EnableControls();
            return;
        }

        private void EnableControls()
        {
            // First assume everything is valid
            bool fIsValid = true;

            if (string.IsNullOrEmpty(this.accountTextBox.Text) == true)
            {
                fIsValid = false;
            }

            // verify email address format
            string emailPattern = @"^([\w\W])+@([\w\W])+$";
            if (System.Text.RegularExpressions.Regex.IsMatch(this.accountTextBox.Text.Trim(), emailPattern) == false)
            {
                fIsValid = false;
            }    

            if (string.IsNullOrEmpty(this.secretTextBox.Text.Trim()) == true)
            {
                fIsValid = false;
            }

            if (fIsValid == true)
            {
                this.SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
            }
            else
            {
                this.SetWizardButtons(WizardButtons.Back);
            }

            return;
        }

        private void ChangeControlsStateWhileLogin(bool enableState)
        {
            this.accountTextBox.Enabled = enableState;
            this.secretTextBox.Enabled = enableState;
            WizardSheet wizardSheet = this.GetWizard();
            wizardSheet.NextButton.Enabled = enableState;

            return;
        }

        private void SigninPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            if ((this.accountTextBox.Enabled == false)
                && (this.secretTextBox.Enabled == false))
            {
                return;
            }

            string adminEmail = this.accountTextBox.Text.Trim();
            string appDomain = adminEmail.Substring(adminEmail.LastIndexOf("@") + 1);
            string consumerSecret = secretTextBox.Text.Trim();

            ChangeControlsStateWhileLogin(false);

            if (this.isDomainAndSecretRight(appDomain, consumerSecret, adminEmail) == false)
            {
                this.ErrMsglabel.Visible = true;
                ChangeControlsStateWhileLogin(true);
                e.Cancel = true;
                return;
            }
            else
            {
                this.ErrMsglabel.Visible = false;
            }
        
            GlobalVars.AdminAccount = adminEmail;
            GlobalVars.AppsDomain = appDomain;
            GlobalVars.ConsumerSecret = consumerSecret;

            AppConfigManagement.SaveAccountCredential(adminEmail, appDomain, consumerSecret);

            return;
        }

        #endregion

        private void oauthConsumerLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)        
        {
            System.Diagnostics.Process.Start(Settings.Default.WizardOauthConsumerUrl);
            return;
        }

        private void moreInfolink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start(Settings.Default.WizardTwoLeggedOauthUrl);
            return;
        }

        private bool isDomainAndSecretRight(string appDomain, string consumerSecret, string adminAccount)
        {
            // for now, we use "DocumentList" Service to test whether domain and secret are correct.
            GOAuthRequestFactory requestFactory =
              new GOAuthRequestFactory("apps", "PelveTra");
            requestFactory.ConsumerKey = appDomain;
            requestFactory.ConsumerSecret = consumerSecret;
            DocumentsService docService = new DocumentsService("PelveTra");
            docService.RequestFactory = requestFactory;

            ChangesQuery query = new ChangesQuery();
            query.Uri = new Uri("https://docs.google.com/feeds/" + HelperUtilities.UrlEncode(adminAccount)
                + "/private/changes?xoauth_requestor_id=" + HelperUtilities.UrlEncode(adminAccount));
            query.NumberToRetrieve = 2;

            try
            {
                docService.Query(query);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
