/*
 * Runs one batch of Modbus register reads and writes for a single device on a background thread,
 * over a connection from CConnectionData.Create. A public ReadItems, WriteItems or ReadWriteItems
 * call sets _lock, stores the device id, the completion callback and the context, installs the
 * parameter list and its result array, and starts Worker. Further calls return false until the
 * batch ends. Worker handles the parameters in list order, writing or reading each one to or from
 * the Data slot with the same index, and stops early once _needBreak is set or the connection is
 * unusable. At the end it clears the batch state and calls the completion callback on the worker
 * thread. Progress and errors go out as strings through onEvent. Between requests, updateTimeouts
 * adapts the transport timeouts, and DefaultCountIndex remembers which chunking worked last.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using CounterExplorer.ModbusParameter;
using CounterExplorer.MainExplorer.ProjectDescription;

namespace CounterExplorer.CounterInspector
{
    public class TModbusEvent : EventArgs
    {
        public string Message;
        public bool IsError;
        public bool IsStop;
        public bool IsDialog;
        public bool HideMessage;
    }

    internal class CDataMedia : IDisposable
    {
        /// <summary>
        /// The Modbus slave id sent with every request; each batch call overwrites it.
        /// </summary>
        protected byte _DevId;
        internal IConnectionData _connectionData;
        private Thread _thread;
        private List<CModbusParameter> _modbusParameters;
        /// <summary>
        /// One register array per parameter index. For reads, a slot stays null until that
        /// parameter is read in full. For writes, the caller supplies the slots.
        /// </summary>
        private ushort[][] _data;
        protected OnComplateDelegate _onComplate;
        protected Action<string> _onEvent;

        public ushort[][] Data
        {
            get { return _data; }
        }

        public List<CModbusParameter> ModbusParameters
        {
            get { return _modbusParameters; }
        }

        private bool _work = false;
        private bool _disposed = false;
        /// <summary>
        /// True from a batch call until Worker finishes; the public batch methods refuse to start
        /// while it is set.
        /// </summary>
        protected bool _lock = false;
        /// <summary>
        /// Set by the failure handlers in ReadParameter and WriteParameter, checked by Worker
        /// before each parameter, and reset by Worker when the batch ends.
        /// </summary>
        protected bool _needBreak = false;
        protected object[] _context = null;

        /// <summary>
        /// The connection opens here. A failure only produces an onEvent message, so the object
        /// exists even when Opened is false. On success onEvent still receives an empty string.
        /// </summary>
        public CDataMedia(CMediaBase mediaBase, byte devId, Action<string> onEvent)
        {
            _onEvent = onEvent;
            _DevId = devId;
            _connectionData = CConnectionData.Create(mediaBase);
            if (_connectionData != null)
            {
                if (_connectionData.IsOpened)
                {
                    SetEvent("", false, false, false, false);
                }
                else
                {
                    SetEvent("Проверьте настройки подключения. " + _connectionData.LastError, true, true, true, false);
                }
            }
            else
            {
                SetEvent("Проверьте настройки подключения", true, true, true, false);
            }
        }

       

        /// <summary>
        /// _work is set before the thread starts, so Dispose sees the batch as running from this
        /// point on.
        /// </summary>
        private void Open()
        {
            _thread = new Thread(Worker);
            _work = true;
            _thread.Start();
        }

        public bool IsNeedBreak
        {
            get
            {
                return _needBreak;
            }
        }

        public void BreakWork()
        {
            Cancel();
        }

        /// <summary>
        /// Reading Master here can itself trigger a reconnect on the IP connection; any exception
        /// is ignored.
        /// </summary>
        public void Cancel()
        {
            try
            {
                if (_connectionData != null && _connectionData.Master != null)
                    _connectionData.Master.Cancel();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only the message reaches the callback, and only when hideMessage is false.
        /// </summary>
        private void SetEvent(string message, bool isError, bool isStop, bool isDialog, bool hideMessage = false)
        {
            if (!hideMessage)
                if (_onEvent != null) _onEvent.Invoke(message);

        }
        
        /// <summary>
        /// Returns false when the index is out of range of either list, the slot is null, or the
        /// slot holds fewer than minCount registers. In the last case the out values are still set:
        /// for a slot of 4 registers and minCount 6, data holds the 4 and the result is false. Data
        /// must be set by a batch call first, because LINQ Count throws on null.
        /// </summary>
        public bool GetModbusData(ushort index, int minCount, out ushort[] data, out CModbusParameter parametr)
        {
            data = null;
            parametr = null;
            if (index >= Data.Count() || index >= ModbusParameters.Count())
                return false;

            data = Data[index];
            parametr = ModbusParameters[index];

            return data != null && parametr != null && !(data.Count() < minCount);
        }

        /// <summary>
        /// Adapts the timeouts after a successful request. Example with TimeoutDef 3000: at
        /// ReadTimeout 4500, a 200 ms reply (300 &lt; 4500) shrinks it to 4090 and sets the retry
        /// wait to 20. A 3500 ms reply at ReadTimeout 3000 grows it to 4500, with a retry wait of
        /// min(4500, 1000) = 1000. Replies between two thirds of the timeout and the timeout change
        /// nothing.
        /// </summary>
        private void updateTimeouts(System.Diagnostics.Stopwatch stopWatch)
        {
            double elapsedTime = stopWatch.ElapsedMilliseconds;
            if (elapsedTime*1.5 < _connectionData.Master.Transport.ReadTimeout)
            {
                if (_connectionData.Master.Transport.ReadTimeout > _connectionData.TimeoutDef)
                {
                    _connectionData.Master.Transport.ReadTimeout = (int)(_connectionData.Master.Transport.ReadTimeout / 1.1);
                }
                _connectionData.Master.Transport.WaitToRetryMilliseconds = 20;
            }
            else if (elapsedTime > _connectionData.Master.Transport.ReadTimeout)
            {
                // Growth stops once ReadTimeout reaches twice TimeoutDef, so a single step can
                // overshoot that limit by up to half.
                if (_connectionData.Master.Transport.ReadTimeout < _connectionData.TimeoutDef * 2)
                {
                    _connectionData.Master.Transport.ReadTimeout = (int)(_connectionData.Master.Transport.ReadTimeout * 1.5);
                    _connectionData.Master.Transport.WaitToRetryMilliseconds = _connectionData.Master.Transport.ReadTimeout < 1000 ? _connectionData.Master.Transport.ReadTimeout : 1000;
                }
            }
        }

        /// <summary>
        /// Sends the whole _data[_idx] array in one WriteMultipleRegisters call starting at the
        /// parameter's address. A cancel sets _needBreak. An I/O failure sets _needBreak and closes
        /// the connection. A slave exception or any other error is reported, and the batch goes on.
        /// </summary>
        private void WriteParameter(CModbusParameter mp,int _idx)
        {
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            try
            {
                SetEvent("Запись параметра  '" + mp.Description + "'", false, false, false, mp.HideSendMessage);
                // Read once, because each read of Master may reconnect. A null master raises
                // NullReferenceException, which the general catch below reports without stopping
                // the batch.
                Modbus.Device.ModbusMaster master = _connectionData?.Master;
                if (master != null)
                {
                    // Three retries for writes, overriding the value the previous request left.
                    master.Transport.Retries = 3;
                    master.WriteMultipleRegisters(_DevId, mp.Address.Value, _data[_idx]);
                }
                else throw new NullReferenceException("Невозможно установить соединение.");
                SetEvent("Записан параметр  '" + mp.Description + "'", false, false, false, mp.HideMessage);
                if (_connectionData != null)
                    updateTimeouts(stopWatch);
            }
            catch (OperationCanceledException)
            {
                _needBreak = true;
                SetEvent("Операция прервана пользователем", false, false, false, false);
            }
            catch (InvalidOperationException)
            {
                _needBreak = true;
                SetEvent("Операция ввода-вывода прервана", true, true, false, false);
                _connectionData.Close();
            }
            catch (System.IO.IOException)
            {
                _needBreak = true;
                SetEvent("Операция ввода-вывода прервана", true, true, false, false);
                _connectionData.Close();
            }
            catch (TimeoutException)
            {
                // After a timeout the read timeout grows by 1.5x, capped at three times
                // TimeoutDef. Example with TimeoutDef 3000 and timeout 3000: 4500. The thread then
                // sleeps for the uncapped value, and the failed write ends the batch as a failed
                // read does.
                int newTo = (int)(_connectionData.Master.Transport.ReadTimeout * 1.5);
                _connectionData.Master.Transport.ReadTimeout = newTo < _connectionData.TimeoutDef * 3 ? newTo : _connectionData.TimeoutDef * 3;
                Thread.Sleep(newTo);
                if (mp.BreakOnReadError)
                {
                    _needBreak = true;
                    SetEvent("Не удалось записать параметр '" + mp.Description + "'", true, true, false, mp.HideMessage);
                }
            }
            catch (Modbus.SlaveException e)
            {
                SetEvent("Параметр '" + mp.Description + "' exception " + e.SlaveExceptionCode.ToString(), false, false, false, mp.HideMessage);
                Thread.Sleep(20);
            }
            catch (Exception e)
            {
                SetEvent("Параметр '" + mp.Description + "' exception " + e.Message, false, false, false, false);
            }
            finally
            {
                stopWatch.Stop();
            }

        }
        /// <summary>
        /// Reads the parameter in chunks. Each strategy pair gives the first chunk size and then
        /// the size of every later chunk: a length of 20 gives 17 and 3 under {17,8}, and 6, 4, 4,
        /// 4 and 2 under {6,4}. Attempts start from the last successful strategy and rotate through
        /// the others, for at most four passes. A failed chunk discards the whole attempt. Only a
        /// complete read is stored in _data[_idx].
        /// </summary>
        private void ReadParameter(CModbusParameter mp,int _idx)
        {
            ushort[][] strategies = new[]
            {
                new ushort[]{17,8},
                new ushort[]{8,9},
                new ushort[]{7,6},
                new ushort[]{6,4}
            };
            int currentRepeat = 0;
            // The transport retries at most once, and only when RepeatCount is below -1; otherwise
            // repetition comes only from this method's loops.
            _connectionData.Master.Transport.Retries = mp.RepeatCount < -1 ? 1 : 0;
            for (int j = 0; j < 4; ++j)
            {
                for (int i = 0; i < strategies.Length; ++i)
                {
                    // Rotation starts at DefaultCountIndex: with a default of 2, the order is 2,
                    // 3, 0, 1.
                    int idx = (DefaultCountIndex + i) % strategies.Length;
                    ushort[] readingStrategy = strategies[idx];
                    List<CModbusParameter> mps = new List<CModbusParameter>();
                    ushort readedPart = readingStrategy[0];
                    ushort readed = 0;
                    // Splits the length into chunk copies of the parameter, each with a shifted
                    // address and a shortened length.
                    while (readed < mp.Length)
                    {
                        CModbusParameter mpp = mp.GetCopy();
                        mps.Add(mpp);
                        mpp.Address = new DeviceEditor.CModbusAddress((ushort)(mpp.Address.Value + readed));
                        mpp.Length = (ushort)(mpp.Length - readed);
                        if (mpp.Length > readedPart)
                            mpp.Length = readedPart;
                        readed += mpp.Length;
                        readedPart = readingStrategy[1];
                    }
                    int mpsReaded = 0;
                    ushort[] totalData = new ushort[mp.Length];
                    readed = 0;
                    foreach (CModbusParameter mpp2 in mps)
                    {
                        bool success = false;
                        System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                        stopWatch.Start();
                        try
                        {
                            SetEvent("Чтение параметра  '" + mp.Description + "'", false, false, false, mp.HideSendMessage);
                            Modbus.Device.ModbusMaster master = _connectionData?.Master;
                            if (master != null)
                            {
                                ushort[] data;
                                // Only holding and input registers are read; any other type throws
                                // ArgumentOutOfRangeException, which the general catch reports
                                // before pausing for 1 s.
                                if (mp.DataType == Modbus.Data.ModbusDataType.HoldingRegister)
                                    data = master.ReadHoldingRegisters(_DevId, mpp2.Address.Value, mpp2.Length);
                                else if (mp.DataType == Modbus.Data.ModbusDataType.InputRegister)
                                    data = master.ReadInputRegisters(_DevId, mpp2.Address.Value, mpp2.Length);
                                else
                                    throw new ArgumentOutOfRangeException();
                                // Copies only the requested count from the reply, appending after
                                // the previous chunks.
                                for (int k = 0; k < mpp2.Length; ++k)
                                    totalData[readed++] = data[k];
                            }
                            else throw new NullReferenceException("Невозможно установить соединение.");

                            SetEvent("Прочитан параметр '" + mp.Description + "'", false, false, false, mp.HideMessage);
                            ++mpsReaded;
                            if (_connectionData != null)
                                updateTimeouts(stopWatch);
                            success = true;
                        }
                        catch (OperationCanceledException)
                        {
                            _needBreak = true;
                            SetEvent("Операция прервана пользователем", false, false, false, false);
                        }
                        catch (InvalidOperationException)
                        {
                            _needBreak = true;
                            SetEvent("Операция ввода-вывода прервана", true, true, false, false);
                            _connectionData.Close();
                        }
                        catch (System.IO.IOException)
                        {
                            _needBreak = true;
                            SetEvent("Операция ввода-вывода прервана", true, true, false, false);
                            _connectionData.Close();
                        }
                        catch (TimeoutException)
                        { }
                        catch (NotImplementedException e)
                        {
                            SetEvent("Параметр '" + mp.Description + "' exception " + e.ToString(), false, false, false, mp.HideMessage);
                            Thread.Sleep(1000);
                        }
                        catch (FormatException e)
                        {
                            SetEvent("Параметр '" + mp.Description + "' exception " + e.ToString(), false, false, false, mp.HideMessage);
                            Thread.Sleep(1000);
                        }
                        catch (Modbus.SlaveException e)
                        {
                            // A slave exception ends the method at once: the slot stays null, and
                            // BreakOnReadError is not applied.
                            SetEvent("Параметр '" + mp.Description + "' exception " + e.SlaveExceptionCode.ToString(), false, false, false, mp.HideMessage);
                            return;
                        }
                        catch (NullReferenceException)
                        {
                            _needBreak = true;
                        }
                        catch (Exception e)
                        {
                            SetEvent("Параметр '" + mp.Description + "' exception " + e.Message, false, false, false, false);
                            Thread.Sleep(1000);
                        }
                        finally
                        {
                            stopWatch.Stop();
                        }
                        // A timeout or other non-breaking error ends this attempt at the failed
                        // chunk.
                        if (!success)
                            break;
                    }
                    if (_needBreak)
                        break;
                    // On full success the slot is filled, and this strategy becomes the starting
                    // point for later parameters and batches.
                    if (mpsReaded == mps.Count)
                    {
                        _data[_idx] = totalData;
                        if (DefaultCountIndex != idx)
                        {
                            DefaultCountIndex = idx;
                        }
                        return;
                    }
                    // When the parameter fits in one chunk, every strategy sends the same request,
                    // so a pass stops after two attempts. Example: length 4 tries once at i = 0
                    // and once at i = 1, then starts the next pass.
                    if (i > 0 && mps.Count == 1)
                        break;
                    // currentRepeat counts failed attempts across strategies and passes. With
                    // RepeatCount 2, three attempts fail before the batch is stopped; a negative
                    // RepeatCount leaves only the loop limits.
                    if (mp.RepeatCount >= 0 && currentRepeat >= mp.RepeatCount)
                    {
                        _needBreak = true;
                        break;
                    }
                    ++currentRepeat;

                }
                if (_needBreak)
                    break;
            }
            // Reached after exhausted attempts or any break, but not after success or a slave
            // exception.
            if (mp.BreakOnReadError)
            {
                _needBreak = true;
                SetEvent("Не удалось прочитать параметр '" + mp.Description + "'", true, true, false, mp.HideMessage);
            }
        }

        /// <summary>
        /// Each read of Master may reconnect, so this check can also restore a dropped IP
        /// connection.
        /// </summary>
        private bool IsValidConnectionData()
        {
            return _connectionData != null && _connectionData.Master != null && _connectionData.Master.Transport != null;
        }

        private static int _batchCount = 0;



        /// <summary>
        /// Runs on the batch thread. Slot index equals list index for both reads and writes.
        /// </summary>
        private void Worker()
        {
            _batchCount++;
            for (var index = 0; index < _modbusParameters.Count; index++)
            {
                CModbusParameter mp = _modbusParameters[index];
                if (mp.Writing)
                {
                    if (_needBreak || !IsValidConnectionData())
                        break;
                    WriteParameter(mp, index);
                }
                else
                {
                    // Pauses 20 ms before every read except one in the first slot.
                    if(index != 0)
                        Thread.Sleep(20);
                    if (_needBreak || !IsValidConnectionData())
                        break;
                    ReadParameter(mp, index);
                }
            }
            // State is cleared before the callback runs, so the callback can start the next batch
            // on this object.
            _lock = false;
            _thread = null;
            _work = false;
            _needBreak = false;
            if (_onComplate != null) _onComplate.Invoke(_context);
        }

        /// <summary>
        /// Index into the strategy table in ReadParameter; it carries over across parameters and
        /// batches.
        /// </summary>
        private int DefaultCountIndex = 0;

        /// <summary>
        /// The caller's array must have a slot for every writing parameter at the same index; read
        /// parameters in the same list fill their own slots in that array.
        /// </summary>
        private void WriteItems(List<CModbusParameter> mbItem, ushort[][] data)
        {
            _modbusParameters = mbItem;
            _data = data;
            Open();
        }
        /// <summary>
        /// A fresh array, so slots from an earlier batch are not kept.
        /// </summary>
        private void ReadItems(List<CModbusParameter> mbItem)
        {
            _modbusParameters = mbItem;
            _data = new ushort[mbItem.Count][];
            Open();
        }


        /// <summary>
        /// The callbacks are cleared first, so a batch that ends during disposal reports nothing.
        /// The worker gets 100 ms after Cancel, then up to 1000 ms more, and the connection is
        /// closed whether or not it has finished.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            _disposed = true;
            _onEvent = null;
            _onComplate = null;
            if (disposing)
            {
                try
                {
                    try
                    {
                        if (_work)
                        {
                            if (_thread != null)
                            {
                                Cancel();
                                _thread.Join(100);
                                if (_work)
                                {
                                    _thread.Join(1000);
                                    _work = false;
                                }
                                _thread = null;
                            }
                        }
                    }
                    catch { }
                    if (_connectionData != null)
                    {
                        _connectionData.Close();
                        _connectionData = null;
                    }
                }
                catch { }
            }
        }



        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each public batch method returns false while a batch runs; otherwise it starts one and
        /// returns true at once, and the results arrive in the callback.
        /// </summary>
        public bool WriteItems(byte devId, List<CModbusParameter> mbItem, ushort[][] data, OnComplateDelegate onComplate, object[] context)
        {
            if (_lock)
            {
                return false;
            }
            _DevId = devId;
            _lock = true;
            _context = context;
            _onComplate = onComplate;
            WriteItems(mbItem, data);
            return true;
        }
        public bool WriteItems(byte devId, List<CModbusParameter> mbItem, ushort[][] data, OnComplateDelegate onComplate)
        {
            if (_lock)
            {
                return false;
            }
            _DevId = devId;
            _lock = true;
            _context = null;
            _onComplate = onComplate;
            WriteItems(mbItem, data);
            return true;
        }
        public bool ReadItems(byte devId, List<CModbusParameter> mbItem, OnComplateDelegate onComplate, object[] context)
        {
            if (_lock)
            {
                return false;
            }
            _DevId = devId;
            _lock = true;
            _context = context;
            _onComplate = onComplate;
            ReadItems(mbItem);
            return true;
        }
        /// <summary>
        /// Passes the caller's data the way WriteItems does; each parameter's Writing flag decides
        /// whether its slot is sent or filled.
        /// </summary>
        public bool ReadWriteItems(byte devId, List<CModbusParameter> mbItem, ushort[][] data, OnComplateDelegate onComplate, object[] context)
        {
            if (_lock)
            {
                return false;
            }
            _DevId = devId;
            _lock = true;
            _context = context;
            _onComplate = onComplate;
            WriteItems(mbItem, data);
            return true;
        }
        public bool ReadItems(byte devId, List<CModbusParameter> mbItem, OnComplateDelegate onComplate)
        {
            if (_lock)
            {
                return false;
            }
            _DevId = devId;
            _lock = true;
            _context = null;
            _onComplate = onComplate;
            ReadItems(mbItem);
            return true;
        }

        /// <summary>
        /// False when no connection was created or it failed to open; Close on the connection also
        /// makes it false.
        /// </summary>
        public bool Opened
        {
            get
            {
                return _connectionData != null && _connectionData.IsOpened;
            }
        }

        public delegate void OnComplateDelegate(object[] objects);
    }
}
