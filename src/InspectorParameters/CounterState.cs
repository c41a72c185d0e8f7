/*
 * Keeps the state of one gas counter as seen over Modbus: writable settings in Params, read-only
 * readings in CurrentStateItems, and the version and hardware flags that decide which registers
 * exist. Each public operation stores the data media and a completion callback in shared fields
 * and queues reads or writes. A callback chain then decodes the registers and finishes by
 * reporting success or failure through the stored callback. SoftVersion, set by the version read,
 * picks register addresses and lengths, and the hardware flags set IsPressureSensor, which swaps
 * pressure and Z for gas composition values. Writes that touch protected data first unlock the
 * device with the current password, and write choices round-trip through a settings string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Modbus.Data;

namespace CounterExplorer.InspectorParameters
{
  using ModbusParameter;
  using CounterInspector;
  using DeviceEditor;

  /// <summary>
  /// One instance serves one operation at a time: every public operation overwrites _DataMedia and
  /// _OnEnd, so an operation started before the previous callback fires makes the earlier chain
  /// read the new media and report through the new callback.
  /// </summary>
  sealed class CounterState : IDisposable
  {
    /// <summary>
    /// Set by every public operation; its callbacks take their data from whatever media is stored
    /// here when they run.
    /// </summary>
    CDataMedia _DataMedia;
    /// <summary>
    /// Completion callback of the current operation; handlers call it through OnEnd, which skips a
    /// null value.
    /// </summary>
    EventOnEnd _OnEnd;

    /// <summary>
    /// Sent as two words, low word first, to registers 11..12 by WritePassword; zero, with only the
    /// address to write, lets WriteParams skip the unlock.
    /// </summary>
    public int CurrentPassword = 0;
    /// <summary>
    /// Written low word first to registers 13..14 by SetNewPassword after a successful unlock.
    /// </summary>
    public int NewPassword = 0;

    /// <summary>
    /// Group switches copied into GroupWriteState of their parameters by the setters below; assign
    /// them through those setters, or the parameters will not follow.
    /// </summary>
    public CheckState _DateTimeWriteEnable;
    public CheckState _GasParamWriteEnable;
    /// <summary>
    /// Decides how DoWriteParams sets bit 0x02 of the user flags, and so which address-change
    /// command it sends: true clears the bit, false sets it.
    /// </summary>
    public bool ProtectModbusAdress = false;
    public bool IsExtendedData = false;
    /// <summary>
    /// Set when the version is below 72 or the state read fails.
    /// </summary>
    public bool ProtectModbusNotAvailable = false;

    String _RequestPassword;
    public String RequestPassword { get { return _RequestPassword; } }

    /// <summary>
    /// Unit address used in every request; when it is 0, ReadParams also reads the address register
    /// 1.
    /// </summary>
    public byte ModbusAddress = 0;
    DictionarySettings Settings = new DictionarySettings();

    /// <summary>
    /// Raw version number, e.g. 131 is shown as 1.31; every threshold in this class compares
    /// against this raw value.
    /// </summary>
    public ushort SoftVersion = 0;
    /// <summary>
    /// Set when the serial number changes or was not valid before, and cleared once the version is
    /// read; while set, onReadSn hides every version-gated item.
    /// </summary>
    public bool NeedUpdateSoftVersion = false;
    /// <summary>
    /// Serial number from the last successful read, compared with the new one to detect a different
    /// device.
    /// </summary>
    String LastSn;

    /// <summary>
    /// Decided by the sensor set bits of the hardware flags; when true, reads and writes use the
    /// composition registers 124..126 instead of pressure and Z at 8..10.
    /// </summary>
    public bool IsPressureSensor = false;
    /// <summary>
    /// Cleared only by a successful unlock in WritePassword and set again before each write batch
    /// is sent, so DoWriteParams writes the user flags only inside an unlocked session.
    /// </summary>
    private bool IsWriteProtected = true;

    public enum AccessCommand : byte
    {
      ResetCaseOpen = 0,
      CalibrEnable = 1
    }

    public delegate void EventOnEnd(bool isOk);

    /// <summary>
    /// Read-only values shown to the user, filled as text by the read handlers; every handler
    /// indexes by these exact keys, so a renamed key throws KeyNotFoundException on lookup.
    /// </summary>
    public Dictionary<string, ReadParam> CurrentStateItems = new Dictionary<string, ReadParam>
    { 
      { "Sn",                 new RParam<string>(false, false) },
      { "SizeType",           new RParam<string>(false, false) },
      { "Region" ,            new RParam<string>(true,  false) },
      { "PO_Version",         new RParam<string>(true,  false) },
      { "PO_Crc",             new RParam<string>(true,  false) },
      { "PO_ModbusId",        new RParam<string>(true,  false) },
      { "SoftVersion",        new RParam<string>(false, true)  },
      { "CRC",                new RParam<string>(true,  true)  },
      { "PackIndex",          new RParam<string>(true,  true)  },
      { "MeasureChanalsCount",new RParam<string>(true,  true)  },
      { "Features" ,          new RParam<string>(true,  true)  },
      { "IndicatorType" ,     new RParam<string>(true,  true)  },
      { "BoardType" ,         new RParam<string>(true,  true)  },
      { "CounterType" ,       new RParam<string>(true,  true)  },
      { "TemperatureSensor" , new RParam<string>(true,  true)  },
      { "PressureSensor" ,    new RParam<string>(true,  true)  },
      { "Processor" ,         new RParam<string>(true,  true)  },
      { "Comparator" ,        new RParam<string>(true,  true)  },
      { "WorkVolume",         new RParam<string>(false, false) },
      { "StandartVolume",     new RParam<string>(false, false) },
      { "WorkFlow",           new RParam<string>(false, false) },
      { "StandartFlow",       new RParam<string>(true,  false) },
      { "Temperature",        new RParam<string>(false, false) },
      { "Pressure",           new RParam<string>(true,  false) },
      { "Z",                  new RParam<string>(true,  false) },
      { "KCorr",              new RParam<string>(true,  false) },
      { "AllTime",            new RParam<string>(false, false) },
      { "BadTime",            new RParam<string>(false, false) },
      { "VeryfyTime",         new RParam<string>(false, false) },
      { "LiTime",             new RParam<string>(false, false) },
      { "Voltage",            new RParam<string>(true,  false) }
    };

    /// <summary>
    /// Writable settings with their default write values; the keys also name the saved entries (key
    /// plus _WriteEnable and _WriteValue) and are looked up by exact name throughout.
    /// </summary>
    public Dictionary<string, ReadWritableParam> Params = new Dictionary<string, ReadWritableParam>
    { 
      { "Date",            new CounterParam<DateTime>(DateTime.Now, false, false) },
      { "Time",            new CounterParam<DateTime>(DateTime.Now, false, false) },
      { "TimeZone",        new CounterParam<short>   (0, false, false) },
      { "GasDay",          new CounterParam<DateTime>(new DateTime(2000, 1, 1, 0, 0, 0), false, false) },
      { "Pressure",        new CounterParam<UInt32>  (101325, true, false) },
      { "Z",               new CounterParam<double>  (1.0, true, false) },
      { "Pc",              new CounterParam<double>  (0.8, true, false) },
      { "Xa",              new CounterParam<double>  (0.0, true, false) },
      { "Xy",              new CounterParam<double>  (0.0, true, false) },
      { "TemperatureDef",  new CounterParam<double>  (-40.0, true, false) },
      { "ModbusAddress",   new CounterParam<UInt16>  (1, false, false) },
      { "UserFlags",       new CounterParam<Int32>   (0, false, false) },
      { "IsCheckQmin",     new CounterParam<bool>    (false, true, false) }
    };

    /// <summary>
    /// These two start unavailable; ReadParams and ReadSnNotAvalable later recompute TemperatureDef
    /// from the version.
    /// </summary>
    public CounterState()
    {
      Params["UserFlags"].NotAvailable = true;
      Params["TemperatureDef"].NotAvailable = true;
    }

    /// <summary>
    /// Drops the media and callback; later OnEnd calls then do nothing, since OnEnd checks for
    /// null.
    /// </summary>
    public void Dispose()
    {
      _DataMedia = null;
      _OnEnd = null;
    }

    /// <summary>
    /// Handlers end through here so a missing callback is skipped instead of throwing.
    /// </summary>
    private void OnEnd(Boolean isOk)
    {
      if (_OnEnd != null)
        _OnEnd(isOk);
    }

    /// <summary>
    /// Exchanges the two bytes of a word, e.g. 0x1234 becomes 0x3412; the request and restore codes
    /// travel with the bytes swapped inside each register.
    /// </summary>
    private static UInt16 Swap16(UInt16 value)
    {
      return (ushort)((value & 0xFF) << 8 | (value & 0xFF00) >> 8);
    }

    public CheckState GetDateTimeWriteEnable() { return _DateTimeWriteEnable; }

    /// <summary>
    /// Pushes the switch into the date, time, zone and gas-day parameters.
    /// </summary>
    public void SetDateTimeWriteEnable(CheckState value)
    {
      _DateTimeWriteEnable = value;
      Params["Date"]    .GroupWriteState = value;
      Params["Time"]    .GroupWriteState = value;
      Params["TimeZone"].GroupWriteState = value;
      Params["GasDay"]  .GroupWriteState = value;
    }

    public CheckState GetGasParamWriteEnable() { return _GasParamWriteEnable; }

    /// <summary>
    /// GasDay is in both groups; whichever setter runs last leaves its value on GasDay, and
    /// LoadParam calls this one second.
    /// </summary>
    public void SetGasParamWriteEnable(CheckState value)
    {
      _GasParamWriteEnable = value;
      Params["Pressure"].GroupWriteState = value;
      Params["Z"]       .GroupWriteState = value;
      Params["Pc"]      .GroupWriteState = value;
      Params["GasDay"]  .GroupWriteState = value;
      Params["Xa"]      .GroupWriteState = value;
      Params["Xy"]      .GroupWriteState = value;
    }

    /// <summary>
    /// Loads the settings string, then restores both group switches and each parameter's write
    /// choice and value; an entry that is missing keeps the current value, passed here as the
    /// default.
    /// </summary>
    public void LoadParam(String allSettings)
    {
      Settings.Load(allSettings);

      ProtectModbusAdress = Settings.GetValue<bool>("ProtectModbusAdress", false);

      SetDateTimeWriteEnable(Settings.GetValue<CheckState>("DateTimeWriteEnable", CheckState.Indeterminate));
      SetGasParamWriteEnable(Settings.GetValue<CheckState>("GasParamWriteEnable", CheckState.Indeterminate));

      foreach (var item in Params)
      { 
        item.Value.WriteEnable = Settings.GetValue<bool>(item.Key + "_WriteEnable", true);
        item.Value.SetWriteValue(Settings.GetValue<object>(item.Key + "_WriteValue", item.Value.GetWriteValue<object>()));
      }
    }

    /// <summary>
    /// Mirrors LoadParam entry for entry, so the keys written here are the ones LoadParam reads
    /// back; returns the serialized settings.
    /// </summary>
    public String SaveParam()
    {
      Settings.SetValue("ProtectModbusAdress", ProtectModbusAdress);

      Settings.SetValue("DateTimeWriteEnable", GetDateTimeWriteEnable());
      Settings.SetValue("GasParamWriteEnable", GetGasParamWriteEnable());

      foreach (var item in Params)
      {
        Settings.SetValue(item.Key + "_WriteEnable", item.Value.WriteEnable);
        Settings.SetValue(item.Key + "_WriteValue", item.Value.GetWriteValue<object>());
      }

      return Settings.Save();
    }

    /// <summary>
    /// Builds a DateTime from device words; an impossible combination such as month 13 makes the
    /// constructor throw, and the default DateTime is returned instead.
    /// </summary>
    private static DateTime tryDateTime(int year, int month, int day, int hour = 0, int minute = 1, int second = 0)
    {
      try
      {
        return new DateTime(year, month, day, hour, minute, second);
      }
      catch (Exception)
      {
        return new DateTime();
      }
    }

    /// <summary>
    /// Queues one read of the writable settings with addresses chosen by version and sensor type
    /// and returns how many items were queued; results arrive in onReadParam. E.g. version 60 with
    /// a known address and no pressure sensor queues Pressure, DateTime and GasDay, so it returns
    /// 3.
    /// </summary>
    public int ReadParams(CDataMedia dataMedia, EventOnEnd onReadParams)
    {
      _DataMedia = dataMedia;
      _OnEnd = onReadParams;

      CParametersList parameters = new CParametersList();
      if (!IsPressureSensor) parameters.AddReadHoldingRegister("Pressure", 8, 3, "Давление");
      
      // Before version 64 the clock is six input registers from 10 and the gas day two holding
      // registers at 21; from 64 the clock is holding registers 104..109 and the zone joins the
      // gas-day block at 25..28.
      if (SoftVersion < 64)
      {
        parameters.AddReadInputRegister   ("DateTime", 10, 6, "Время");
        if (SoftVersion >= 55) parameters.AddReadHoldingRegister("GasDay", 21, 2, "Начало газового дня");
      }
      else
      {
        parameters.AddReadHoldingRegister("DateTime", 104, 6, "Время");
        parameters.AddReadHoldingRegister("GasDay", 25, 4, "Начало газового дня");
      }
      // Set before the read so the field is marked absent even if the read fails.
      Params["GasDay"].NotAvailable = (SoftVersion < 55);

      if (IsPressureSensor) parameters.AddReadHoldingRegister("Pc", 124, 3, "Параметры газа");
      if (ModbusAddress == 0) parameters.AddReadHoldingRegister   ("ModbusAddress", 1, 1, "Адрес Modbus", 1, true, false);
      if (SoftVersion >= 72) parameters.AddReadHoldingRegister("UserFlags", 119, 1, "Флаги пользователя");

      Params["TemperatureDef"].NotAvailable = (SoftVersion < 128);
      if (SoftVersion >= 128) parameters.AddReadHoldingRegister("TemperatureDef", 127, 1, "Подстановочное значение температуры газа", 1, false);
     
      // PcbFlags is read only while IsCheckQmin has no valid reading; DoWriteParams clears that
      // validity after writing the flag, so the next call fetches it again.
      if (SoftVersion >= 130 && !Params["IsCheckQmin"].ReadValueIsValid)
        parameters.AddReadInputRegister("PcbFlags", 99, 1, "PcbFlags");
      
      // onReadParam matches results by parameter name, so the queue order above does not affect
      // decoding.
      _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadParam));

      return parameters.Items.Count;
    }

    /// <summary>
    /// Decodes each returned item by name into Params. Validity is cleared first so a value absent
    /// from this reply does not keep showing the previous reading as current.
    /// </summary>
    private void onReadParam(object[] objects)
    {
      Params["Pressure"]   .ReadValueIsValid = false;
      Params["Z"]          .ReadValueIsValid = false;
      Params["Date"]       .ReadValueIsValid = false;
      Params["Time"]       .ReadValueIsValid = false;
      Params["TimeZone"]   .ReadValueIsValid = false;
      Params["GasDay"]     .ReadValueIsValid = false;
      Params["Pc"]         .ReadValueIsValid = false;
      Params["Xa"]         .ReadValueIsValid = false;
      Params["Xy"]         .ReadValueIsValid = false;
      Params["UserFlags"]  .ReadValueIsValid = false;
      Params["ModbusAddress"].ReadValueIsValid = false;
      Params["TemperatureDef"].ReadValueIsValid = false;

      // Null or empty data counts as failure; the finally block reports !readFail in every case,
      // also when decoding throws, after which the exception still propagates.
      bool readFail = false;
      try
      {
        if (_DataMedia == null) readFail = true;
        else if (_DataMedia.Data == null) readFail = true;
        else if (_DataMedia.Data.Count() == 0) readFail = true;
        if (readFail) return;

        // Each index is one queued item; items GetModbusData cannot supply are skipped, and a
        // length check guards each decode.
        for (ushort i = 0; i < _DataMedia.Data.Count(); i++)
        {
          ushort[] data; CModbusParameter parameter;
          if (_DataMedia.GetModbusData(i, 1, out data, out parameter))
          {
            if (parameter.Name == "Pressure")
            {
              if (data.Count() == 3)
              {
                // Pressure is 32 bits, low word first: words 35789 and 1 give 101325. The third
                // word is Z times 10000, so 9985 gives 0.9985.
                Int32 pressure = data[0] | (data[1] << 16);
                Params["Pressure"].SetReadValue(pressure);
                Params["Pressure"].ReadValueIsValid = true;

                double Z = data[2] / 10000.0;
                Params["Z"].SetReadValue(Z);
                Params["Z"].ReadValueIsValid = true;
              }
            }
            else if (parameter.Name == "DateTime")
            {
              if (data.Count() == 6)
              {
                // Words run second, minute, hour, day, month, year; an impossible date yields the
                // default DateTime and is still marked valid.
                DateTime dateTimeValue = tryDateTime(data[5], data[4], data[3], data[2], data[1], data[0]);

                if (SoftVersion >= 64)
                {
                  Params["Date"].SetReadValue(dateTimeValue);
                  Params["Date"].ReadValueIsValid = true;
                  Params["Time"].SetReadValue(dateTimeValue);
                  Params["Time"].ReadValueIsValid = true;
                }
                else
                {
                  Params["Date"].SetReadValue(dateTimeValue);
                  Params["Date"].ReadValueIsValid = true;
                  Params["Time"].SetReadValue(dateTimeValue);
                  Params["Time"].ReadValueIsValid = true;
                  // Below version 64 no zone register is read, so the zone is reported as 0.
                  Params["TimeZone"].SetReadValue((short)0);
                  Params["TimeZone"].ReadValueIsValid = true;
                }
              }
            }
            else if (parameter.Name == "GasDay")
            {
              // From 64 the block is zone, a word not decoded here, hour and minute; the zone is
              // cast to short so negative offsets survive.
              if (SoftVersion >= 64)
              {
                if (data.Count() == 4)
                {
                  Params["TimeZone"].SetReadValue((short)data[0]);
                  Params["TimeZone"].ReadValueIsValid = true;
                  // An out-of-range hour or minute becomes 0 instead of failing tryDateTime; e.g.
                  // hour 25 and minute 30 give 00:30 on the fixed date 2000-01-01.
                  int hour  = (data[2] < 24) ? data[2] : 0;
                  int minut = (data[3] < 60)? data[3] : 0;
                  Params["GasDay"].SetReadValue(tryDateTime(2000, 1, 1, hour, minut));
                  Params["GasDay"].ReadValueIsValid = true;
                }
              }
              else 
              {
                if (data.Count() == 2)
                {
                  int hour  = (data[0] < 24) ? data[0] : 0;
                  int minut = (data[1] < 60) ? data[1] : 0;
                  Params["GasDay"].SetReadValue(tryDateTime(2000, 1, 1, hour, minut));
                  Params["GasDay"].ReadValueIsValid = true;
                }
              }
            }
            else if (parameter.Name == "Pc")
            {
              if (data.Count() == 3)
              {
                // Each word is in thousandths, e.g. 680 gives 0.680.
                Params["Pc"].SetReadValue(data[0] / 1000.0);
                Params["Pc"].ReadValueIsValid = true;
                Params["Xa"].SetReadValue(data[1] / 1000.0);
                Params["Xa"].ReadValueIsValid = true;
                Params["Xy"].SetReadValue(data[2] / 1000.0);
                Params["Xy"].ReadValueIsValid = true;
              }
            }
            else if (parameter.Name == "UserFlags")
            {
              if (data.Count() == 1)
              {
                Params["UserFlags"].SetReadValue(data[0]);
                Params["UserFlags"].ReadValueIsValid = true;
              }
            }
            else if (parameter.Name == "ModbusAddress")
            {
              if (data.Count() == 1)
              {
                // Only the low byte of the register holds the address.
                Params["ModbusAddress"].SetReadValue((UInt16)(data[0] & 0xFF));
                Params["ModbusAddress"].ReadValueIsValid = true;
              }
            }
            else if (parameter.Name == "TemperatureDef")
            {
              if (data.Count() == 1)
              {
                // Tenths of a degree as a signed word; only -998..998 is accepted, e.g. 0xFF9C is
                // -100 and gives -10.0, while anything outside leaves the parameter invalid.
                if ((short)data[0] > -999 && (short)data[0] < 999)
                {
                  Params["TemperatureDef"].SetReadValue((short)data[0] / 10.0);
                  Params["TemperatureDef"].ReadValueIsValid = true;
                }
              }
            }
            else if (parameter.Name == "PcbFlags")
            {
              if (data.Count() >= 1)
              {
                // Sets BoardType and the IsCheckQmin reading.
                UpdatePcbFlags(data[0], CurrentStateItems);
              }
            }
          }
        }
      }
      finally { _OnEnd(!readFail); }
    }

    delegate void OnComplateDelegate(object[] objects);

    /// <summary>
    /// Writes CurrentPassword to 11..12, reads the pair back and continues with onSetPassword only
    /// when the first word equals a fixed marker; any other outcome ends the operation as failed.
    /// objects is passed through unchanged.
    /// </summary>
    private void WritePassword(OnComplateDelegate onSetPassword, object[] objects = null)
    {
      // Starts locked so a failed attempt never leaves the unlocked state set.
      IsWriteProtected = true;

      CParametersList parameters = new CParametersList();
      parameters.AddWriteHoldingRegister("", 11, 2, "Пароль");
      // Low word first, e.g. 0x00012345 is sent as 0x2345 then 0x0001.
      ushort[] _data = new[] { (ushort)(CurrentPassword & 0xFFFF), (ushort)(CurrentPassword >> 16) };

      _DataMedia.WriteItems(ModbusAddress, parameters.Items, new[] { _data }
        , pswObj =>
        {
          CParametersList protectionParameters = new CParametersList();
          protectionParameters.AddReadHoldingRegister("", 11, 2, "Состояние защиты");

          _DataMedia.ReadItems(ModbusAddress, protectionParameters.Items, pswResObj =>
            {
              bool unlockFailed = false;
              ushort[] msData; CModbusParameter msParameter;

              // The marker word is only looked at after GetModbusData reports success.
              if (!_DataMedia.GetModbusData(0, 2, out msData, out msParameter))  unlockFailed = true;

              if (!unlockFailed && msData[0] == 0xD822)
              {
                IsWriteProtected = false;
                onSetPassword(objects);
              }
              else unlockFailed = true;

              if (unlockFailed) OnEnd(false);
            }
          );
        }
      );
    }

    /// <summary>
    /// Skips the unlock only when the address is the sole enabled change and no password is set;
    /// every other write goes through WritePassword first.
    /// </summary>
    public void WriteParams(CDataMedia dataMedia, EventOnEnd onWriteParams)
    {
      _DataMedia = dataMedia;
      _OnEnd = onWriteParams;

      if (IsOnlyAddressModbusNeedWrite() && CurrentPassword == 0)
        DoWriteParams(null);
      else
        WritePassword(DoWriteParams);
    }

    /// <summary>
    /// Builds one write batch. dataList and parameters.Items are parallel lists, so each
    /// AddWriteHoldingRegister must follow its own dataList.Add in the same order, or values land
    /// in the wrong registers.
    /// </summary>
    private void DoWriteParams(object[] objects)
    {
      CParametersList parameters = new CParametersList();
      List<ushort[]> dataList = new List<ushort[]>();

      // The pressure block starts at 8 when pressure is written and at 10 for Z alone, so Z always
      // follows the pressure words without a gap; e.g. 101325 and 0.9985 give words 35789, 1, 9985
      // from register 8.
      int parameterAdress = 10;
      List<ushort> values = new List<ushort>();

      if (!IsPressureSensor)
      {
        if (Params["Pressure"].GetWriteEnable())
        {
          parameterAdress = 8;
          UInt32 pressure = Params["Pressure"].GetWriteValue<UInt32>();
          values.AddRange(new ushort[] { (ushort)(pressure & 0xFFFF), (ushort)(pressure >> 16) });
        }

        if (Params["Z"].GetWriteEnable())
          values.Add((ushort)Math.Round(Params["Z"].GetWriteValue<double>() * 10000));

        if (values.Count != 0)
        {
          dataList.Add(values.ToArray());
          parameters.AddWriteHoldingRegister("Pressure", (ushort)parameterAdress, (ushort)values.Count, "Давление");
        }
      }

      values.Clear();
      // Start address of the date half, used when only the date is enabled; enabling the time
      // moves the start three registers earlier, giving one contiguous write of up to six words:
      // second, minute, hour, day, month, year.
      parameterAdress = (SoftVersion < 64) ? 18 : 107;

      if (Params["Time"].GetWriteEnable())
      {
        parameterAdress = (SoftVersion < 64) ? 15 : 104;
        var timeValue = Params["Time"].GetWriteValue<DateTime>();
        values.AddRange(new[] { (ushort)timeValue.Second, (ushort)timeValue.Minute, (ushort)timeValue.Hour });
      }

      if (Params["Date"].GetWriteEnable())
      {
        var timeValue = Params["Date"].GetWriteValue<DateTime>();
        values.AddRange(new[] { (ushort)timeValue.Day, (ushort)timeValue.Month, (ushort)timeValue.Year });
      }

      if (values.Count != 0)
      {
        dataList.Add(values.ToArray());
        parameters.AddWriteHoldingRegister("DateTime", (ushort)parameterAdress, (ushort)values.Count(), "Время");
      }

      // The zone register exists only from version 64; it is register 25, the first of the gas-day
      // block that ReadParams reads.
      if (SoftVersion >= 64 && Params["TimeZone"].GetWriteEnable())
      {
        short timeZone = Params["TimeZone"].GetWriteValue<short>();
        dataList.Add(new ushort[] { (ushort)timeZone });
        parameters.AddWriteHoldingRegister("TimeZone", 25, 1, "Часовой пояс");
      }

      // Hour and minute go to 21..22 before version 64 and to 27..28 from it.
      if (Params["GasDay"].GetWriteEnable())
      {
        parameterAdress = (SoftVersion < 64) ? 21 : 27;
        var timeValue = Params["GasDay"].GetWriteValue<DateTime>();
        dataList.Add(new[] { (ushort)timeValue.Hour, (ushort)timeValue.Minute });
        parameters.AddWriteHoldingRegister("GasDay", (ushort)parameterAdress, 2, "Начало газового дня");
      }

      // Composition values are thousandths, e.g. 0.68 becomes 680. With Xa enabled, the enabled
      // values are packed into one write from 124 (with Pc) or 125, in the order Pc, Xa, Xy.
      if (IsPressureSensor)
      {
        if (Params["Xa"].GetWriteEnable())
        {
          parameterAdress = 125; 
          List<ushort> pcData = new List<ushort>();
          if (Params["Pc"].GetWriteEnable())
          {
            parameterAdress = 124;
            ushort pcValue = (ushort)Math.Round(Params["Pc"].GetWriteValue<double>() * 1000);
            pcData.AddRange( new ushort[] { pcValue });
          }

          ushort xaValue = (ushort)Math.Round(Params["Xa"].GetWriteValue<double>() * 1000);
          pcData.AddRange(new ushort[] { xaValue });

          if (Params["Xy"].GetWriteEnable())
          {            
            ushort xyValue = (ushort)Math.Round(Params["Xy"].GetWriteValue<double>() * 1000);
            pcData.AddRange(new ushort[] { xyValue });
          }

          dataList.Add(pcData.ToArray());
          parameters.AddWriteHoldingRegister("Pc", (ushort)parameterAdress, (ushort)pcData.Count(), "Плотность газа");
        }
        else
        {
          // Without Xa, Pc at 124 and Xy at 126 are not adjacent, so each goes as its own
          // one-register write.
          if (Params["Pc"].GetWriteEnable())
          {
            ushort pcValue = (ushort)Math.Round(Params["Pc"].GetWriteValue<double>() * 1000);
            dataList.Add(new[] { pcValue });
            parameters.AddWriteHoldingRegister("Pc", 124, 1, "Плотность газа");
          }

          if (Params["Xy"].GetWriteEnable())
          {
            ushort xyValue = (ushort)Math.Round(Params["Xy"].GetWriteValue<double>() * 1000);
            dataList.Add(new[] { xyValue });
            parameters.AddWriteHoldingRegister("Xy", 126, 1,"Молярная доля CO2");
          }
        }
      }

      if (SoftVersion >= 128)
        if (Params["TemperatureDef"].GetWriteEnable())
        {
          // Tenths of a degree as signed, then reinterpreted as an unsigned word: -40.0 becomes
          // -400 and is sent as 0xFE70.
          ushort value = unchecked((ushort)(short)Math.Round(Params["TemperatureDef"].GetWriteValue<double>() * 10.0));
          dataList.Add(new[] { value });
          parameters.AddWriteHoldingRegister("TemperatureDef", 127, 1, "Подстановочное значение температуры");
        }

      if (SoftVersion >= 130)
        if (Params["IsCheckQmin"].GetWriteEnable())
        {
          // One of two fixed command words is chosen by the flag; clearing validity makes the next
          // ReadParams fetch PcbFlags to show the device's own state.
          ushort value = (ushort)(Params["IsCheckQmin"].GetWriteValue<bool>()? 0x15A8 : 0x14A8);
          dataList.Add(new[] { value });
          parameters.AddWriteHoldingRegister("CmdModbusFlags", 120, 1, "CmdModbusFlags");
          Params["IsCheckQmin"].ReadValueIsValid = false;
        }

      // The address step needs user flags read in this session; without them it is skipped
      // entirely, address included.
      if (Params["UserFlags"].ReadValueIsValid)
      {
        Int32 userFlags = Params["UserFlags"].GetReadValue<UInt16>();
        if (!IsWriteProtected)
        {
          if (Params["ModbusAddress"].GetWriteEnable())
          {
            // Keeps every other bit, and sets bit 0x02 when ProtectModbusAdress is false or clears
            // it when true; e.g. flags 0x0005 with false give 0x0007.
            userFlags = (ProtectModbusAdress ? 0x00 : 0x02) | (userFlags & (~0x02));
          }

          if (Params["ModbusAddress"].GetWriteEnable())
          {
            dataList.Add(new[] { (ushort)userFlags});
            parameters.AddWriteHoldingRegister("Flags", 119, 1, "Флаги пользователя");
          }
        }

        // When still locked, userFlags is the value read from the device, so its bit 0x02 alone
        // picks the command form. Both forms go to registers 0..1 with the new address in the low
        // byte of the second word.
        if (Params["ModbusAddress"].GetWriteEnable())
        {
          if ((userFlags & 0x02) == 0x02)
          {
            dataList.Add(new ushort[] { 0x0001, Params["ModbusAddress"].GetWriteValue<byte>() });
            parameters.AddWriteHoldingRegister("ModbusAddress", 0, 2, "ModbusAddress");
          }
          else
          {
            dataList.Add(new ushort[] { 0xA301, (ushort)(0xD600 | Params["ModbusAddress"].GetWriteValue<byte>()) });
            parameters.AddWriteHoldingRegister("ModbusAddress", 0, 2, "ModbusAddress");
          }
        }
      }

      // Every batch ends by writing two zero words to the password registers 11..12, and the
      // session is treated as locked again.
      dataList.Add(new ushort[2] { 0x0, 0x0 });
      parameters.AddWriteHoldingRegister("", 11, 2, "Пароль");
      IsWriteProtected = true;

      _DataMedia.WriteItems(ModbusAddress, parameters.Items, dataList.ToArray()
        , obj => OnEnd(true));
    }

    /// <summary>
    /// Same serial decoding and change tracking as onReadSn without reading anything else; on
    /// failure every state item is invalidated and the version is marked stale.
    /// </summary>
    private void onReadAcs5002Sn(object[] objects)
    {
      ushort[] data; CModbusParameter parameter;
      if (_DataMedia.GetModbusData(0, 2, out data, out parameter))
      {
        Int32 value = data[0] | (data[1] << 16);
        CurrentStateItems["Sn"].ReadValue = value.ToString();
        // True on the first read or when the number differs from the last one, e.g. after another
        // device answers at the same address.
        NeedUpdateSoftVersion = !CurrentStateItems["Sn"].ReadValueIsValid || (LastSn != CurrentStateItems["Sn"].ReadValue);
        CurrentStateItems["Sn"].ReadValueIsValid = true;
        LastSn = CurrentStateItems["Sn"].ReadValue;
        OnEnd(true);
      }
      else
      {
        foreach (var item in CurrentStateItems) item.Value.ReadValueIsValid = false;
        LastSn = "";
        NeedUpdateSoftVersion = true;
        OnEnd(false);
      }
    }

    public void ReadAcs5002Sn(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;

      CParametersList parameters = new CParametersList();
      parameters.AddReadHoldingRegister("Sn", 2, 2, "Заводской номер", 1, true, true, true, 0);
      _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadAcs5002Sn));
    }

    /// <summary>
    /// Reads the version word from input register 27; onReadVersion then chains a hardware
    /// information read chosen by that version.
    /// </summary>
    public void ReadVersion(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;

      CParametersList parameters = new CParametersList();
      parameters.AddReadInputRegister("Version", 27, 1, "Версия ПО", 1, true, true, true, 0);
      _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadVersion));
    }

    private void onReadVersion(object[] objects)
    {
      ushort[] data; CModbusParameter parameter;
      if (_DataMedia.GetModbusData(0, 1, out data, out parameter))
      {
        SoftVersion = data[0];
        // Two decimals with a dot whatever the culture, e.g. 131 gives 1.31.
        CurrentStateItems["SoftVersion"].SetReadValue((data[0] / 100.0).ToString("F2").Replace(',', '.'));
        NeedUpdateSoftVersion = false;

        // HWConfig items and IsCheckQmin are available from 130; the HWInfoFlags items are marked
        // available from 92.
        UpdateHwConfigNotAvalable(SoftVersion < 130);
        UpdateHWInfoFlagsNotAvalable(SoftVersion < 92);
        // From 130 the software id and hardware config come in one request; 93..129 read
        // HWInfoFlags at 37, one word below 125 and two from 125; 92 and below finish here.
        if (SoftVersion >= 130)
        {
          CParametersList parameters = new CParametersList();
          parameters.AddReadInputRegister("PO_ID", 85, 8, "PO_ID");
          parameters.AddReadInputRegister("HWConfig", 93, 7, "HWConfig");
          _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadHWConfig));
        }
        else if (SoftVersion > 92)
        {
          CParametersList parameters = new CParametersList();
          parameters.AddReadInputRegister("HWInfoFlags", 37, (ushort)((SoftVersion < 125)? 1 : 2), "HWInfoFlags", 1, false);
          _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadHWInfoFlags));
        }
        else OnEnd(true);
      }
      else
      {
        // Falls back to a version below every threshold in this class (the lowest is 55), so later
        // reads use the oldest register layout.
        SoftVersion = 54;
        CurrentStateItems["SoftVersion"].ReadValueIsValid = false;
        OnEnd(false);
      }
    }

    private void UpdateHWInfoFlagsNotAvalable(bool notAvailable)
    {
      CurrentStateItems["Comparator"].NotAvailable = notAvailable;
      CurrentStateItems["Processor"].NotAvailable = notAvailable;
      CurrentStateItems["TemperatureSensor"].NotAvailable = notAvailable;
      CurrentStateItems["PressureSensor"].NotAvailable = notAvailable;
      CurrentStateItems["CounterType"].NotAvailable = notAvailable;
      CurrentStateItems["Features"].NotAvailable = notAvailable;
      CurrentStateItems["MeasureChanalsCount"].NotAvailable = notAvailable;
      CurrentStateItems["IndicatorType"].NotAvailable = notAvailable;
    }

    /// <summary>
    /// Decodes the flag word, and the extended word when given, into state items and sets
    /// IsPressureSensor. Targets are first invalidated and availability reset to the pressure
    /// layout; null flags stop there and leave IsPressureSensor as it was.
    /// </summary>
    private void UpdateHWInfoFlags(ushort? flags, ushort? flagsEx, Dictionary<string, ReadParam> stateItems)
    {
      stateItems["Comparator"].ReadValueIsValid = false;
      stateItems["Processor"].ReadValueIsValid = false;
      stateItems["TemperatureSensor"].ReadValueIsValid = false;
      stateItems["PressureSensor"].ReadValueIsValid = false;
      stateItems["CounterType"].ReadValueIsValid = false;
      stateItems["Features"].ReadValueIsValid = false;
      stateItems["MeasureChanalsCount"].ReadValueIsValid = false;
      stateItems["IndicatorType"].ReadValueIsValid = false;

      Params["Pressure"].NotAvailable = false;
      Params["Z"].NotAvailable = false;
      Params["Pc"].NotAvailable = true;
      Params["Xa"].NotAvailable = true;
      Params["Xy"].NotAvailable = true;

      if (flags == null) return;

      // Bit 0 marks a comparator, bit 1 chooses between two processor names, bits 5..7 give the
      // sensor set, of which only 0..2 are named. E.g. 0x1141 has bit 0 set, bit 1 clear and
      // sensor set 2, which also means a pressure sensor.
      int sensorSet = (flags.Value >> 5) & 0x07;
      if (((flags & 0x01) != 0x00)) stateItems["Comparator"].SetReadValue("Да");
      stateItems["Processor"].SetReadValue("MSP430F532" + (((flags & 0x02) != 0x00) ? "9" : "5"));
      switch (sensorSet)
      {
        case 0: stateItems["TemperatureSensor"].SetReadValue("LM94021"); break;
        case 1: stateItems["TemperatureSensor"].SetReadValue("LMT70"); break;
        case 2: stateItems["TemperatureSensor"].SetReadValue("LMT70"); stateItems["PressureSensor"].SetReadValue("MS5611"); break;
      }

      if (flagsEx != null)
      {
        // The high byte of flags is the counter type: its upper nibble picks a family table and
        // its lower nibble the entry, e.g. 0x11 gives entry 1 of the second table. An entry past
        // the table, or a family above 3, yields an unknown-type text with the number.
        int counterType = flags.Value >> 8;
        int counterPrincipe = counterType >> 4;
        int subType = counterType & 0x0F;

        string[] pCounter = new string[] { "Счетчик газа Принц", "Счетчик газа Принц-М", "Измерительный комплекс Принц-Д" };
        string[] tCounter = new string[] { "Счетчик газа Такт", "Счетчик газа Такт-М", "Измерительный комплекс Такт-Д" };
        string[] rCounter = new string[] { "Расходомер РГУ-01", "Расходомер Tordaza" };
        string[] iCounter = new string[] { "Измерительный комплекс Рифей" };
        string counterName = "Неизвестный тип " + counterType.ToString();
        string counterSubType = "(" + subType.ToString() + ")";

        switch (counterPrincipe)
        {
          case 0: 
            counterName = (subType < pCounter.Length)? pCounter[subType] : "Неизвестный тип Принц " + counterSubType; 
            break;
          case 1: 
            counterName = (subType < tCounter.Length)? tCounter[subType] : "Неизвестный тип Такт " + counterSubType; 
            break;
          case 2:
            counterName = (subType < rCounter.Length) ? rCounter[subType] : "Неизвестный тип расходомера" + counterSubType;
            break;
          case 3:
            counterName = (subType < iCounter.Length) ? iCounter[subType] : "Неизвестный тип промышленного счетчика " + counterSubType;
            break;
        }

        stateItems["CounterType"].SetReadValue(counterName);

        // flagsEx bits 0..3 are features, bits 8..11 the channel count and bits 12..15 the
        // indicator index; e.g. 0x1203 gives two features, 2 channels and indicator entry 1.
        List<string> features = new List<string>();
        if ((flagsEx & 0x01) != 0x00) features.Add("ARU");
        if ((flagsEx & 0x02) != 0x00) features.Add("DAC");
        if ((flagsEx & 0x04) != 0x00) features.Add("TDC");
        if ((flagsEx & 0x08) != 0x00) features.Add("UART2");
        stateItems["Features"].SetReadValue(String.Join(",", features));
        stateItems["MeasureChanalsCount"].SetReadValue((flagsEx >> 8) & 0x0F);
        int indicatorType = flagsEx.Value >> 12 & 0x0F;
        String[] pInd = new String[] { "LCD_BSG3656", "HS00C55G", "LED_4"}; 
        stateItems["IndicatorType"].SetReadValue((indicatorType < pInd.Length)? pInd[indicatorType] : "Неизвестный тип индикатора " + indicatorType.ToString());
      }

      // Outside the extended branch, so sensorSet alone decides the layout; set 2 swaps pressure
      // and Z for Pc, Xa and Xy.
      IsPressureSensor = (sensorSet == 2);
      if (IsPressureSensor)
      {
        Params["Pressure"].NotAvailable = true;
        Params["Z"].NotAvailable = true;
        Params["Pc"].NotAvailable = false;
        Params["Xa"].NotAvailable = false;
        Params["Xy"].NotAvailable = false;
      }
    }

    /// <summary>
    /// A missing reply still ends as success: the flags are cleared through the null path, and a
    /// version of 101 is changed to 55.
    /// </summary>
    private void onReadHWInfoFlags(object[] objects)
    {
      ushort[] data; CModbusParameter parameter;
      if (_DataMedia.GetModbusData(0, 1, out data, out parameter))
      {
        ushort? flagsEx = null;
        if (SoftVersion >= 125 && data.Length > 1) flagsEx = data[1];
        UpdateHWInfoFlags(data[0], flagsEx, CurrentStateItems);
        OnEnd(true);
      }
      else
      {
        UpdateHWInfoFlags(null, null, CurrentStateItems);
        if (SoftVersion == 101) SoftVersion = 55;
        OnEnd(true);
      }
    }

    /// <summary>
    /// Bits 4..7 index the board names and bit 10 (0x0400) is the IsCheckQmin state; e.g. 0x0420
    /// gives entry 2 and true. The same word comes from PcbFlags in ReadParams and from the last
    /// HWConfig word.
    /// </summary>
    private void UpdatePcbFlags(ushort flags, Dictionary<string, ReadParam> stateItems)
    {
      string[] pPCB = new String[] { "Не настроено", "5002_04", "5003", "5003_33", "5003_4X" };
      int bType = (flags >> 4) & 0x0F;
      stateItems["BoardType"].SetReadValue((bType < pPCB.Length)? pPCB[bType] : "Неизвестный тип платы " + bType.ToString());

      Params["IsCheckQmin"].SetReadValue((flags & 0x0400) != 0);
    }

    /// <summary>
    /// Marks the HWConfig items and IsCheckQmin, which exist only from version 130.
    /// </summary>
    private void UpdateHwConfigNotAvalable(bool notAvailable)
    {
      Params["IsCheckQmin"].NotAvailable = notAvailable;
      CurrentStateItems["PO_Version"] .NotAvailable = notAvailable;
      CurrentStateItems["PO_Crc"]     .NotAvailable = notAvailable;
      CurrentStateItems["PO_ModbusId"].NotAvailable = notAvailable;
      CurrentStateItems["CRC"]        .NotAvailable = notAvailable;
      CurrentStateItems["PackIndex"]  .NotAvailable = notAvailable;
      CurrentStateItems["SoftVersion"].NotAvailable = notAvailable;
    }

    /// <summary>
    /// Item 0 is PO_ID: version, checksum shown as four hex digits, then twelve bytes decoded as
    /// UTF-8 text. Item 1 is HWConfig: checksum, pack index, major and minor version, the two
    /// hardware flag words and the board flags. Ends as success even if both parts fail.
    /// </summary>
    private void onReadHWConfig(object[] objects)
    {
      ushort[] data; CModbusParameter parameter;

      if (_DataMedia.GetModbusData(0, 1, out data, out parameter))
      {
        CurrentStateItems["PO_Version"] .SetReadValue(data[0]);
        CurrentStateItems["PO_Crc"]     .SetReadValue((data[1]).ToString("X4"));
        byte[] idBytes = new byte[12];
        // Offset and count are in bytes, so this copies words 2..7 in their in-memory byte order.
        Buffer.BlockCopy(data, 4, idBytes, 0, 12);
        CurrentStateItems["PO_ModbusId"].SetReadValue(Encoding.UTF8.GetString(idBytes));
      }
      else
      {
        CurrentStateItems["PO_Version"] .ReadValueIsValid = false;
        CurrentStateItems["PO_Crc"]     .ReadValueIsValid = false;
        CurrentStateItems["PO_ModbusId"].ReadValueIsValid = false;
      }

      if (_DataMedia.GetModbusData(1, 1, out data, out parameter))
      {
        CurrentStateItems["CRC"]        .SetReadValue(data[0]);
        CurrentStateItems["PackIndex"]  .SetReadValue(data[1]);
        // Replaces the version text set by onReadVersion with major.minor from the config.
        CurrentStateItems["SoftVersion"].SetReadValue(data[2] + "." + data[3]);
        UpdateHWInfoFlags(data[4], data[5], CurrentStateItems);
        UpdatePcbFlags(data[6], CurrentStateItems);
      }
      else
      {
        CurrentStateItems["CRC"]        .ReadValueIsValid = false;
        CurrentStateItems["PackIndex"]  .ReadValueIsValid = false;
        CurrentStateItems["SoftVersion"].ReadValueIsValid = false;
      }

      OnEnd(true);
    }

    /// <summary>
    /// Clears validity of every state item except SoftVersion, which survives until the next
    /// version read, then reads the serial and five input groups in one request; onReadSn decodes
    /// them by position, so the order here must match the indices used there.
    /// </summary>
    public void ReadCurrentState(CDataMedia dataMedia, EventOnEnd onReadCurrentState)
    {
      _DataMedia = dataMedia;
      _OnEnd = onReadCurrentState;

      foreach (var item in CurrentStateItems) if (item.Key != "SoftVersion") item.Value.ReadValueIsValid = false;

      CParametersList parameters;

      parameters = new CParametersList();
      parameters.AddReadHoldingRegister("Sn", 2, 2, "Заводской номер");
      parameters.AddReadInputRegister("Group1", 0, 4, "Приведенный объем");
      parameters.AddReadInputRegister("Group2", 4, 6, "Приведенный объем");
      parameters.AddReadInputRegister("Group3", 16, 4, "Рабочий объем");
      parameters.AddReadInputRegister("Group4", 20, 4, "Рабочий объем");
      parameters.AddReadInputRegister("Group5", 24, 3, "Рабочий объем");
      _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadSn));
    }

    /// <summary>
    /// Under 600 shows seconds, under 36000 whole minutes, otherwise whole hours; e.g. 599 stays
    /// 599 seconds, 600 gives 10 minutes and 36000 gives 10 hours.
    /// </summary>
    private static String SecToDurationAsString(int value)
    {
      if (value < 600) return value.ToString() + " сек";
      else if (value < 36000) return (value / 60).ToString() + " мин";
      else return (value / 3600).ToString() + " час";
    }

    /// <summary>
    /// Sets availability of version-gated items from a raw version, so 0 hides all of them.
    /// Pressure, Z and Region start hidden and are shown again by onReadPressure when its data has
    /// them.
    /// </summary>
    private void ReadSnNotAvalable(int version)
    {
      Params["TimeZone"].NotAvailable = version < 64;
      Params["GasDay"].NotAvailable = Params["TimeZone"].NotAvailable;
      Params["Pc"].NotAvailable = version < 113;
      Params["Xa"].NotAvailable = Params["Pc"].NotAvailable;
      Params["Xy"].NotAvailable = Params["Pc"].NotAvailable;
      Params["TemperatureDef"].NotAvailable = version < 128;
      ProtectModbusNotAvailable = version < 72;
      CurrentStateItems["Voltage"]      .NotAvailable = version < 85;
      CurrentStateItems["StandartFlow"] .NotAvailable = version < 109;
      CurrentStateItems["Comparator"]   .NotAvailable = version < 109;
      CurrentStateItems["Processor"]    .NotAvailable = version < 109;
      CurrentStateItems["TemperatureSensor"].NotAvailable = version < 109;
      CurrentStateItems["PressureSensor"]   .NotAvailable = version < 109;
      CurrentStateItems["Pressure"]     .NotAvailable = true;
      CurrentStateItems["Z"]            .NotAvailable = true;
      CurrentStateItems["Region"]       .NotAvailable = true;
    }

    /// <summary>
    /// Resets the version and hides every version-gated item after a failed state read, then ends
    /// as failed.
    /// </summary>
    private void OnFailRead()
    {
      CurrentStateItems["SoftVersion"].ReadValueIsValid = false;
      CurrentStateItems["SoftVersion"].NotAvailable = true;
      SoftVersion = 0;

      Params["TimeZone"].NotAvailable = true;
      Params["GasDay"].NotAvailable = true;
      Params["Pc"].NotAvailable = true;
      Params["Xa"].NotAvailable = true;
      Params["Xy"].NotAvailable = true;
      ProtectModbusNotAvailable = true;
      CurrentStateItems["Pressure"].NotAvailable = true;
      CurrentStateItems["Voltage"].NotAvailable = true;
      CurrentStateItems["Z"].NotAvailable = true;
      CurrentStateItems["Region"].NotAvailable = true;
      CurrentStateItems["StandartFlow"].NotAvailable = true;
      CurrentStateItems["Comparator"].NotAvailable = true;
      CurrentStateItems["Processor"].NotAvailable = true;
      CurrentStateItems["TemperatureSensor"].NotAvailable = true;
      CurrentStateItems["PressureSensor"].NotAvailable = true;

      OnEnd(false);
    }

    /// <summary>
    /// Decodes by position: 0 serial, 1 standard volume, 2 three durations, 3 battery months,
    /// correction factor and temperature, 4 work volume, 5 work flow and size. A failed serial read
    /// ends through OnFailRead; other groups that fail leave their items untouched.
    /// </summary>
    private void onReadSn(object[] objects)
    {
      bool readFail = false;
      if (_DataMedia == null) readFail = true;
      else if (_DataMedia.Data == null) readFail = true;
      else if (_DataMedia.Data.Count() == 0) readFail = true;
      if (readFail)
      {
        OnFailRead();
        return;
      }

      ushort[] data; CModbusParameter parameter;
      if (_DataMedia.GetModbusData(0, 2, out data, out parameter))
      {
        Int32 value = data[0] | (data[1] << 16);
        CurrentStateItems["Sn"].ReadValue = value.ToString();
        NeedUpdateSoftVersion = !CurrentStateItems["Sn"].ReadValueIsValid || (LastSn != CurrentStateItems["Sn"].ReadValue);
        CurrentStateItems["Sn"].ReadValueIsValid = true;
        LastSn = CurrentStateItems["Sn"].ReadValue;
      }
      else
      {
        OnFailRead();
        return;
      }

      if (_DataMedia.GetModbusData(1, 4, out data, out parameter))
      {
        // Whole cubic metres plus a second 32-bit count of billionths; e.g. 12 and 500000000 give
        // 12.500000000.
        double v = (data[0] | (data[1] << 16)) + (data[2] | (data[3] << 16)) / 1000000000.0;
        CurrentStateItems["StandartVolume"].ReadValue = v.ToString("F9") + " м3";
      }

      if (_DataMedia.GetModbusData(2, 6, out data, out parameter))
      {
        CurrentStateItems["AllTime"]  .ReadValue = SecToDurationAsString(data[0] | (data[1] << 16));
        CurrentStateItems["BadTime"]  .ReadValue = SecToDurationAsString(data[2] | (data[3] << 16));
        CurrentStateItems["VeryfyTime"].ReadValue = SecToDurationAsString(data[4] | (data[5] << 16));
      }

      if (_DataMedia.GetModbusData(3, 4, out data, out parameter))
      {
        CurrentStateItems["LiTime"].ReadValue = data[0].ToString() + " мес";

        // Two words, low first, in thousandths, e.g. 1000 and 0 give 1.000.
        double kcorr = (data[1] | (data[2] << 16)) / 1000.0;
        CurrentStateItems["KCorr"].ReadValue = kcorr.ToString("F3");

        // Same accepted range as TemperatureDef in onReadParam; a value outside shows no
        // temperature.
        if ((short)data[3] > -999 && (short)data[3] < 999)
        {
          double t = (short)data[3] / 10.0;
          CurrentStateItems["Temperature"].ReadValue = t.ToString("F1") + " °C";
        }
        else CurrentStateItems["Temperature"].ReadValue = "";
      }

      if (_DataMedia.GetModbusData(4, 4, out data, out parameter))
      {
        double v = (data[0] | (data[1] << 16)) + (data[2] | (data[3] << 16)) / 1000000000.0;
        CurrentStateItems["WorkVolume"].ReadValue = v.ToString("F9") + " м3";
      }

      if (_DataMedia.GetModbusData(5, 3, out data, out parameter))
      {
        // A size index up to 7 means the flow is in millionths, larger sizes in thousandths, e.g.
        // index 8 divides by 1000. An index past the table leaves SizeType as it was.
        double divider = (data[2] <= 7) ? 1000000.0 : 1000.0;
        double workFlow = (data[0] | (data[1] << 16)) / divider;
        CurrentStateItems["WorkFlow"].ReadValue = workFlow.ToString("F6") + " м3/час";

        string[] sizeTypes = new string[] { "G1.6", "G2.5", "G4", "G6", "G10", "G16", "G25", "G40", "G60", "G100", "G160", "G250", "G400", "G600", "G1000" };
        if (data[2] < sizeTypes.Count()) CurrentStateItems["SizeType"].ReadValue = sizeTypes[data[2]];
      }

      // A new or changed serial means SoftVersion may belong to another device, so every gated
      // item is hidden and reading stops here.
      if (NeedUpdateSoftVersion)
      {
        ReadSnNotAvalable(0);
        OnEnd(true);
      }
      else
      {
        ReadSnNotAvalable(SoftVersion);
        if (SoftVersion < 85)
        {
          OnEnd(true);
        }
        else
        {
          CParametersList parameters = new CParametersList();
          parameters.AddReadInputRegister("Pressure", 34, 3, "Pressure");

          // The extra group from 37 grows with the version: 113 and up reads 37..42, 109..112
          // reads 37..39, 92..108 only 37, and 85..91 none.
          ushort lastRegister = 36;
          if (SoftVersion >= 113) lastRegister = 42;
          else if (SoftVersion >= 109) lastRegister = 39;
          else if (SoftVersion >= 92) lastRegister = 37;

          if (lastRegister >= 37) parameters.AddReadInputRegister("Group3", 37, (ushort)(lastRegister - 37 + 1), "Group3");
          _DataMedia.ReadItems(ModbusAddress, parameters.Items, new CDataMedia.OnComplateDelegate(onReadPressure));
        }
      }
    }

    /// <summary>
    /// Item 1 is decoded first because it sets IsPressureSensor, which decides whether item 0's
    /// first two words are shown as pressure.
    /// </summary>
    private void onReadPressure(object[] objects)
    {
      if (_DataMedia == null)
      {
        OnEnd(true);
        return;
      }
      // Starts false so that, without a flags word, the pressure layout stays in force.
      IsPressureSensor = false;
      try
      {
        ushort[] data; CModbusParameter parameter;
        if (_DataMedia.GetModbusData(1, 1, out data, out parameter))
        {
          if (data.Count() >= 1)
          {
            ushort? flagsEx = null;
            if (SoftVersion >= 125 && data.Length > 1) flagsEx = data[1];
            UpdateHWInfoFlags(data[0], flagsEx, CurrentStateItems);
          }

          // Codes 1 and 2 get names; any other code keeps the previous text, and the item is
          // hidden while that text is null or empty.
          if (data.Count() >= 3)
          {
            ushort regional = data[2];
            if (regional == 1) CurrentStateItems["Region"].ReadValue = "RUS";
            else if (regional == 2) CurrentStateItems["Region"].ReadValue = "UZ";
            CurrentStateItems["Region"].NotAvailable = String.IsNullOrEmpty(CurrentStateItems["Region"].ReadValue);
          }

          if (data.Count() >= 5)
          {
            // The flow scale follows the size name, as for the work flow: "G60" parses to 60, above
            // 40, so it is read in thousandths, while G40 and below use millionths.
            double multiplier = 1000000.0;
            String sizeType = CurrentStateItems["SizeType"].ReadValueIsValid ? CurrentStateItems["SizeType"].ReadValue : "";
            if (sizeType.Length > 1)
            {
              double dn = 0.0;
              double.TryParse(sizeType.Substring(1), out dn);
              if (dn > 40) multiplier = 1000.0;
            }
            
            // Low word first; e.g. words 5000 and 0 with a G60 size give 5.000000.
            double standartValue = (data[3] | (data[4] << 16)) / multiplier;
            CurrentStateItems["StandartFlow"].ReadValue = standartValue.ToString("F6") + " м3/час";
          }

          if (data.Count() >= 6)
          {
            double z = data[5] / 10000.0;
            CurrentStateItems["Z"].ReadValue = z.ToString("F4");
            CurrentStateItems["Z"].NotAvailable = false;
          }
        }

        // Item 0 holds pressure low and high words, then voltage in millivolts, e.g. 3600 gives
        // 3.600; pressure is shown only for a pressure-sensor device.
        if (_DataMedia.GetModbusData(0, 1, out data, out parameter))
        {
          double voltage = (data[2]) / 1000.0;
          CurrentStateItems["Voltage"].ReadValue = voltage.ToString("F3") + " В";

          if (IsPressureSensor)
          {
            Int32 pressure = data[0] | (data[1] << 16);
            CurrentStateItems["Pressure"].ReadValue = pressure.ToString() + " Па";
            CurrentStateItems["Pressure"].NotAvailable = false;
          }
          else CurrentStateItems["Pressure"].NotAvailable = true;
        }
      }
      finally { OnEnd(true); }
    }

    /// <summary>
    /// Reads a 64-bit request code from registers 100..103, each word byte-swapped and the first
    /// word highest, and shows it as hex. If the read fails, the command ends as failed.
    /// </summary>
    public void ReadRequestPassword(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;

      var requestAdrPswParam = new CModbusParameter("", new CModbusAddress(100), false, 4, "Код запроса", 1, true, ModbusDataType.HoldingRegister, true, true, 3);
      _DataMedia.ReadItems(ModbusAddress, new List<CModbusParameter> { requestAdrPswParam }
        , (obj) =>
        {
          ushort[] data; CModbusParameter parameter;
          if (_DataMedia.GetModbusData(0, 4, out data, out parameter))
          {
            // E.g. words 0x3412, 0x7856, 0xBC9A, 0xF0DE give 0x123456789ABCDEF0; X8 pads shorter
            // codes with leading zeros to eight digits.
            long requestCode = ((long)Swap16(data[0]) << 48) | ((long)Swap16(data[1]) << 32) | ((long)Swap16(data[2]) << 16) | Swap16(data[3]);
            _RequestPassword = requestCode.ToString("X8");
            OnEnd(true);
          }
          else OnEnd(false);
        });
    }

    /// <summary>
    /// The restore code is parsed as hex and sent with the same word order and byte swap as the
    /// request code. Text that is not valid hex sends nothing and ends the command as failed.
    /// </summary>
    public void WriteRestorePassword(CDataMedia dataMedia, String restorePassword, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;

      var resetPswParam = new CModbusParameter("psw", new CModbusAddress(100), true, 4, "Код сброса пароля", 1, true, ModbusDataType.HoldingRegister, false, true, 3);

      long longPassword = 0;
      // A fixed culture makes parsing independent of user settings; e.g. 1234 gives the words 0,
      // 0, 0, 0x3412.
      if (long.TryParse(restorePassword, NumberStyles.HexNumber, new CultureInfo("en-US"), out longPassword))
      {
        var resetPswData = new ushort[] { Swap16((ushort)(longPassword >> 48)),
          Swap16((ushort)(longPassword >> 32)), Swap16((ushort)(longPassword >> 16)), Swap16((ushort)longPassword) };

        _DataMedia.WriteItems(ModbusAddress, new List<CModbusParameter> { resetPswParam }, new ushort[][] { resetPswData }
        , (obj) => OnEnd(true));

      }
      else OnEnd(false);
    }

    /// <summary>
    /// Unlocks with CurrentPassword, then writes NewPassword low word first to 13..14; a failed
    /// unlock ends as failed and writes nothing.
    /// </summary>
    public void SetNewPassword(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;

      WritePassword( 
        (obj) =>
        {
          CParametersList parameters = new CParametersList();
          parameters.AddWriteHoldingRegister("NewPassword", 13, 2, "Новый пароль", 1, true, false);
          ushort[] _data = new[] { (ushort)(NewPassword & 0xFFFF), (ushort)(NewPassword >> 16) };

          _DataMedia.WriteItems(ModbusAddress, parameters.Items, new[] { _data }
            , (obj2) => OnEnd(true));
        }
      );
    }

    /// <summary>
    /// True when the address is enabled for writing and no other available parameter is;
    /// FirstOrDefault over the filtered values works as an any-test that gives false on no match.
    /// </summary>
    public bool IsOnlyAddressModbusNeedWrite()
    {
      if (Params["ModbusAddress"].WriteEnable)
        return
          !(from x in Params
           where x.Value.GetWriteEnable() && !x.Value.NotAvailable
             && (x.Key != "ModbusAddress")
           select x).Select(x => x.Value.GetWriteEnable()).FirstOrDefault<bool>();
      else return false;
    }

    /// <summary>
    /// True when any available parameter is enabled for writing.
    /// </summary>
    public bool IsCurrentTypeWriteEnable()
    {
      return
        (from x in Params
         where x.Value.GetWriteEnable() && !x.Value.NotAvailable
         select x).Select(x => x.Value.GetWriteEnable()).FirstOrDefault<bool>();
    }

    /// <summary>
    /// Same test as above without the availability filter.
    /// </summary>
    public bool IsAnyWriteEnable()
    {
      return
        (from x in Params
         where x.Value.GetWriteEnable()
         select x).Select(x => x.Value.GetWriteEnable()).FirstOrDefault<bool>();
    }

    /// <summary>
    /// Unlocks, then writes a fixed command word to register 120, the same command register
    /// DoWriteParams uses for the Qmin flag.
    /// </summary>
    public void ResetLiBatCounter(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;

      WritePassword(
        (obj) =>
        {
          CParametersList parameters = new CParametersList();
          parameters.AddWriteHoldingRegister("", 120, 1, "Сброс счетчика батареи", 1, true, false);
          _DataMedia.WriteItems(ModbusAddress, parameters.Items, new[] { new[] { (ushort)0x1068 } }, (obj2) => OnEnd(true));
        }
      );
    }

    public void ResetOpenCase(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;
      _OnEnd = onEnd;
    }

    public void ResetBatteryDisconnecting(CDataMedia dataMedia, EventOnEnd onEnd)
    {
      _DataMedia = dataMedia;      
      _OnEnd = onEnd;

      CParametersList parameters = new CParametersList();
      parameters.AddReadHoldingRegister("Sn", 2, 2, "Заводской номер");
      parameters.AddReadHoldingRegister("Mac", 96, 4, "Код аутентификации");
      parameters.AddWriteHoldingRegister("Cmd", 98, 6, "Сброс признака вскрытия батареи", 1, true, false);
      _DataMedia.WriteItems(ModbusAddress, parameters.Items, new ushort[][] { null, null, new ushort[6] }
        , (obj2) => OnEnd(true));
    }

    /// <summary>
    /// timeZone is in minutes; in local mode the offset is removed, e.g. 12:00 with 180 gives
    /// 09:00, and other modes return the value unchanged.
    /// </summary>
    public static DateTime ToUTC(DateTime newValue, TimeMode timeMode, short timeZone)
    {
      return (timeMode == TimeMode.LocalTime) ? newValue.AddMinutes(-timeZone) : newValue;
    }

    /// <summary>
    /// Inverse of ToUTC: in local mode 09:00 with 180 gives 12:00.
    /// </summary>
    public static DateTime FromUTC(DateTime dateTime, TimeMode timeMode, short timeZone)
    {
      return (timeMode == TimeMode.LocalTime) ? dateTime.AddMinutes(timeZone) : dateTime;
    }

  }
}
