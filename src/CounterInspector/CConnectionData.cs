/*
 * Builds the connection object that a batch runner uses to talk Modbus RTU, either over a TCP
 * socket or over a serial port, chosen by the media type in the settings. Create returns null when
 * there are no settings or the media type is neither OverIP nor Serial. Each constructor does all
 * the opening work and does not throw on an ordinary failure: it writes a message to LastError and
 * leaves IsOpened false. The IP variant rebuilds its socket and master when Master is read while
 * the socket reports not connected; the serial variant returns its master as it is. Close releases
 * the transport and the master and clears IsOpened.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using CounterExplorer.MainExplorer;
using CounterExplorer.MainExplorer.ProjectDescription;
using static CounterExplorer.MainExplorer.ProjectDescription.CMediaOverIP;
using static CounterExplorer.MainExplorer.ProjectDescription.CMediaSerial;
using Modbus.Device;

namespace CounterExplorer.CounterInspector
{
    public static class CConnectionData
    {
        /// <summary>
        /// Each constructor casts Options to its own options type, so Options must match MediaType
        /// or the constructor throws InvalidCastException.
        /// </summary>
        public static IConnectionData Create(CMediaBase mediaBase)
        {
            if (mediaBase != null && mediaBase.Options != null)
            {
                if (mediaBase.MediaType == EMediaType.OverIP) return new CIPConnectionData(mediaBase.Options);
                if (mediaBase.MediaType == EMediaType.Serial) return new CSerialConnectionData(mediaBase.Options);
            }
            return null;
        }
    }

    internal class CIPConnectionData : IConnectionData, IDisposable
    {
        /// <summary>
        /// Replaced on every reconnect, and null while no connect has reported Connected.
        /// </summary>
        private ModbusSerialMaster _modbusSerialMaster;

        public void Dispose()
        {
            Dispose(true);
        }

        private bool _disposed = false;
        private TcpClient _tcpClient;
        /// <summary>
        /// int.TryParse writes 0 here when parsing fails, so a constructor that stops at the
        /// timeout check leaves TimeoutDef at 0, not 3000.
        /// </summary>
        private int timeOutDef = 3000;

        public CIPConnectionData(CMediaOptions mediaOptions)
        {
            IsOpened = false;
            CMediaOverIPOptions ipOptions = (CMediaOverIPOptions) mediaOptions;
            // The parsed value is in milliseconds; it becomes both the socket receive timeout and
            // the master's read timeout, and CDataMedia treats it as the baseline for its adaptive
            // timeouts.
            if (!int.TryParse(ipOptions.SocketTimeout, out timeOutDef))
            {
                LastError = "Неверный Socket Timeout: " + ipOptions.SocketTimeout;
                return;
            }
            IPAddress address;
            if (!IPAddress.TryParse(ipOptions.IP, out address))
            {
                LastError = "Неверный IP адрес: " + ipOptions.IP;
                return;
            }
            // Kept so ReStartSocetConnection can reconnect to the same endpoint later.
            IP = new IPEndPoint(address, ipOptions.PortN);
            try
            {
                // Kept in its own try so that a failure here is reported with the endpoint instead
                // of as a master error.
                _tcpClient = new TcpClient();
            }
            catch (Exception e)
            {
                LastError = "Во время попытки подключения к " + IP.ToString() + " произошла ошибка:\n" + e.Message;
                return;
            }
            try
            {
                // Keep-alive is set before Connect; Connect blocks, and a refused or unreachable
                // endpoint throws, which the catch below turns into LastError.
                _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                _tcpClient.Connect(IP);
                if (_tcpClient.Connected)
                {
                    _tcpClient.ReceiveTimeout = timeOutDef;
                    _tcpClient.SendTimeout = 1000;
                    // CreateRtu over a TcpClient sends RTU frames over the TCP stream, not Modbus
                    // TCP frames.
                    _modbusSerialMaster = ModbusSerialMaster.CreateRtu(_tcpClient);
                }
                else
                    _modbusSerialMaster = null;
                if (_modbusSerialMaster != null)
                {
                    // These are starting values only: CDataMedia overwrites Retries before each
                    // request and tunes ReadTimeout and WaitToRetryMilliseconds after each
                    // successful one.
                    _modbusSerialMaster.Transport.ReadTimeout = timeOutDef;
                    _modbusSerialMaster.Transport.WaitToRetryMilliseconds = 5;
                    _modbusSerialMaster.Transport.WriteTimeout = 1000;
                    _modbusSerialMaster.Transport.Retries = 7;
                }
                else
                {
                    LastError = "Не удалось создать ModbusMaster";
                    return;
                }
            }
            catch (Exception e)
            {
                LastError = "Во время попытки создать ModbusMaster произошла ошибка:\n" + e.Message;
                return;
            }
            // Only the full success path reaches here; every early return above leaves IsOpened
            // false.
            LastError = "";
            IsOpened = true;
        }

        /// <summary>
        /// The _disposed flag makes a second call do nothing; the master is disposed before its
        /// client is closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                if (_modbusSerialMaster != null)
                    _modbusSerialMaster.Dispose();
                if (_tcpClient != null)
                    _tcpClient.Close();
            }
            _disposed = true;
        }

        /// <summary>
        /// Runs on every read of Master. The result is the socket's Connected state after any
        /// restart. If no client was ever created, reading Connected throws NullReferenceException,
        /// which the catch turns into LastError and IsOpened false.
        /// </summary>
        private bool TryConnect()
        {
            try
            {
                if (!_tcpClient.Connected)
                {
                    ReStartSocetConnection();
                }
                if (_tcpClient.Connected) {
                    return true;
                }
                else {
                    return false;
                }

            }
            catch (Exception e)
            {
                LastError = e.Message;
                IsOpened = false;
            }

            return false;
        }

        public int TimeoutDef
        {
            get { return timeOutDef; }
        }

        /// <summary>
        /// Closes the old client, disposes the old master, then repeats the constructor's connect
        /// steps against the stored endpoint. It sets LastError to empty and IsOpened to true only
        /// when a new master is built.
        /// </summary>
        private bool ReStartSocetConnection()
        {
            try {
                _tcpClient.Close();
                _tcpClient = null;
                if (_modbusSerialMaster != null)
                    _modbusSerialMaster.Dispose();
                try {
                    _tcpClient = new TcpClient();
                }
                catch (Exception e) {
                    LastError = "Во время попытки подключения к " + IP.ToString() + " произошла ошибка:\n" + e.Message;
                    return false;
                }
                try {
                    _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    _tcpClient.Connect(IP);
                    if (_tcpClient.Connected) {
                        _tcpClient.ReceiveTimeout = timeOutDef;
                        
                        _modbusSerialMaster = ModbusSerialMaster.CreateRtu(_tcpClient);
                    }
                    else
                        _modbusSerialMaster = null;
                    if (_modbusSerialMaster != null) {
                        _modbusSerialMaster.Transport.ReadTimeout = timeOutDef;
                        _modbusSerialMaster.Transport.WaitToRetryMilliseconds = 5;
                        _modbusSerialMaster.Transport.Retries = 7;
                    }
                    else {
                        LastError = "Не удалось создать ModbusMaster";
                        return false;
                    }
                }
                catch (Exception e) {
                    LastError = "Во время попытки создать ModbusMaster произошла ошибка:\n" + e.Message;
                    return false;
                }
                LastError = "";
                IsOpened = true;

            }
            catch (Exception)
            {
            }
            return true;
        }



        public string LastError { get; set; }
        public bool IsOpened { get; set; }

        /// <summary>
        /// Each read may block on a reconnect and returns null when the socket stays disconnected.
        /// Callers should read it once into a local, as WriteParameter and ReadParameter do.
        /// </summary>
        public Modbus.Device.ModbusMaster Master
        {
            get
            {
                return TryConnect() ? _modbusSerialMaster : null;
            }
        }

        protected int PortN { get; private set; }
        protected IPEndPoint IP { get; private set; }

        /// <summary>
        /// Does nothing when no client was ever created; that case already leaves IsOpened false
        /// from the constructor.
        /// </summary>
        public void Close()
        {
            if (_tcpClient != null)
            {
                if (_tcpClient.Connected) 
                    _tcpClient.Close();
                if (_modbusSerialMaster != null) 
                    _modbusSerialMaster.Dispose();
                IsOpened = false;
            }
        }
    }

    /// <summary>
    /// A serial variant with no reconnect: the port is opened once in the constructor.
    /// </summary>
    internal class CSerialConnectionData : IConnectionData
    {
        private readonly SerialPort _serialPort;
        private readonly ModbusSerialMaster _serialMaster;

        public int TimeoutDef
        {
            get { return timeOutDef; }
        }

        /// <summary>
        /// Never changed by the options, so TimeoutDef is 300 ms for every serial connection; the
        /// field initializer runs before the constructor body, so the port and transport see 300.
        /// </summary>
        private int timeOutDef = 300;

        public CSerialConnectionData(CMediaOptions options)
        {
            IsOpened = false;
            CMediaSerialOptions mediaOptions = (CMediaSerialOptions) options;

            // Building the port does not open it; Open below can throw for a missing or busy port
            // name.
            _serialPort = new SerialPort(mediaOptions.PortName, mediaOptions.BaudRate, mediaOptions.Parity)
            {
                StopBits = mediaOptions.StopBits,
                ReadTimeout = timeOutDef,
                WriteTimeout = 1
            };
            try
            {
                _serialPort.Open();
            }
            catch (Exception e)
            {
                LastError = "При открытии COM порта произошла ошибка:" + e.Message;
                return;
            }
            // This status text stays in LastError after a successful open. Callers should test
            // IsOpened, not whether LastError is empty.
            LastError = "COM порт открыт";
            _serialMaster = ModbusSerialMaster.CreateRtu(_serialPort);
            // On this branch the port is closed again, so a half-built connection does not keep
            // it.
            if (_serialMaster != null)
            {
                _serialMaster.Transport.ReadTimeout = timeOutDef;
                _serialMaster.Transport.WriteTimeout = 100;
                _serialMaster.Transport.Retries = 4;
            }
            else
            {
                LastError = "При попытке создания ModbusMaster произошла ошибка";
                _serialPort.Close();
                return;
            }
            IsOpened = true;
        }

        public string LastError { get; set; }
        public bool IsOpened { get; set; }

        /// <summary>
        /// Returned without checks, so it is null when the port failed to open.
        /// </summary>
        public ModbusMaster Master
        {
            get { return _serialMaster; }
        }

        /// <summary>
        /// Closes the port only if it is open, then disposes the master and the port.
        /// </summary>
        public void Close()
        {
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                    _serialPort.Close();
                if (_serialMaster != null)
                    _serialMaster.Dispose();
                _serialPort.Dispose();
                IsOpened = false;
            }
        }
    }
}
