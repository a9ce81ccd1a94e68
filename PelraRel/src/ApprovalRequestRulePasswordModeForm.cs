using QuaroMex.Entities;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRel
{
    /// <summary>
    /// Informs the user that their request to run an application was approved and that the application
    /// has to be launched again manually. The form also offers a link to Technician Mode.
    /// </summary>
    public partial class ApprovalRequestRulePasswordModeForm : Form
    {
        private const string MAIN_MESSAGE = "Request Approved for:";
        private const string SECONDARY_MESSAGE = "Your request was approved but needs to be launched again manually, you can also 'Cancel' now and run it again at your earliest convenience. No further approval will be required.";
        private const string TICKET_MESSAGE = "(Ticket #{0}).";

        private Request Request { get; set; }
        private App App { get; set; }
        private PelraRelConfig AlertConfig { get; set; }
        private Action OnTechnicianModePressed { get; set; }

        private bool ButtonPressed = false;
        private Action<string> Complete { get; set; }

        public ApprovalRequestRulePasswordModeForm(Request request, App app, PelraRelConfig alertConfig, 
            Action onTechnicianModePressed,
            Action<string> complete)
        {
            // Load reads these fields, so they are assigned before the form can be shown.
            this.Request = request;
            this.App = app;
            this.AlertConfig = alertConfig;
            this.OnTechnicianModePressed = onTechnicianModePressed;
            this.Complete = complete;

            InitializeComponent();

            // Runs on every close path, including the title-bar close box, so Complete is reported
            // once per close with the request's id.
            FormClosing += ApprovalRequestRulePasswordModeForm_FormClosing;
        }

        private void ApprovalRequestRulePasswordModeForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Called whether or not a button was pressed, so Request must be non-null by the time
            // the form closes.
            Complete(Request.Id);
        }

        /// <summary>
        /// Fills in the provider name, the messages and the details of the application.
        /// </summary>
        private void ApprovalRequestRulePasswordModeForm_Load(object sender, EventArgs e)
        {
            MSPName.Text = AlertConfig.mspName;
            MainMessage.Text = MAIN_MESSAGE;

            // A null value falls back to placeholder text, while an empty string is shown as is.
            AppName.Text = App.productName ?? "Unknown";
            AppIcon.Image = App.iconImage;

            AppName.Text = App.productName ?? "Unknown";
            FileName.Text = App.fileName ?? "n/a";
            Description.Text = App.fileDescription ?? "n/a";

            SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");
            if (Request.TicketingSystemInfo?.TicketIdDisplay != null)
            {
                SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, " " + string.Format(TICKET_MESSAGE, Request.TicketingSystemInfo.TicketIdDisplay));
            } 


            // Centering happens after the labels are filled, on each load.
            CenterToScreen();


        }

        /// <summary>
        /// OK - Sets ButtonPressed and closes the form (form closing invokes Complete).
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            ButtonPressed = true;
            Close();
        }


        /// <summary>
        /// Technician Mode - Invokes OnTechnicianModePressed and closes the form.
        /// </summary>
        private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ButtonPressed = true;
            // Runs before Close, so the technician-mode callback happens before Complete is called
            // from FormClosing.
            OnTechnicianModePressed();
            Close();
        }

    }
}
