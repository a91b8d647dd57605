namespace GarleTro.installer_window.web_view
{
    partial class StartApplicationErrorMessageBox
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StartApplicationErrorMessageBox));
            this.btnClose = new System.Windows.Forms.Button();
            this.DiscordLink = new System.Windows.Forms.LinkLabel();
            this.IxneviaSupportLink = new System.Windows.Forms.LinkLabel();
            this.DirectoInstallLink = new System.Windows.Forms.LinkLabel();
            this.labelErrorMessage = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(238, 78);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = "OK";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // DiscordLink
            // 
            this.DiscordLink.AutoSize = true;
            this.DiscordLink.Location = new System.Drawing.Point(12, 83);
            this.DiscordLink.Name = "DiscordLink";
            this.DiscordLink.Size = new System.Drawing.Size(117, 13);
            this.DiscordLink.TabIndex = 6;
            this.DiscordLink.TabStop = true;
            this.DiscordLink.Text = "Open Ixnevia Discord";
            this.DiscordLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.DiscordLink_LinkClicked);
            // 
            // IxneviaSupportLink
            // 
            this.IxneviaSupportLink.AutoSize = true;
            this.IxneviaSupportLink.Location = new System.Drawing.Point(12, 61);
            this.IxneviaSupportLink.Name = "IxneviaSupportLink";
            this.IxneviaSupportLink.Size = new System.Drawing.Size(94, 13);
            this.IxneviaSupportLink.TabIndex = 5;
            this.IxneviaSupportLink.TabStop = true;
            this.IxneviaSupportLink.Text = "Open Support Site";
            this.IxneviaSupportLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.IxneviaSupportLink_LinkClicked);
            // 
            // DirectoInstallLink
            // 
            this.DirectoInstallLink.AutoSize = true;
            this.DirectoInstallLink.Location = new System.Drawing.Point(12, 54);
            this.DirectoInstallLink.Name = "DirectinstallLink";
            this.DirectoInstallLink.Size = new System.Drawing.Size(100, 50);
            this.DirectoInstallLink.TabIndex = 5;
            this.DirectoInstallLink.TabStop = true;
            this.DirectoInstallLink.Text = "Install Directly";
            this.DirectoInstallLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.DirectoInstall_LinkClicked);
            this.DirectoInstallLink.Font = new System.Drawing.Font(DirectoInstallLink.Font.FontFamily, 9.75f);
            this.DirectoInstallLink.Hide();
            // 
            // labelErrorMessage
            // 
            this.labelErrorMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelErrorMessage.Location = new System.Drawing.Point(12, 9);
            this.labelErrorMessage.Name = "labelErrorMessage";
            this.labelErrorMessage.Size = new System.Drawing.Size(311, 52);
            this.labelErrorMessage.TabIndex = 4;
            this.labelErrorMessage.Text = "Failed to start application, please contact support.";
            // 
            // StartApplicationErrorMessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(333, 114);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.DiscordLink);
            this.Controls.Add(this.IxneviaSupportLink);
            this.Controls.Add(this.DirectoInstallLink);
            this.Controls.Add(this.labelErrorMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartApplicationErrorMessageBox";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Error";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.LinkLabel DiscordLink;
        private System.Windows.Forms.LinkLabel IxneviaSupportLink;
        private System.Windows.Forms.LinkLabel DirectoInstallLink;
        public System.Windows.Forms.Label labelErrorMessage;
    }
}
