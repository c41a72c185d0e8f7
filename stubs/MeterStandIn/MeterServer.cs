// Stand-in for the gas meter and its USB/IP adapter (a device stand-in): a TCP server on 127.0.0.1 that answers
// Modbus RTU frames (functions 03, 04, 16) as the meter at its address and at 0, and as the adapter at 32.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Utility;

namespace MeterStandIn
{
    public class MeterServer : IDisposable
    {
        readonly Meter _meter;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        TcpListener _listener;
        int _port;

        public MeterServer(int port = 0, byte address = 1, int version = 130)
        {
            _port = port;
            _meter = new Meter(address, version);
        }

        // With a pressure sensor the meter measures pressure and offers Pc/Xa/Xy instead of pressure/Z.
        public bool PressureSensor { get { return _meter.Sensor; } set { _meter.Sensor = value; } }

        // The size index (input 26): 2 is G4, 8 is G60.
        public int Size { get { return _meter.Size; } set { _meter.Size = value; } }

        public int Port { get { return _port; } }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (_listener != null) _listener.Stop();
            lock (_clients)
            {
                foreach (var c in _clients) c.Close();
                _clients.Clear();
            }
        }

        public void Dispose() { Stop(); }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var c = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // the listener was stopped
        }

        void Serve(TcpClient client)
        {
            var buf = new List<byte>();
            var chunk = new byte[512];
            var last = DateTime.UtcNow;
            try
            {
                var s = client.GetStream();
                int n;
                while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
                {
                    // A partial frame left for over a second is a remnant: the master has given up on it.
                    if ((DateTime.UtcNow - last).TotalSeconds > 1) buf.Clear();
                    last = DateTime.UtcNow;
                    for (int i = 0; i < n; i++) buf.Add(chunk[i]);
                    int len;
                    while ((len = FrameLength(buf)) > 0 && buf.Count >= len)
                    {
                        var f = buf.GetRange(0, len).ToArray();
                        buf.RemoveRange(0, len);
                        var crc = ModbusUtility.CalculateCrc(Head(f));
                        if (crc[0] != f[len - 2] || crc[1] != f[len - 1])
                        {
                            buf.Clear(); // bad CRC: no reply, and whatever follows is out of step
                            break;
                        }
                        var reply = _meter.Handle(f);
                        if (reply != null) s.Write(reply, 0, reply.Length);
                    }
                    if (len < 0) buf.Clear();
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_clients) _clients.Remove(client);
                client.Close();
            }
        }

        static byte[] Head(byte[] f)
        {
            var h = new byte[f.Length - 2];
            Array.Copy(f, h, h.Length);
            return h;
        }

        // Whole frame length from its head; 0 while more bytes are needed, -1 for an unknown function.
        static int FrameLength(List<byte> b)
        {
            if (b.Count < 2) return 0;
            if (b[1] == 3 || b[1] == 4) return 8;
            if (b[1] == 16) return b.Count < 7 ? 0 : 9 + b[6];
            return -1;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = 8080, address = 1, version = 130;
            bool sensor = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--address": address = int.Parse(args[++i]); break;
                    case "--version": version = int.Parse(args[++i]); break;
                    case "--sensor": sensor = true; break;
                    default: Console.Error.WriteLine("usage: MeterStandIn.exe [--port 8080] [--address 1] [--version 130] [--sensor]"); return;
                }
            }
            var server = new MeterServer(port, (byte)address, version) { PressureSensor = sensor };
            server.Start();
            Console.WriteLine("MeterStandIn: meter at Modbus address {0} (version {1}), adapter at 32, listening on 127.0.0.1:{2}", address, version, server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
