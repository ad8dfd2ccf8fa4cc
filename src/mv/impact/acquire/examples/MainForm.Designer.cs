namespace mv.impact.acquire.examples
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        //-----------------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        //-----------------------------------------------------------------------------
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
        //-----------------------------------------------------------------------------
        private void InitializeComponent()
        //-----------------------------------------------------------------------------
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.comboBoxDeviceSelection = new System.Windows.Forms.ComboBox();
            this.pictureBoxImage = new System.Windows.Forms.PictureBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cbModifyBitmapBuffer = new System.Windows.Forms.CheckBox();
            this.cbDrawCustomOverlay = new System.Windows.Forms.CheckBox();
            this.buttonStartStop = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxImage)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboBoxDeviceSelection
            // 
            this.comboBoxDeviceSelection.FormattingEnabled = true;
            this.comboBoxDeviceSelection.Location = new System.Drawing.Point(6, 19);
            this.comboBoxDeviceSelection.Name = "comboBoxDeviceSelection";
            this.comboBoxDeviceSelection.Size = new System.Drawing.Size(130, 21);
            this.comboBoxDeviceSelection.TabIndex = 3;
            this.comboBoxDeviceSelection.SelectedIndexChanged += new System.EventHandler(this.comboBoxDeviceSelection_SelectedIndexChanged);
            // 
            // pictureBoxImage
            // 
            this.pictureBoxImage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBoxImage.Location = new System.Drawing.Point(158, 19);
            this.pictureBoxImage.Name = "pictureBoxImage";
            this.pictureBoxImage.Size = new System.Drawing.Size(640, 480);
            this.pictureBoxImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBoxImage.TabIndex = 4;
            this.pictureBoxImage.TabStop = false;
            this.pictureBoxImage.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBoxImage_Paint);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.comboBoxDeviceSelection);
            this.groupBox3.Location = new System.Drawing.Point(10, 10);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(142, 52);
            this.groupBox3.TabIndex = 5;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Select Device";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox1.Controls.Add(this.cbModifyBitmapBuffer);
            this.groupBox1.Controls.Add(this.cbDrawCustomOverlay);
            this.groupBox1.Controls.Add(this.buttonStartStop);
            this.groupBox1.Location = new System.Drawing.Point(10, 68);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(142, 434);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Controls";
            // 
            // cbModifyBitmapBuffer
            // 
            this.cbModifyBitmapBuffer.AutoSize = true;
            this.cbModifyBitmapBuffer.Location = new System.Drawing.Point(6, 90);
            this.cbModifyBitmapBuffer.Name = "cbModifyBitmapBuffer";
            this.cbModifyBitmapBuffer.Size = new System.Drawing.Size(123, 17);
            this.cbModifyBitmapBuffer.TabIndex = 7;
            this.cbModifyBitmapBuffer.Text = "Modify Bitmap Buffer";
            this.cbModifyBitmapBuffer.UseVisualStyleBackColor = true;
            // 
            // cbDrawCustomOverlay
            // 
            this.cbDrawCustomOverlay.AutoSize = true;
            this.cbDrawCustomOverlay.Location = new System.Drawing.Point(6, 67);
            this.cbDrawCustomOverlay.Name = "cbDrawCustomOverlay";
            this.cbDrawCustomOverlay.Size = new System.Drawing.Size(128, 17);
            this.cbDrawCustomOverlay.TabIndex = 6;
            this.cbDrawCustomOverlay.Text = "Draw Custom Overlay";
            this.cbDrawCustomOverlay.UseVisualStyleBackColor = true;
            // 
            // buttonStartStop
            // 
            this.buttonStartStop.Enabled = false;
            this.buttonStartStop.Location = new System.Drawing.Point(6, 19);
            this.buttonStartStop.Name = "buttonStartStop";
            this.buttonStartStop.Size = new System.Drawing.Size(130, 42);
            this.buttonStartStop.TabIndex = 2;
            this.buttonStartStop.Text = "Start";
            this.buttonStartStop.UseVisualStyleBackColor = true;
            this.buttonStartStop.Click += new System.EventHandler(this.buttonStartStop_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(809, 512);
            this.Controls.Add(this.pictureBoxImage);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "DotNetWinFormsBitmapUsage";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxImage)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.ComboBox comboBoxDeviceSelection;
        private System.Windows.Forms.PictureBox pictureBoxImage;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonStartStop;
        private System.Windows.Forms.CheckBox cbDrawCustomOverlay;
        private System.Windows.Forms.CheckBox cbModifyBitmapBuffer;
    }
}
