/*
 * Sets up a trace log with timestamped lines in the roaming application-data folder, then runs the
 * main window. Any exception that escapes the message loop is shown in a message box with its
 * stack trace, and the program then ends.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace CounterExplorer
{
    internal class TraceListenerWithDateTime : TextWriterTraceListener
    {
        public TraceListenerWithDateTime(string fileName) : base(fileName)
        {
        }

        public override void WriteLine(string? message)
        {
            // Each line gets a 12-hour clock prefix with milliseconds and no AM/PM marker, e.g.
            // 03:07:45:123 | message.
            base.WriteLine(DateTime.Now.ToString("hh:mm:ss:fff | ") + message);
        }
    }

    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string locAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            TraceListener t = new TraceListenerWithDateTime(locAppData + "\\CounterInspector\\inspector.log");
            Trace.Listeners.Add(t);
            // Each entry is written to the file at once, so the log stays complete even if the
            // process ends abruptly.
            Trace.AutoFlush = true;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace, "Ошибка выполнения программы");
            }
        }
    }
}
