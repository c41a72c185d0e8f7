namespace CounterExplorer
{
    partial class PlotForm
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
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.btnReadData = new System.Windows.Forms.Button();
            this.cbSns = new System.Windows.Forms.ComboBox();
            this.cbHour = new System.Windows.Forms.CheckBox();
            this.cbDay = new System.Windows.Forms.CheckBox();
            this.cbMonth = new System.Windows.Forms.CheckBox();
            this.gbArchive = new System.Windows.Forms.GroupBox();
            this.btnDeleteData = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cbMarkerEnable = new System.Windows.Forms.CheckBox();
            this.gbArchive.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel.AutoScroll = true;
            this.flowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel.BackColor = System.Drawing.SystemColors.Control;
            this.flowLayoutPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.flowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel.Location = new System.Drawing.Point(1, 61);
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            this.flowLayoutPanel.Size = new System.Drawing.Size(667, 497);
            this.flowLayoutPanel.TabIndex = 5;
            this.flowLayoutPanel.WrapContents = false;
            this.flowLayoutPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.flowLayoutPanel_Paint);
            // 
            // btnReadData
            // 
            this.btnReadData.AutoSize = true;
            this.btnReadData.Location = new System.Drawing.Point(109, 19);
            this.btnReadData.Name = "btnReadData";
            this.btnReadData.Size = new System.Drawing.Size(72, 24);
            this.btnReadData.TabIndex = 25;
            this.btnReadData.Text = "Обновить";
            this.btnReadData.UseVisualStyleBackColor = true;
            this.btnReadData.Click += new System.EventHandler(this.btnReadData_Click_1);
            // 
            // cbSns
            // 
            this.cbSns.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.cbSns.Location = new System.Drawing.Point(8, 21);
            this.cbSns.Name = "cbSns";
            this.cbSns.Size = new System.Drawing.Size(95, 22);
            this.cbSns.TabIndex = 23;
            this.cbSns.SelectedIndexChanged += new System.EventHandler(this.cbSns_SelectedIndexChanged);
            // 
            // cbHour
            // 
            this.cbHour.AutoSize = true;
            this.cbHour.Location = new System.Drawing.Point(6, 23);
            this.cbHour.Name = "cbHour";
            this.cbHour.Size = new System.Drawing.Size(78, 18);
            this.cbHour.TabIndex = 26;
            this.cbHour.Text = "Часового";
            this.cbHour.UseVisualStyleBackColor = true;
            // 
            // cbDay
            // 
            this.cbDay.AutoSize = true;
            this.cbDay.Location = new System.Drawing.Point(90, 23);
            this.cbDay.Name = "cbDay";
            this.cbDay.Size = new System.Drawing.Size(85, 18);
            this.cbDay.TabIndex = 27;
            this.cbDay.Text = "Суточного";
            this.cbDay.UseVisualStyleBackColor = true;
            // 
            // cbMonth
            // 
            this.cbMonth.AutoSize = true;
            this.cbMonth.Location = new System.Drawing.Point(181, 23);
            this.cbMonth.Name = "cbMonth";
            this.cbMonth.Size = new System.Drawing.Size(88, 18);
            this.cbMonth.TabIndex = 28;
            this.cbMonth.Text = "Месячного";
            this.cbMonth.UseVisualStyleBackColor = true;
            // 
            // gbArchive
            // 
            this.gbArchive.Controls.Add(this.btnDeleteData);
            this.gbArchive.Controls.Add(this.cbMonth);
            this.gbArchive.Controls.Add(this.cbHour);
            this.gbArchive.Controls.Add(this.cbDay);
            this.gbArchive.Location = new System.Drawing.Point(206, 3);
            this.gbArchive.Name = "gbArchive";
            this.gbArchive.Size = new System.Drawing.Size(357, 51);
            this.gbArchive.TabIndex = 29;
            this.gbArchive.TabStop = false;
            this.gbArchive.Text = "Данные архива";
            // 
            // btnDeleteData
            // 
            this.btnDeleteData.AutoSize = true;
            this.btnDeleteData.Location = new System.Drawing.Point(275, 19);
            this.btnDeleteData.Name = "btnDeleteData";
            this.btnDeleteData.Size = new System.Drawing.Size(72, 24);
            this.btnDeleteData.TabIndex = 29;
            this.btnDeleteData.Text = "Удалить";
            this.btnDeleteData.UseVisualStyleBackColor = true;
            this.btnDeleteData.Click += new System.EventHandler(this.btnDeleteData_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnReadData);
            this.groupBox1.Controls.Add(this.cbSns);
            this.groupBox1.Location = new System.Drawing.Point(3, 3);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(197, 51);
            this.groupBox1.TabIndex = 30;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Прибор учета";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.groupBox1);
            this.flowLayoutPanel1.Controls.Add(this.gbArchive);
            this.flowLayoutPanel1.Controls.Add(this.groupBox2);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(1, 1);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(664, 56);
            this.flowLayoutPanel1.TabIndex = 31;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cbMarkerEnable);
            this.groupBox2.Location = new System.Drawing.Point(569, 3);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(87, 51);
            this.groupBox2.TabIndex = 32;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Графики";
            // 
            // cbMarkerEnable
            // 
            this.cbMarkerEnable.AutoSize = true;
            this.cbMarkerEnable.Location = new System.Drawing.Point(6, 23);
            this.cbMarkerEnable.Name = "cbMarkerEnable";
            this.cbMarkerEnable.Size = new System.Drawing.Size(76, 18);
            this.cbMarkerEnable.TabIndex = 29;
            this.cbMarkerEnable.Text = "Маркеры";
            this.cbMarkerEnable.UseVisualStyleBackColor = true;
            this.cbMarkerEnable.CheckedChanged += new System.EventHandler(this.cbMarkerEnable_CheckedChanged);
            // 
            // PlotForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(670, 561);
            this.Controls.Add(this.flowLayoutPanel1);
            this.Controls.Add(this.flowLayoutPanel);
            this.Font = new System.Drawing.Font("Tahoma", 9F);
            this.MinimumSize = new System.Drawing.Size(600, 600);
            this.Name = "PlotForm";
            this.Text = "Графики";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PlotForm_FormClosing);
            this.ResizeEnd += new System.EventHandler(this.PlotForm_ResizeEnd);
            this.gbArchive.ResumeLayout(false);
            this.gbArchive.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel;
        private System.Windows.Forms.ComboBox cbSns;
        private System.Windows.Forms.Button btnReadData;
        private System.Windows.Forms.GroupBox gbArchive;
        private System.Windows.Forms.CheckBox cbMonth;
        private System.Windows.Forms.CheckBox cbHour;
        private System.Windows.Forms.CheckBox cbDay;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox cbMarkerEnable;
        private System.Windows.Forms.Button btnDeleteData;
    }
}
