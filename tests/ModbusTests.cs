/*
 * Each test starts a MeterServer, opens a CDataMedia over IP with a chosen slave id and socket
 * timeout, queues a batch of parameters and blocks on a ManualResetEventSlim that the batch's
 * completion callback sets. The outcome is then read from media.Data and from the log lines that
 * the media's log callback adds to _events.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CounterExplorer.CounterInspector;
using CounterExplorer.MainExplorer.ProjectDescription;
using CounterExplorer.ModbusParameter;
using MeterStandIn;
using Xunit;

// CDataMedia's error paths over the Modbus RTU replacement (stubs/Modbus), as the program drives it:
// a slave exception reply, a timeout of a read and of a write, and a cancel.
public class ModbusTests
{
    /// <summary>
    /// Locked both where the log callback adds and where Logged reads, as the batch may log while
    /// the test checks.
    /// </summary>
    readonly List<string> _events = new List<string>();

    CDataMedia Open(MeterServer meter, byte devId, int timeout) =>
        new CDataMedia(new CMediaOverIP(new CMediaOverIP.CMediaOverIPOptions { Port = meter.Port.ToString(), SocketTimeout = timeout.ToString() }),
            devId, e => { lock (_events) _events.Add(e); });

    /// <summary>
    /// A 15-second bound makes a batch that never ends fail the test instead of hanging it.
    /// </summary>
    static void Wait(ManualResetEventSlim done) => Assert.True(done.Wait(15000), "batch did not finish");

    bool Logged(string text)
    {
        lock (_events) return _events.Exists(e => e.Contains(text));
    }

    [Fact]
    public void SlaveExceptionReplyIsReportedWithItsCode()
    {
        using (var meter = new MeterServer())
        {
            meter.Start();
            using (var media = Open(meter, 1, 1000))
            {
                var list = new CParametersList();
                list.AddReadInputRegister("", 9000, 1, "Нет такого");
                var done = new ManualResetEventSlim();
                media.ReadItems(1, list.Items, o => done.Set());
                Wait(done);
                Assert.Null(media.Data[0]);
                Assert.True(Logged("'Нет такого' exception 2"));
            }
        }
    }

    [Fact]
    public void AbsentSlaveTimesOutWithoutBreakingTheLink()
    {
        using (var meter = new MeterServer())
        {
            meter.Start();
            // No meter answers at id 77, and the 300 ms socket timeout ends each unanswered
            // request quickly.
            using (var media = Open(meter, 77, 300))
            {
                var list = new CParametersList();
                // A repeat count of 0 allows a single attempt, so one timeout ends the read.
                list.AddReadInputRegister("", 27, 1, "Версия", repeatCount: 0);
                var done = new ManualResetEventSlim();
                media.ReadItems(77, list.Items, o => done.Set());
                Wait(done);
                Assert.True(Logged("Не удалось прочитать параметр 'Версия'"));
                Assert.False(Logged("Операция ввода-вывода прервана"));
                Assert.True(media.Opened);

                // An unanswered write is reported as a read is, and ends its batch.
                list = new CParametersList();
                list.AddWriteHoldingRegister("", 121, 2, "Дата");
                list.AddReadInputRegister("", 27, 1, "Версия после записи", repeatCount: 0);
                done.Reset();
                // The second entry is null because the read item writes nothing; 3 << 8 | 1 is
                // 769, with 3 in the high byte and 1 in the low one.
                media.WriteItems(77, list.Items, new[] { new ushort[] { 2026, 3 << 8 | 1 }, null }, o => done.Set());
                Wait(done);
                Assert.True(Logged("Не удалось записать параметр 'Дата'"));
                // The batch ended at the failed write, so the read after it never ran and left no
                // log line.
                Assert.False(Logged("Версия после записи"));
            }
        }
    }

    [Fact]
    public void CancelBreaksTheRunningRequest()
    {
        using (var meter = new MeterServer())
        {
            meter.Start();
            // With a 10-second timeout, only the cancel can end the request within the 3000 ms
            // checked below.
            using (var media = Open(meter, 77, 10000))
            {
                var list = new CParametersList();
                list.AddReadInputRegister("", 27, 1, "Версия");
                var done = new ManualResetEventSlim();
                var clock = Stopwatch.StartNew();
                media.ReadItems(77, list.Items, o => done.Set());
                Thread.Sleep(300);
                media.Cancel();
                Wait(done);
                Assert.True(clock.ElapsedMilliseconds < 3000);
                Assert.True(Logged("Операция прервана пользователем"));
            }
        }
    }
}
