// Replaces the Modbus RTU master library (not served by any registry): data types, slave exception and CRC.
using System;

namespace Modbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte code)
            : base("Устройство ответило исключением " + code + " на функцию " + function) { SlaveExceptionCode = code; }

        public byte SlaveExceptionCode { get; }
    }
}

namespace Modbus.Data
{
    public enum ModbusDataType { HoldingRegister, InputRegister }
}

namespace Modbus.Utility
{
    public static class ModbusUtility
    {
        // CRC-16 (polynomial 0xA001, start 0xFFFF) as [lo, hi]; over a frame with its CRC appended it gives [0, 0].
        public static byte[] CalculateCrc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
