using System.IO;
using System.Linq;
using System.Windows.Forms;
using CounterExplorer.MainExplorer.Forms;
using CounterExplorer.MainExplorer.ProjectDescription;
using Xunit;

/// <summary>
/// The connection settings dialog: the ".." button lists the COM ports the program can open (a
/// port is a name like COM7 in the working directory under Mono) and OK keeps the chosen one.
/// </summary>
public class MediaEditorTests
{
    [Fact]
    public void ComPortPickerListsPortsAndOkStoresTheChosenOne()
    {
        File.WriteAllText("COM7", "");
        try
        {
            var editor = new FMediaEditor(new CMediaSerial("COM1"), new CMediaSerial.CMediaSerialOptions(), new CMediaOverIP.CMediaOverIPOptions());
            editor.Show();
            string[] listed = null;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var list = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "fmComList");
                if (list == null) return;
                timer.Stop();
                var combo = (ComboBox)list.Controls["cbComPort"];
                listed = combo.Items.Cast<string>().ToArray();
                combo.SelectedItem = "Serial port (COM7)";
                list.DialogResult = DialogResult.OK;
            };
            timer.Start();
            ((Button)editor.Controls.Find("bnPortName", true).First()).PerformClick();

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
