namespace GarvaRen
{
    partial class frmBelmeRixService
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lblConnectionStatus = new System.Windows.Forms.Label();
            this.lblClientID = new System.Windows.Forms.Label();
            this.lblEndpoint = new System.Windows.Forms.Label();
            this.lblCurrentIP = new System.Windows.Forms.Label();
            this.lblQuickMar = new System.Windows.Forms.Label();
            this.lblYardi = new System.Windows.Forms.Label();
            this.lblAutomationParata = new System.Windows.Forms.Label();
            this.lblNexiptel = new System.Windows.Forms.Label();
            this.lblVividParata = new System.Windows.Forms.Label();
            this.lblScriptProParata = new System.Windows.Forms.Label();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.btnHide = new System.Windows.Forms.Button();
            this.ntBelmeRixService = new System.Windows.Forms.NotifyIcon(this.components);
            this.timer_QuickMar = new System.Windows.Forms.Timer(this.components);
            this.timer_DrugPriceUpdate = new System.Windows.Forms.Timer(this.components);
            this.timer_Automation_Parata = new System.Windows.Forms.Timer(this.components);
            this.timer_Nexiptel = new System.Windows.Forms.Timer(this.components);
            this.timer_Vivid_Parata = new System.Windows.Forms.Timer(this.components);
            this.timer_ScriptPro_Parata = new System.Windows.Forms.Timer(this.components);
            this.timer_ElderMark = new System.Windows.Forms.Timer(this.components);
            this.timer_Yardi = new System.Windows.Forms.Timer(this.components);
            this.timer_IVR = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblConnectionStatus
            // 
            this.lblConnectionStatus.AutoSize = true;
            this.lblConnectionStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.lblConnectionStatus.Location = new System.Drawing.Point(12, 12);
            this.lblConnectionStatus.Name = "lblConnectionStatus";
            this.lblConnectionStatus.Text = "Disconnected";
            // 
            // lblClientID
            // 
            this.lblClientID.AutoSize = true;
            this.lblClientID.Location = new System.Drawing.Point(12, 42);
            this.lblClientID.Name = "lblClientID";
            this.lblClientID.Text = "NCPDP";
            // 
            // lblEndpoint
            // 
            this.lblEndpoint.AutoSize = true;
            this.lblEndpoint.Location = new System.Drawing.Point(12, 64);
            this.lblEndpoint.Name = "lblEndpoint";
            this.lblEndpoint.Text = "Endpoint";
            // 
            // lblCurrentIP
            // 
            this.lblCurrentIP.AutoSize = true;
            this.lblCurrentIP.Location = new System.Drawing.Point(12, 86);
            this.lblCurrentIP.Name = "lblCurrentIP";
            this.lblCurrentIP.Text = "Current IP :";
            // 
            // lblQuickMar
            // 
            this.lblQuickMar.AutoSize = true;
            this.lblQuickMar.Location = new System.Drawing.Point(12, 116);
            this.lblQuickMar.Name = "lblQuickMar";
            this.lblQuickMar.Text = "QuickMar :";
            // 
            // lblYardi
            // 
            this.lblYardi.AutoSize = true;
            this.lblYardi.Location = new System.Drawing.Point(12, 138);
            this.lblYardi.Name = "lblYardi";
            this.lblYardi.Text = "Yardi :";
            // 
            // lblAutomationParata
            // 
            this.lblAutomationParata.AutoSize = true;
            this.lblAutomationParata.Location = new System.Drawing.Point(12, 160);
            this.lblAutomationParata.Name = "lblAutomationParata";
            this.lblAutomationParata.Text = "Automation :";
            // 
            // lblNexiptel
            // 
            this.lblNexiptel.AutoSize = true;
            this.lblNexiptel.Location = new System.Drawing.Point(12, 182);
            this.lblNexiptel.Name = "lblNexiptel";
            this.lblNexiptel.Text = "Nexiptel :";
            // 
            // lblVividParata
            // 
            this.lblVividParata.AutoSize = true;
            this.lblVividParata.Location = new System.Drawing.Point(12, 204);
            this.lblVividParata.Name = "lblVividParata";
            this.lblVividParata.Text = "Vivid :";
            // 
            // lblScriptProParata
            // 
            this.lblScriptProParata.AutoSize = true;
            this.lblScriptProParata.Location = new System.Drawing.Point(12, 226);
            this.lblScriptProParata.Name = "lblScriptProParata";
            this.lblScriptProParata.Text = "ScriptPro :";
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new System.Drawing.Point(12, 260);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(100, 28);
            this.btnConnect.Text = "Connect";
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.Enabled = false;
            this.btnDisconnect.Location = new System.Drawing.Point(124, 260);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(100, 28);
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // btnHide
            // 
            this.btnHide.Location = new System.Drawing.Point(236, 260);
            this.btnHide.Name = "btnHide";
            this.btnHide.Size = new System.Drawing.Size(100, 28);
            this.btnHide.Text = "Hide";
            this.btnHide.Click += new System.EventHandler(this.btnHide_Click);
            // 
            // ntBelmeRixService
            // 
            this.ntBelmeRixService.Icon = System.Drawing.SystemIcons.Application;
            this.ntBelmeRixService.Text = "Smart Connect (BelmeRix)";
            this.ntBelmeRixService.Visible = true;
            // 
            // timers: the listeners' timers are enabled by the Load handler from the settings
            // 
            this.timer_QuickMar.Interval = 5000;
            this.timer_QuickMar.Tick += new System.EventHandler(this.timer_QuickMar_Tick);
            this.timer_DrugPriceUpdate.Interval = 1200000;
            this.timer_DrugPriceUpdate.Tick += new System.EventHandler(this.timer_DrugPriceUpdate_Tick);
            this.timer_Automation_Parata.Interval = 5000;
            this.timer_Automation_Parata.Tick += new System.EventHandler(this.timer_Automation_Parata_Tick);
            this.timer_Nexiptel.Interval = 5000;
            this.timer_Nexiptel.Tick += new System.EventHandler(this.timer_Nexiptel_Tick);
            this.timer_Vivid_Parata.Interval = 5000;
            this.timer_Vivid_Parata.Tick += new System.EventHandler(this.timer_Vivid_Parata_Tick);
            this.timer_ScriptPro_Parata.Interval = 5000;
            this.timer_ScriptPro_Parata.Tick += new System.EventHandler(this.timer_ScriptPro_Parata_Tick);
            this.timer_ElderMark.Interval = 5000;
            this.timer_ElderMark.Tick += new System.EventHandler(this.timer_ElderMark_Tick);
            this.timer_Yardi.Interval = 5000;
            this.timer_Yardi.Tick += new System.EventHandler(this.timer_Yardi_Tick);
            this.timer_IVR.Interval = 5000;
            this.timer_IVR.Tick += new System.EventHandler(this.timer_IVR_Tick);
            // 
            // frmBelmeRixService
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 300);
            this.Controls.Add(this.lblConnectionStatus);
            this.Controls.Add(this.lblClientID);
            this.Controls.Add(this.lblEndpoint);
            this.Controls.Add(this.lblCurrentIP);
            this.Controls.Add(this.lblQuickMar);
            this.Controls.Add(this.lblYardi);
            this.Controls.Add(this.lblAutomationParata);
            this.Controls.Add(this.lblNexiptel);
            this.Controls.Add(this.lblVividParata);
            this.Controls.Add(this.lblScriptProParata);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnDisconnect);
            this.Controls.Add(this.btnHide);
            this.Name = "frmBelmeRixService";
            this.Text = "Smart Connect (BelmeRix)";
            this.Load += new System.EventHandler(this.frmBelmeRixService_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblConnectionStatus;
        private System.Windows.Forms.Label lblQuickMar;
        private System.Windows.Forms.Label lblClientID;
        private System.Windows.Forms.Label lblEndpoint;
        private System.Windows.Forms.Label lblYardi;
        private System.Windows.Forms.Label lblCurrentIP;
        private System.Windows.Forms.Label lblAutomationParata;
        private System.Windows.Forms.Label lblNexiptel;
        private System.Windows.Forms.Label lblVividParata;
        private System.Windows.Forms.Label lblScriptProParata;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnDisconnect;
        private System.Windows.Forms.Button btnHide;
        private System.Windows.Forms.NotifyIcon ntBelmeRixService;
        private System.Windows.Forms.Timer timer_QuickMar;
        private System.Windows.Forms.Timer timer_DrugPriceUpdate;
        private System.Windows.Forms.Timer timer_Automation_Parata;
        private System.Windows.Forms.Timer timer_Nexiptel;
        private System.Windows.Forms.Timer timer_Vivid_Parata;
        private System.Windows.Forms.Timer timer_ScriptPro_Parata;
        private System.Windows.Forms.Timer timer_ElderMark;
        private System.Windows.Forms.Timer timer_Yardi;
        private System.Windows.Forms.Timer timer_IVR;
    }
}
