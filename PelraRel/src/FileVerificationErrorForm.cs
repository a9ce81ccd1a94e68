/*
 * Shows a fixed error dialog saying that source files could not be verified, with the MSP name
 * from the config and a fixed instruction text filled in at load time. Whichever way the dialog
 * closes (OK, the technician link, or the window's close box), FormClosing invokes the Complete
 * callback. The technician link invokes its own callback just before closing.
 */
using System;
using System.Windows.Forms;

namespace PelraRel {
  public partial class FileVerificationErrorForm : Form {

    private PelraRelConfig AlertConfig { get; set; }
    private Action OnTechnicianModePressed { get; set; }
    private Action Complete { get; set; }
    private const string MAIN_MESSAGE = "Problems Encountered Verifying Source Files";
    private const string SECONDARY_MESSAGE = "To proceed please locate the application file you are trying to install or run on your computer, 'right click' on it, and select 'Run As Administrator', then continue with the approval process.";

    public FileVerificationErrorForm(PelraRelConfig alertConfig, Action onTechnicianModePressed, Action complete) {
      AlertConfig = alertConfig;
      OnTechnicianModePressed = onTechnicianModePressed;
      Complete = complete;
      InitializeComponent();

      // Gracefully handle the user clicking out of this message
      FormClosing += FileVerificationErrorForm_FormClosing;
    }

    private void FileVerificationErrorForm_Load(object sender, EventArgs e) {
      // AlertConfig is read only here, at load time, so it must be non-null by the time the form
      // is shown.
      MSPName.Text = AlertConfig.mspName;
      MainMessage.Text = MAIN_MESSAGE;
      // SECONDARY_MESSAGE has no {0} placeholder, so this format call leaves the text unchanged.
      SecondaryMessage.Text = string.Format(SECONDARY_MESSAGE, "");

      CenterToScreen();
    }

    private void FileVerificationErrorForm_FormClosing(object sender, FormClosingEventArgs e) {
      Complete();
    }

    private void BtnOK_Click(object sender, EventArgs e) {
      Close();
    }

    private void TechnicianMode_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
      // Runs before Close, so the technician callback always precedes Complete, which FormClosing
      // triggers.
      OnTechnicianModePressed();

      Close();
    }
  }
}
