namespace QuaraTec.Test
{
  partial class TestTrayIconDialog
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
      this.actionsGroupBox = new System.Windows.Forms.GroupBox();
      this.actionsListBox = new System.Windows.Forms.CheckedListBox();
      this.setActionsButton = new System.Windows.Forms.Button();
      this.restartButton = new System.Windows.Forms.Button();
      this.enableDisableButton = new System.Windows.Forms.Button();
      this.resultGroupBox = new System.Windows.Forms.GroupBox();
      this.resultLabel = new System.Windows.Forms.Label();
      this.actionsGroupBox.SuspendLayout();
      this.resultGroupBox.SuspendLayout();
      this.SuspendLayout();
      // 
      // actionsGroupBox
      // 
      this.actionsGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
          | System.Windows.Forms.AnchorStyles.Left)
          | System.Windows.Forms.AnchorStyles.Right)));
      this.actionsGroupBox.Controls.Add(this.actionsListBox);
      this.actionsGroupBox.Location = new System.Drawing.Point(12, 12);
      this.actionsGroupBox.Name = "actionsGroupBox";
      this.actionsGroupBox.Size = new System.Drawing.Size(310, 200);
      this.actionsGroupBox.TabIndex = 3;
      this.actionsGroupBox.TabStop = false;
      this.actionsGroupBox.Text = "Management actions";
      // 
      // actionsListBox
      // 
      this.actionsListBox.CheckOnClick = true;
      this.actionsListBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.actionsListBox.Location = new System.Drawing.Point(3, 16);
      this.actionsListBox.Name = "actionsListBox";
      this.actionsListBox.Size = new System.Drawing.Size(304, 181);
      this.actionsListBox.TabIndex = 2;
      // 
      // setActionsButton
      // 
      this.setActionsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.setActionsButton.Location = new System.Drawing.Point(247, 218);
      this.setActionsButton.Name = "setActionsButton";
      this.setActionsButton.Size = new System.Drawing.Size(75, 23);
      this.setActionsButton.TabIndex = 0;
      this.setActionsButton.Text = "Set actions";
      this.setActionsButton.UseVisualStyleBackColor = true;
      this.setActionsButton.Click += new System.EventHandler(this.setActionsButton_Click);
      // 
      // restartButton
      // 
      this.restartButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.restartButton.Location = new System.Drawing.Point(12, 247);
      this.restartButton.Name = "restartButton";
      this.restartButton.Size = new System.Drawing.Size(75, 23);
      this.restartButton.TabIndex = 0;
      this.restartButton.Text = "Restart";
      this.restartButton.UseVisualStyleBackColor = true;
      this.restartButton.Click += new System.EventHandler(this.restartButton_Click);
      // 
      // enableDisableButton
      // 
      this.enableDisableButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.enableDisableButton.Location = new System.Drawing.Point(93, 247);
      this.enableDisableButton.Name = "enableDisableButton";
      this.enableDisableButton.Size = new System.Drawing.Size(100, 23);
      this.enableDisableButton.TabIndex = 0;
      this.enableDisableButton.Text = "Enable/Disable";
      this.enableDisableButton.UseVisualStyleBackColor = true;
      this.enableDisableButton.Click += new System.EventHandler(this.enableDisableButton_Click);
      // 
      // resultGroupBox
      // 
      this.resultGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
          | System.Windows.Forms.AnchorStyles.Right)));
      this.resultGroupBox.Controls.Add(this.resultLabel);
      this.resultGroupBox.Location = new System.Drawing.Point(12, 276);
      this.resultGroupBox.Name = "resultGroupBox";
      this.resultGroupBox.Size = new System.Drawing.Size(310, 60);
      this.resultGroupBox.TabIndex = 3;
      this.resultGroupBox.TabStop = false;
      this.resultGroupBox.Text = "Result";
      // 
      // resultLabel
      // 
      this.resultLabel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.resultLabel.Location = new System.Drawing.Point(3, 16);
      this.resultLabel.Name = "resultLabel";
      this.resultLabel.Padding = new System.Windows.Forms.Padding(3);
      this.resultLabel.Size = new System.Drawing.Size(304, 41);
      this.resultLabel.TabIndex = 2;
      // 
      // TestTrayIconDialog
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(334, 348);
      this.Controls.Add(this.actionsGroupBox);
      this.Controls.Add(this.setActionsButton);
      this.Controls.Add(this.restartButton);
      this.Controls.Add(this.enableDisableButton);
      this.Controls.Add(this.resultGroupBox);
      this.Name = "TestTrayIconDialog";
      this.Text = "Test Tray Icon";
      this.actionsGroupBox.ResumeLayout(false);
      this.resultGroupBox.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.GroupBox actionsGroupBox;
    private System.Windows.Forms.CheckedListBox actionsListBox;
    private System.Windows.Forms.Button setActionsButton;
    private System.Windows.Forms.Button restartButton;
    private System.Windows.Forms.Button enableDisableButton;
    private System.Windows.Forms.GroupBox resultGroupBox;
    private System.Windows.Forms.Label resultLabel;
  }
}
