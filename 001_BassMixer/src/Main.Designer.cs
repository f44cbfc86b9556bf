namespace BassMixer
{
    partial class Main
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.Windows.Forms.Button btSelectDir;
        private System.Windows.Forms.TextBox tbMusicDir;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btStart;
        private System.Windows.Forms.Button btStop;
        private System.Windows.Forms.Button btNext;
        private System.Windows.Forms.Button buttonFF;
        private System.Windows.Forms.Button buttonPos140;
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.Label label1;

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
            this.btSelectDir = new System.Windows.Forms.Button();
            this.tbMusicDir = new System.Windows.Forms.TextBox();
            this.btStart = new System.Windows.Forms.Button();
            this.btStop = new System.Windows.Forms.Button();
            this.btNext = new System.Windows.Forms.Button();
            this.buttonFF = new System.Windows.Forms.Button();
            this.buttonPos140 = new System.Windows.Forms.Button();
            this.comboBoxDevices = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // btSelectDir
            // 
            this.btSelectDir.Location = new System.Drawing.Point(30, 28);
            this.btSelectDir.Name = "btSelectDir";
            this.btSelectDir.Size = new System.Drawing.Size(143, 23);
            this.btSelectDir.TabIndex = 0;
            this.btSelectDir.Text = "Select Music Directory";
            this.btSelectDir.UseVisualStyleBackColor = true;
            this.btSelectDir.Click += new System.EventHandler(this.btSelectDir_Click);
            // 
            // tbMusicDir
            // 
            this.tbMusicDir.Location = new System.Drawing.Point(194, 30);
            this.tbMusicDir.Name = "tbMusicDir";
            this.tbMusicDir.Size = new System.Drawing.Size(359, 20);
            this.tbMusicDir.TabIndex = 1;
            this.tbMusicDir.Text = @"D:\Temp\Musik\Test";
            // 
            // btStart
            // 
            this.btStart.Location = new System.Drawing.Point(25, 131);
            this.btStart.Name = "btStart";
            this.btStart.Size = new System.Drawing.Size(75, 23);
            this.btStart.TabIndex = 2;
            this.btStart.Text = "Start";
            this.btStart.UseVisualStyleBackColor = true;
            this.btStart.Click += new System.EventHandler(this.btStart_Click);
            // 
            // btStop
            // 
            this.btStop.Location = new System.Drawing.Point(132, 131);
            this.btStop.Name = "btStop";
            this.btStop.Size = new System.Drawing.Size(75, 23);
            this.btStop.TabIndex = 3;
            this.btStop.Text = "Stop";
            this.btStop.UseVisualStyleBackColor = true;
            this.btStop.Click += new System.EventHandler(this.btStop_Click);
            // 
            // btNext
            // 
            this.btNext.Location = new System.Drawing.Point(244, 131);
            this.btNext.Name = "btNext";
            this.btNext.Size = new System.Drawing.Size(75, 23);
            this.btNext.TabIndex = 4;
            this.btNext.Text = "Next File";
            this.btNext.UseVisualStyleBackColor = true;
            this.btNext.Click += new System.EventHandler(this.btNext_Click);
            //
            // buttonFF
            //
            this.buttonFF.Location = new System.Drawing.Point(364, 131);
            this.buttonFF.Name = "buttonFF";
            this.buttonFF.Size = new System.Drawing.Size(75, 23);
            this.buttonFF.TabIndex = 5;
            this.buttonFF.Text = "+15s";
            this.buttonFF.UseVisualStyleBackColor = true;
            this.buttonFF.Click += new System.EventHandler(this.buttonFF_Click);
            //
            // buttonPos140
            //
            this.buttonPos140.Location = new System.Drawing.Point(466, 131);
            this.buttonPos140.Name = "buttonPos140";
            this.buttonPos140.Size = new System.Drawing.Size(75, 23);
            this.buttonPos140.TabIndex = 6;
            this.buttonPos140.Text = "Pos 1:40";
            this.buttonPos140.UseVisualStyleBackColor = true;
            this.buttonPos140.Click += new System.EventHandler(this.buttonAbsolute_Click);
            //
            // comboBoxDevices
            //
            this.comboBoxDevices.FormattingEnabled = true;
            this.comboBoxDevices.Location = new System.Drawing.Point(194, 69);
            this.comboBoxDevices.Name = "comboBoxDevices";
            this.comboBoxDevices.Size = new System.Drawing.Size(359, 21);
            this.comboBoxDevices.TabIndex = 7;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 76);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Output Device:";
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(573, 189);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxDevices);
            this.Controls.Add(this.buttonPos140);
            this.Controls.Add(this.buttonFF);
            this.Controls.Add(this.btNext);
            this.Controls.Add(this.btStop);
            this.Controls.Add(this.btStart);
            this.Controls.Add(this.tbMusicDir);
            this.Controls.Add(this.btSelectDir);
            this.Name = "Main";
            this.Text = "Bass Mixer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_Close);
            this.Load += new System.EventHandler(this.Main_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
