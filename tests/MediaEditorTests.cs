using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CounterExplorer;
using CounterExplorer.InspectorParameters;
using CounterExplorer.MainExplorer.Forms;
using CounterExplorer.MainExplorer.ProjectDescription;
using MeterStandIn;
using Xunit;

/// <summary>
/// The connection settings dialog: from the main window, OK reopens the link with the chosen media;
/// the ".." button lists the COM ports the program can open (a port is a name like COM7 in the
/// working directory under Mono) and OK keeps the chosen one.
/// </summary>
public class MediaEditorTests
{
    [Fact]
    public void MainWindowSettingsReopenTheLinkOverTheChosenMedia()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // A new installation has no settings file and starts on COM1, which does not open here.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CounterInspector", "inspectorProperties.xml"));
        using (var meter = new MeterServer())
        {
            meter.Start();
            var form = new MainForm();
            Assert.Equal("COM1", form.taskState.Parameters.Media.Name);
            form.Show();
            try
            {
                void Choose(string ip) => Ui.Answer(f => f is FMediaEditor, editor =>
                {
                    ((ComboBox)editor.Controls.Find("cbMediaType", true).Single()).SelectedItem = "OverIP";
                    // Read back as the dialog reads it: the first box of that name in the group.
                    var options = editor.Controls.Find("gbOptions", true).Single();
                    options.Controls["tbIP"].Text = ip;
                    options.Controls["tbPort"].Text = meter.Port.ToString();
                    ((Button)editor.Controls.Find("btnOk", true).Single()).PerformClick();
                }, ((Button)form.Controls.Find("btnMedia", true).Single()).PerformClick);
                Choose("127.0.0.1");
                Ui.Pump(() => MainFormTests.StateText(form).Contains("Заводской номер: " + MainFormTests.MeterSn));
                Assert.Equal("127.0.0.1:" + meter.Port, form.taskState.Parameters.Media.Name);
                // A host name is no IP address: the link does not open, and says why.
                Choose("meter");
                Ui.Pump(() => TaskState.StatusList.Any(m => m.Contains("Неверный IP адрес: meter")));
            }
            finally { form.Close(); }
        }
    }

    [Fact]
    public void ComPortPickerListsPortsAndOkStoresTheChosenOne()
    {
        File.WriteAllText("COM7", "");
        try
        {
            var editor = new FMediaEditor(new CMediaSerial("COM1"), new CMediaSerial.CMediaSerialOptions(), new CMediaOverIP.CMediaOverIPOptions());
            editor.Show();
            string[] listed = null;
            Ui.Answer(f => f.Name == "fmComList", list =>
            {
                var combo = (ComboBox)list.Controls["cbComPort"];
                listed = combo.Items.Cast<string>().ToArray();
                combo.SelectedItem = "Serial port (COM7)";
                list.DialogResult = DialogResult.OK;
            }, ((Button)editor.Controls.Find("bnPortName", true).First()).PerformClick);

            Assert.Contains("Serial port (COM7)", listed);
            Assert.Equal("COM7", editor.Controls.Find("tbPortName", true).First().Text);
            ((Button)editor.Controls.Find("btnOk", true).Single()).PerformClick();
            Assert.Equal("COM7", editor.MediaBase.Name);
            editor.Close();
        }
        finally
        {
            File.Delete("COM7");
        }
    }
}
