/*
 * Shows a fixed dialog saying a request is already being processed for an application. It lists
 * the application's name, icon, file name and description, followed by a follow-up message. The
 * constructor stores the request, app data, config and two callbacks, and Load uses them to fill
 * the labels. An HTML label can replace the plain follow-up message and resizes the form to fit
 * it. Closing the form by any path runs the completion callback. Technician Mode runs its own
 * callback first.
 */
using QuaroMex.Entities;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TheArtOfDev.HtmlRenderer.WinForms;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TalroNia;

namespace PelraRel
{
    public class DuplicateRequestForm : Form
    {
        private const string MAIN_MESSAGE = "Duplicate Request - Already processing a request for:";
        /// <summary>
        /// The {0} slot sits at the very start, so without a ticket the text begins directly with
        /// "Once the technical team…".
        /// </summary>
        private const string SECONDARY_MESSAGE = "{0}Once the technical team has completed their evaluation, you will immediately be notified on this machine. If approved, you will be given the ability to re-launch or continue this process with elevated privileges.\n\nThank you for your patience!";
        private const string TICKET_MESSAGE = "Ticket #{0} has been opened and the issue is being tracked.\n\n";



        /// <summary>
        /// Uri.LocalPath turns the assembly's file URI into a local path, and GetDirectoryName then
        /// drops the file name, leaving the folder the assembly was loaded from.
        /// </summary>
        private static string binPath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);



        private IContainer components;
        private Panel pnlButtonAreaUnknown;
        private LinkLabel TechnicianMode;
        private Button BtnOK;
        private Button BtnCancel;
        private Label MainMessage;
        private Panel pnlContent;
        private Panel panel2;
        private Label Description;
        private Label DescriptionLabel;
        private Label FileName;
        private Label FileLabel;
        private PictureBox AppIcon;
        private Label AppName;
        private Panel panel1;
        private Label MSPName;
        private Panel pnlMessageSecondary;
        private Label SecondaryMessage;
        private Label lblPleaseWait;

