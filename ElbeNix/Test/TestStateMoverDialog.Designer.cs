namespace ElbeNix.Test
{
    partial class TestStateMoverDialog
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
            this.stateGroupBox = new System.Windows.Forms.GroupBox();
            this.summaryLabel = new System.Windows.Forms.Label();
            this.detailLabel = new System.Windows.Forms.Label();
            this.prevStateButton = new System.Windows.Forms.Button();
            this.nextStateButton = new System.Windows.Forms.Button();
            this.bmsGroupBox = new System.Windows.Forms.GroupBox();
            this.bmsStateLabel = new System.Windows.Forms.Label();
            this.prevBmsStateButton = new System.Windows.Forms.Button();
            this.nextBmsStateButton = new System.Windows.Forms.Button();
            this.policyGroupBox = new System.Windows.Forms.GroupBox();
            this.policyStateLabel = new System.Windows.Forms.Label();
            this.prevPolicyStateButton = new System.Windows.Forms.Button();
            this.nextPolicyStateButton = new System.Windows.Forms.Button();
            this.licenseGroupBox = new System.Windows.Forms.GroupBox();
            this.licenseStateLabel = new System.Windows.Forms.Label();
            this.prevLicenseStateButton = new System.Windows.Forms.Button();
            this.nextLicenseStateButton = new System.Windows.Forms.Button();
            this.stateGroupBox.SuspendLayout();
            this.bmsGroupBox.SuspendLayout();
            this.policyGroupBox.SuspendLayout();
            this.licenseGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // stateGroupBox
            // 
            this.stateGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.stateGroupBox.Controls.Add(this.summaryLabel);
            this.stateGroupBox.Controls.Add(this.detailLabel);
            this.stateGroupBox.Location = new System.Drawing.Point(12, 12);
            this.stateGroupBox.Name = "stateGroupBox";
            this.stateGroupBox.Size = new System.Drawing.Size(310, 271);
            this.stateGroupBox.TabIndex = 3;
            this.stateGroupBox.TabStop = false;
            this.stateGroupBox.Text = "vSentry state";
            // 
            // summaryLabel
            // 
            this.summaryLabel.AutoSize = true;
            this.summaryLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.summaryLabel.Location = new System.Drawing.Point(3, 16);
            this.summaryLabel.Margin = new System.Windows.Forms.Padding(6);
            this.summaryLabel.Name = "summaryLabel";
            this.summaryLabel.Padding = new System.Windows.Forms.Padding(3);
            this.summaryLabel.Size = new System.Drawing.Size(100, 19);
            this.summaryLabel.TabIndex = 2;
            this.summaryLabel.Text = "loading summary...";
            // 
            // detailLabel
            // 
            this.detailLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.detailLabel.Location = new System.Drawing.Point(3, 41);
            this.detailLabel.Name = "detailLabel";
            this.detailLabel.Padding = new System.Windows.Forms.Padding(3);
            this.detailLabel.Size = new System.Drawing.Size(294, 227);
            this.detailLabel.TabIndex = 2;
            this.detailLabel.Text = "loading detail...";
            // 
            // prevStateButton
            // 
            this.prevStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.prevStateButton.Location = new System.Drawing.Point(166, 290);
            this.prevStateButton.Name = "prevStateButton";
            this.prevStateButton.Size = new System.Drawing.Size(75, 23);
            this.prevStateButton.TabIndex = 0;
            this.prevStateButton.Text = "Prev";
            this.prevStateButton.UseVisualStyleBackColor = true;
            this.prevStateButton.Click += new System.EventHandler(this.prevStateButton_Click);
            // 
            // nextStateButton
            // 
            this.nextStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextStateButton.Location = new System.Drawing.Point(247, 290);
            this.nextStateButton.Name = "nextStateButton";
            this.nextStateButton.Size = new System.Drawing.Size(75, 23);
            this.nextStateButton.TabIndex = 0;
            this.nextStateButton.Text = "Next";
            this.nextStateButton.UseVisualStyleBackColor = true;
            this.nextStateButton.Click += new System.EventHandler(this.nextStateButton_Click);
            // 
            // bmsGroupBox
            // 
            this.bmsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.bmsGroupBox.Controls.Add(this.bmsStateLabel);
            this.bmsGroupBox.Location = new System.Drawing.Point(12, 319);
            this.bmsGroupBox.Name = "bmsGroupBox";
            this.bmsGroupBox.Size = new System.Drawing.Size(310, 60);
            this.bmsGroupBox.TabIndex = 3;
            this.bmsGroupBox.TabStop = false;
            this.bmsGroupBox.Text = "BMS State";
            // 
            // bmsStateLabel
            // 
            this.bmsStateLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.bmsStateLabel.Location = new System.Drawing.Point(3, 16);
            this.bmsStateLabel.Name = "bmsStateLabel";
            this.bmsStateLabel.Padding = new System.Windows.Forms.Padding(3);
            this.bmsStateLabel.Size = new System.Drawing.Size(304, 41);
            this.bmsStateLabel.TabIndex = 2;
            this.bmsStateLabel.Text = "loading...";
            // 
            // prevBmsStateButton
            // 
            this.prevBmsStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.prevBmsStateButton.Location = new System.Drawing.Point(166, 385);
            this.prevBmsStateButton.Name = "prevBmsStateButton";
            this.prevBmsStateButton.Size = new System.Drawing.Size(75, 23);
            this.prevBmsStateButton.TabIndex = 0;
            this.prevBmsStateButton.Text = "Prev";
            this.prevBmsStateButton.UseVisualStyleBackColor = true;
            this.prevBmsStateButton.Click += new System.EventHandler(this.prevBmsStateButton_Click);
            // 
            // nextBmsStateButton
            // 
            this.nextBmsStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextBmsStateButton.Location = new System.Drawing.Point(247, 385);
            this.nextBmsStateButton.Name = "nextBmsStateButton";
            this.nextBmsStateButton.Size = new System.Drawing.Size(75, 23);
            this.nextBmsStateButton.TabIndex = 0;
            this.nextBmsStateButton.Text = "Next";
            this.nextBmsStateButton.UseVisualStyleBackColor = true;
            this.nextBmsStateButton.Click += new System.EventHandler(this.nextBmsStateButton_Click);
            // 
            // policyGroupBox
            // 
            this.policyGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.policyGroupBox.Controls.Add(this.policyStateLabel);
            this.policyGroupBox.Location = new System.Drawing.Point(12, 411);
            this.policyGroupBox.Name = "policyGroupBox";
            this.policyGroupBox.Size = new System.Drawing.Size(310, 60);
            this.policyGroupBox.TabIndex = 3;
            this.policyGroupBox.TabStop = false;
            this.policyGroupBox.Text = "Policy State";
            // 
            // policyStateLabel
            // 
            this.policyStateLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.policyStateLabel.Location = new System.Drawing.Point(3, 16);
            this.policyStateLabel.Name = "policyStateLabel";
            this.policyStateLabel.Padding = new System.Windows.Forms.Padding(3);
            this.policyStateLabel.Size = new System.Drawing.Size(304, 41);
            this.policyStateLabel.TabIndex = 2;
            this.policyStateLabel.Text = "loading...";
            // 
            // prevPolicyStateButton
            // 
            this.prevPolicyStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.prevPolicyStateButton.Location = new System.Drawing.Point(166, 477);
            this.prevPolicyStateButton.Name = "prevPolicyStateButton";
            this.prevPolicyStateButton.Size = new System.Drawing.Size(75, 23);
            this.prevPolicyStateButton.TabIndex = 0;
            this.prevPolicyStateButton.Text = "Prev";
            this.prevPolicyStateButton.UseVisualStyleBackColor = true;
            this.prevPolicyStateButton.Click += new System.EventHandler(this.prevPolicyStateButton_Click);
            // 
            // nextPolicyStateButton
            // 
            this.nextPolicyStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextPolicyStateButton.Location = new System.Drawing.Point(247, 477);
            this.nextPolicyStateButton.Name = "nextPolicyStateButton";
            this.nextPolicyStateButton.Size = new System.Drawing.Size(75, 23);
            this.nextPolicyStateButton.TabIndex = 0;
            this.nextPolicyStateButton.Text = "Next";
            this.nextPolicyStateButton.UseVisualStyleBackColor = true;
            this.nextPolicyStateButton.Click += new System.EventHandler(this.nextPolicyStateButton_Click);
            // 
            // licenseGroupBox
            // 
            this.licenseGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
            this.licenseGroupBox.Controls.Add(this.licenseStateLabel);
            this.licenseGroupBox.Location = new System.Drawing.Point(12, 503);
            this.licenseGroupBox.Name = "licenseGroupBox";
            this.licenseGroupBox.Size = new System.Drawing.Size(310, 60);
            this.licenseGroupBox.TabIndex = 3;
            this.licenseGroupBox.TabStop = false;
            this.licenseGroupBox.Text = "License State";
            // 
            // licenseStateLabel
            // 
            this.licenseStateLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.licenseStateLabel.Location = new System.Drawing.Point(3, 16);
            this.licenseStateLabel.Name = "licenseStateLabel";
            this.licenseStateLabel.Padding = new System.Windows.Forms.Padding(3);
            this.licenseStateLabel.Size = new System.Drawing.Size(304, 41);
            this.licenseStateLabel.TabIndex = 2;
            this.licenseStateLabel.Text = "loading...";
            // 
            // prevLicenseStateButton
            // 
            this.prevLicenseStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.prevLicenseStateButton.Location = new System.Drawing.Point(166, 569);
            this.prevLicenseStateButton.Name = "prevLicenseStateButton";
            this.prevLicenseStateButton.Size = new System.Drawing.Size(75, 23);
            this.prevLicenseStateButton.TabIndex = 0;
            this.prevLicenseStateButton.Text = "Prev";
            this.prevLicenseStateButton.UseVisualStyleBackColor = true;
            this.prevLicenseStateButton.Click += new System.EventHandler(this.prevLicenseStateButton_Click);
            // 
            // nextLicenseStateButton
            // 
            this.nextLicenseStateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.nextLicenseStateButton.Location = new System.Drawing.Point(247, 569);
            this.nextLicenseStateButton.Name = "nextLicenseStateButton";
            this.nextLicenseStateButton.Size = new System.Drawing.Size(75, 23);
            this.nextLicenseStateButton.TabIndex = 0;
            this.nextLicenseStateButton.Text = "Next";
            this.nextLicenseStateButton.UseVisualStyleBackColor = true;
            this.nextLicenseStateButton.Click += new System.EventHandler(this.nextLicenseStateButton_Click);
            // 
            // TestStateMoverDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(334, 604);
            this.Controls.Add(this.licenseGroupBox);
            this.Controls.Add(this.prevLicenseStateButton);
            this.Controls.Add(this.nextLicenseStateButton);
            this.Controls.Add(this.bmsGroupBox);
            this.Controls.Add(this.prevBmsStateButton);
            this.Controls.Add(this.nextBmsStateButton);
            this.Controls.Add(this.policyGroupBox);
            this.Controls.Add(this.prevPolicyStateButton);
            this.Controls.Add(this.nextPolicyStateButton);
            this.Controls.Add(this.stateGroupBox);
            this.Controls.Add(this.prevStateButton);
            this.Controls.Add(this.nextStateButton);
            this.Name = "TestStateMoverDialog";
            this.Text = "Test State Description";
            this.stateGroupBox.ResumeLayout(false);
            this.stateGroupBox.PerformLayout();
            this.bmsGroupBox.ResumeLayout(false);
            this.policyGroupBox.ResumeLayout(false);
            this.licenseGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox stateGroupBox;
        private System.Windows.Forms.Label summaryLabel;
        private System.Windows.Forms.Label detailLabel;
        private System.Windows.Forms.Button prevStateButton;
        private System.Windows.Forms.Button nextStateButton;
        private System.Windows.Forms.GroupBox bmsGroupBox;
        private System.Windows.Forms.Label bmsStateLabel;
        private System.Windows.Forms.Button prevBmsStateButton;
        private System.Windows.Forms.Button nextBmsStateButton;
        private System.Windows.Forms.GroupBox policyGroupBox;
        private System.Windows.Forms.Label policyStateLabel;
        private System.Windows.Forms.Button prevPolicyStateButton;
        private System.Windows.Forms.Button nextPolicyStateButton;
        private System.Windows.Forms.GroupBox licenseGroupBox;
        private System.Windows.Forms.Label licenseStateLabel;
        private System.Windows.Forms.Button prevLicenseStateButton;
        private System.Windows.Forms.Button nextLicenseStateButton;
    }
}
