namespace usb_loader_host
{
    partial class FormLoader
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.DownLoad = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.btn_app = new System.Windows.Forms.Button();
            this.PacketCounter = new System.Windows.Forms.TextBox();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.btn_boot = new System.Windows.Forms.Button();
            this.lb_verson = new System.Windows.Forms.Label();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(11, 63);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(2);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(461, 30);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 0;
            // 
            // DownLoad
            // 
            this.DownLoad.Enabled = false;
            this.DownLoad.Location = new System.Drawing.Point(401, 14);
            this.DownLoad.Margin = new System.Windows.Forms.Padding(2);
            this.DownLoad.Name = "DownLoad";
            this.DownLoad.Size = new System.Drawing.Size(71, 26);
            this.DownLoad.TabIndex = 2;
            this.DownLoad.Text = "Update";
            this.DownLoad.UseVisualStyleBackColor = true;
            this.DownLoad.Click += new System.EventHandler(this.DownLoad_Click);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(11, 18);
            this.textBox1.Margin = new System.Windows.Forms.Padding(2);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(233, 21);
            this.textBox1.TabIndex = 5;
            // 
            // btn_app
            // 
            this.btn_app.Location = new System.Drawing.Point(27, 97);
            this.btn_app.Margin = new System.Windows.Forms.Padding(2);
            this.btn_app.Name = "btn_app";
            this.btn_app.Size = new System.Drawing.Size(93, 26);
            this.btn_app.TabIndex = 6;
            this.btn_app.Text = "Load App File";
            this.btn_app.UseVisualStyleBackColor = true;
            this.btn_app.Visible = false;
            this.btn_app.Click += new System.EventHandler(this.btn_app_Click);
            // 
            // PacketCounter
            // 
            this.PacketCounter.Location = new System.Drawing.Point(266, 18);
            this.PacketCounter.Margin = new System.Windows.Forms.Padding(2);
            this.PacketCounter.Name = "PacketCounter";
            this.PacketCounter.Size = new System.Drawing.Size(115, 21);
            this.PacketCounter.TabIndex = 7;
            // 
            // timer1
            // 
            this.timer1.Interval = 12;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // btn_boot
            // 
            this.btn_boot.Location = new System.Drawing.Point(342, 97);
            this.btn_boot.Margin = new System.Windows.Forms.Padding(2);
            this.btn_boot.Name = "btn_boot";
            this.btn_boot.Size = new System.Drawing.Size(118, 26);
            this.btn_boot.TabIndex = 8;
            this.btn_boot.Text = "Load Boot file";
            this.btn_boot.UseVisualStyleBackColor = true;
            this.btn_boot.Visible = false;
            this.btn_boot.Click += new System.EventHandler(this.btn_boot_Click);
            // 
            // lb_verson
            // 
            this.lb_verson.AutoSize = true;
            this.lb_verson.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.lb_verson.Location = new System.Drawing.Point(22, 95);
            this.lb_verson.Name = "lb_verson";
            this.lb_verson.Size = new System.Drawing.Size(0, 12);
            this.lb_verson.TabIndex = 9;
            // 
            // timer2
            // 
            this.timer2.Interval = 5;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // FormLoader
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(490, 148);
            this.Controls.Add(this.lb_verson);
            this.Controls.Add(this.btn_boot);
            this.Controls.Add(this.PacketCounter);
            this.Controls.Add(this.btn_app);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.DownLoad);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(500, 500);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(500, 180);
            this.Name = "FormLoader";
            this.Text = "V-CHARGE 400 DUO(V1.02)";
            this.Shown += new System.EventHandler(this.FormLoader_Shown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FormLoader_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button DownLoad;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button btn_app;
        private System.Windows.Forms.TextBox PacketCounter;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button btn_boot;
        private System.Windows.Forms.Label lb_verson;
        private System.Windows.Forms.Timer timer2;
    }
}
