/*
 * The form shows the title bar text, the current user and either the built-in description or an
 * HTML override read from settings. It asks for the password twice. When both entries are
 * non-empty and equal, it hands the user name and password to Core.Main.SaveAndLaunchAppIfNeeded
 * and closes. Links in the HTML message open on the user's desktop.
 */
using TalroNia;
using QuaroMex.Entities;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TheArtOfDev.HtmlRenderer.WinForms;

namespace AECredentialInput
{
  public class MainForm : Form
  {
    private Core core;
    /// <summary>
    /// This placeholder is replaced in MainForm_Load by a label built to overlay Description.
    /// </summary>
    private HtmlLabel HtmlMessage = new HtmlLabel();
    private string userName;

    public MainForm(Core core)
    {
      this.core = core;
      InitializeComponent();
    }

    private void MainForm_Load(object sender, EventArgs e)
    {
      try {
        // Asks for TLS 1.2 on outgoing connections. If the platform rejects the setting, the
        // exception is ignored and loading continues.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      } catch (Exception) {}
      
      // The HTML label takes Description's bounds and stays hidden unless a message override
      // exists.
      HtmlMessage = GetHtmlLabel(Description, HtmlMessage_SizeChanged);
      pnlDescription.Controls.Add(HtmlMessage);
      MSPName.Text = core.State.GetAlertTitleMspName();
      MainMessage.Text = "Save Your User Credentials";

      string titleOverride = core.State.GetCredentialInputMessageTitleOverride();
      if (titleOverride != null && titleOverride != "")
      {
        MainMessage.Text = titleOverride;
      }

      ActiveUser activeUser = core.ActiveUsers.GetForCurrentProcess();
      userName = activeUser.Domain + "\\" + activeUser.Name;

      SecondaryMessage.Text = "User: " + userName;

      string messageOverride = core.State.GetCredentialInputMessageOverride();
      if (messageOverride != null && messageOverride != "")
      {
        // Clears the plain label so only the HTML text shows in the same spot.
        Description.Text = "";
        HtmlMessage.Text = messageOverride;
        HtmlMessage.Visible = true;
        HtmlMessage.BringToFront();
      }

      // Focuses the first password box so the user can type at once.
      TxtPassword.Select();
    }

    /// <summary>
    /// MinimumSize stops the HTML label shrinking below the label it covers, and AutoSizeHeightOnly
    /// lets it grow only downward.
    /// </summary>
    private HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
    {
      HtmlLabel newHtmlLabel = new HtmlLabel()
      {
        Location = targetLabel.Location,
        Size = targetLabel.Size,
        Margin = targetLabel.Margin,
        Padding = targetLabel.Padding,
        MinimumSize = new Size(targetLabel.Size.Width, targetLabel.Height),
        AutoSizeHeightOnly = true,
        BackColor = Color.Transparent,
        Visible = false
      };

      newHtmlLabel.SizeChanged += SizeChangedAction;
      newHtmlLabel.LinkClicked += new EventHandler<HtmlLinkClickedEventArgs>(OnLinkClicked);

      return newHtmlLabel;
    }

    private void HtmlMessage_SizeChanged(object sender, EventArgs e)
    {
      HtmlLabel source = (HtmlLabel)sender;
      if (source.Text != null && source.Text != "")
      {
        // Resizes the form to fit the grown message, keeping the current width. For example, a
        // 200-pixel label gives a height of 200 + 282 + 117 = 599.
        this.Size = new Size(Size.Width, source.Size.Height + 282 + 117);
      }
    }

    private static void OnLinkClicked(Object sender, HtmlLinkClickedEventArgs e)
    {
      if (e.Link != null && e.Link != "")
      {
        // Opens the link with rundll32's url.dll FileProtocolHandler, started in this process's
        // session on the user desktop.
        ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);
        // Marks the click as handled so the renderer does not open the link itself.
        e.Handled = true;
      }
    }

    private void BtnOK_Click(object sender, EventArgs e)
    {
      SavePassword();
    }

