namespace SDK_Demo_Net
{
    partial class MianForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MianForm));
            this.label1 = new System.Windows.Forms.Label();
            this.txtIntegrationTime = new System.Windows.Forms.TextBox();
            this.txtAverageTimes = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnDetect = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.txtNullSpectrum = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.txtSNs = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.btnSignalDetect = new System.Windows.Forms.Button();
            this.btnStopDetect = new System.Windows.Forms.Button();
            this.spectraChart = new AxTeeChart.AxTChart();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spectraChart)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 59);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "积分时间：";
            // 
            // txtIntegrationTime
            // 
            this.txtIntegrationTime.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.txtIntegrationTime.Location = new System.Drawing.Point(91, 56);
            this.txtIntegrationTime.Name = "txtIntegrationTime";
            this.txtIntegrationTime.Size = new System.Drawing.Size(100, 21);
            this.txtIntegrationTime.TabIndex = 2;
            this.txtIntegrationTime.Text = "60";
            // 
            // txtAverageTimes
            // 
            this.txtAverageTimes.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.txtAverageTimes.Location = new System.Drawing.Point(292, 59);
            this.txtAverageTimes.Name = "txtAverageTimes";
            this.txtAverageTimes.Size = new System.Drawing.Size(100, 21);
            this.txtAverageTimes.TabIndex = 4;
            this.txtAverageTimes.Text = "1";
            // 
            // label2
            // 
            this.label2.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(221, 62);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "平均次数：";
            // 
            // btnDetect
            // 
            this.btnDetect.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnDetect.Location = new System.Drawing.Point(570, 56);
            this.btnDetect.Name = "btnDetect";
            this.btnDetect.Size = new System.Drawing.Size(101, 25);
            this.btnDetect.TabIndex = 7;
            this.btnDetect.Text = "连续检测";
            this.btnDetect.UseVisualStyleBackColor = true;
            this.btnDetect.Click += new System.EventHandler(this.btnDetect_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.txtNullSpectrum);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.txtSNs);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.btnSignalDetect);
            this.panel1.Controls.Add(this.btnStopDetect);
            this.panel1.Controls.Add(this.txtIntegrationTime);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.txtAverageTimes);
            this.panel1.Controls.Add(this.btnDetect);
            this.panel1.Location = new System.Drawing.Point(0, 302);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(852, 171);
            this.panel1.TabIndex = 9;
            // 
            // txtNullSpectrum
            // 
            this.txtNullSpectrum.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.txtNullSpectrum.AutoSize = true;
            this.txtNullSpectrum.Location = new System.Drawing.Point(115, 94);
            this.txtNullSpectrum.Name = "txtNullSpectrum";
            this.txtNullSpectrum.Size = new System.Drawing.Size(0, 12);
            this.txtNullSpectrum.TabIndex = 26;
            // 
            // label4
            // 
            this.label4.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 94);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(89, 12);
            this.label4.TabIndex = 25;
            this.label4.Text = "获取光谱失败：";
            // 
            // txtSNs
            // 
            this.txtSNs.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.txtSNs.AutoSize = true;
            this.txtSNs.Location = new System.Drawing.Point(79, 19);
            this.txtSNs.Name = "txtSNs";
            this.txtSNs.Size = new System.Drawing.Size(0, 12);
            this.txtSNs.TabIndex = 24;
            // 
            // label3
            // 
            this.label3.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(20, 19);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 12);
            this.label3.TabIndex = 23;
            this.label3.Text = "设备SN：";
            // 
            // btnSignalDetect
            // 
            this.btnSignalDetect.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnSignalDetect.Location = new System.Drawing.Point(438, 55);
            this.btnSignalDetect.Name = "btnSignalDetect";
            this.btnSignalDetect.Size = new System.Drawing.Size(101, 27);
            this.btnSignalDetect.TabIndex = 22;
            this.btnSignalDetect.Text = "单次检测";
            this.btnSignalDetect.UseVisualStyleBackColor = true;
            this.btnSignalDetect.Click += new System.EventHandler(this.btnSignalDetect_Click);
            // 
            // btnStopDetect
            // 
            this.btnStopDetect.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnStopDetect.Location = new System.Drawing.Point(706, 56);
            this.btnStopDetect.Name = "btnStopDetect";
            this.btnStopDetect.Size = new System.Drawing.Size(101, 25);
            this.btnStopDetect.TabIndex = 14;
            this.btnStopDetect.Text = "停止";
            this.btnStopDetect.UseVisualStyleBackColor = true;
            this.btnStopDetect.Click += new System.EventHandler(this.btnStopDetect_Click);
            // 
            // spectraChart
            // 
            this.spectraChart.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.spectraChart.Enabled = true;
            this.spectraChart.Location = new System.Drawing.Point(0, 2);
            this.spectraChart.Name = "spectraChart";
            this.spectraChart.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("spectraChart.OcxState")));
            this.spectraChart.Size = new System.Drawing.Size(852, 295);
            this.spectraChart.TabIndex = 233;
            // 
            // MianForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(853, 476);
            this.Controls.Add(this.spectraChart);
            this.Controls.Add(this.panel1);
            this.Name = "MianForm";
            this.Text = "Terra Demo";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spectraChart)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtIntegrationTime;
        private System.Windows.Forms.TextBox txtAverageTimes;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnDetect;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnStopDetect;
        private System.Windows.Forms.Button btnSignalDetect;
        private AxTeeChart.AxTChart spectraChart;
        private System.Windows.Forms.Label txtSNs;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label txtNullSpectrum;
        private System.Windows.Forms.Label label4;
    }
}
