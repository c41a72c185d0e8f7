// Replaces the Modbus RTU master library (not served by any registry): RTU master over a COM port or a TCP socket.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using Modbus.Utility;

namespace Modbus.Device
{
    public class ModbusTransport
    {
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int Retries { get; set; } = 3;
        public int WaitToRetryMilliseconds { get; set; } = 250;
    }

    public abstract class ModbusMaster : IDisposable
    {
        const int Slice = 50;
        // Write a frame; read some bytes waiting at most the given ms (0 = nothing came); drop stale input.
        readonly Action<byte[], int> _write;
        readonly Func<byte[], int, int, int, int> _read;
        readonly Action _discard;
        readonly IDisposable _link;
        /// <summary>
        /// Cancel and this flag have no counterpart in the library's master. The next CheckCancel
        /// in Exchange or ReadExact clears the flag and throws OperationCanceledException, so a
        /// cancel set while idle ends the following request before it is sent.
        /// </summary>
        volatile bool _cancel;

        protected ModbusMaster(Action<byte[], int> write, Func<byte[], int, int, int, int> read, Action discard, IDisposable link)
        {
            _write = write; _read = read; _discard = discard; _link = link;
        }

        public ModbusTransport Transport { get; } = new ModbusTransport();

        // Ends the running request, or the next one, in OperationCanceledException.
        public void Cancel() => _cancel = true;

        public void Dispose() => _link.Dispose();

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            Read(slaveAddress, 3, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            Read(slaveAddress, 4, startAddress, numberOfPoints);

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var pdu = new byte[5 + 2 * data.Length];
            Put(pdu, 0, startAddress);
            Put(pdu, 2, (ushort)data.Length);
            pdu[4] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
                Put(pdu, 5 + 2 * i, data[i]);
            Request(slaveAddress, 16, pdu, 4);
        }

        ushort[] Read(byte slave, byte function, ushort start, ushort count)
        {
            var pdu = new byte[4];
            Put(pdu, 0, start);
            Put(pdu, 2, count);
            byte[] reply = Request(slave, function, pdu, 1 + 2 * count);
            var result = new ushort[count];
            for (int i = 0; i < count; i++)
                result[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return result;
        }

        static void Put(byte[] b, int at, ushort v)
        {
            b[at] = (byte)(v >> 8);
            b[at + 1] = (byte)v;
        }

        byte[] Request(byte slave, byte function, byte[] pdu, int replyDataLength)
        {
            var frame = new byte[pdu.Length + 2];
            frame[0] = slave;
            frame[1] = function;
            pdu.CopyTo(frame, 2);
            byte[] crc = ModbusUtility.CalculateCrc(frame);
            Array.Resize(ref frame, frame.Length + 2);
            crc.CopyTo(frame, frame.Length - 2);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return Exchange(frame, replyDataLength);
                }
                catch (TimeoutException) when (attempt < Transport.Retries)
                {
                    Thread.Sleep(Transport.WaitToRetryMilliseconds);
                }
            }
        }

        // One attempt; a missing or garbled reply ends in TimeoutException.
        byte[] Exchange(byte[] frame, int dataLength)
        {
            CheckCancel();
            _discard();
            _write(frame, Transport.WriteTimeout);
            var clock = Stopwatch.StartNew();
            var reply = new byte[5];
            ReadExact(reply, 0, 5, clock);
            bool crcOk;
            if (reply[1] == (frame[1] | 0x80))
            {
                crcOk = IsCrcOk(reply);
            }
            else
            {
                Array.Resize(ref reply, dataLength + 4);
                ReadExact(reply, 5, reply.Length - 5, clock);
                crcOk = IsCrcOk(reply) && reply[1] == frame[1] &&
                    (frame[1] == 16 ? reply[2] == frame[2] && reply[3] == frame[3] && reply[4] == frame[4] && reply[5] == frame[5] : reply[2] == dataLength - 1);
            }
            // A bad CRC, a wrong function, a wrong echo or a reply from another slave all become
            // TimeoutException here, so Request retries them like silence. The library's serial
            // transport reports a checksum mismatch as IOException instead.
            if (!crcOk || reply[0] != frame[0] && frame[0] != 0)
                throw new TimeoutException("Искаженный ответ устройства");
            if (reply.Length == 5)
                throw new SlaveException(frame[1], reply[2]);
            return reply;
        }

        static bool IsCrcOk(byte[] reply)
        {
            byte[] crc = ModbusUtility.CalculateCrc(reply);
            return crc[0] == 0 && crc[1] == 0;
        }

        void ReadExact(byte[] buffer, int offset, int count, Stopwatch clock)
        {
            while (count > 0)
            {
                CheckCancel();
                long left = Transport.ReadTimeout - clock.ElapsedMilliseconds;
                if (left <= 0)
                    throw new TimeoutException("Нет ответа от устройства");
                int n = _read(buffer, offset, count, (int)Math.Min(left, Slice));
                offset += n;
                count -= n;
            }
        }

        void CheckCancel()
        {
            if (!_cancel)
                return;
            _cancel = false;
            throw new OperationCanceledException();
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        ModbusSerialMaster(Action<byte[], int> write, Func<byte[], int, int, int, int> read, Action discard, IDisposable link)
            : base(write, read, discard, link) { }

        static bool IsTimeout(IOException e) =>
            (e.InnerException as SocketException)?.SocketErrorCode is SocketError.TimedOut or SocketError.WouldBlock;

        public static ModbusSerialMaster CreateRtu(TcpClient client)
        {
            Socket socket = client.Client;
            NetworkStream stream = client.GetStream();
            return new ModbusSerialMaster((frame, timeout) =>
            {
                socket.SendTimeout = timeout;
                try { stream.Write(frame, 0, frame.Length); }
                catch (IOException e) when (IsTimeout(e)) { throw new TimeoutException(e.Message, e); }
            }, (buffer, offset, count, timeout) =>
            {
                if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
                    return 0;
                int n;
                try { n = stream.Read(buffer, offset, count); }
                catch (IOException e) when (IsTimeout(e)) { return 0; }
                if (n == 0)
                    throw new IOException("Соединение закрыто");
                return n;
            }, () =>
            {
                while (socket.Available > 0)
                    stream.Read(new byte[socket.Available], 0, socket.Available);
            }, client);
        }

        public static ModbusSerialMaster CreateRtu(SerialPort port) =>
            new ModbusSerialMaster((frame, timeout) =>
            {
                port.WriteTimeout = timeout;
                port.Write(frame, 0, frame.Length);
            }, (buffer, offset, count, timeout) =>
            {
                port.ReadTimeout = timeout;
                try { return port.Read(buffer, offset, count); }
                catch (TimeoutException) { return 0; }
            }, port.DiscardInBuffer, port);
    }
}
