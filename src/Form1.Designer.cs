namespace RTD2188_UPDATER
{
    partial class Form1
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.button_readFw = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label_ver1 = new System.Windows.Forms.Label();
            this.label_ver2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.button_updateFW = new System.Windows.Forms.Button();
            this.button_selectFw1 = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.button_selectFw2 = new System.Windows.Forms.Button();
            this.label_FwImageName1 = new System.Windows.Forms.Label();
            this.label_done = new System.Windows.Forms.Label();
            this.label_msg = new System.Windows.Forms.Label();
            this.button_dumpFw1 = new System.Windows.Forms.Button();
            this.label_FwImageName2 = new System.Windows.Forms.Label();
            this.label_updateTime = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label_toolVer = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // button_readFw
            // 
            this.button_readFw.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.button_readFw.Location = new System.Drawing.Point(44, 101);
            this.button_readFw.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.button_readFw.Name = "button_readFw";
            this.button_readFw.Size = new System.Drawing.Size(227, 59);
            this.button_readFw.TabIndex = 14;
            this.button_readFw.Text = "Read Version";
            this.button_readFw.UseVisualStyleBackColor = true;
            this.button_readFw.Click += new System.EventHandler(this.button_readFw_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label1.Location = new System.Drawing.Point(37, 13);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(338, 36);
            this.label1.TabIndex = 15;
            this.label1.Text = "RTD2188-1 FW Version:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label2.Location = new System.Drawing.Point(37, 63);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(338, 36);
            this.label2.TabIndex = 16;
            this.label2.Text = "RTD2188-2 FW Version:";
            // 
            // label_ver1
            // 
            this.label_ver1.AutoSize = true;
            this.label_ver1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_ver1.Location = new System.Drawing.Point(414, 13);
            this.label_ver1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label_ver1.Name = "label_ver1";
            this.label_ver1.Size = new System.Drawing.Size(58, 36);
            this.label_ver1.TabIndex = 17;
            this.label_ver1.Text = "NA";
            // 
            // label_ver2
            // 
            this.label_ver2.AutoSize = true;
            this.label_ver2.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_ver2.Location = new System.Drawing.Point(414, 63);
            this.label_ver2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label_ver2.Name = "label_ver2";
            this.label_ver2.Size = new System.Drawing.Size(58, 36);
            this.label_ver2.TabIndex = 18;
            this.label_ver2.Text = "NA";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label3.Location = new System.Drawing.Point(37, 171);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(282, 36);
            this.label3.TabIndex = 19;
            this.label3.Text = "RTD2188-1 FW File:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label4.Location = new System.Drawing.Point(37, 277);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(282, 36);
            this.label4.TabIndex = 20;
            this.label4.Text = "RTD2188-2 FW File:";
            // 
            // button_updateFW
            // 
            this.button_updateFW.Enabled = false;
            this.button_updateFW.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.button_updateFW.Location = new System.Drawing.Point(44, 379);
            this.button_updateFW.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.button_updateFW.Name = "button_updateFW";
            this.button_updateFW.Size = new System.Drawing.Size(176, 56);
            this.button_updateFW.TabIndex = 21;
            this.button_updateFW.Text = "Update";
            this.button_updateFW.UseVisualStyleBackColor = true;
            this.button_updateFW.Click += new System.EventHandler(this.button_updateFW_Click);
            // 
            // button_selectFw1
            // 
            this.button_selectFw1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.button_selectFw1.Location = new System.Drawing.Point(44, 211);
            this.button_selectFw1.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.button_selectFw1.Name = "button_selectFw1";
            this.button_selectFw1.Size = new System.Drawing.Size(176, 53);
            this.button_selectFw1.TabIndex = 22;
            this.button_selectFw1.Text = "FW1...";
            this.button_selectFw1.UseVisualStyleBackColor = true;
            this.button_selectFw1.Click += new System.EventHandler(this.button_selectFw1_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(44, 594);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(418, 53);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 23;
            this.pictureBox1.TabStop = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(44, 542);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.progressBar1.MarqueeAnimationSpeed = 20;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(1128, 41);
            this.progressBar1.Step = 5;
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 24;
            this.progressBar1.Visible = false;
            // 
            // button_selectFw2
            // 
            this.button_selectFw2.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.button_selectFw2.Location = new System.Drawing.Point(44, 318);
            this.button_selectFw2.Margin = new System.Windows.Forms.Padding(6, 6, 6, 6);
            this.button_selectFw2.Name = "button_selectFw2";
            this.button_selectFw2.Size = new System.Drawing.Size(176, 53);
            this.button_selectFw2.TabIndex = 25;
            this.button_selectFw2.Text = "FW2...";
            this.button_selectFw2.UseVisualStyleBackColor = true;
            this.button_selectFw2.Click += new System.EventHandler(this.button_selectFw2_Click);
            // 
            // label_FwImageName1
            // 
            this.label_FwImageName1.AutoSize = true;
            this.label_FwImageName1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_FwImageName1.Location = new System.Drawing.Point(245, 221);
            this.label_FwImageName1.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label_FwImageName1.Name = "label_FwImageName1";
            this.label_FwImageName1.Size = new System.Drawing.Size(70, 36);
            this.label_FwImageName1.TabIndex = 26;
            this.label_FwImageName1.Text = "N/A";
            // 
            // label_done
            // 
            this.label_done.AutoSize = true;
            this.label_done.BackColor = System.Drawing.SystemColors.Control;
            this.label_done.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.label_done.Font = new System.Drawing.Font("Arial Rounded MT Bold", 48F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_done.ForeColor = System.Drawing.Color.Green;
            this.label_done.Location = new System.Drawing.Point(946, 27);
            this.label_done.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label_done.Name = "label_done";
            this.label_done.Size = new System.Drawing.Size(229, 132);
            this.label_done.TabIndex = 27;
            this.label_done.Text = "OK";
            this.label_done.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label_done.Visible = false;
            // 
            // label_msg
            // 
            this.label_msg.AutoSize = true;
            this.label_msg.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_msg.ForeColor = System.Drawing.SystemColors.Highlight;
            this.label_msg.Location = new System.Drawing.Point(51, 473);
            this.label_msg.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label_msg.Name = "label_msg";
            this.label_msg.Size = new System.Drawing.Size(0, 36);
            this.label_msg.TabIndex = 28;
            // 
            // button_dumpFw1
            // 
            this.button_dumpFw1.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.button_dumpFw1.Location = new System.Drawing.Point(716, 601);
            this.button_dumpFw1.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.button_dumpFw1.Name = "button_dumpFw1";
            this.button_dumpFw1.Size = new System.Drawing.Size(136, 56);
            this.button_dumpFw1.TabIndex = 29;
            this.button_dumpFw1.Text = "Dump";
            this.button_dumpFw1.UseVisualStyleBackColor = true;
            this.button_dumpFw1.Visible = false;
            this.button_dumpFw1.Click += new System.EventHandler(this.button_dumpFw1_Click);
            // 
            // label_FwImageName2
            // 
            this.label_FwImageName2.AutoSize = true;
            this.label_FwImageName2.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_FwImageName2.Location = new System.Drawing.Point(245, 328);
            this.label_FwImageName2.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label_FwImageName2.Name = "label_FwImageName2";
            this.label_FwImageName2.Size = new System.Drawing.Size(70, 36);
            this.label_FwImageName2.TabIndex = 30;
            this.label_FwImageName2.Text = "N/A";
            // 
            // label_updateTime
            // 
            this.label_updateTime.AutoSize = true;
            this.label_updateTime.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_updateTime.Location = new System.Drawing.Point(898, 612);
            this.label_updateTime.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label_updateTime.Name = "label_updateTime";
            this.label_updateTime.Size = new System.Drawing.Size(279, 36);
            this.label_updateTime.TabIndex = 31;
            this.label_updateTime.Text = "Update Time: 00:00";
            this.label_updateTime.Visible = false;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label_toolVer
            // 
            this.label_toolVer.AutoSize = true;
            this.label_toolVer.Font = new System.Drawing.Font("Microsoft JhengHei", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_toolVer.Location = new System.Drawing.Point(495, 612);
            this.label_toolVer.Margin = new System.Windows.Forms.Padding(6, 0, 6, 0);
            this.label_toolVer.Name = "label_toolVer";
            this.label_toolVer.Size = new System.Drawing.Size(70, 36);
            this.label_toolVer.TabIndex = 32;
            this.label_toolVer.Text = "N/A";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 21F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1233, 685);
            this.Controls.Add(this.label_toolVer);
            this.Controls.Add(this.label_updateTime);
            this.Controls.Add(this.label_FwImageName2);
            this.Controls.Add(this.button_dumpFw1);
            this.Controls.Add(this.label_msg);
            this.Controls.Add(this.label_done);
            this.Controls.Add(this.label_FwImageName1);
            this.Controls.Add(this.button_selectFw2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.button_selectFw1);
            this.Controls.Add(this.button_updateFW);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label_ver2);
            this.Controls.Add(this.label_ver1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button_readFw);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(6, 4, 6, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "EHDDR9-RTD2188 UPDATER";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button button_readFw;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label_ver1;
        private System.Windows.Forms.Label label_ver2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button button_updateFW;
        private System.Windows.Forms.Button button_selectFw1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button_selectFw2;
        private System.Windows.Forms.Label label_FwImageName1;
        private System.Windows.Forms.Label label_done;
        private System.Windows.Forms.Label label_msg;
        private System.Windows.Forms.Button button_dumpFw1;
        private System.Windows.Forms.Label label_FwImageName2;
        private System.Windows.Forms.Label label_updateTime;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label label_toolVer;
    }
}
