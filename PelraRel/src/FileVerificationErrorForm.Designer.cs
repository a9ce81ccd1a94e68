namespace PelraRel {
  partial class FileVerificationErrorForm {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
      if(disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      pnlButtonAreaUnknown = new System.Windows.Forms.Panel();
      TechnicianMode = new System.Windows.Forms.LinkLabel();
      BtnOK = new System.Windows.Forms.Button();
      BtnCancel = new System.Windows.Forms.Button();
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
      pnlButtonAreaUnknown.SuspendLayout();
      this.pnlContent.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.AppIcon)).BeginInit();
      this.panel1.SuspendLayout();
      this.pnlMessageSecondary.SuspendLayout();
      this.SuspendLayout();
      // 
      // pnlButtonAreaUnknown
      // 
      pnlButtonAreaUnknown.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
      pnlButtonAreaUnknown.Controls.Add(TechnicianMode);
      pnlButtonAreaUnknown.Controls.Add(BtnOK);
      pnlButtonAreaUnknown.Controls.Add(BtnCancel);
      pnlButtonAreaUnknown.Location = new System.Drawing.Point(-1, 135);
      pnlButtonAreaUnknown.Name = "pnlButtonAreaUnknown";
      pnlButtonAreaUnknown.Size = new System.Drawing.Size(543, 134);
      pnlButtonAreaUnknown.TabIndex = 27;
      // 
      // TechnicianMode
      // 
      TechnicianMode.AutoSize = true;
      TechnicianMode.LinkColor = System.Drawing.Color.FromArgb(64, 64, 64);
      TechnicianMode.Location = new System.Drawing.Point(452, 118);
      TechnicianMode.Name = "TechnicianMode";
      TechnicianMode.Size = new System.Drawing.Size(90, 13);
      TechnicianMode.TabIndex = 5;
      TechnicianMode.TabStop = true;
      TechnicianMode.Text = "Technician Mode";
      TechnicianMode.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(TechnicianMode_LinkClicked);
      // 
      // BtnOK
      // 
      BtnOK.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
      BtnOK.Location = new System.Drawing.Point(35, 71);
      BtnOK.Name = "BtnOK";
      BtnOK.Size = new System.Drawing.Size(467, 35);
      BtnOK.TabIndex = 1;
      BtnOK.Text = "OK";
      BtnOK.UseVisualStyleBackColor = true;
      BtnOK.Click += new System.EventHandler(BtnOK_Click);
      // 
      // BtnCancel
      // 
      BtnCancel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
      BtnCancel.Location = new System.Drawing.Point(277, 71);
      BtnCancel.Name = "BtnCancel";
      BtnCancel.Size = new System.Drawing.Size(0, 0);
      BtnCancel.TabIndex = 2;
      BtnCancel.Text = "Cancel";
      BtnCancel.UseVisualStyleBackColor = true;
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
      this.Description.Size = new System.Drawing.Size(0, 0);
      this.Description.TabIndex = 14;
      this.Description.Text = "n/a";
      this.Description.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // DescriptionLabel
      // 
      this.DescriptionLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.DescriptionLabel.Location = new System.Drawing.Point(85, 200);
      this.DescriptionLabel.Name = "DescriptionLabel";
      this.DescriptionLabel.Size = new System.Drawing.Size(0, 0);
      this.DescriptionLabel.TabIndex = 13;
      this.DescriptionLabel.Text = "Description:";
      this.DescriptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // FileName
      // 
      this.FileName.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.FileName.Location = new System.Drawing.Point(180, 164);
      this.FileName.Name = "FileName";
      this.FileName.Size = new System.Drawing.Size(0, 0);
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
      this.pnlContent.Size = new System.Drawing.Size(543, 104);
      this.pnlContent.TabIndex = 26;
      // 
      // FileLabel
      // 
      this.FileLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.FileLabel.Location = new System.Drawing.Point(87, 164);
      this.FileLabel.Name = "FileLabel";
      this.FileLabel.Size = new System.Drawing.Size(0, 0);
      this.FileLabel.TabIndex = 11;
      this.FileLabel.Text = "File Name:";
      this.FileLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // AppIcon
      // 
      this.AppIcon.Location = new System.Drawing.Point(17, 116);
      this.AppIcon.Name = "AppIcon";
      this.AppIcon.Size = new System.Drawing.Size(0, 0);
      this.AppIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
      this.AppIcon.TabIndex = 9;
      this.AppIcon.TabStop = false;
      // 
      // AppName
      // 
      this.AppName.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.AppName.Location = new System.Drawing.Point(87, 116);
      this.AppName.Name = "AppName";
      this.AppName.Size = new System.Drawing.Size(0, 0);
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
      this.MSPName.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
      this.MSPName.Location = new System.Drawing.Point(12, 19);
      this.MSPName.Name = "MSPName";
      this.MSPName.Size = new System.Drawing.Size(517, 23);
      this.MSPName.TabIndex = 4;
      this.MSPName.Text = "[MSP Name]";
      this.MSPName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // pnlMessageSecondary
      // 
      this.pnlMessageSecondary.Controls.Add(this.SecondaryMessage);
      this.pnlMessageSecondary.Location = new System.Drawing.Point(2, 108);
      this.pnlMessageSecondary.Name = "pnlMessageSecondary";
      this.pnlMessageSecondary.Size = new System.Drawing.Size(540, 87);
      this.pnlMessageSecondary.TabIndex = 28;
      // 
      // SecondaryMessage
      // 
      this.SecondaryMessage.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.SecondaryMessage.ForeColor = System.Drawing.Color.Black;
      this.SecondaryMessage.Location = new System.Drawing.Point(12, 0);
      this.SecondaryMessage.Name = "SecondaryMessage";
      this.SecondaryMessage.Size = new System.Drawing.Size(517, 87);
      this.SecondaryMessage.TabIndex = 9;
      this.SecondaryMessage.Text = "[Secondary Message]";
      this.SecondaryMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // lblPleaseWait
      // 
      this.lblPleaseWait.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lblPleaseWait.Location = new System.Drawing.Point(11, 9);
      this.lblPleaseWait.Name = "lblPleaseWait";
      this.lblPleaseWait.Size = new System.Drawing.Size(0, 0);
      this.lblPleaseWait.TabIndex = 25;
      this.lblPleaseWait.Text = "Please wait...";
      this.lblPleaseWait.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this.lblPleaseWait.Visible = false;
      // 
      // FileVerificationErrorForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.White;
      this.ClientSize = new System.Drawing.Size(541, 269);
      this.Controls.Add(this.pnlContent);
      this.Controls.Add(this.pnlMessageSecondary);
      this.Controls.Add(pnlButtonAreaUnknown);
      this.Controls.Add(this.lblPleaseWait);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.Name = "FileVerificationErrorForm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.Load += new System.EventHandler(this.FileVerificationErrorForm_Load);
      pnlButtonAreaUnknown.ResumeLayout(false);
      pnlButtonAreaUnknown.PerformLayout();
      this.pnlContent.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.AppIcon)).EndInit();
      this.panel1.ResumeLayout(false);
      this.pnlMessageSecondary.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    #endregion
    private System.Windows.Forms.Panel pnlButtonAreaUnknown;
    private System.Windows.Forms.LinkLabel TechnicianMode;
    private System.Windows.Forms.Button BtnOK;
    private System.Windows.Forms.Button BtnCancel;
    private System.Windows.Forms.Label MainMessage;
    private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.Label Description;
    private System.Windows.Forms.Label DescriptionLabel;
    private System.Windows.Forms.Label FileName;
    private System.Windows.Forms.Panel pnlContent;
    private System.Windows.Forms.Label FileLabel;
    private System.Windows.Forms.PictureBox AppIcon;
    private System.Windows.Forms.Label AppName;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label MSPName;
    private System.Windows.Forms.Panel pnlMessageSecondary;
    private System.Windows.Forms.Label SecondaryMessage;
    private System.Windows.Forms.Label lblPleaseWait;
  }
}
