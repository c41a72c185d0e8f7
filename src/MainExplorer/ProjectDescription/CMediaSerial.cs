/*
 * Describes a serial-port medium. Each constructor hands EMediaType.Serial and an options object
 * to Init: fresh defaults, the caller's own options, or defaults with only the port name replaced.
 * The nested options class holds port name, baud rate, parity and stop bits, each tagged with
 * attributes that list its choices. XmlInclude makes that nested type known to XmlSerializer.
 */
using System.Xml.Serialization;
using Modbus.Device;
using System.ComponentModel;
using Modbus.Data;
using Modbus.Utility;
using CounterExplorer.Utils;
using System.IO.Ports;
using CounterExplorer.Gost.DeviceEditor;

namespace CounterExplorer.MainExplorer.ProjectDescription
{
	[XmlInclude(typeof(CMediaSerial.CMediaSerialOptions))]
	public class CMediaSerial : CMediaBase
    {
		public CMediaSerial()
		{
			this.Init(EMediaType.Serial, new CMediaSerialOptions());
		}

		public CMediaSerial(CMediaSerialOptions serialOptions)
		{
			this.Init(EMediaType.Serial, serialOptions);
		}

		public CMediaSerial(string comPortName)
		{
			this.Init(EMediaType.Serial, new CMediaSerialOptions(comPortName));
		}

		/// <summary>
		/// The name comes from PortName when the options are serial ones and is empty otherwise.
		/// The setter ignores any value, so with PortName "COM3" Name stays "COM3" whatever is
		/// assigned.
		/// </summary>
		public override string Name { get { return this.Options is CMediaSerialOptions ? ((CMediaSerialOptions)this.Options).PortName : ""; } set { } }

        public class CMediaSerialOptions : CMediaOptions
        {
			[Description("Используемый порт")]
			public string PortName = "COM1";

			/// <summary>
			/// The field is a plain int rather than BaudRates, so nothing in this type stops a rate
			/// outside the eleven listed ones from being stored.
			/// </summary>
			[Description("Бит в секунду"), EnumValuesDescription((int)BaudRates.BR_1200, "1200", 1200), EnumValuesDescription((int)BaudRates.BR_1800, "1800", 1800), EnumValuesDescription((int)BaudRates.BR_2400, "2400", 2400), EnumValuesDescription((int)BaudRates.BR_4800, "4800", 4800), EnumValuesDescription((int)BaudRates.BR_7200, "7200", 7200),
EnumValuesDescription((int)BaudRates.BR_9600, "9600", 9600), EnumValuesDescription((int)BaudRates.BR_14400, "14400", 14400), EnumValuesDescription((int)BaudRates.BR_19200, "19200", 19200), EnumValuesDescription((int)BaudRates.BR_38400, "38400", 38400), EnumValuesDescription((int)BaudRates.BR_57600, "57600", 57600), EnumValuesDescription((int)BaudRates.BR_115200, "115200", 115200)]
			public int BaudRate = 9600;

			[Description("Чётность"), EnumValuesDescription((int)Parity.None, "Нет", Parity.None), EnumValuesDescription((int)Parity.Odd, "Нечет", Parity.Odd), EnumValuesDescription((int)Parity.Even, "Чет", Parity.Even)]
			public Parity Parity = Parity.None;

			/// <summary>
			/// StopBits.None is not offered here, since SerialPort rejects it when it is assigned.
			/// </summary>
			[Description("Стоповые биты"), EnumValuesDescription((int)StopBits.One, "1", StopBits.One), EnumValuesDescription((int)StopBits.OnePointFive, "1,5", StopBits.OnePointFive), EnumValuesDescription((int)StopBits.Two, "2", StopBits.Two)]
			public StopBits StopBits = StopBits.One;

			public CMediaSerialOptions()
			{
			}

			public CMediaSerialOptions(string comPortName)
            {
				// Only the port changes; baud rate, parity and stop bits keep their defaults of
				// 9600, none and one.
				this.PortName = comPortName;
			}

			/// <summary>
			/// Two options objects are equal when all four settings match, even if they are
			/// separate instances; null or any other type gives false.
			/// </summary>
			public override bool Equals(object obj)
            {
				var item = obj as CMediaSerialOptions;
                if (item != null)
					return PortName == item.PortName && BaudRate == item.BaudRate && Parity == item.Parity && StopBits == item.StopBits;
                return false;
            }
        }
    }
}
