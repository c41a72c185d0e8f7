using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Globalization;

namespace CounterExplorer.DeviceEditor
{
    /// <summary>
    /// Предоставляет сервисы для работы с адресом в протоколе Modbus.
    /// </summary>
    /// <remarks>
    /// Прибор имеет уникальный адрес. Адрес используется в протоколе Modbus.
    /// </remarks>
    public class CModbusAddress
    {
        private UInt16 _value;

        /// <summary>
        /// Десятичное значение адреса. Свойство сериалибуется.
        /// </summary>
        [XmlAttribute("Value")]
        public UInt16 Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// HEX значение адреса. Свойство не сериалибуется.
        /// </summary>
        [XmlIgnore]
        public String Hex
        {
            get
            {
                return Value.ToString("X4");
            }
            set
            {
                try
                {
                    // A "0x" prefix is allowed anywhere. Everything before and including it is
                    // dropped, so "0x1F" gives 31.
                    if (value != null && value.IndexOf("0x") >= 0)
                    {
                        value = value.Substring(value.IndexOf("0x") + 2);
                    }
                    // Values above FFFF throw OverflowException and fall to the message below,
                    // which leaves Value unchanged.
                    Value = UInt16.Parse(value, NumberStyles.HexNumber);
                }
                catch (ArgumentNullException)
                {
                    Value = 0;
                }
                catch (Exception)
                {
                    MessageBox.Show("Не допустимое значение!\nНеобходимо использовать формат HEX значения.");
                }
            }
        }
        
        public CModbusAddress() { }

        public CModbusAddress(UInt16 value)
        {
            _value = value;
        }

        public static CModbusAddress Default()
        {
            return new CModbusAddress(0);
        }        
    }
}
