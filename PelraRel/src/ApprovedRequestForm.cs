/*
 * Shows a one-time approval dialog for a request. On load it runs the supplied approval callback,
 * fills the labels from the app and config, and chooses between the plain secondary message and an
 * optional HTML override. The form cancels every close attempt until OK, Later or Technician Mode
 * sets ButtonPressed; each of these then runs its own callback and closes. When the HTML label is
 * used, its size changes set the form's height, and ResizeEnd keeps the width recorded at load.
 */
using System.Windows.Forms;
using System;
using QuaroMex.Entities;

namespace PelraRel
{
    public partial class ApprovedRequestForm : Form
    {
        /// <summary>
        /// Each of the three button handlers sets this before calling Close. While it is false,
        /// FormClosing cancels every close, including the window's close box.
        /// </summary>
        bool ButtonPressed = false;
        Request Request { get; set; }
        App App { get; set; }
        PelraRelConfig AlertConfig { get; set; }
        Action<App, Request> CreateOneTimeApproval { get; set; }
        Action OnTechnicianModePressed { get; set; }
        Action<App> LaunchApp { get; set; }
        Action<string> Complete { get; set; }
        Action<string> Cancel { get; set; }

        const string MAIN_MESSAGE = "Single Request Approved for:";
        /// <summary>
        /// {0} receives either an empty string or a space plus TICKET_MESSAGE. With a display id of
        /// 42 the text reads "...ONLY. (Ticket #42)." and then continues with the launch hint.
        /// </summary>
        const string SECONDARY_MESSAGE = "Your request was approved in this single instance ONLY." + "{0}" +"\n\nTo try and launch it now, click ‘OK’. If it doesn't launch, please launch it again manually.";
        const string TICKET_MESSAGE = "(Ticket #{0}).";
        /// <summary>
        /// Recorded at the end of Load, once the text is set, and restored by ResizeEnd.
        /// </summary>
        int InitialWidth;

        /// <summary>
        /// The instance created here is replaced in Load by GetHtmlLabel and is never added to a
        /// panel.
        /// </summary>
        private TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel HtmlMessage = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel();

        public ApprovedRequestForm(
            Request request,
            App app,
            PelraRelConfig alertConfig,
            Action<App, Request> createOneTimeApproval,
            Action onTechnicianModePressed,
            Action<App> launchApp,
            Action<string> complete,
            Action<string> cancel)
        {
            this.Request = request;            
            this.App = app;
            this.AlertConfig = alertConfig;
            this.CreateOneTimeApproval = createOneTimeApproval;
            this.OnTechnicianModePressed = onTechnicianModePressed;
            this.LaunchApp = launchApp;
            this.Complete = complete;
            this.Cancel = cancel;

            InitializeComponent();

            this.FormClosing += ApprovedRequestForm_FormClosing;
        }

        private void ApprovedRequestForm_Load(object sender, EventArgs e)
        {
            // The approval callback runs before any label is filled.
            this.CreateOneTimeApproval.Invoke(this.App, this.Request);

            // The new label copies SecondaryMessage's bounds and sits in the same panel, hidden
            // unless an override is configured.
            HtmlMessage = GetHtmlLabel(SecondaryMessage, HtmlMessage_SizeChanged); ;
            pnlMessageSecondary.Controls.Add(HtmlMessage);

            MSPName.Text = this.AlertConfig.mspName;
            MainMessage.Text = MAIN_MESSAGE;
            if (AlertConfig.requestApprovedOneTimeMessageTitleOverride != null && AlertConfig.requestApprovedOneTimeMessageTitleOverride != "")
            {
                MainMessage.Text = AlertConfig.requestApprovedOneTimeMessageTitleOverride;
            }
            // Only null falls through to the next name, so an empty uacTitle is shown as empty.
            AppName.Text = this.App.uacTitle ?? this.App.productName ?? "Unknown";
            AppIcon.Image = this.App.iconImage;
            FileName.Text = this.App.fileName ?? "n/a";
            Description.Text = this.App.fileDescription ?? "n/a";
            SecondaryMessage.Text = String.Format(SECONDARY_MESSAGE, "");
            if (this.Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                SecondaryMessage.Text = String.Format(SECONDARY_MESSAGE, " " + String.Format(TICKET_MESSAGE, this.Request.TicketingSystemInfo.TicketIdDisplay));
            }
            // A non-empty HTML override blanks the plain text and shows the HTML label on top of
            // it. $TICKET_NUMBER becomes the ticket display id, or "n/a" when there is none.
            if (AlertConfig.requestApprovedOneTimeMessageOverride != null && AlertConfig.requestApprovedOneTimeMessageOverride != "")
            {
                String ticketText = "n/a";
                if (this.Request.TicketingSystemInfo?.TicketIdDisplay != null)
                {
                    ticketText = this.Request.TicketingSystemInfo.TicketIdDisplay;
                }
                SecondaryMessage.Text = "";
                HtmlMessage.Text = AlertConfig.requestApprovedOneTimeMessageOverride.Replace("$TICKET_NUMBER", ticketText);
                HtmlMessage.Visible = true;
                HtmlMessage.BringToFront();
            }
            // The width is read before CenterToScreen, which moves the form without resizing it.
            InitialWidth = this.Size.Width;
            CenterToScreen();
        }