        private TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel HtmlMessage = new HtmlLabel();


        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }

        /// <summary>
        /// Both callbacks are invoked without a null check, so callers must pass non-null delegates
        /// or closing the form will throw.
        /// </summary>
        private Action OnTechnicianModePressed { get; set; }
        private Action Complete { get; set; }

        /// <summary>
        /// Fields are assigned before InitializeComponent, which wires the Load handler, so the
        /// data is in place before Load reads it.
        /// </summary>
        public DuplicateRequestForm(Request request, App app, PelraRelConfig alertConfig, Action onTechnicianModePressed, Action complete)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;
            OnTechnicianModePressed = onTechnicianModePressed;
            Complete = complete;

            InitializeComponent();

            // The closing handler is attached after the designer setup, alongside the Load handler
            // wired inside it.
            FormClosing += DuplicateRequestForm_FormClosing;
        }

        private void DuplicateRequestForm_Load(object sender, EventArgs e)
        {
            // This replaces the instance created at field initialization. The new HTML label takes
            // over the secondary message's position and size and stays hidden until an override
            // message is applied.
            HtmlMessage = GetHtmlLabel(SecondaryMessage, HtmlMessage_SizeChanged);
            pnlMessageSecondary.Controls.Add(HtmlMessage);

            MSPName.Text = AlertConfig.mspName;
            MainMessage.Text = MAIN_MESSAGE;
            // A null or empty title override keeps MAIN_MESSAGE.
            if (AlertConfig.duplicateRequestMessageTitleOverride != null && AlertConfig.duplicateRequestMessageTitleOverride != "")
            {
                MainMessage.Text = AlertConfig.duplicateRequestMessageTitleOverride;
            }
                // The UAC title is preferred, then the product name.
                AppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            // The icon comes from App unchanged, and a null image leaves the picture box blank.
            AppIcon.Image = App.iconImage;
            FileName.Text = App.fileName ?? "n/a";
            Description.Text = App.fileDescription ?? "n/a";
            SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                // With a ticket, the message starts with a space followed by the ticket sentence
                // and its blank line.
                SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay));
            }

            // As with the title, only a non-empty override switches to the HTML message, and the
            // plain ticket text built above is then discarded.
            if (AlertConfig.duplicateRequestMessageOverride != null && AlertConfig.duplicateRequestMessageOverride != "")
            {
                var ticketNumber = "n/a";
                if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    ticketNumber = Request.TicketingSystemInfo.TicketIdDisplay;
                }

                // The plain label is cleared so its text cannot show through the transparent HTML
                // label, which is then brought above it.
                SecondaryMessage.Text = "";
                // $TICKET_NUMBER becomes the ticket id, or "n/a" when there is no ticket.
                HtmlMessage.Text = AlertConfig.duplicateRequestMessageOverride.Replace("$TICKET_NUMBER", ticketNumber);
                HtmlMessage.Visible = true;
                HtmlMessage.BringToFront();
            }
            // Centering happens last, after any resize caused by setting the HTML text, so the
            // final height is what gets centered.
            CenterToScreen();
        }

        /// <summary>
        /// GetDpiForWindow reports the DPI of the window itself rather than the system DPI, so the
        /// factor follows the monitor the form is shown on.
        /// </summary>
        public float GetDpiScalingFactor(Form form)
        {
            const float USER_DEFAULT_SCREEN_DPI = 96f;
            // Reading Handle creates the window if needed. A DPI of 96 gives 1.0, and 192 gives
            // 2.0.
            uint dpi = SafeNativeMethods.GetDpiForWindow(form.Handle);
            return dpi / USER_DEFAULT_SCREEN_DPI;
        }

        /// <summary>
        /// MinimumSize keeps the HTML label at least as large as the label it replaces, and it only
        /// grows in height.
        /// </summary>
        private HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction) {
            // The label starts hidden, so an instance with no override never covers the plain
            // message.
            var htmlLabel = new HtmlLabel() {
                Location = targetLabel.Location,
                Size = targetLabel.Size,
                Margin = targetLabel.Margin,
                Padding = targetLabel.Padding,
                MinimumSize = new Size(targetLabel.Size.Width, targetLabel.Height),
                AutoSizeHeightOnly = true,
                BackColor = Color.Transparent,
                Visible = false
            };
            // The size handler is supplied by the caller, while link clicks are always routed to
            // OnLinkClicked.
            htmlLabel.SizeChanged += SizeChangedAction;
            htmlLabel.LinkClicked += OnLinkClicked;

            return htmlLabel;
        }

        private void HtmlMessage_SizeChanged(object sender, EventArgs e) {
            HtmlLabel sender_label = (HtmlLabel)sender;
            // An empty label means no override message was set, so the form keeps its designed
            // height.
            if (sender_label.Text != null && sender_label.Text != "")
            {
                // Because the text is set during Load, this can run before the form is shown, and
                // reading Handle inside the scaling method creates the window at that point.
                float dpiScale = GetDpiScalingFactor(this);
                // The 368 offset is scaled by the window's DPI before being added to the label
                // height. At 144 DPI the scale is 1.5, so the form's outer height becomes the
                // label height plus 552.
                int paddingOffset = (int)(368 * dpiScale);
                // Only the height changes, and it sets the outer Size including the title bar, not
                // ClientSize.
                Size = new Size(Size.Width, sender_label.Size.Height + paddingOffset);
            }
        }

        /// <summary>
        /// The method is static because it uses only the event arguments and the current process.
        /// </summary>
        private static void OnLinkClicked(object sender, HtmlLinkClickedEventArgs e)
        {
            if (e.Link != null && e.Link != "")
            {
                // The link is opened in the current process's session through the shell's URL
                // handler. Handled stops the HTML label's own link handling. Empty links are
                // ignored.
                ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);
                e.Handled = true;
            }
        }

        private void DuplicateRequestForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This runs on every close path, including OK, Technician Mode and the title-bar close
            // button.
            Complete();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, so Complete runs through that handler rather than here.
            Close();
        }

        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The technician callback runs before Close, so it fires before Complete.
            OnTechnicianModePressed();

            // Complete is still reached through FormClosing after this Close.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer lays out the content panel in the top 251 pixels, the secondary message
        /// panel from y 250 and the bottom-anchored button area from y 339, inside a 541 by 473
        /// client area. With AutoScaleMode set to Font and a 6 by 13 base, every position scales
        /// with the font size.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlButtonAreaUnknown = new System.Windows.Forms.Panel();
            this.TechnicianMode = new System.Windows.Forms.LinkLabel();
            this.BtnOK = new System.Windows.Forms.Button();
            this.BtnCancel = new System.Windows.Forms.Button();
            this.MainMessage = new System.Windows.Forms.Label();
            this.pnlContent = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.Description = new System.Windows.Forms.Label();
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.FileName = new System.Windows.Forms.Label();
            this.FileLabel = new System.Windows.Forms.Label();
            this.AppIcon = new System.Windows.Forms.PictureBox();
            this.AppName = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.MSPName = new System.Windows.Forms.Label();
            this.pnlMessageSecondary = new System.Windows.Forms.Panel();
            this.SecondaryMessage = new System.Windows.Forms.Label();
            this.lblPleaseWait = new System.Windows.Forms.Label();
            this.pnlButtonAreaUnknown.SuspendLayout();
            this.pnlContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.AppIcon)).BeginInit();
            this.panel1.SuspendLayout();
            this.pnlMessageSecondary.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlButtonAreaUnknown
            // 
            this.pnlButtonAreaUnknown.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlButtonAreaUnknown.Controls.Add(this.TechnicianMode);
            this.pnlButtonAreaUnknown.Controls.Add(this.BtnOK);
            this.pnlButtonAreaUnknown.Controls.Add(this.BtnCancel);
            this.pnlButtonAreaUnknown.Location = new System.Drawing.Point(-1, 339);
            this.pnlButtonAreaUnknown.Name = "pnlButtonAreaUnknown";
            this.pnlButtonAreaUnknown.Size = new System.Drawing.Size(543, 134);
            this.pnlButtonAreaUnknown.TabIndex = 27;
            // 
            // TechnicianMode
            // 
            this.TechnicianMode.AutoSize = true;
            this.TechnicianMode.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.TechnicianMode.Location = new System.Drawing.Point(452, 118);
            this.TechnicianMode.Name = "TechnicianMode";
            this.TechnicianMode.Size = new System.Drawing.Size(90, 13);
            this.TechnicianMode.TabIndex = 5;
            this.TechnicianMode.TabStop = true;
            this.TechnicianMode.Text = "Technician Mode";
            this.TechnicianMode.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.TechnicianMode_LinkClicked);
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
            // MainMessage
            // 
            this.MainMessage.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainMessage.ForeColor = System.Drawing.Color.Black;
            this.MainMessage.Location = new System.Drawing.Point(12, 42);
            this.MainMessage.Name = "MainMessage";
            this.MainMessage.Size = new System.Drawing.Size(517, 47);
            this.MainMessage.TabIndex = 3;
            this.MainMessage.Text = "[Main Message]";
            this.MainMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlContent
            // 
            this.pnlContent.BackColor = System.Drawing.Color.White;
            this.pnlContent.Controls.Add(this.panel2);
            this.pnlContent.Controls.Add(this.Description);
            this.pnlContent.Controls.Add(this.DescriptionLabel);
            this.pnlContent.Controls.Add(this.FileName);
            this.pnlContent.Controls.Add(this.FileLabel);
            this.pnlContent.Controls.Add(this.AppIcon);
            this.pnlContent.Controls.Add(this.AppName);
            this.pnlContent.Controls.Add(this.panel1);
            this.pnlContent.Location = new System.Drawing.Point(-1, 0);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new System.Drawing.Size(543, 251);
            this.pnlContent.TabIndex = 26;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.LightGray;
            this.panel2.Location = new System.Drawing.Point(11, 247);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(517, 1);
            this.panel2.TabIndex = 15;
            // 
            // Description
            // 
            this.Description.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Description.Location = new System.Drawing.Point(180, 200);
            this.Description.Name = "Description";
            this.Description.Size = new System.Drawing.Size(272, 36);
            this.Description.TabIndex = 14;
            this.Description.Text = "n/a";
            this.Description.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DescriptionLabel.Location = new System.Drawing.Point(85, 200);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(91, 36);
            this.DescriptionLabel.TabIndex = 13;
            this.DescriptionLabel.Text = "Description:";
            this.DescriptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FileName
            // 
            this.FileName.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FileName.Location = new System.Drawing.Point(180, 164);
            this.FileName.Name = "FileName";
            this.FileName.Size = new System.Drawing.Size(272, 36);
            this.FileName.TabIndex = 12;
            this.FileName.Text = "n/a";
            this.FileName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // FileLabel
            // 
            this.FileLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FileLabel.Location = new System.Drawing.Point(87, 164);
            this.FileLabel.Name = "FileLabel";
            this.FileLabel.Size = new System.Drawing.Size(89, 36);
            this.FileLabel.TabIndex = 11;
            this.FileLabel.Text = "File Name:";
            this.FileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // AppIcon
            // 
            this.AppIcon.Location = new System.Drawing.Point(17, 116);
            this.AppIcon.Name = "AppIcon";
            this.AppIcon.Size = new System.Drawing.Size(42, 42);
            this.AppIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.AppIcon.TabIndex = 9;
            this.AppIcon.TabStop = false;
            // 
            // AppName
            // 
            this.AppName.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AppName.Location = new System.Drawing.Point(87, 116);
            this.AppName.Name = "AppName";
            this.AppName.Size = new System.Drawing.Size(446, 48);
            this.AppName.TabIndex = 0;
            this.AppName.Text = "Unknown";
            this.AppName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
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
            // pnlMessageSecondary
            // 
            this.pnlMessageSecondary.AutoSize = true;
            this.pnlMessageSecondary.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pnlMessageSecondary.Controls.Add(this.SecondaryMessage);
            this.pnlMessageSecondary.Location = new System.Drawing.Point(-1, 250);
            this.pnlMessageSecondary.Name = "pnlMessageSecondary";
            this.pnlMessageSecondary.Size = new System.Drawing.Size(532, 157);
            this.pnlMessageSecondary.TabIndex = 28;
            // 
            // SecondaryMessage
            // 
            this.SecondaryMessage.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SecondaryMessage.ForeColor = System.Drawing.Color.Black;
            this.SecondaryMessage.Location = new System.Drawing.Point(12, 12);
            this.SecondaryMessage.Name = "SecondaryMessage";
            this.SecondaryMessage.Size = new System.Drawing.Size(517, 145);
            this.SecondaryMessage.TabIndex = 9;
            this.SecondaryMessage.Text = "[Secondary Message]";
            // 
            // lblPleaseWait
            // 
            this.lblPleaseWait.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPleaseWait.Location = new System.Drawing.Point(11, 9);
            this.lblPleaseWait.Name = "lblPleaseWait";
            this.lblPleaseWait.Size = new System.Drawing.Size(520, 363);
            this.lblPleaseWait.TabIndex = 25;
            this.lblPleaseWait.Text = "Please wait...";
            this.lblPleaseWait.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblPleaseWait.Visible = false;
            // 
            // DuplicateRequestForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(541, 473);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlMessageSecondary);
            this.Controls.Add(this.pnlButtonAreaUnknown);
            this.Controls.Add(this.lblPleaseWait);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "DuplicateRequestForm";
            this.ShowIcon = false;
            this.Text = "Duplicate Request";
            this.Load += new System.EventHandler(this.DuplicateRequestForm_Load);
            this.pnlButtonAreaUnknown.ResumeLayout(false);
            this.pnlButtonAreaUnknown.PerformLayout();
            this.pnlContent.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.AppIcon)).EndInit();
            this.panel1.ResumeLayout(false);
            this.pnlMessageSecondary.ResumeLayout(false);
            this.pnlMessageSecondary.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
