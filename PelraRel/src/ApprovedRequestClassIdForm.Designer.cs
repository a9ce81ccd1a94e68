namespace PelraRel
{
    partial class ApprovedRequestClassIdForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pnlButtonAreaUnknown = new System.Windows.Forms.Panel();
            this.TechnicianMode = new System.Windows.Forms.LinkLabel();
            this.BtnOK = new System.Windows.Forms.Button();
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
            this.lblManualLaunchWarning = new System.Windows.Forms.Label();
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
            this.pnlButtonAreaUnknown.Location = new System.Drawing.Point(-1, 272);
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
            this.pnlMessageSecondary.Controls.Add(this.lblManualLaunchWarning);
            this.pnlMessageSecondary.Controls.Add(this.SecondaryMessage);
            this.pnlMessageSecondary.Location = new System.Drawing.Point(-1, 250);
            this.pnlMessageSecondary.Name = "pnlMessageSecondary";
            this.pnlMessageSecondary.Size = new System.Drawing.Size(532, 84);
            this.pnlMessageSecondary.TabIndex = 28;
            // 
            // lblManualLaunchWarning
            // 
            this.lblManualLaunchWarning.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblManualLaunchWarning.ForeColor = System.Drawing.Color.Red;
            this.lblManualLaunchWarning.Location = new System.Drawing.Point(12, 42);
            this.lblManualLaunchWarning.Name = "lblManualLaunchWarning";
            this.lblManualLaunchWarning.Size = new System.Drawing.Size(517, 42);
            this.lblManualLaunchWarning.TabIndex = 10;
            this.lblManualLaunchWarning.Text = "Please launch it again manually.";
            this.lblManualLaunchWarning.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // SecondaryMessage
            // 
            this.SecondaryMessage.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.SecondaryMessage.ForeColor = System.Drawing.Color.Black;
            this.SecondaryMessage.Location = new System.Drawing.Point(12, 12);
            this.SecondaryMessage.Name = "SecondaryMessage";
            this.SecondaryMessage.Size = new System.Drawing.Size(517, 30);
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
            // ApprovedRequestClassIdForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(541, 406);
            this.Controls.Add(this.pnlMessageSecondary);
            this.Controls.Add(this.pnlButtonAreaUnknown);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.lblPleaseWait);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "ApprovedRequestClassIdForm";
            this.ShowIcon = false;
            this.Text = "Request Approved";
            this.Load += new System.EventHandler(this.ApprovedRequestClassIdForm_Load);
            this.ResizeEnd += new System.EventHandler(this.ApprovedRequestClassIdForm_ResizeEnd);
            this.pnlButtonAreaUnknown.ResumeLayout(false);
            this.pnlButtonAreaUnknown.PerformLayout();
            this.pnlContent.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.AppIcon)).EndInit();
            this.panel1.ResumeLayout(false);
            this.pnlMessageSecondary.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Panel pnlButtonAreaUnknown;
        private System.Windows.Forms.LinkLabel TechnicianMode;
        private System.Windows.Forms.Button BtnOK;
        private System.Windows.Forms.Label MainMessage;
        private System.Windows.Forms.Panel pnlContent;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label Description;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.Label FileName;
        private System.Windows.Forms.Label FileLabel;
        private System.Windows.Forms.PictureBox AppIcon;
        private System.Windows.Forms.Label AppName;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label MSPName;
        private System.Windows.Forms.Panel pnlMessageSecondary;
        private System.Windows.Forms.Label SecondaryMessage;
        private System.Windows.Forms.Label lblPleaseWait;
        private System.Windows.Forms.Label lblManualLaunchWarning;
    }
}
