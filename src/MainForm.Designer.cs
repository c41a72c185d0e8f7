namespace CounterExplorer
{
    partial class MainForm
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
            this.pnlTop = new System.Windows.Forms.FlowLayoutPanel();
            this.btnMedia = new System.Windows.Forms.Button();
            this.lblAddress = new System.Windows.Forms.Label();
            this.nudAddress = new System.Windows.Forms.NumericUpDown();
            this.btnPlots = new System.Windows.Forms.Button();
            this.btnCheckSign = new System.Windows.Forms.Button();
            this.btnSavePdf = new System.Windows.Forms.Button();
            this.btnBreak = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tpState = new System.Windows.Forms.TabPage();
            this.tpParams = new System.Windows.Forms.TabPage();
            this.tpAdditional = new System.Windows.Forms.TabPage();
            this.tpReport = new System.Windows.Forms.TabPage();
            this.tvCurrentState = new System.Windows.Forms.TreeView();
            this.pnlParams = new System.Windows.Forms.Panel();
            this.pnlParamsBottom = new System.Windows.Forms.FlowLayoutPanel();
            this.lblPassword = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.cbProtectAddress = new System.Windows.Forms.CheckBox();
            this.cbCurrentTime = new System.Windows.Forms.CheckBox();
            this.btnReadParams = new System.Windows.Forms.Button();
            this.btnWriteParams = new System.Windows.Forms.Button();
            this.gbPassword = new System.Windows.Forms.GroupBox();
            this.lblCurrentPassword = new System.Windows.Forms.Label();
            this.tbCurrentPassword = new System.Windows.Forms.TextBox();
            this.lblNewPassword = new System.Windows.Forms.Label();
            this.tbNewPassword = new System.Windows.Forms.TextBox();
            this.btnSetPassword = new System.Windows.Forms.Button();
            this.gbRestore = new System.Windows.Forms.GroupBox();
            this.btnReadRequest = new System.Windows.Forms.Button();
            this.tbRequestCode = new System.Windows.Forms.TextBox();
            this.lblRestoreCode = new System.Windows.Forms.Label();
            this.tbRestoreCode = new System.Windows.Forms.TextBox();
            this.btnRestorePassword = new System.Windows.Forms.Button();
            this.gbBattery = new System.Windows.Forms.GroupBox();
            this.btnResetBattery = new System.Windows.Forms.Button();
            this.btnResetBatteryDisconnect = new System.Windows.Forms.Button();
            this.gbLicense = new System.Windows.Forms.GroupBox();
            this.tbLicCode = new System.Windows.Forms.TextBox();
            this.btnSendLic = new System.Windows.Forms.Button();
            this.lblLicResult = new System.Windows.Forms.Label();
            this.lblReportMode = new System.Windows.Forms.Label();
            this.cbReportMode = new System.Windows.Forms.ComboBox();
            this.lblMonth = new System.Windows.Forms.Label();
            this.cbMonth = new System.Windows.Forms.ComboBox();
            this.lblDate1 = new System.Windows.Forms.Label();
            this.dtpDate1 = new System.Windows.Forms.DateTimePicker();
            this.lblDate2 = new System.Windows.Forms.Label();
            this.dtpDate2 = new System.Windows.Forms.DateTimePicker();
            this.lblActionsMode = new System.Windows.Forms.Label();
            this.cbActionsMode = new System.Windows.Forms.ComboBox();
            this.lblTimeMode = new System.Windows.Forms.Label();
            this.cbTimeMode = new System.Windows.Forms.ComboBox();
            this.lblPostavshik = new System.Windows.Forms.Label();
            this.cbPostavshik = new System.Windows.Forms.ComboBox();
            this.lblPotrebitel = new System.Windows.Forms.Label();
            this.cbPotrebitel = new System.Windows.Forms.ComboBox();
            this.lblLocation = new System.Windows.Forms.Label();
            this.cbLocation = new System.Windows.Forms.ComboBox();
            this.btnMakeReport = new System.Windows.Forms.Button();
            this.btnBreakReport = new System.Windows.Forms.Button();
            this.lbStatus = new System.Windows.Forms.ListBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.tsslStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.tspbProgress = new System.Windows.Forms.ToolStripProgressBar();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Height = 34;
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.TabIndex = 0;
            this.pnlTop.Controls.Add(this.btnMedia);
            this.pnlTop.Controls.Add(this.lblAddress);
            this.pnlTop.Controls.Add(this.nudAddress);
            this.pnlTop.Controls.Add(this.btnPlots);
            this.pnlTop.Controls.Add(this.btnCheckSign);
            this.pnlTop.Controls.Add(this.btnSavePdf);
            this.pnlTop.Controls.Add(this.btnBreak);
            // 
            // btnMedia
            // 
            this.btnMedia.Text = "Настройки связи";
            this.btnMedia.AutoSize = true;
            this.btnMedia.Name = "btnMedia";
            this.btnMedia.TabIndex = 1;
            this.btnMedia.Click += new System.EventHandler(this.btnMedia_Click);
            // 
            // lblAddress
            // 
            this.lblAddress.Text = "Адрес Modbus";
            this.lblAddress.AutoSize = true;
            this.lblAddress.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.lblAddress.Name = "lblAddress";
            this.lblAddress.TabIndex = 2;
            // 
            // nudAddress
            // 
            this.nudAddress.Maximum = 247;
            this.nudAddress.Width = 50;
            this.nudAddress.Name = "nudAddress";
            this.nudAddress.TabIndex = 3;
            // 
            // btnPlots
            // 
            this.btnPlots.Text = "Графики";
            this.btnPlots.AutoSize = true;
            this.btnPlots.Name = "btnPlots";
            this.btnPlots.TabIndex = 4;
            this.btnPlots.Click += new System.EventHandler(this.btnPlots_Click);
            // 
            // btnCheckSign
            // 
            this.btnCheckSign.Text = "Проверить подпись";
            this.btnCheckSign.AutoSize = true;
            this.btnCheckSign.Name = "btnCheckSign";
            this.btnCheckSign.TabIndex = 5;
            this.btnCheckSign.Click += new System.EventHandler(this.btnCheckSign_Click);
            // 
            // btnSavePdf
            // 
            this.btnSavePdf.Text = "Сохранить PDF";
            this.btnSavePdf.AutoSize = true;
            this.btnSavePdf.Name = "btnSavePdf";
            this.btnSavePdf.TabIndex = 6;
            this.btnSavePdf.Click += new System.EventHandler(this.btnSavePdf_Click);
            // 
            // btnBreak
            // 
            this.btnBreak.Text = "Прервать";
            this.btnBreak.AutoSize = true;
            this.btnBreak.Name = "btnBreak";
            this.btnBreak.TabIndex = 7;
            this.btnBreak.Click += new System.EventHandler(this.btnBreak_Click);
            // 
            // tabControl
            // 
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Name = "tabControl";
            this.tabControl.TabIndex = 8;
            this.tabControl.Controls.Add(this.tpState);
            this.tabControl.Controls.Add(this.tpParams);
            this.tabControl.Controls.Add(this.tpAdditional);
            this.tabControl.Controls.Add(this.tpReport);
            // 
            // tpState
            // 
            this.tpState.Text = "Текущее состояние";
            this.tpState.Name = "tpState";
            this.tpState.Controls.Add(this.tvCurrentState);
            // 
            // tpParams
            // 
            this.tpParams.Text = "Параметры";
            this.tpParams.Name = "tpParams";
            this.tpParams.Controls.Add(this.pnlParams);
            this.tpParams.Controls.Add(this.pnlParamsBottom);
            // 
            // tpAdditional
            // 
            this.tpAdditional.Text = "Дополнительно";
            this.tpAdditional.Name = "tpAdditional";
            this.tpAdditional.Controls.Add(this.gbPassword);
            this.tpAdditional.Controls.Add(this.gbRestore);
            this.tpAdditional.Controls.Add(this.gbBattery);
            this.tpAdditional.Controls.Add(this.gbLicense);
            // 
            // tpReport
            // 
            this.tpReport.Text = "Отчет";
            this.tpReport.Name = "tpReport";
            this.tpReport.Controls.Add(this.lblReportMode);
            this.tpReport.Controls.Add(this.cbReportMode);
            this.tpReport.Controls.Add(this.lblMonth);
            this.tpReport.Controls.Add(this.cbMonth);
            this.tpReport.Controls.Add(this.lblDate1);
            this.tpReport.Controls.Add(this.dtpDate1);
            this.tpReport.Controls.Add(this.lblDate2);
            this.tpReport.Controls.Add(this.dtpDate2);
            this.tpReport.Controls.Add(this.lblActionsMode);
            this.tpReport.Controls.Add(this.cbActionsMode);
            this.tpReport.Controls.Add(this.lblTimeMode);
            this.tpReport.Controls.Add(this.cbTimeMode);
            this.tpReport.Controls.Add(this.lblPostavshik);
            this.tpReport.Controls.Add(this.cbPostavshik);
            this.tpReport.Controls.Add(this.lblPotrebitel);
            this.tpReport.Controls.Add(this.cbPotrebitel);
            this.tpReport.Controls.Add(this.lblLocation);
            this.tpReport.Controls.Add(this.cbLocation);
            this.tpReport.Controls.Add(this.btnMakeReport);
            this.tpReport.Controls.Add(this.btnBreakReport);
            // 
            // tvCurrentState
            // 
            this.tvCurrentState.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvCurrentState.Name = "tvCurrentState";
            this.tvCurrentState.TabIndex = 9;
            // 
            // pnlParams
            // 
            this.pnlParams.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlParams.AutoScroll = true;
            this.pnlParams.Name = "pnlParams";
            this.pnlParams.TabIndex = 10;
            // 
            // pnlParamsBottom
            // 
            this.pnlParamsBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlParamsBottom.Height = 34;
            this.pnlParamsBottom.Name = "pnlParamsBottom";
            this.pnlParamsBottom.TabIndex = 11;
            this.pnlParamsBottom.Controls.Add(this.lblPassword);
            this.pnlParamsBottom.Controls.Add(this.tbPassword);
            this.pnlParamsBottom.Controls.Add(this.cbProtectAddress);
            this.pnlParamsBottom.Controls.Add(this.cbCurrentTime);
            this.pnlParamsBottom.Controls.Add(this.btnReadParams);
            this.pnlParamsBottom.Controls.Add(this.btnWriteParams);
            // 
            // lblPassword
            // 
            this.lblPassword.Text = "Пароль";
            this.lblPassword.AutoSize = true;
            this.lblPassword.Margin = new System.Windows.Forms.Padding(3, 9, 3, 0);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.TabIndex = 12;
            // 
            // tbPassword
            // 
            this.tbPassword.Width = 100;
            this.tbPassword.UseSystemPasswordChar = true;
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.TabIndex = 13;
            // 
            // cbProtectAddress
            // 
            this.cbProtectAddress.Text = "Защитить адрес Modbus";
            this.cbProtectAddress.AutoSize = true;
            this.cbProtectAddress.Name = "cbProtectAddress";
            this.cbProtectAddress.TabIndex = 14;
            // 
            // cbCurrentTime
            // 
            this.cbCurrentTime.Text = "Текущее время ПК";
            this.cbCurrentTime.AutoSize = true;
            this.cbCurrentTime.Name = "cbCurrentTime";
            this.cbCurrentTime.TabIndex = 15;
            // 
            // btnReadParams
            // 
            this.btnReadParams.Text = "Прочитать";
            this.btnReadParams.AutoSize = true;
            this.btnReadParams.Name = "btnReadParams";
            this.btnReadParams.TabIndex = 16;
            this.btnReadParams.Click += new System.EventHandler(this.btnReadParams_Click);
            // 
            // btnWriteParams
            // 
            this.btnWriteParams.Text = "Записать";
            this.btnWriteParams.AutoSize = true;
            this.btnWriteParams.Name = "btnWriteParams";
            this.btnWriteParams.TabIndex = 17;
            this.btnWriteParams.Click += new System.EventHandler(this.btnWriteParams_Click);
            // 
            // gbPassword
            // 
            this.gbPassword.Text = "Смена пароля";
            this.gbPassword.Location = new System.Drawing.Point(8, 8);
            this.gbPassword.Size = new System.Drawing.Size(560, 110);
            this.gbPassword.Name = "gbPassword";
            this.gbPassword.TabIndex = 18;
            this.gbPassword.Controls.Add(this.lblCurrentPassword);
            this.gbPassword.Controls.Add(this.tbCurrentPassword);
            this.gbPassword.Controls.Add(this.lblNewPassword);
            this.gbPassword.Controls.Add(this.tbNewPassword);
            this.gbPassword.Controls.Add(this.btnSetPassword);
            // 
            // lblCurrentPassword
            // 
            this.lblCurrentPassword.Text = "Текущий пароль";
            this.lblCurrentPassword.Location = new System.Drawing.Point(10, 25);
            this.lblCurrentPassword.AutoSize = true;
            this.lblCurrentPassword.Name = "lblCurrentPassword";
            this.lblCurrentPassword.TabIndex = 19;
            // 
            // tbCurrentPassword
            // 
            this.tbCurrentPassword.Location = new System.Drawing.Point(150, 22);
            this.tbCurrentPassword.Width = 150;
            this.tbCurrentPassword.UseSystemPasswordChar = true;
            this.tbCurrentPassword.Name = "tbCurrentPassword";
            this.tbCurrentPassword.TabIndex = 20;
            // 
            // lblNewPassword
            // 
            this.lblNewPassword.Text = "Новый пароль";
            this.lblNewPassword.Location = new System.Drawing.Point(10, 53);
            this.lblNewPassword.AutoSize = true;
            this.lblNewPassword.Name = "lblNewPassword";
            this.lblNewPassword.TabIndex = 21;
            // 
            // tbNewPassword
            // 
            this.tbNewPassword.Location = new System.Drawing.Point(150, 50);
            this.tbNewPassword.Width = 150;
            this.tbNewPassword.UseSystemPasswordChar = true;
            this.tbNewPassword.Name = "tbNewPassword";
            this.tbNewPassword.TabIndex = 22;
            // 
            // btnSetPassword
            // 
            this.btnSetPassword.Text = "Изменить пароль";
            this.btnSetPassword.Location = new System.Drawing.Point(150, 77);
            this.btnSetPassword.AutoSize = true;
            this.btnSetPassword.Name = "btnSetPassword";
            this.btnSetPassword.TabIndex = 23;
            this.btnSetPassword.Click += new System.EventHandler(this.btnSetPassword_Click);
            // 
            // gbRestore
            // 
            this.gbRestore.Text = "Восстановление пароля";
            this.gbRestore.Location = new System.Drawing.Point(8, 124);
            this.gbRestore.Size = new System.Drawing.Size(560, 90);
            this.gbRestore.Name = "gbRestore";
            this.gbRestore.TabIndex = 24;
            this.gbRestore.Controls.Add(this.btnReadRequest);
            this.gbRestore.Controls.Add(this.tbRequestCode);
            this.gbRestore.Controls.Add(this.lblRestoreCode);
            this.gbRestore.Controls.Add(this.tbRestoreCode);
            this.gbRestore.Controls.Add(this.btnRestorePassword);
            // 
            // btnReadRequest
            // 
            this.btnReadRequest.Text = "Код запроса";
            this.btnReadRequest.Location = new System.Drawing.Point(10, 20);
            this.btnReadRequest.AutoSize = true;
            this.btnReadRequest.Name = "btnReadRequest";
            this.btnReadRequest.TabIndex = 25;
            this.btnReadRequest.Click += new System.EventHandler(this.btnReadRequest_Click);
            // 
            // tbRequestCode
            // 
            this.tbRequestCode.Location = new System.Drawing.Point(150, 22);
            this.tbRequestCode.Width = 200;
            this.tbRequestCode.ReadOnly = true;
            this.tbRequestCode.Name = "tbRequestCode";
            this.tbRequestCode.TabIndex = 26;
            // 
            // lblRestoreCode
            // 
            this.lblRestoreCode.Text = "Код сброса";
            this.lblRestoreCode.Location = new System.Drawing.Point(10, 56);
            this.lblRestoreCode.AutoSize = true;
            this.lblRestoreCode.Name = "lblRestoreCode";
            this.lblRestoreCode.TabIndex = 27;
            // 
            // tbRestoreCode
            // 
            this.tbRestoreCode.Location = new System.Drawing.Point(150, 53);
            this.tbRestoreCode.Width = 200;
            this.tbRestoreCode.Name = "tbRestoreCode";
            this.tbRestoreCode.TabIndex = 28;
            // 
            // btnRestorePassword
            // 
            this.btnRestorePassword.Text = "Сбросить пароль";
            this.btnRestorePassword.Location = new System.Drawing.Point(356, 51);
            this.btnRestorePassword.AutoSize = true;
            this.btnRestorePassword.Name = "btnRestorePassword";
            this.btnRestorePassword.TabIndex = 29;
            this.btnRestorePassword.Click += new System.EventHandler(this.btnRestorePassword_Click);
            // 
            // gbBattery
            // 
            this.gbBattery.Text = "Батарея";
            this.gbBattery.Location = new System.Drawing.Point(8, 220);
            this.gbBattery.Size = new System.Drawing.Size(560, 85);
            this.gbBattery.Name = "gbBattery";
            this.gbBattery.TabIndex = 30;
            this.gbBattery.Controls.Add(this.btnResetBattery);
            this.gbBattery.Controls.Add(this.btnResetBatteryDisconnect);
            // 
            // btnResetBattery
            // 
            this.btnResetBattery.Text = "Сбросить счетчик батареи";
            this.btnResetBattery.Location = new System.Drawing.Point(10, 20);
            this.btnResetBattery.AutoSize = true;
            this.btnResetBattery.Name = "btnResetBattery";
            this.btnResetBattery.TabIndex = 31;
            this.btnResetBattery.Click += new System.EventHandler(this.btnResetBattery_Click);
            // 
            // btnResetBatteryDisconnect
            // 
            this.btnResetBatteryDisconnect.Text = "Сбросить признак отключения батареи";
            this.btnResetBatteryDisconnect.Location = new System.Drawing.Point(10, 50);
            this.btnResetBatteryDisconnect.AutoSize = true;
            this.btnResetBatteryDisconnect.Name = "btnResetBatteryDisconnect";
            this.btnResetBatteryDisconnect.TabIndex = 32;
            this.btnResetBatteryDisconnect.Click += new System.EventHandler(this.btnResetBatteryDisconnect_Click);
            // 
            // gbLicense
            // 
            this.gbLicense.Text = "Лицензия адаптера";
            this.gbLicense.Location = new System.Drawing.Point(8, 311);
            this.gbLicense.Size = new System.Drawing.Size(560, 85);
            this.gbLicense.Name = "gbLicense";
            this.gbLicense.TabIndex = 33;
            this.gbLicense.Controls.Add(this.tbLicCode);
            this.gbLicense.Controls.Add(this.btnSendLic);
            this.gbLicense.Controls.Add(this.lblLicResult);
            // 
            // tbLicCode
            // 
            this.tbLicCode.Location = new System.Drawing.Point(10, 22);
            this.tbLicCode.Width = 280;
            this.tbLicCode.Name = "tbLicCode";
            this.tbLicCode.TabIndex = 34;
            // 
            // btnSendLic
            // 
            this.btnSendLic.Text = "Записать лицензию";
            this.btnSendLic.Location = new System.Drawing.Point(296, 20);
            this.btnSendLic.AutoSize = true;
            this.btnSendLic.Name = "btnSendLic";
            this.btnSendLic.TabIndex = 35;
            this.btnSendLic.Click += new System.EventHandler(this.btnSendLic_Click);
            // 
            // lblLicResult
            // 
            this.lblLicResult.Location = new System.Drawing.Point(10, 55);
            this.lblLicResult.AutoSize = true;
            this.lblLicResult.Name = "lblLicResult";
            this.lblLicResult.TabIndex = 36;
            // 
            // lblReportMode
            // 
            this.lblReportMode.Text = "Вид отчета";
            this.lblReportMode.Location = new System.Drawing.Point(10, 15);
            this.lblReportMode.AutoSize = true;
            this.lblReportMode.Name = "lblReportMode";
            this.lblReportMode.TabIndex = 37;
            // 
            // cbReportMode
            // 
            this.cbReportMode.Location = new System.Drawing.Point(150, 12);
            this.cbReportMode.Width = 300;
            this.cbReportMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbReportMode.Name = "cbReportMode";
            this.cbReportMode.TabIndex = 38;
            // 
            // lblMonth
            // 
            this.lblMonth.Text = "Месяц";
            this.lblMonth.Location = new System.Drawing.Point(10, 43);
            this.lblMonth.AutoSize = true;
            this.lblMonth.Name = "lblMonth";
            this.lblMonth.TabIndex = 39;
            // 
            // cbMonth
            // 
            this.cbMonth.Location = new System.Drawing.Point(150, 40);
            this.cbMonth.Width = 300;
            this.cbMonth.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbMonth.Name = "cbMonth";
            this.cbMonth.TabIndex = 40;
            // 
            // lblDate1
            // 
            this.lblDate1.Text = "Начало периода";
            this.lblDate1.Location = new System.Drawing.Point(10, 71);
            this.lblDate1.AutoSize = true;
            this.lblDate1.Name = "lblDate1";
            this.lblDate1.TabIndex = 41;
            // 
            // dtpDate1
            // 
            this.dtpDate1.Location = new System.Drawing.Point(150, 68);
            this.dtpDate1.Width = 150;
            this.dtpDate1.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpDate1.CustomFormat = "dd.MM.yyyy";
            this.dtpDate1.Name = "dtpDate1";
            this.dtpDate1.TabIndex = 42;
            // 
            // lblDate2
            // 
            this.lblDate2.Text = "Конец периода";
            this.lblDate2.Location = new System.Drawing.Point(10, 99);
            this.lblDate2.AutoSize = true;
            this.lblDate2.Name = "lblDate2";
            this.lblDate2.TabIndex = 43;
            // 
            // dtpDate2
            // 
            this.dtpDate2.Location = new System.Drawing.Point(150, 96);
            this.dtpDate2.Width = 150;
            this.dtpDate2.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtpDate2.CustomFormat = "dd.MM.yyyy";
            this.dtpDate2.Name = "dtpDate2";
            this.dtpDate2.TabIndex = 44;
            // 
            // lblActionsMode
            // 
            this.lblActionsMode.Text = "События";
            this.lblActionsMode.Location = new System.Drawing.Point(10, 127);
            this.lblActionsMode.AutoSize = true;
            this.lblActionsMode.Name = "lblActionsMode";
            this.lblActionsMode.TabIndex = 45;
            // 
            // cbActionsMode
            // 
            this.cbActionsMode.Location = new System.Drawing.Point(150, 124);
            this.cbActionsMode.Width = 300;
            this.cbActionsMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbActionsMode.Name = "cbActionsMode";
            this.cbActionsMode.TabIndex = 46;
            // 
            // lblTimeMode
            // 
            this.lblTimeMode.Text = "Время";
            this.lblTimeMode.Location = new System.Drawing.Point(10, 155);
            this.lblTimeMode.AutoSize = true;
            this.lblTimeMode.Name = "lblTimeMode";
            this.lblTimeMode.TabIndex = 47;
            // 
            // cbTimeMode
            // 
            this.cbTimeMode.Location = new System.Drawing.Point(150, 152);
            this.cbTimeMode.Width = 300;
            this.cbTimeMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbTimeMode.Name = "cbTimeMode";
            this.cbTimeMode.TabIndex = 48;
            // 
            // lblPostavshik
            // 
            this.lblPostavshik.Text = "Поставщик";
            this.lblPostavshik.Location = new System.Drawing.Point(10, 183);
            this.lblPostavshik.AutoSize = true;
            this.lblPostavshik.Name = "lblPostavshik";
            this.lblPostavshik.TabIndex = 49;
            // 
            // cbPostavshik
            // 
            this.cbPostavshik.Location = new System.Drawing.Point(150, 180);
            this.cbPostavshik.Width = 300;
            this.cbPostavshik.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cbPostavshik.Name = "cbPostavshik";
            this.cbPostavshik.TabIndex = 50;
            // 
            // lblPotrebitel
            // 
            this.lblPotrebitel.Text = "Потребитель";
            this.lblPotrebitel.Location = new System.Drawing.Point(10, 211);
            this.lblPotrebitel.AutoSize = true;
            this.lblPotrebitel.Name = "lblPotrebitel";
            this.lblPotrebitel.TabIndex = 51;
            // 
            // cbPotrebitel
            // 
            this.cbPotrebitel.Location = new System.Drawing.Point(150, 208);
            this.cbPotrebitel.Width = 300;
            this.cbPotrebitel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cbPotrebitel.Name = "cbPotrebitel";
            this.cbPotrebitel.TabIndex = 52;
            // 
            // lblLocation
            // 
            this.lblLocation.Text = "Адрес установки";
            this.lblLocation.Location = new System.Drawing.Point(10, 239);
            this.lblLocation.AutoSize = true;
            this.lblLocation.Name = "lblLocation";
            this.lblLocation.TabIndex = 53;
            // 
            // cbLocation
            // 
            this.cbLocation.Location = new System.Drawing.Point(150, 236);
            this.cbLocation.Width = 300;
            this.cbLocation.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cbLocation.Name = "cbLocation";
            this.cbLocation.TabIndex = 54;
            // 
            // btnMakeReport
            // 
            this.btnMakeReport.Text = "Сформировать";
            this.btnMakeReport.Location = new System.Drawing.Point(150, 268);
            this.btnMakeReport.AutoSize = true;
            this.btnMakeReport.Name = "btnMakeReport";
            this.btnMakeReport.TabIndex = 55;
            this.btnMakeReport.Click += new System.EventHandler(this.btnMakeReport_Click);
            // 
            // btnBreakReport
            // 
            this.btnBreakReport.Text = "Прервать";
            this.btnBreakReport.Location = new System.Drawing.Point(280, 268);
            this.btnBreakReport.AutoSize = true;
            this.btnBreakReport.Name = "btnBreakReport";
            this.btnBreakReport.TabIndex = 56;
            this.btnBreakReport.Click += new System.EventHandler(this.btnBreak_Click);
            // 
            // lbStatus
            // 
            this.lbStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lbStatus.Height = 60;
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.TabIndex = 57;
            // 
            // statusStrip
            // 
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.TabIndex = 58;
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.tsslStatus, this.tspbProgress });
            // 
            // tsslStatus
            // 
            this.tsslStatus.Spring = true;
            this.tsslStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.tsslStatus.Name = "tsslStatus";
            // 
            // tspbProgress
            // 
            this.tspbProgress.Visible = false;
            this.tspbProgress.Name = "tspbProgress";
            this.nudAddress.ValueChanged += new System.EventHandler(this.nudAddress_ValueChanged);
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            this.tvCurrentState.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.tvCurrentState_AfterExpandCollapse);
            this.tvCurrentState.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.tvCurrentState_AfterExpandCollapse);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(760, 600);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.pnlTop);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.statusStrip);
            this.Name = "MainForm";
            this.Text = "Сервисная программа счетчика газа";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel pnlTop;
        private System.Windows.Forms.Button btnMedia;
        private System.Windows.Forms.Label lblAddress;
        private System.Windows.Forms.NumericUpDown nudAddress;
        private System.Windows.Forms.Button btnPlots;
        private System.Windows.Forms.Button btnCheckSign;
        private System.Windows.Forms.Button btnSavePdf;
        private System.Windows.Forms.Button btnBreak;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tpState;
        private System.Windows.Forms.TabPage tpParams;
        private System.Windows.Forms.TabPage tpAdditional;
        private System.Windows.Forms.TabPage tpReport;
        private System.Windows.Forms.TreeView tvCurrentState;
        private System.Windows.Forms.Panel pnlParams;
        private System.Windows.Forms.FlowLayoutPanel pnlParamsBottom;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.CheckBox cbProtectAddress;
        private System.Windows.Forms.CheckBox cbCurrentTime;
        private System.Windows.Forms.Button btnReadParams;
        private System.Windows.Forms.Button btnWriteParams;
        private System.Windows.Forms.GroupBox gbPassword;
        private System.Windows.Forms.Label lblCurrentPassword;
        private System.Windows.Forms.TextBox tbCurrentPassword;
        private System.Windows.Forms.Label lblNewPassword;
        private System.Windows.Forms.TextBox tbNewPassword;
        private System.Windows.Forms.Button btnSetPassword;
        private System.Windows.Forms.GroupBox gbRestore;
        private System.Windows.Forms.Button btnReadRequest;
        private System.Windows.Forms.TextBox tbRequestCode;
        private System.Windows.Forms.Label lblRestoreCode;
        private System.Windows.Forms.TextBox tbRestoreCode;
        private System.Windows.Forms.Button btnRestorePassword;
        private System.Windows.Forms.GroupBox gbBattery;
        private System.Windows.Forms.Button btnResetBattery;
        private System.Windows.Forms.Button btnResetBatteryDisconnect;
        private System.Windows.Forms.GroupBox gbLicense;
        private System.Windows.Forms.TextBox tbLicCode;
        private System.Windows.Forms.Button btnSendLic;
        private System.Windows.Forms.Label lblLicResult;
        private System.Windows.Forms.Label lblReportMode;
        private System.Windows.Forms.ComboBox cbReportMode;
        private System.Windows.Forms.Label lblMonth;
        private System.Windows.Forms.ComboBox cbMonth;
        private System.Windows.Forms.Label lblDate1;
        private System.Windows.Forms.DateTimePicker dtpDate1;
        private System.Windows.Forms.Label lblDate2;
        private System.Windows.Forms.DateTimePicker dtpDate2;
        private System.Windows.Forms.Label lblActionsMode;
        private System.Windows.Forms.ComboBox cbActionsMode;
        private System.Windows.Forms.Label lblTimeMode;
        private System.Windows.Forms.ComboBox cbTimeMode;
        private System.Windows.Forms.Label lblPostavshik;
        private System.Windows.Forms.ComboBox cbPostavshik;
        private System.Windows.Forms.Label lblPotrebitel;
        private System.Windows.Forms.ComboBox cbPotrebitel;
        private System.Windows.Forms.Label lblLocation;
        private System.Windows.Forms.ComboBox cbLocation;
        private System.Windows.Forms.Button btnMakeReport;
        private System.Windows.Forms.Button btnBreakReport;
        private System.Windows.Forms.ListBox lbStatus;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel tsslStatus;
        private System.Windows.Forms.ToolStripProgressBar tspbProgress;
    }
}
