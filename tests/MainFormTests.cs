/*
 * Each test opens a MainForm whose link goes over IP to a MeterServer, sets its controls by name
 * as a user would, and then calls Pump until a condition holds on the current-state tree,
 * TaskState.StatusList, the Acs5002 items or the open forms. TaskState.StatusList is static and
 * Archive's stored data outlive a test, so a press clears the status list first and the plot test
 * deletes the meter's stored data before it reads. The constructor's order matters: the
 * synchronization context comes before the form, and the meter is started before its port is put
 * into the media options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CounterExplorer;
using CounterExplorer.InspectorParameters;
using CounterExplorer.MainExplorer.ProjectDescription;
using MeterStandIn;
using Xunit;
using static Ui;

/// <summary>
/// The jobs that the main window joins, run through MainForm and TaskState against the meter
/// stand-in on a free loopback port, with the window's messages pumped until the result shows.
/// </summary>
public class MainFormTests : IDisposable
{
    /// <summary>The serial number of the stand-in's meter at address 1.</summary>
    internal const string MeterSn = "21050001";
    readonly MeterServer meter = new MeterServer();
    readonly MainForm form;

    public MainFormTests()
    {
        // Installed before MainForm is built, so that work posted back to this thread waits in its
        // message queue, which Pump drains.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Started first: its Port is known only once it listens, and the media options below need
        // it.
        meter.Start();
        form = new MainForm();
        // The stand-in answers at once: a short socket timeout keeps reads that get no answer short.
        form.taskState.Parameters.Media = new CMediaOverIP(new CMediaOverIP.CMediaOverIPOptions { Port = meter.Port.ToString(), SocketTimeout = "300" });
        form.Show();
        Find<NumericUpDown>("nudAddress").Value = 1;
    }

    public void Dispose()
    {
        // SettingsSurviveRestart closes the form itself, so a second Close is skipped.
        if (!form.IsDisposed) form.Close();
        meter.Dispose();
    }

    T Find<T>(string name) where T : Control
    {
        // Single fails the test at once if the name is missing or used twice, so a renamed control
        // is caught here and not as a later timeout.
        return (T)form.Controls.Find(name, true).Single();
    }

    string StateText() => StateText(form);

    internal static string StateText(Form form)
    {
        // Only the second-level nodes are read: the children of each top node, one per line, with
        // the top nodes themselves left out.
        return string.Join("\n", ((TreeView)form.Controls.Find("tvCurrentState", true).Single()).Nodes.Cast<TreeNode>()
            .SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text));
    }

    [Fact]
    public void CurrentStateShowsMeterAndAdapter()
    {
        // The battery voltage is read only once the meter is known (its serial number kept).
        Pump(() => StateText().Contains("Напряжение батареи: 3") && StateText().Contains("Лицензия:"));
        var text = StateText();
        Assert.Contains("Заводской номер: " + MeterSn, text);
        Assert.Contains("Стандартный объем:", text);
        Assert.Contains("Версия ПО: 1.30", text);
    }

    [Fact]
    public void G60MeterShowsStandardFlowOnTheScaleOfItsWorkFlow()
    {
        // The pump below waits for this size to read back as G60.
        meter.Size = 8;
        var items = form.taskState.Acs5002.CurrentStateItems;
        Pump(() => items["SizeType"].ReadValue == "G60" && items["StandartFlow"].ReadValueIsValid);
        // Takes the number before the first space of the shown value; the unit after it is
        // dropped.
        double Flow(string key) => double.Parse(items[key].ReadValue.Split(' ')[0]);
        // Checks that the two flows are on one scale: 40 against 38 passes, 40000 against 40 would
        // fail.
        Assert.InRange(Flow("StandartFlow") / Flow("WorkFlow"), 0.5, 2);
    }

    static IEnumerable<Control> All(Control parent)
    {
        // Depth first, with each control listed before its children.
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    /// <summary>Marks only the pressure for writing, as a user would on the parameters tab.</summary>
    void WritePressure(string password, uint value)
    {
        var page = Find<TabPage>("tpParams");
        foreach (var box in All(page).OfType<CheckBox>())
        {
            // Three-state boxes become Indeterminate and unlabeled plain boxes are cleared, so no
            // parameter but the pressure stays marked for writing.
            if (box.ThreeState) box.CheckState = CheckState.Indeterminate;
            else if (box.Text == "") box.Checked = false;
        }
        var row = All(page).First(c => c is Label && c.Text == "Давление, Па");
        var controls = row.Parent.Controls.Cast<Control>().ToList();
        // The row's controls follow its label in the parent's order: the write box two places
        // after it, the value box three after.
        int i = controls.IndexOf(row);
        ((CheckBox)controls[i + 2]).Checked = true;
        controls[i + 3].Text = value.ToString();
        Find<TextBox>("tbPassword").Text = password;
        // Cleared so that a status from an earlier step cannot satisfy the next wait.
        TaskState.StatusList.Clear();
        Find<Button>("btnWriteParams").PerformClick();
    }

    [Fact]
    public void ParametersReadWrittenAndReadBack()
    {
        var tabs = Find<TabControl>("tabControl");
        tabs.SelectedTab = Find<TabPage>("tpParams");
        var acs = form.taskState.Acs5002;
        Pump(() => acs.Params["Pressure"].ReadValueIsValid);

        // Password "0" is accepted and the value is read back as written; with "12345" the write
        // is refused and the earlier 98765 must survive.
        WritePressure("0", 98765);
        Pump(() => TaskState.StatusList.Contains("Параметры записаны успешно"));
        Pump(() => acs.Params["Pressure"].ReadValueIsValid && acs.Params["Pressure"].GetReadValue<uint>() == 98765);

        WritePressure("12345", 90000);
        Pump(() => TaskState.StatusList.Contains("Не удалось записать параметры"));
        // The read after the refused write must finish before the value is compared, or the old
        // read could be checked.
        Pump(() => acs.Params["Pressure"].ReadValueIsValid);
        Assert.Equal(98765u, acs.Params["Pressure"].GetReadValue<uint>());
    }

    [Fact]
    public void ReportIsFormedAndStoredInArchive()
    {
        var acs = form.taskState.Acs5002;
        // The report needs the software version and the serial number, so both are awaited before
        // it is asked for.
        Pump(() => acs.SoftVersion == 130 && acs.CurrentStateItems["Sn"].ReadValueIsValid);
        Find<TabControl>("tabControl").SelectedTab = Find<TabPage>("tpReport");
        Find<ComboBox>("cbReportMode").SelectedIndex = 0;
        Find<ComboBox>("cbPostavshik").Text = "Газ-Сервис";
        Find<Button>("btnMakeReport").PerformClick();
        Pump(() => Application.OpenForms.OfType<CounterExplorer.reports.FReport>().Any(), 120);
        string sn = acs.CurrentStateItems["Sn"].ReadValue;
        Assert.Contains(sn, Archive.GetSns());
        Assert.Contains("Газ-Сервис", form.taskState.Parameters.Postavshiks);
        var main = form.lastReportData.MainDatas.ToDictionary(x => x.Description, x => x.Value);
        Assert.EndsWith(" час", main["Общее время работы (наработка)"]);
        Assert.EndsWith(" мес", main["Остаточный срок службы батареи"]);
        // Precision 3 compares the factor rounded to three decimals, so 1.0004 passes and 1.002
        // fails.
        Assert.Equal(1.0, double.Parse(main["Коэффициент сжимаемости"]), 3);
        // The monthly report is a daily one: its days are shown.
        var viewer = Application.OpenForms.OfType<CounterExplorer.reports.FReport>().Single().Controls.OfType<Microsoft.Reporting.WinForms.ReportViewer>().Single();
        Assert.Equal("true", viewer.LocalReport.GetParameters()["ShowDaysData"].Values[0]);
        // Closed so that later lookups with Single over the open report windows find only their
        // own.
        foreach (var f in Application.OpenForms.OfType<CounterExplorer.reports.FReport>().ToList()) f.Close();
    }

    [Fact]
    public void SettingsSurviveRestart()
    {
        Find<ComboBox>("cbLocation").Text = "ул. Ленина, 1";
        Find<TextBox>("tbLicCode").Text = "ABCD";
        Find<NumericUpDown>("nudAddress").Value = 5;
        form.Close();

        // The form was closed first so that its settings are saved; a fresh TaskState then loads
        // what was stored.
        var again = new TaskState();
        again.LoadParams();
        Assert.Equal("ул. Ленина, 1", again.Parameters.Location);
        Assert.Equal("ABCD", again.Parameters.LicActivationCode);
        Assert.Equal(5, again.Acs5002.ModbusAddress);
        Assert.Equal(meter.Port, ((CMediaOverIP.CMediaOverIPOptions)again.Parameters.Media.Options).PortN);
    }
    /// <summary>Presses a button of the additional tab and waits for the status it ends with.</summary>
    void Press(string button, string status)
    {
        Find<TabControl>("tabControl").SelectedTab = Find<TabPage>("tpAdditional");
        // Waits until the button can be pressed and the version is read, so that the command runs
        // against a known meter.
        Pump(() => Find<Button>(button).Enabled && form.taskState.Acs5002.SoftVersion == 130);
        TaskState.StatusList.Clear();
        Find<Button>(button).PerformClick();
        Pump(() => TaskState.StatusList.Contains(status));
    }

    [Fact]
    public void NewPasswordReplacesTheOldOneForBatteryReset()
    {
        Find<TextBox>("tbCurrentPassword").Text = "0";
        Find<TextBox>("tbNewPassword").Text = "77";
        Press("btnSetPassword", "Пароль успешно изменен");
        // The current-password box still holds "0", which the password change replaced, so this
        // reset must be refused; with "77" it succeeds.
        Press("btnResetBattery", "Не удалось сбросить счетчик батареи");
        Find<TextBox>("tbCurrentPassword").Text = "77";
        Press("btnResetBattery", "Счетчик батареи сброшен в начальное состояние");
    }

    [Fact]
    public void RestoreCodeFromTheRequestCodeResetsThePassword()
    {
        // A code that is not hex sends nothing and ends the command, so the buttons come back.
        Find<TextBox>("tbRestoreCode").Text = "";
        Press("btnRestorePassword", "Не удалось сбросить пароль");
        // No meter answers at address 5: the read fails and ends its command.
        Find<NumericUpDown>("nudAddress").Value = 5;
        Press("btnReadRequest", "Не удалось прочитать код запроса");
        Find<NumericUpDown>("nudAddress").Value = 1;
        Press("btnReadRequest", "Код запроса прочитан");
        // The request code is shown in hex; it is parsed as hex so its complement can be formed.
        ulong request = ulong.Parse(Find<TextBox>("tbRequestCode").Text, System.Globalization.NumberStyles.HexNumber);
        // The stand-in's restore code for a request code is its complement.
        Find<TextBox>("tbRestoreCode").Text = (~request).ToString("X16");
        Press("btnRestorePassword", "Пароль сброшен в состояние по умолчанию");
    }

    [Fact]
    public void BatteryDisconnectedFlagReset()
    {
        Press("btnResetBatteryDisconnect", "Признак отключения батареи был сброшен");
    }

    [Fact]
    public void LicenceCodeIsRefused()
    {
        Find<TextBox>("tbLicCode").Text = "0123456789ABCDEF";
        Press("btnSendLic", "Лицензия записана");
        // The status says the command ended, while the label carries the meter's refusal of the
        // code.
        Assert.Equal("Некорректный код лицензии (1)", Find<Label>("lblLicResult").Text);
    }

    [Fact]
    public void PlotWindowReadsTheChosenArchiveIntoTheDatabase()
    {
        Pump(() => form.taskState.Acs5002.CurrentStateItems["Sn"].ReadValueIsValid);
        Archive.GetSns();
        // Removes the meter's stored month, day and hour rows, so that the checks after the read
        // see only what this read stored.
        Archive.DeleteData(MeterSn, new[] { "month", "day", "hour" });
        Find<Button>("btnPlots").PerformClick();
        var plots = Application.OpenForms.OfType<PlotForm>().Single();
        CheckBox Box(string name) => (CheckBox)plots.Controls.Find(name, true).Single();
        var update = (Button)plots.Controls.Find("btnReadData", true).Single();
        foreach (var name in new[] { "cbHour", "cbDay", "cbMonth" }) Box(name).Checked = false;
        // With no archive kind checked, the click gives a warning box instead of a read.
        Assert.Equal("Предупреждение", AnswerMessageBox(update.PerformClick));

        Box("cbMonth").Checked = true;
        update.PerformClick();
        // The button stays disabled while the read runs and comes back when it ends.
        Assert.False(update.Enabled);
        Pump(() => update.Enabled, 120);
        Assert.NotEmpty(Archive.GetDates(MeterSn, "month"));
        // Only the month archive was checked, so no day rows may be stored.
        Assert.Empty(Archive.GetDates(MeterSn, "day"));
        // The window reloads its meter list.
        Pump(() => ((ComboBox)plots.Controls.Find("cbSns", true).Single()).Items.Contains(MeterSn));

        // With the meter gone the link does not open: the read is dropped and "Обновить" comes back.
        meter.Dispose();
        // Waits until the dropped link is reported, so that the next click meets a closed link.
        Pump(() => TaskState.StatusList.Any(m => m.StartsWith("Проверьте настройки подключения")));
        update.PerformClick();
        Assert.False(update.Enabled);
        Pump(() => update.Enabled);
        plots.Close();
    }
}
