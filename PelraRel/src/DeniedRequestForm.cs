/*
 * Shows a dialog telling the user that one request for an app was denied this one time. The
 * constructor stores the request, app details, config and callbacks, builds the controls and hooks
 * FormClosing. Load then fills the labels from App and the config, and can swap in an HTML
 * override message with the ticket id substituted. After that, the form grows as that HTML label
 * grows. The form closes only through OK, which passes the request id to Complete, or Technician
 * Mode, which runs its callback; both set ButtonPressed before Close, because FormClosing cancels
 * any other close.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using QuaroMex.Entities;
using TalroNia;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TheArtOfDev.HtmlRenderer.WinForms;

namespace PelraRel
{
	public class DeniedRequestForm : Form
    {
        //Form state...
		private bool ButtonPressed;

        //Message state...
        private const string MAIN_MESSAGE = "Single Request Denied for:";
        /// <summary>
        /// {0} gets either an empty string or a space plus TICKET_MESSAGE, so the sentence is
        /// spaced correctly in both cases.
        /// </summary>
        private const string SECONDARY_MESSAGE = "Your request was denied in this single instance ONLY.{0}";
        private const string TICKET_MESSAGE = "(Ticket #{0}).";
        private IContainer components;

        //UI elements - tool bar...
        private Panel pnlButtonAreaUnknown;
        private LinkLabel TechnicianMode;
        private Button BtnOK;

        //UI elements - request...
        private Label MainMessage;
        private Panel panel2;
        private Label Description;
        private Label DescriptionLabel;
        private Label FileName;
        private Panel pnlContent;
        private Label FileLabel;
        private PictureBox AppIcon;
        private Label AppName;
        private Panel panel1;
        private Label MSPName;
        private Panel pnlMessageSecondary;
        private Label SecondaryMessage;

        //Override message elements (created as HTML)...
        private HtmlLabel HtmlMessage = new HtmlLabel();
        private Label lblPleaseWait;

        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }

        //Delegates...
        private Action OnTechnicianModePressed { get; set; }
        private Action<string> Complete { get; set; }
        private Action<string> Cancel { get; set; }

        /// <summary>
        /// InitializeComponent also wires Load to DeniedRequestForm_Load, so the labels are filled
        /// only when the form is first shown, not during construction.
        /// </summary>
        public DeniedRequestForm(Request request, App app, PelraRelConfig alertConfig, Action onTechnicianModePressed, Action<string> complete, Action<string> cancel)
        {
            Request = request;
            App = app;
            AlertConfig = alertConfig;

            OnTechnicianModePressed = onTechnicianModePressed;

            Complete = complete;
            Cancel = cancel;

            InitializeComponent();

            FormClosing += DeniedRequestForm_FormClosing;
        }
        
        /// <summary>
        /// The ticket id is checked twice: once for the plain message and again for the
        /// $TICKET_NUMBER substitution in the override. When an override is set, its HTML replaces
        /// the plain message.
        /// </summary>
        private void DeniedRequestForm_Load(object sender, EventArgs e)
        {
            //Prep the HTML element (requires the form to be built), add to form...
            HtmlMessage = GetHtmlLabel(SecondaryMessage, HtmlMessage_SizeChanged);
            pnlMessageSecondary.Controls.Add(HtmlMessage);

            //Configure UI...
            MSPName.Text = AlertConfig.mspName;
            
            MainMessage.Text = MAIN_MESSAGE;
            // A null or empty override keeps the default title.
            if (AlertConfig.requestDeniedOneTimeMessageTitleOverride != null && AlertConfig.requestDeniedOneTimeMessageTitleOverride != "")
            {
                MainMessage.Text = AlertConfig.requestDeniedOneTimeMessageTitleOverride;
            }

            // The UAC title wins over the product name.
            AppName.Text = App.uacTitle ?? App.productName ?? "Unknown";
            AppIcon.Image = App.iconImage;
            FileName.Text = App.fileName ?? "n/a";
            Description.Text = App.fileDescription ?? "n/a";
            // An empty {0} gives the message ending at "ONLY."
            SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null) //Update message to include ticket if captured...
            {
                // With ticket 123 this reads "…ONLY. (Ticket #123)."
                SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay));
            }
            if (AlertConfig.requestDeniedOneTimeMessageOverride != null && AlertConfig.requestDeniedOneTimeMessageOverride != "") //Override parts of the set of message options...
            {
                string ticket = "n/a";
                if (Request.TicketingSystemInfo?.TicketIdDisplay != null) //Update message to include ticket if captured...
                {
                    ticket = Request.TicketingSystemInfo.TicketIdDisplay;
                }

            	// The plain label is blanked so only the HTML text shows, and BringToFront draws
            	// the HTML above it.
            	SecondaryMessage.Text = "";
                // $TICKET_NUMBER becomes the ticket id, or "n/a" when none was captured.
                HtmlMessage.Text = AlertConfig.requestDeniedOneTimeMessageOverride.Replace("$TICKET_NUMBER", ticket);
            	HtmlMessage.Visible = true;
            	HtmlMessage.BringToFront();
            }
	        
            CenterToScreen();
        }

        /// <summary>
        /// Reading form.Handle creates the window handle if it does not exist yet, so this works
        /// even before the form is shown.
        /// </summary>
        public float GetDpiScalingFactor(Form form)
        {
	        // 96 DPI is the 100% baseline, so 120 DPI gives 1.25.
	        return SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f;
        }

        /// <summary>
        /// Copying Location, Size, Margin and Padding from the target label puts the HTML label
        /// exactly over it in the same panel. It starts hidden and is shown only when an override
        /// message is present.
        /// </summary>
        private HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
	        // MinimumSize keeps it no smaller than the label it covers, while AutoSizeHeightOnly
	        // lets long text grow it downward only.
	        var htmlLabel = new HtmlLabel
	        {
		        Location = targetLabel.Location,
		        Size = targetLabel.Size,
		        Margin = targetLabel.Margin,
		        Padding = targetLabel.Padding,
		        MinimumSize = new Size(targetLabel.Size.Width, targetLabel.Height),
		        AutoSizeHeightOnly = true,
		        BackColor = Color.Transparent,
		        Visible = false,
	        };
	        htmlLabel.SizeChanged += SizeChangedAction;
	        htmlLabel.LinkClicked += OnLinkClicked;

	        return htmlLabel;
        }

        /// <summary>
        /// Runs each time AutoSizeHeightOnly changes the label's height; the width stays as it is.
        /// Empty text is skipped, so the designer size stays when no override is shown.
        /// </summary>
        private void HtmlMessage_SizeChanged(object sender, EventArgs e)
        {
	        var label = (HtmlLabel)sender;
	        if (label.Text != null && label.Text != "")
	        {
		        //Get the dynamic height and adjust the form size accordingly...
		        float dpi = GetDpiScalingFactor(this);
		        // Height is the rendered HTML height plus the fixed layout height scaled for DPI;
		        // at 144 DPI, 368 becomes 552.
		        Size = new Size(Size.Width, label.Size.Height + (int)(368 * dpi));
	        }
        }

        /// <summary>
        /// A null or empty link leaves Handled false, so the HtmlLabel's own link handling runs
        /// instead.
        /// </summary>
        private static void OnLinkClicked(object sender, HtmlLinkClickedEventArgs e)
        {
	        if (e.Link != null && e.Link != "")
	        {
		        // Opens the link through the shell's protocol handler, started on the user's
		        // desktop in this process's session.
		        ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + e.Link);

		        //Stop propogation to the HtmlLabel control...
				e.Handled = true;
	        }
        }
        
        private void DeniedRequestForm_FormClosing(object sender, FormClosingEventArgs e)
		{
            //Cancel if closed any other way...
            if (!ButtonPressed)
            {
                // Any close not started by one of the two buttons is refused, so the title bar and
                // Alt+F4 cannot dismiss the dialog.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The callback runs while the form is still open, before Close starts the closing
        /// sequence.
        /// </summary>
        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
	        // The flag must be set before Close(), or the FormClosing handler cancels the close.
	        ButtonPressed = true;
            OnTechnicianModePressed();
            Close();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Set before Close() so the FormClosing handler lets the form shut.
            ButtonPressed = true;
            // Complete gets the request's Id before the form closes, so the caller learns the
            // outcome before FormClosing runs.
            Complete(Request.Id);
            Close();
        }
        
        /// <summary>
        /// components is disposed only on an explicit Dispose; base.Dispose then disposes the form
        /// and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
	        if (disposing && components != null)
	        {
		        components.Dispose();
	        }

	        base.Dispose(disposing);
        }

        /// <summary>
        /// Each container's layout is suspended while its children are placed and resumed at the
        /// end, so positions are worked out once. Controls added earlier to a parent sit higher in
        /// the z-order. pnlMessageSecondary is added first, so it draws above the button panel it
        /// overlaps (it spans y 250–310, the button panel starts at 261) and above the content
        /// panel's bottom edge. lblPleaseWait starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
	        this.pnlButtonAreaUnknown = new System.Windows.Forms.Panel();
	        this.TechnicianMode = new System.Windows.Forms.LinkLabel();
	        this.BtnOK = new System.Windows.Forms.Button();
	        this.MainMessage = new System.Windows.Forms.Label();
	        this.panel2 = new System.Windows.Forms.Panel();
	        this.Description = new System.Windows.Forms.Label();
	        this.DescriptionLabel = new System.Windows.Forms.Label();
	        this.FileName = new System.Windows.Forms.Label();
	        this.pnlContent = new System.Windows.Forms.Panel();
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
	        this.pnlButtonAreaUnknown.Location = new System.Drawing.Point(-1, 261);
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
	        this.BtnOK.Size = new System.Drawing.Size(463, 35);
	        this.BtnOK.TabIndex = 1;
	        this.BtnOK.Text = "OK";
	        this.BtnOK.UseVisualStyleBackColor = true;
	        this.BtnOK.Click += new System.EventHandler(this.BtnOK_Click);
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
	        this.pnlMessageSecondary.Controls.Add(this.SecondaryMessage);
	        this.pnlMessageSecondary.Location = new System.Drawing.Point(-1, 250);
	        this.pnlMessageSecondary.Name = "pnlMessageSecondary";
	        this.pnlMessageSecondary.Size = new System.Drawing.Size(540, 60);
	        this.pnlMessageSecondary.TabIndex = 28;
	        // 
	        // SecondaryMessage
	        // 
	        this.SecondaryMessage.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
	        this.SecondaryMessage.ForeColor = System.Drawing.Color.Red;
	        this.SecondaryMessage.Location = new System.Drawing.Point(12, 12);
	        this.SecondaryMessage.Name = "SecondaryMessage";
	        this.SecondaryMessage.Size = new System.Drawing.Size(517, 47);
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
	        // DeniedRequestForm
	        // 
	        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
	        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
	        this.BackColor = System.Drawing.Color.White;
	        this.ClientSize = new System.Drawing.Size(541, 395);
	        this.Controls.Add(this.pnlMessageSecondary);
	        this.Controls.Add(this.pnlButtonAreaUnknown);
	        this.Controls.Add(this.pnlContent);
	        this.Controls.Add(this.lblPleaseWait);
	        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
	        this.Name = "DeniedRequestForm";
	        this.ShowIcon = false;
	        this.Text = "Request Denied";
	        this.Load += new System.EventHandler(this.DeniedRequestForm_Load);
	        this.pnlButtonAreaUnknown.ResumeLayout(false);
	        this.pnlButtonAreaUnknown.PerformLayout();
	        this.pnlContent.ResumeLayout(false);
	        ((System.ComponentModel.ISupportInitialize)(this.AppIcon)).EndInit();
	        this.panel1.ResumeLayout(false);
	        this.pnlMessageSecondary.ResumeLayout(false);
	        this.ResumeLayout(false);
	        this.PerformLayout();

        }
    }
}