        public float GetDpiScalingFactor(Form form)
        {
            // Reading Handle creates the window if it does not exist yet. At 120 DPI the factor is
            // 1.25.
            //below calculation assumes that 100% scaling = 96 DPI.
            return SafeNativeMethods.GetDpiForWindow(form.Handle) / 96f;
        }

        TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel GetHtmlLabel(Label targetLabel, EventHandler SizeChangedAction)
        {
            // MinimumSize matches the plain label, so height-only auto-sizing can grow the label
            // but never shrink it below that size.
            var htmlLabel = new TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel()
            {
                Location = targetLabel.Location,
                Size = targetLabel.Size,
                Margin = targetLabel.Margin,
                Padding = targetLabel.Padding,
                MinimumSize = new System.Drawing.Size(targetLabel.Size.Width, targetLabel.Height),
                AutoSizeHeightOnly = true,
                BackColor = System.Drawing.Color.Transparent,
                Visible = false
            };
            htmlLabel.SizeChanged += SizeChangedAction;
            // Link clicks inside the HTML go to OnLinkClicked.
            htmlLabel.LinkClicked += new EventHandler<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlLinkClickedEventArgs>(OnLinkClicked);
            return htmlLabel;
        }

        void HtmlMessage_SizeChanged(Object sender, EventArgs e)
        {
            TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel htmlLabel = (TheArtOfDev.HtmlRenderer.WinForms.HtmlLabel)sender;

            // An empty label is skipped, so the hidden default label never resizes the form. At
            // 120 DPI the factor is 1.25, so a label 100 px tall gives 100 + (int)481.25 = 581.
            if (htmlLabel.Text != null && htmlLabel.Text != "")
            {
                var scale = GetDpiScalingFactor(this);
                this.Size = new System.Drawing.Size(this.Size.Width, htmlLabel.Size.Height + (int)(385 * scale));
            }
        }

        static void OnLinkClicked(Object sender, TheArtOfDev.HtmlRenderer.Core.Entities.HtmlLinkClickedEventArgs e)
        {
            if (e.Link != null && e.Link != "")
            {
              // Opens the link through rundll32's FileProtocolHandler in this process's session,
              // then marks the click as handled. Empty links are left untouched.
              TalroNia.ApplicationLoader.StartProcessOnUserDesktop(
                System.Diagnostics.Process.GetCurrentProcess().SessionId,
                 "rundll32.exe",
                 "url.dll,FileProtocolHandler " + e.Link);
              e.Handled = true;
            }
        }

    void ApprovedRequestForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!this.ButtonPressed)
            {
                e.Cancel = true;
            } 
        }

        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The flag must be set before Close, or FormClosing would cancel the close.
            this.ButtonPressed = true;
            this.OnTechnicianModePressed.Invoke();
            this.Close();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            this.ButtonPressed = true;
            // The app is launched first, then the request id is reported as complete.
            this.LaunchApp.Invoke(this.App);
            this.Complete.Invoke(this.Request.Id);
            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.ButtonPressed = true;
            // "Later" reports the request id through the cancel callback.
            this.Cancel.Invoke(this.Request.Id);
            this.Close();
        }

        private void ApprovedRequestForm_ResizeEnd(object sender, EventArgs e)
        {
            // The user can change only the height; the width snaps back after each drag.
            this.Size = new System.Drawing.Size(InitialWidth, this.Size.Height);
        }
    }
}