    private void TxtPasswordConfirm_KeyPress(Object sender, KeyPressEventArgs e)
    {
      // Enter in the confirm box submits, just as OK does.
      if (e.KeyChar == '\r')
      {
        this.SavePassword();
      }
    }

    private void SavePassword()
    {
      // The form closes after any valid entry, whatever the save returns.
      if (ArePasswordsValid())
      {
        core.Main.SaveAndLaunchAppIfNeeded(userName, TxtPassword.Text);
        Close();
      }
    }

    private bool ArePasswordsValid()
    {
      // Empty input is checked first, so an empty pair gets the "enter a password" error. An empty
      // confirm against a filled password gets the mismatch error.
      if (TxtPassword.Text == null || TxtPassword.Text == "")
      {
        MessageBox.Show(this, "Error: Please enter a password.");
        return false;
      }
      else if (TxtPassword.Text != TxtPasswordConfirm.Text)
      {
        MessageBox.Show(this, "Error: Passwords must match.");
        return false;
      }
      else return true;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
      this.pnlDescription = new System.Windows.Forms.Panel();
      this.Description = new System.Windows.Forms.Label();
      this.MSPName = new System.Windows.Forms.Label();
      this.panel2 = new System.Windows.Forms.Panel();
      this.ConfirmPasswordLabel = new System.Windows.Forms.Label();
      this.PasswordLabel = new System.Windows.Forms.Label();
      this.Icon = new System.Windows.Forms.PictureBox();
      this.SecondaryMessage = new System.Windows.Forms.Label();
      this.panel1 = new System.Windows.Forms.Panel();
      this.MainMessage = new System.Windows.Forms.Label();
      this.pnlContent = new System.Windows.Forms.Panel();
      this.TxtPasswordConfirm = new System.Windows.Forms.MaskedTextBox();
      this.TxtPassword = new System.Windows.Forms.MaskedTextBox();
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.BtnCancel = new System.Windows.Forms.Button();
      this.BtnOK = new System.Windows.Forms.Button();
      this.pnlButtonAreaUnknown = new System.Windows.Forms.Panel();
      this.panel3 = new System.Windows.Forms.Panel();
      this.pnlDescription.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.Icon)).BeginInit();
      this.panel1.SuspendLayout();
      this.pnlContent.SuspendLayout();
      this.pnlButtonAreaUnknown.SuspendLayout();
      this.panel3.SuspendLayout();
      this.SuspendLayout();
      // 
      // pnlDescription
      // 
      this.pnlDescription.AutoSize = true;
      this.pnlDescription.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.pnlDescription.Controls.Add(this.Description);
      this.pnlDescription.Location = new System.Drawing.Point(0, 101);
      this.pnlDescription.Name = "pnlDescription";
      this.pnlDescription.Size = new System.Drawing.Size(532, 185);
      this.pnlDescription.TabIndex = 32;
      // 
      // Description
      // 
      this.Description.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.Description.ForeColor = System.Drawing.Color.Black;
      this.Description.Location = new System.Drawing.Point(12, 12);
      this.Description.Name = "Description";
      this.Description.Size = new System.Drawing.Size(517, 173);
      this.Description.TabIndex = 9;
      this.Description.Text = resources.GetString("Description.Text");
      // 
      // MSPName
      // 
      this.MSPName.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.MSPName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
      this.MSPName.Location = new System.Drawing.Point(12, 19);
      this.MSPName.Name = "MSPName";
      this.MSPName.Size = new System.Drawing.Size(517, 23);
      this.MSPName.TabIndex = 4;
      this.MSPName.Text = "[MSP Name]";
      this.MSPName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // panel2
      // 
      this.panel2.BackColor = System.Drawing.Color.LightGray;
      this.panel2.Location = new System.Drawing.Point(12, 3);
      this.panel2.Name = "panel2";
      this.panel2.Size = new System.Drawing.Size(517, 1);
      this.panel2.TabIndex = 15;
      // 
      // ConfirmPasswordLabel
      // 
      this.ConfirmPasswordLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.ConfirmPasswordLabel.Location = new System.Drawing.Point(88, 109);
      this.ConfirmPasswordLabel.Name = "ConfirmPasswordLabel";
      this.ConfirmPasswordLabel.Size = new System.Drawing.Size(91, 36);
      this.ConfirmPasswordLabel.TabIndex = 13;
      this.ConfirmPasswordLabel.Text = "Confirm:";
      this.ConfirmPasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // PasswordLabel
      // 
      this.PasswordLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.PasswordLabel.Location = new System.Drawing.Point(88, 73);
      this.PasswordLabel.Name = "PasswordLabel";
      this.PasswordLabel.Size = new System.Drawing.Size(89, 36);
      this.PasswordLabel.TabIndex = 11;
      this.PasswordLabel.Text = "Password:";
      this.PasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // Icon
      // 
      this.Icon.Image = global::AECredentialInput.Properties.Resources.lock_image;
      this.Icon.Location = new System.Drawing.Point(25, 23);
      this.Icon.Name = "Icon";
      this.Icon.Size = new System.Drawing.Size(42, 42);
      this.Icon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
      this.Icon.TabIndex = 9;
      this.Icon.TabStop = false;
      // 
      // SecondaryMessage
      // 
      this.SecondaryMessage.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.SecondaryMessage.Location = new System.Drawing.Point(88, 20);
      this.SecondaryMessage.Name = "SecondaryMessage";
      this.SecondaryMessage.Size = new System.Drawing.Size(445, 48);
      this.SecondaryMessage.TabIndex = 0;
      this.SecondaryMessage.Text = "[Secondary Message]";
      this.SecondaryMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // panel1
      // 
      this.panel1.BackColor = System.Drawing.Color.LightSkyBlue;
      this.panel1.Controls.Add(this.MSPName);
      this.panel1.Controls.Add(this.MainMessage);
      this.panel1.Location = new System.Drawing.Point(0, 0);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(543, 102);
      this.panel1.TabIndex = 10;
      // 
      // MainMessage
      // 
      this.MainMessage.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.MainMessage.ForeColor = System.Drawing.Color.Black;
      this.MainMessage.Location = new System.Drawing.Point(12, 42);
      this.MainMessage.Name = "MainMessage";
      this.MainMessage.Size = new System.Drawing.Size(517, 47);
      this.MainMessage.TabIndex = 3;
      this.MainMessage.Text = "Save Your User Credentials";
      this.MainMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // pnlContent
      // 
      this.pnlContent.AutoSize = true;
      this.pnlContent.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.pnlContent.BackColor = System.Drawing.Color.White;
      this.pnlContent.Controls.Add(this.pnlDescription);
      this.pnlContent.Controls.Add(this.panel1);
      this.pnlContent.Location = new System.Drawing.Point(0, 0);
      this.pnlContent.Name = "pnlContent";
      this.pnlContent.Size = new System.Drawing.Size(546, 289);
      this.pnlContent.TabIndex = 30;
      // 
      // TxtPasswordConfirm
      // 
      this.TxtPasswordConfirm.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.TxtPasswordConfirm.Location = new System.Drawing.Point(182, 119);
      this.TxtPasswordConfirm.Name = "TxtPasswordConfirm";
      this.TxtPasswordConfirm.Size = new System.Drawing.Size(242, 20);
      this.TxtPasswordConfirm.TabIndex = 17;
      this.TxtPasswordConfirm.UseSystemPasswordChar = true;
      this.TxtPasswordConfirm.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtPasswordConfirm_KeyPress);
      // 
      // TxtPassword
      // 
      this.TxtPassword.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.TxtPassword.Location = new System.Drawing.Point(182, 82);
      this.TxtPassword.Name = "TxtPassword";
      this.TxtPassword.Size = new System.Drawing.Size(242, 20);
      this.TxtPassword.TabIndex = 16;
      this.TxtPassword.UseSystemPasswordChar = true;
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Name = "contextMenuStrip1";
      this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
      // 
      // contextMenuStrip2
      // 
      this.contextMenuStrip2.Name = "contextMenuStrip2";
      this.contextMenuStrip2.Size = new System.Drawing.Size(61, 4);
      // 
      // BtnCancel
      // 
      this.BtnCancel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.BtnCancel.Location = new System.Drawing.Point(277, 71);
      this.BtnCancel.Name = "BtnCancel";
      this.BtnCancel.Size = new System.Drawing.Size(0, 0);
      this.BtnCancel.TabIndex = 2;
      this.BtnCancel.Text = "Cancel";
      this.BtnCancel.UseVisualStyleBackColor = true;
      // 
      // BtnOK
      // 
      this.BtnOK.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.BtnOK.Location = new System.Drawing.Point(35, 71);
      this.BtnOK.Name = "BtnOK";
      this.BtnOK.Size = new System.Drawing.Size(469, 35);
      this.BtnOK.TabIndex = 1;
      this.BtnOK.Text = "OK";
      this.BtnOK.UseVisualStyleBackColor = true;
      this.BtnOK.Click += new System.EventHandler(this.BtnOK_Click);
      // 
      // pnlButtonAreaUnknown
      // 
      this.pnlButtonAreaUnknown.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.pnlButtonAreaUnknown.Controls.Add(this.BtnOK);
      this.pnlButtonAreaUnknown.Controls.Add(this.BtnCancel);
      this.pnlButtonAreaUnknown.Location = new System.Drawing.Point(-1, 392);
      this.pnlButtonAreaUnknown.Name = "pnlButtonAreaUnknown";
      this.pnlButtonAreaUnknown.Size = new System.Drawing.Size(543, 134);
      this.pnlButtonAreaUnknown.TabIndex = 31;
      // 
      // panel3
      // 
      this.panel3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.panel3.Controls.Add(this.TxtPasswordConfirm);
      this.panel3.Controls.Add(this.panel2);
      this.panel3.Controls.Add(this.SecondaryMessage);
      this.panel3.Controls.Add(this.TxtPassword);
      this.panel3.Controls.Add(this.Icon);
      this.panel3.Controls.Add(this.PasswordLabel);
      this.panel3.Controls.Add(this.ConfirmPasswordLabel);
      this.panel3.Location = new System.Drawing.Point(0, 289);
      this.panel3.Name = "panel3";
      this.panel3.Size = new System.Drawing.Size(543, 168);
      this.panel3.TabIndex = 32;
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.White;
      this.ClientSize = new System.Drawing.Size(541, 526);
      this.Controls.Add(this.panel3);
      this.Controls.Add(this.pnlContent);
      this.Controls.Add(this.pnlButtonAreaUnknown);

      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "MainForm";
      this.ShowIcon = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.TopMost = true;
      this.Load += new System.EventHandler(this.MainForm_Load);
      this.pnlDescription.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.Icon)).EndInit();
      this.panel1.ResumeLayout(false);
      this.pnlContent.ResumeLayout(false);
      this.pnlContent.PerformLayout();
      this.pnlButtonAreaUnknown.ResumeLayout(false);
      this.panel3.ResumeLayout(false);
      this.panel3.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    private System.ComponentModel.IContainer components;
    private Panel pnlDescription;
    private Label Description;
    private Label MSPName;
    private Panel panel2;
    private Label ConfirmPasswordLabel;
    private Label PasswordLabel;
    private PictureBox Icon;
    private Label SecondaryMessage;
    private Panel panel1;
    private Label MainMessage;
    private Panel pnlContent;
    private MaskedTextBox TxtPassword;
    private ContextMenuStrip contextMenuStrip1;
    private ContextMenuStrip contextMenuStrip2;
    private MaskedTextBox TxtPasswordConfirm;
    private Button BtnCancel;
    private Button BtnOK;
    private Panel pnlButtonAreaUnknown;
    private Panel panel3;
  }
}
