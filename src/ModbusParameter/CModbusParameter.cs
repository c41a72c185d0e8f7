/*
 * Models Modbus register parameters and a list that collects them. A parameter carries a wrapped
 * address, register count, data kind, multiplier, and flags for writing, stopping on read errors
 * and hiding messages. The list's three Add methods build parameters with the same defaults and
 * differ only in data kind and the writing flag.
 */
using System.Collections.Generic;
using Modbus.Device;
using Modbus.Data;
using CounterExplorer.DeviceEditor;

namespace CounterExplorer.ModbusParameter
{
	public class CModbusParameter
	{
		public string Name;
		public CModbusAddress Address;
		public ushort Length;
		public string Description;
		public ModbusDataType DataType;

		public double Mult;
		public bool BreakOnReadError;
		public bool HideSendMessage, HideMessage;
		public bool Writing;
		public int RepeatCount;

		public CModbusParameter GetCopy()
		{
			// Shallow copy: each field is copied as it stands, so the copy's fields can be
			// reassigned without touching the original, but any object a field refers to is
			// shared.
			return (CModbusParameter)this.MemberwiseClone();
		}

		/// <summary>
		/// Argument order differs from field order, with writing third and hideMessage before
		/// hideSendMessage, so positional callers must keep this order.
		/// </summary>
		public CModbusParameter(string name, CModbusAddress address, bool writing, ushort length, string description, double mult, bool breakOnReadError, ModbusDataType dataType, bool hideMessage, bool hideSendMessage, int repeatCount)
		{
			this.Name = name;
			this.Address = address;
			this.Length = length;
			this.Description = description;
			this.DataType = dataType;
			this.Mult = mult;
			this.BreakOnReadError = breakOnReadError;
			this.HideMessage = hideMessage;
			this.HideSendMessage = hideSendMessage;
			this.Writing = writing;
			this.RepeatCount = repeatCount;
		}
	}

	public class CParametersList
	{
		public List<CModbusParameter> Items = new List<CModbusParameter>();

		/// <summary>
		/// The defaults are a multiplier of 1, stop on read errors, messages shown, send messages
		/// hidden, and a repeat count of -1. For example, AddReadInputRegister("T", 100, 2, "x")
		/// adds an InputRegister entry at address 100 with Writing false.
		/// </summary>
		public void AddReadInputRegister(string name, ushort address, ushort length, string description, double mult = 1, bool breakOnReadError = true, bool hideMessage = false, bool hideSendMessage = true, int repeatCount = -1)
		{
			Items.Add(new CModbusParameter(name, new CModbusAddress(address), false, length, description, mult, breakOnReadError, ModbusDataType.InputRegister, hideMessage, hideSendMessage, repeatCount));
		}

		public void AddReadHoldingRegister(string name, ushort address, ushort length, string description, double mult = 1, bool breakOnReadError = true, bool hideMessage = false, bool hideSendMessage = true, int repeatCount = -1)
		{
			Items.Add(new CModbusParameter(name, new CModbusAddress(address), false, length, description, mult, breakOnReadError, ModbusDataType.HoldingRegister, hideMessage, hideSendMessage, repeatCount));
		}

		/// <summary>
		/// This uses the same data kind as AddReadHoldingRegister; only the Writing flag, set to
		/// true here, tells the two apart.
		/// </summary>
		public void AddWriteHoldingRegister(string name, ushort address, ushort length, string description, double mult = 1, bool breakOnReadError = true, bool hideMessage = false, bool hideSendMessage = true, int repeatCount = -1)
		{
			Items.Add(new CModbusParameter(name, new CModbusAddress(address), true, length, description, mult, breakOnReadError, ModbusDataType.HoldingRegister, hideMessage, hideSendMessage, repeatCount));
		}

	}
}
