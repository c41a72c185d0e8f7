/*
 * Main window of the meter program: the constructor hooks every TaskState callback to window code,
 * loads saved settings and fills the controls, and the Load handler then calls FirstInit. Buttons
 * go through Send, which disables the command buttons and queues a TaskState command; they come
 * back on through OnEnableSendControl, OnCancelQueueCommands or OnExceptionReport. Results return
 * through the callbacks: ShowCurrentState rebuilds the state tree, ShowParams fills the parameter
 * rows, and StartReport and ShowReport carry a report from start to the report or plot window. On
 * closing, the controls are copied back into the parameters, which are then saved, and TaskState
 * is stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using CounterExplorer.CounterInspector;
using CounterExplorer.InspectorParameters;
using CounterExplorer.MainExplorer.Forms;
using CounterExplorer.reports;

namespace CounterExplorer
{
    /// <summary>
    /// The main window: creates TaskState, answers its callbacks and opens the other windows.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Owned by the form for its whole life; its callbacks are assigned in the constructor
        /// before LoadParams, and Stop is called on closing.
        /// </summary>
        internal readonly TaskState taskState = new TaskState();

        /// <summary>
        /// Tree labels for current-state items; ShowCurrentState indexes this with every key in
        /// CurrentStateItems that is not NotAvailable, so each such key needs an entry here.
        /// </summary>
        static readonly Dictionary<string, string> StateItemNames = new Dictionary<string, string>
        {
            { "Sn", "Заводской номер" }, { "SizeType", "Типоразмер" }, { "Region", "Регион" },
            { "SoftVersion", "Версия ПО" }, { "StandartVolume", "Стандартный объем" }, { "WorkVolume", "Рабочий объем" },
            { "StandartFlow", "Стандартный расход" }, { "WorkFlow", "Рабочий расход" }, { "Temperature", "Температура" },
            { "Pressure", "Давление" }, { "Z", "Коэффициент сжимаемости Z" }, { "KCorr", "Коэффициент коррекции K" },
            { "AllTime", "Время работы" }, { "BadTime", "Время в неисправности" }, { "VeryfyTime", "Время после поверки" },
            { "LiTime", "Остаточный срок службы батареи" }, { "Voltage", "Напряжение батареи" },
            { "PO_Version", "Версия PO" }, { "PO_Crc", "CRC PO" }, { "PO_ModbusId", "Идентификатор PO" }, { "CRC", "CRC" },
            { "PackIndex", "Индекс сборки" }, { "CounterType", "Тип счетчика" }, { "BoardType", "Тип платы" },
            { "Processor", "Процессор" }, { "Comparator", "Компаратор" }, { "TemperatureSensor", "Датчик температуры" },
            { "PressureSensor", "Датчик давления" }, { "MeasureChanalsCount", "Измерительных каналов" },
            { "Features", "Возможности" }, { "IndicatorType", "Тип индикатора" }
        };
        /// <summary>
        /// Keys listed here go under the Hardware subnode; every other current-state item goes
        /// directly under the Counter node.
        /// </summary>
        static readonly string[] HardwareItems = { "PO_Version", "PO_Crc", "PO_ModbusId", "CRC", "PackIndex", "CounterType", "BoardType",
            "Processor", "Comparator", "TemperatureSensor", "PressureSensor", "MeasureChanalsCount", "Features", "IndicatorType" };

        /// <summary>
        /// Element 0 of each group is its caption and the rest are keys into Acs5002.Params.
        /// StoreParamRows finds the date group by comparing a caption with ParamGroups[0][0], so
        /// that caption must stay unique.
        /// </summary>
        static readonly string[][] ParamGroups =
        {
            new[] { "Дата и время", "Date", "Time", "TimeZone", "GasDay" },
            new[] { "Параметры газа", "Pressure", "Z", "Pc", "Xa", "Xy" },
            new[] { "Прочие", "TemperatureDef", "ModbusAddress", "UserFlags", "IsCheckQmin" }
        };
        /// <summary>
        /// Row labels; BuildParamRows looks up every key listed in ParamGroups, so each needs an
        /// entry.
        /// </summary>
        static readonly Dictionary<string, string> ParamNames = new Dictionary<string, string>
        {
            { "Date", "Дата" }, { "Time", "Время" }, { "TimeZone", "Часовой пояс, мин" }, { "GasDay", "Начало газового дня" },
            { "Pressure", "Давление, Па" }, { "Z", "Коэффициент сжимаемости Z" }, { "Pc", "Плотность газа Pc" },
            { "Xa", "Молярная доля азота Xa" }, { "Xy", "Молярная доля CO2 Xy" }, { "TemperatureDef", "Подстановочная температура, °C" },
            { "ModbusAddress", "Адрес Modbus" }, { "UserFlags", "Флаги пользователя" }, { "IsCheckQmin", "Контроль Qmin" }
        };

        /// <summary>
        /// Parallel to ReportModeNames: StartReport indexes this with cbReportMode.SelectedIndex,
        /// and the combo box is filled from the names, so both arrays need the same order and
        /// length (eight each).
        /// </summary>
        static readonly ReportMode[] ReportModes = { ReportMode.ReportByMonth, ReportMode.ReportByPeriod, ReportMode.ReportAllDays,
            ReportMode.ReportByYear, ReportMode.HourReportByMonth, ReportMode.HourReportByDay, ReportMode.HourReportByPeriod, ReportMode.Consolidated };
        static readonly string[] ReportModeNames = { "Посуточный за месяц", "Посуточный за период", "Посуточный за все дни", "Помесячный",
            "Почасовой за месяц", "Почасовой за сутки", "Почасовой за период", "Сводный" };

        /// <summary>Per parameter: group box, read value box, write-enable box and write editor.</summary>
        readonly Dictionary<string, Tuple<GroupBox, TextBox, CheckBox, Control>> paramRows = new Dictionary<string, Tuple<GroupBox, TextBox, CheckBox, Control>>();
        /// <summary>
        /// Maps a group box to its three-state write checkbox; only the groups that get such a
        /// checkbox in BuildParamRows are present.
        /// </summary>
        readonly Dictionary<GroupBox, CheckBox> groupChecks = new Dictionary<GroupBox, CheckBox>();

        /// <summary>
        /// Non-null while a report is running; btnBreak_Click uses it to choose between
        /// UserBreakReport and TaskState.Break. ShowReport, OnBreakReport and OnExceptionReport
        /// clear it.
        /// </summary>
        ReportCreator currentReport;
        /// <summary>
        /// Set by StartReport and read by ShowReport to send the result to the plot window instead
        /// of the report window.
        /// </summary>
        bool readForPlots;
        /// <summary>
        /// Set by the plot window's callback before ReadAllData is sent and passed on in
        /// StartReport's ReadByMask path.
        /// </summary>
        HashSet<ReportMode> plotReportSet;
        PlotForm plotForm;
        FReport reportForm;
        /// <summary>
        /// The last shown report and its config, kept so btnSavePdf_Click can render them again.
        /// </summary>
        internal CReportData lastReportData;
        ReportConfig lastReportConfig;

        public MainForm()
        {
            InitializeComponent();
            var p = taskState.Parameters;
            // Status handler: each call also moves the progress bar one step while it is visible,
            // and a message that is not empty and differs from the last stored one is traced,
            // stored and appended to the list box, which scrolls to it.
            taskState.OnSetStatus = message =>
            {
                tsslStatus.Text = message;
                // Each record read reports itself here, so the bar counts the records.
                if (tspbProgress.Visible && tspbProgress.Value < tspbProgress.Maximum) tspbProgress.Value++;
                if (!string.IsNullOrEmpty(message) && TaskState.StatusList.LastOrDefault() != message)
                {
                    Trace.WriteLine(message);
                    TaskState.StatusList.Add(message);
                    lbStatus.Items.Add(message);
                    lbStatus.TopIndex = lbStatus.Items.Count - 1;
                }
            };
            taskState.OnClearStatus = () => { tsslStatus.Text = ""; lbStatus.Items.Clear(); };
            // Math.Max keeps Maximum at least 1, so a count of 0 gives a bar of one step.
            taskState.OnStartProgress = count =>
            {
                tspbProgress.Maximum = Math.Max(count, 1);
                tspbProgress.Value = 0;
                tspbProgress.Visible = true;
            };
            taskState.OnProgressStart = () => tspbProgress.Visible = true;
            taskState.OnProgressStop = () => tspbProgress.Visible = false;
            taskState.OnEnableSendControl = EnableSendControls;
            // A cancelled queue re-enables the buttons, hides the progress bar and tells an open
            // plot window that its read stopped.
            taskState.OnCancelQueueCommands = () =>
            {
                EnableSendControls(true);
                taskState.OnProgressStop();
                if (plotForm != null && !plotForm.IsDisposed) plotForm.onBreakReport();
            };
            taskState.OnWritePassword = WritePassword;
            taskState.OnShowWarning = message => MessageBox.Show(this, message, "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // A failed report drops currentReport so Break no longer targets it, then re-enables
            // the buttons, stops the plot read and shows the message.
            taskState.OnExceptionReport = message =>
            {
                currentReport = null;
                EnableSendControls(true);
                if (plotForm != null && !plotForm.IsDisposed) plotForm.onBreakReport();
                Trace.WriteLine(message);
                MessageBox.Show(this, message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            taskState.OnReadCurrentState = ShowCurrentState;
            taskState.OnUpdateAdapterVersion = isOk => ShowCurrentState(true);
            taskState.OnReadParams = isOk => ShowParams();
            // Called when another meter serial number is seen; the tab update makes TaskState poll
            // what the visible tab needs for that meter.
            taskState.OnChangeAcs5002Sn = () =>
            {
                taskState.OnSetStatus("Подключен счетчик № " + taskState.Acs5002.CurrentStateItems["Sn"].ReadValue);
                UpdateByCurrentTab();
            };
            taskState.OnGetRequestPassword = code => tbRequestCode.Text = code;
            // The address comes as text and is parsed into the numeric box, which in turn raises
            // nudAddress_ValueChanged.
            taskState.OnGetModbusAddress = address => nudAddress.Value = decimal.Parse(address);
            taskState.OnSetLicError = text => lblLicResult.Text = text;
            taskState.OnReadReport = StartReport;
            taskState.OnGetReportData = ShowReport;
            taskState.OnBreakReport = () =>
            {
                currentReport = null;
                if (plotForm != null && !plotForm.IsDisposed) plotForm.onBreakReport();
                taskState.OnSetStatus("Формирование отчета прервано");
            };

            // Must run before the lines below, which read taskState.Parameters and Acs5002 to fill
            // the controls.
            taskState.LoadParams();

            nudAddress.Value = taskState.Acs5002.ModbusAddress;
            // Builds the parameter controls with the write flags and values just loaded.
            BuildParamRows();
            cbProtectAddress.Checked = taskState.Acs5002.ProtectModbusAdress;
            cbCurrentTime.Checked = p.IsCurrentTime;
            tbLicCode.Text = p.LicActivationCode;
            cbReportMode.Items.AddRange(ReportModeNames);
            cbReportMode.SelectedIndex = 0;
            for (int i = 0; i < 12; i++) cbMonth.Items.Add(ReportCreator.GetMonthByIndex(i));
            cbMonth.SelectedIndex = DateTime.Now.Month - 1;
            // A year before 2000 counts as never stored, for example the default year 1; the range
            // then becomes the last seven days up to today.
            dtpDate1.Value = p.Date1.Year < 2000 ? DateTime.Today.AddDays(-7) : p.Date1;
            dtpDate2.Value = p.Date2.Year < 2000 ? DateTime.Today : p.Date2;
            cbActionsMode.Items.AddRange(new object[] { "Без событий", "Архив событий", "Регистр событий" });
            // The stored value is the item index, and StartReport casts it to ActionsMode, so
            // these items must follow that enum's numbering.
            cbActionsMode.SelectedIndex = p.ActionsMode;
            cbTimeMode.Items.AddRange(new object[] { "Местное", "UTC" });
            // Index 1 is chosen only when the stored mode equals UTCTime; any other stored value
            // shows the first item.
            cbTimeMode.SelectedIndex = p.TimeMode == (int)TimeMode.UTCTime ? 1 : 0;
            // The combo boxes get their saved ';'-separated history and the last entered text.
            SetHistory(cbPostavshik, p.Postavshiks, p.Postavshik);
            SetHistory(cbPotrebitel, p.Potrebitels, p.Potrebitel);
            SetHistory(cbLocation, p.Locations, p.Location);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // FirstInit is given the form and runs here, after the constructor has set up all
            // callbacks and controls.
            Trace.WriteLine("Программа запущена, связь: " + taskState.Parameters.Media.Name);
            taskState.FirstInit(this);
            UpdateByCurrentTab();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // false passes a zone of 0, so the values stored on closing are not shifted by the
            // meter's time zone.
            StoreParamRows(false);
            StoreReportFields();
            taskState.Parameters.LicActivationCode = tbLicCode.Text;
            taskState.SaveParams();
            taskState.Stop();
        }

        void UpdateByCurrentTab()
        {
            // At most one of the three flags is true; with another tab selected all three are
            // false.
            taskState.UpdateAcs5002ByCurrentTab(tabControl.SelectedTab == tpState, tabControl.SelectedTab == tpParams, tabControl.SelectedTab == tpAdditional);
        }

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateByCurrentTab();
        }

        void EnableSendControls(bool enable)
        {
            // btnBreak is not in this list, so it stays usable while a command runs.
            foreach (var b in new Control[] { btnReadParams, btnWriteParams, btnSetPassword, btnReadRequest, btnRestorePassword,
                btnResetBattery, btnResetBatteryDisconnect, btnSendLic, btnMakeReport })
                b.Enabled = enable;
        }

        void Send(TaskState.Cmd cmd)
        {
            // Buttons are disabled before queuing, so a second click cannot queue another command
            // before this one ends.
            EnableSendControls(false);
            taskState.SendCommand(cmd);
        }

        /// <summary>
        /// Takes the password from the window (the parameters tab or, on the additional tab, the
        /// current password), hands it to the meter state and runs the action. An empty password
        /// sends nothing.
        /// </summary>
        bool WritePassword(TaskState.OnComplateDelegate onSetPassword, object[] objects)
        {
            // The additional tab uses the current-password box, every other tab the parameters-tab
            // box.
            string text = (tabControl.SelectedTab == tpAdditional ? tbCurrentPassword.Text : tbPassword.Text).Trim();
            int password;
            // An empty password returns false with no warning and without calling onSetPassword.
            if (text == "") return false;
            if (!int.TryParse(text, out password))
            {
                taskState.OnShowWarning("Пароль должен быть числом");
                return false;
            }
            // The password is set on the meter state before the action runs, so the action sends
            // it.
            taskState.Acs5002.CurrentPassword = password;
            onSetPassword(objects);
            return true;
        }

        #region Текущее состояние
        TreeNode SetNode(TreeNodeCollection nodes, string key, string text)
        {
            // Finds the child by key or adds it, and rewrites the text only when it differs.
            TreeNode node = nodes[key] ?? nodes.Add(key, text);
            if (node.Text != text) node.Text = text;
            bool expanded;
            // A node the user has not folded yet stays expanded.
            if (!taskState.Parameters.tvCurrentStateExpandNodes.TryGetValue(key, out expanded)) expanded = true;
            // Expanding or collapsing is done only for nodes with children and only when the state
            // differs from the saved one.
            if (expanded != node.IsExpanded && node.Nodes.Count > 0)
            {
                if (expanded) node.Expand(); else node.Collapse();
            }
            return node;
        }

        void ShowCurrentState(bool isOk)
        {
            // BeginUpdate and EndUpdate batch the changes below into one redraw.
            tvCurrentState.BeginUpdate();
            var counter = SetNode(tvCurrentState.Nodes, "Counter", "Счетчик");
            var hardware = SetNode(counter.Nodes, "Hardware", "Оборудование");
            foreach (var item in taskState.Acs5002.CurrentStateItems)
            {
                // NotAvailable items are removed. Otherwise a node is set when its value is valid,
                // when the poll failed (isOk false), or when it does not exist yet; an invalid
                // value then shows an empty text. For example, an invalid item after a good poll
                // with a node already shown is left as it was.
                var nodes = HardwareItems.Contains(item.Key) ? hardware.Nodes : counter.Nodes;
                // An item that this poll did not read again keeps the value last shown.
                if (item.Value.NotAvailable) nodes.RemoveByKey(item.Key);
                else if (item.Value.ReadValueIsValid || !isOk || nodes[item.Key] == null)
                    SetNode(nodes, item.Key, StateItemNames[item.Key] + ": " + (item.Value.ReadValueIsValid ? item.Value.ReadValue : ""));
            }
            var adapter = SetNode(tvCurrentState.Nodes, "Adapter", "Адаптер");
            var a = taskState.UsbAdapter.AdapterParam;
            // Invalid adapter data clears the adapter's children but keeps the Adapter node
            // itself.
            if (!a.IsValid) adapter.Nodes.Clear();
            else
            {
                SetNode(adapter.Nodes, "AdapterSn", "Заводской номер: " + a.Sn);
                SetNode(adapter.Nodes, "AdapterHwType", "Тип: " + a.HwType);
                SetNode(adapter.Nodes, "AdapterHwVersion", "Версия: " + a.HwVersion);
                // Flags are shown as two hex digits, for example 10 becomes 0x0A.
                SetNode(adapter.Nodes, "AdapterHwFlags", "Флаги: 0x" + a.HwFlags.ToString("X2"));
                SetNode(adapter.Nodes, "AdapterLic", "Лицензия: с " + a.LicState.FirstDateAsString + " по " + a.LicState.LastDateAsString);
                var operations = SetNode(adapter.Nodes, "AdapterOperations", "Доступные операции");
                var available = a.LicState.GetAvalabeOperation();
                // The list of operations is rebuilt on each call, with a single placeholder entry
                // when it is empty.
                operations.Nodes.Clear();
                foreach (var operation in available) operations.Nodes.Add(operation);
                if (available.Length == 0) operations.Nodes.Add("Нет");
                // The mask is shown as four hex digits and the counts are joined with '/', for
                // example {1, 0, 3} gives 1/0/3; null counts give an empty list.
                SetNode(adapter.Nodes, "AdapterErrors", "Ошибки: маска 0x" + a.LicState.ErrorsMask.ToString("X4") + ", число "
                    + string.Join("/", (a.LicState.ErrorsCount ?? new byte[0]).Select(x => x.ToString())));
            }
            tvCurrentState.EndUpdate();
        }

        private void tvCurrentState_AfterExpandCollapse(object sender, TreeViewEventArgs e)
        {
            // Only named nodes are remembered; the operation entries are added without a key and
            // so are never stored.
            if (!string.IsNullOrEmpty(e.Node.Name))
                taskState.Parameters.tvCurrentStateExpandNodes[e.Node.Name] = e.Node.IsExpanded;
        }
        #endregion

        #region Параметры
        /// <summary>
        /// Lays out the groups one under another in pnlParams. A group with four keys gets height
        /// 22 + 26 * 4 = 126 and rows at y = 20, 46, 72 and 98; the next group starts at 4 + 126 +
        /// 6 = 136.
        /// </summary>
        void BuildParamRows()
        {
            var acs = taskState.Acs5002;
            int top = 4;
            foreach (var group in ParamGroups)
            {
                var gb = new GroupBox { Text = group[0], Left = 4, Top = top, Width = 700, Height = 22 + 26 * (group.Length - 1) };
                pnlParams.Controls.Add(gb);
                // Only groups whose first key is Date or Pressure get the three-state group
                // checkbox, whose state comes from the meter state.
                if (group[1] == "Date" || group[1] == "Pressure")
                {
                    var check = new CheckBox { Text = "Записывать группу", ThreeState = true, AutoSize = true, Left = 520, Top = 0 };
                    check.CheckState = group[1] == "Date" ? acs.GetDateTimeWriteEnable() : acs.GetGasParamWriteEnable();
                    gb.Controls.Add(check);
                    groupChecks[gb] = check;
                }
                for (int i = 1; i < group.Length; i++)
                {
                    string key = group[i];
                    var param = acs.Params[key];
                    int y = 20 + 26 * (i - 1);
                    gb.Controls.Add(new Label { Text = ParamNames[key], Left = 8, Top = y + 3, Width = 220 });
                    var read = new TextBox { ReadOnly = true, Left = 230, Top = y, Width = 170 };
                    var enable = new CheckBox { Left = 410, Top = y, Width = 20, Checked = param.WriteEnable };
                    Control editor;
                    // Date, Time and GasDay use pickers: the date with a calendar drop-down, the
                    // two times with up-down buttons.
                    if (key == "Date" || key == "Time" || key == "GasDay")
                    {
                        var picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, ShowUpDown = key != "Date" };
                        picker.CustomFormat = key == "Date" ? "dd.MM.yyyy" : key == "Time" ? "HH:mm:ss" : "HH:mm";
                        var value = param.GetWriteValue<DateTime>();
                        // A stored value earlier than the picker's MinDate, such as the default
                        // DateTime, is replaced with the current time.
                        picker.Value = value < picker.MinDate ? DateTime.Now : value;
                        editor = picker;
                    }
                    else if (key == "IsCheckQmin")
                        editor = new CheckBox { Checked = param.GetWriteValue<bool>(), Text = "Включен" };
                    else
                        editor = new TextBox { Text = param.GetWriteValue<string>() };
                    editor.SetBounds(440, y, 170, 22);
                    gb.Controls.AddRange(new Control[] { read, enable, editor });
                    // Item1 is the group box, Item2 the read box, Item3 the write checkbox and
                    // Item4 the editor; the methods below rely on this order.
                    paramRows[key] = Tuple.Create(gb, read, enable, editor);
                }
                top += gb.Height + 6;
            }
        }

        short TimeZoneForWrite()
        {
            var zone = taskState.Acs5002.Params["TimeZone"];
            // Uses the zone that is about to be written when TimeZone is available and enabled for
            // write, otherwise the zone last read, so date and time are converted with the zone
            // the meter will have.
            return !zone.NotAvailable && zone.GetWriteEnable() ? zone.GetWriteValue<short>() : zone.GetReadValue<short>();
        }

        /// <summary>
        /// Shows the read values; date, time and gas day are shown as local time: the meter keeps
        /// them in UTC with its time zone (zero before version 64).
        /// </summary>
        void ShowParams()
        {
            var acs = taskState.Acs5002;
            // The zone last read is used to convert every date and time row below.
            short zone = acs.Params["TimeZone"].GetReadValue<short>();
            foreach (var row in paramRows)
            {
                var param = acs.Params[row.Key];
                string text = "";
                // An invalid or unavailable value leaves the read box empty.
                if (param.ReadValueIsValid && !param.NotAvailable)
                {
                    if (row.Key == "Date" || row.Key == "Time" || row.Key == "GasDay")
                    {
                        var local = CounterState.FromUTC(param.GetReadValue<DateTime>(), TimeMode.LocalTime, zone);
                        text = local.ToString(row.Key == "Date" ? "dd.MM.yyyy" : row.Key == "Time" ? "HH:mm:ss" : "HH:mm");
                    }
                    else if (row.Key == "IsCheckQmin")
                        text = param.GetReadValue<bool>() ? "Включен" : "Выключен";
                    else
                        text = param.GetReadValue<string>();
                }
                row.Value.Item2.Text = text;
                // The read box, write checkbox and editor are disabled for an unavailable
                // parameter.
                foreach (Control c in new Control[] { row.Value.Item2, row.Value.Item3, row.Value.Item4 }) c.Enabled = !param.NotAvailable;
            }
            // A group is hidden when none of its parameters is available.
            foreach (var group in paramRows.Values.Select(x => x.Item1).Distinct())
                group.Visible = paramRows.Any(x => x.Value.Item1 == group && !acs.Params[x.Key].NotAvailable);
            cbProtectAddress.Enabled = !acs.ProtectModbusNotAvailable;
        }

        /// <summary>
        /// Copies the write flags and values from the window into the meter state. Date, time and
        /// gas day are kept as entered (local time) and turned into UTC just before a write.
        /// </summary>
        void StoreParamRows(bool toUtc)
        {
            var acs = taskState.Acs5002;
            foreach (var group in groupChecks)
            {
                // A checkbox in the group with the first group's caption sets the date-time flag;
                // any other one sets the gas-parameter flag.
                if (group.Key.Text == ParamGroups[0][0]) acs.SetDateTimeWriteEnable(group.Value.CheckState);
                else acs.SetGasParamWriteEnable(group.Value.CheckState);
            }
            acs.ProtectModbusAdress = cbProtectAddress.Checked;
            taskState.Parameters.IsCurrentTime = cbCurrentTime.Checked;
            foreach (var row in paramRows)
            {
                var param = acs.Params[row.Key];
                param.WriteEnable = row.Value.Item3.Checked;
                // Pickers are skipped here; their values are combined and set after this loop.
                if (row.Key == "IsCheckQmin") param.SetWriteValue(((CheckBox)row.Value.Item4).Checked);
                else if (!(row.Value.Item4 is DateTimePicker)) param.SetWriteValue(row.Value.Item4.Text.Trim());
            }
            // With toUtc false the zone passed to ToUTC is 0.
            short zone = toUtc ? TimeZoneForWrite() : (short)0;
            var date = ((DateTimePicker)paramRows["Date"].Item4).Value.Date;
            var time = ((DateTimePicker)paramRows["Time"].Item4).Value.TimeOfDay;
            // With the current-time box checked the pickers are ignored; Date and Time both get
            // the same combined value.
            var dateTime = cbCurrentTime.Checked ? DateTime.Now : date + time;
            acs.Params["Date"].SetWriteValue(CounterState.ToUTC(dateTime, TimeMode.LocalTime, zone));
            acs.Params["Time"].SetWriteValue(CounterState.ToUTC(dateTime, TimeMode.LocalTime, zone));
            // Only the gas day's time of day counts, so it is put on a fixed date: a picker at
            // 10:00 gives 1 January 2000 10:00 before conversion.
            var gasDay = new DateTime(2000, 1, 1) + ((DateTimePicker)paramRows["GasDay"].Item4).Value.TimeOfDay;
            acs.Params["GasDay"].SetWriteValue(CounterState.ToUTC(gasDay, TimeMode.LocalTime, zone));
        }

        private void btnReadParams_Click(object sender, EventArgs e)
        {
            Send(TaskState.Cmd.ReadParams);
        }

        private void btnWriteParams_Click(object sender, EventArgs e)
        {
            // Values are stored with the UTC conversion first, then the write starts with the
            // trimmed password; this path does not go through Send.
            StoreParamRows(true);
            taskState.WriteParams(tbPassword.Text.Trim());
        }
        #endregion

        #region Дополнительно
        private void btnSetPassword_Click(object sender, EventArgs e)
        {
            int newPassword;
            // A new password that is not an integer shows a warning and sends nothing.
            if (!int.TryParse(tbNewPassword.Text.Trim(), out newPassword))
            {
                taskState.OnShowWarning("Новый пароль должен быть числом");
                return;
            }
            taskState.Acs5002.NewPassword = newPassword;
            Send(TaskState.Cmd.SetPassword);
        }

        private void btnReadRequest_Click(object sender, EventArgs e)
        {
            Send(TaskState.Cmd.ReadRequestPassword);
        }

        private void btnRestorePassword_Click(object sender, EventArgs e)
        {
            // The trimmed restore code is put on TaskState before the command is queued.
            taskState.RestorePassword = tbRestoreCode.Text.Trim();
            Send(TaskState.Cmd.WriteRestorePassword);
        }

        private void btnResetBattery_Click(object sender, EventArgs e)
        {
            Send(TaskState.Cmd.ResetBatteryCounter);
        }

        private void btnResetBatteryDisconnect_Click(object sender, EventArgs e)
        {
            Send(TaskState.Cmd.CmdResetBatteryDisconnecting);
        }

        private void btnSendLic_Click(object sender, EventArgs e)
        {
            // The code is stored in the parameters for the command, and the old result text is
            // cleared.
            taskState.Parameters.LicActivationCode = tbLicCode.Text.Trim();
            lblLicResult.Text = "";
            Send(TaskState.Cmd.SendLicActivatiobCode);
        }
        #endregion

        #region Отчет
        static void SetHistory(ComboBox box, string history, string text)
        {
            // Empty entries are dropped, so ";;a;" gives the single item a.
            box.Items.AddRange(history.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            box.Text = text;
        }

        /// <summary>
        /// Adds the entered text to the front of the history list (kept as ';'-separated text).
        /// </summary>
        static string AddHistory(ComboBox box, string history)
        {
            // ';' is the separator, so it is replaced in the text. For example, history "A;B" and
            // text "B" give items [A], then [B, A], returned as "B;A"; an empty text leaves the
            // list unchanged.
            string text = box.Text.Replace(";", ",").Trim();
            var items = history.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x != text).ToList();
            if (text != "") items.Insert(0, text);
            box.Items.Clear();
            box.Items.AddRange(items.ToArray());
            box.Text = text;
            return string.Join(";", items);
        }

        void StoreReportFields()
        {
            var p = taskState.Parameters;
            p.Date1 = dtpDate1.Value.Date;
            p.Date2 = dtpDate2.Value.Date;
            p.ActionsMode = cbActionsMode.SelectedIndex;
            // Events are reported in any mode other than ActionsDisable.
            p.ReportActions = p.ActionsMode != (int)ActionsMode.ActionsDisable;
            p.TimeMode = cbTimeMode.SelectedIndex;
            p.Postavshik = cbPostavshik.Text;
            p.Potrebitel = cbPotrebitel.Text;
            p.Location = cbLocation.Text;
        }

        private void btnMakeReport_Click(object sender, EventArgs e)
        {
            var p = taskState.Parameters;
            // Histories are updated before the fields are stored, so the stored texts are the
            // trimmed ones.
            p.Postavshiks = AddHistory(cbPostavshik, p.Postavshiks);
            p.Potrebitels = AddHistory(cbPotrebitel, p.Potrebitels);
            p.Locations = AddHistory(cbLocation, p.Locations);
            StoreReportFields();
            Send(TaskState.Cmd.MakeReport);
        }

        /// <summary>
        /// Starts the report that TaskState created: the plot window's archive read (ReadByMask
        /// with its set), or the report chosen on the report tab. Returns the progress length.
        /// </summary>
        int StartReport(ReportCreator report, bool onlySaveToDb)
        {
            var p = taskState.Parameters;
            currentReport = report;
            readForPlots = onlySaveToDb;
            // The plot path reads with ReadByMask, no events, UTC time and the plot window's set;
            // otherwise the tab's mode and settings are used. Either way report.StartReport's
            // return value goes back to TaskState.
            if (onlySaveToDb)
                return report.StartReport(ReportMode.ReadByMask, p.Date1, p.Date2, cbMonth.Text, ActionsMode.ActionsDisable,
                    p.Postavshik, p.Potrebitel, p.Location, TimeMode.UTCTime, plotReportSet);
            taskState.OnSetStatus("Формирование отчета");
            return report.StartReport(ReportModes[cbReportMode.SelectedIndex], p.Date1, p.Date2, cbMonth.Text, (ActionsMode)p.ActionsMode,
                p.Postavshik, p.Potrebitel, p.Location, (TimeMode)p.TimeMode, null);
        }

        void ShowReport(CReportData rd, ReportConfig reportConfig)
        {
            // The report is done, so Break goes back to targeting TaskState.
            currentReport = null;
            if (readForPlots)
            {
                // A plot read only notifies the plot window; the data is not saved and
                // lastReportData is not replaced.
                if (plotForm != null && !plotForm.IsDisposed) plotForm.onGetReportData();
                return;
            }
            rd.Save();
            lastReportData = rd;
            lastReportConfig = reportConfig;
            // One report window is reused and made again only after it has been closed and
            // disposed.
            if (reportForm == null || reportForm.IsDisposed) reportForm = new FReport();
            reportForm.SetConsolidatedData(rd, reportConfig);
            reportForm.Show();
            reportForm.BringToFront();
        }

        private void btnBreak_Click(object sender, EventArgs e)
        {
            // A running report is stopped through its creator; otherwise the TaskState command is
            // broken off.
            if (currentReport != null) currentReport.UserBreakReport();
            else taskState.Break();
        }

        private void btnSavePdf_Click(object sender, EventArgs e)
        {
            // Rendering needs the report window, so there is nothing to save before a report has
            // been shown.
            if (reportForm == null || reportForm.IsDisposed)
            {
                taskState.OnShowWarning("Сначала сформируйте отчет");
                return;
            }
            try
            {
                reportForm.RenderData(lastReportData, lastReportConfig);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // The file is written before it is opened; opening may fail where no viewer is set.
                taskState.OnSetStatus("Отчет сохранен, но не открыт: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is shown in the status bar instead of as a dialog.
                taskState.OnSetStatus("Не удалось сохранить отчет: " + ex.Message);
            }
        }

        private void btnCheckSign_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "PDF|*.pdf" })
            {
                // Cancelling the dialog checks nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string message;
                // The check returns its result text through the out parameter, which is shown as
                // is.
                new global::Cert.Cert().Check(dialog.FileName, out message);
                MessageBox.Show(this, message, "Проверка подписи");
            }
        }
        #endregion

        private void btnMedia_Click(object sender, EventArgs e)
        {
            var p = taskState.Parameters;
            // The flag is on only while the dialog is open and is cleared whether or not it was
            // accepted.
            taskState.IsWaitChangeMediaParam = true;
            using (var editor = new FMediaEditor(p.Media, p.SerialOptions, p.OverIPOptions))
            {
                if (editor.ShowDialog(this) == DialogResult.OK)
                {
                    p.Media = editor.MediaBase;
                    p.SerialOptions = editor.SerialOptions;
                    p.OverIPOptions = editor.OverIPOptions;
                    // The open link is dropped, so the next poll opens the new one.
                    taskState.Break();
                    taskState.DisposeDataMedia();
                }
            }
            taskState.IsWaitChangeMediaParam = false;
        }

        private void nudAddress_ValueChanged(object sender, EventArgs e)
        {
            // The address is set on the meter state and in the saved parameters.
            taskState.Acs5002.ModbusAddress = (byte)nudAddress.Value;
            taskState.Parameters.ModbusAddress = (byte)nudAddress.Value;
        }

        private void btnPlots_Click(object sender, EventArgs e)
        {
            // The plot window is created once and reused until disposed; its callback keeps the
            // chosen set for StartReport and sends ReadAllData.
            if (plotForm == null || plotForm.IsDisposed)
            {
                plotForm = new PlotForm(taskState.Parameters, reportSet =>
                {
                    plotReportSet = reportSet;
                    Send(TaskState.Cmd.ReadAllData);
                });
                plotForm.Init();
            }
            plotForm.Show();
            plotForm.BringToFront();
        }
    }
}
