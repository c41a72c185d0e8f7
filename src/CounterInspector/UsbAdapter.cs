/*
 * Talks to an adapter over Modbus through a CDataMedia. One call reads the adapter's parameter
 * block and, when the PC clock is known, writes PC and NTP time in the same exchange. The other
 * call writes a license activation code and reads back its result code. Each public call stores
 * the media and a completion callback in fields, then sends an asynchronous request. The matching
 * private handler parses registers into the shared AdapterParams and reports success through
 * OnEnd. Only one callback is kept, so a new call replaces a pending one.
 */
using CounterExplorer.ModbusParameter;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CounterExplorer.CounterInspector {
    internal class UsbAdapter:IDisposable {
        public delegate void EventOnEnd(bool isOk);
        private EventOnEnd _OnEnd;

        CDataMedia _DataMedia;
        /// <summary>
        /// After Dispose, a late handler finds no media and no callback, so it reports nothing.
        /// </summary>
        public void Dispose() {
            _DataMedia=null;
            _OnEnd=null;
        }
        private void OnEnd(bool isOk) {
            if(_OnEnd!=null) _OnEnd(isOk);
        }

        private void oGetLicActivatoionResult(Object[] objects) {
            if(_DataMedia==null) {
                OnEnd(false);
            } else {
                UInt16[] vals;CModbusParameter memItem;
                if(_DataMedia.GetModbusData(1, 1, out vals, out memItem)) {
                    // Item 1 is the result read, so its first register holds the code that
                    // GetLicActivatoionResultAsString looks up.
                    _adapterParams.LicState.LastLicActivatoionResult=vals[0];
                    OnEnd(true);
                } else {
                    OnEnd(false);
                }
            }
        }

        public void SendLicActivationCode(CDataMedia dataMedia, string lic, EventOnEnd onEnd) {
            _DataMedia=dataMedia;
            _OnEnd=onEnd;
            // Pads the code to 32 hex digits, which gives eight groups of four. Input longer than
            // 32 characters is not padded, and only its first 32 are read.
            string longLicActive=(lic??"").PadLeft(32,'0');
            UInt16[] pointLicActivate=new UInt16[8];
            for(int i=0;i<8;i++) {
                UInt16 n;
                // Groups are stored in reverse, so the last four digits land in element 0, and a
                // group that is not valid hex stays 0. For "1234" only element 0 is set, to
                // 0x1234.
                if(UInt16.TryParse(longLicActive.Substring(i*4,4),System.Globalization.NumberStyles.HexNumber,null,out n)) pointLicActivate[7-i]=n;
            }
            CParametersList list;
            list=new CParametersList();
            list.AddWriteHoldingRegister("SetLicActivatoion", (UInt16)272, 8, "Запись лицензии активации адаптера", 1,true,false,true,-1);
            list.AddReadInputRegister("GetLicActivatoionResult", (UInt16)269, 1, "Код ошибки активации лицензии", 1, true, false, true, -1);
            // Data is paired with items by position: the license words go with the write, and null
            // goes with the result read.
            _DataMedia.WriteItems(32, list.Items, new UInt16[][] { pointLicActivate, null }, oGetLicActivatoionResult);       
        }

        public AdapterParams AdapterParam { get { return _adapterParams; } }
        private void onReadAdapterVersion(Object[] objects) {
            if(_DataMedia==null) {
                OnEnd(false);
            } else {
                UInt16[] vals;CModbusParameter memItem;
                // IsValid is overwritten on every read, so a failed read clears an earlier
                // success.
                _adapterParams.IsValid =_DataMedia.GetModbusData(0, 13, out vals, out memItem);
                if(_adapterParams.IsValid) {
                    _adapterParams.LicState.Date=vals[0];
                    _adapterParams.LicState.Interval=vals[1];
                    // Two registers form the 32-bit enable mask, low word first.
                    _adapterParams.LicState.MaskEnable=(AdapterLicState.MasksCmdEnable)(vals[2] | (vals[3]<<16));
                    _adapterParams.LicState.ErrorsMask = vals[4];
                    _adapterParams.LicState.ErrorsCount=new byte[]{(byte)vals[5],(byte)(vals[5]>>8)};
                    // The serial number is also built from two registers, low word first.
                    _adapterParams.Sn = vals[8] | (vals[9] << 16);
                    _adapterParams.HwType = (byte)vals[10];
                    _adapterParams.HwVersion = (byte)vals[11];
                    _adapterParams.HwFlags = (byte)vals[12];
                }
                OnEnd(_adapterParams.IsValid);
            }
        }

        private List<UInt16> dateTimeToUshort(DateTime dt) {
            // Packs two fields into each register, low byte first: 45 seconds and 30 minutes give
            // 0x1E2D. The year is stored as an offset from 2000.
            return new List<UInt16>() { 
                (UInt16)(dt.Second | (dt.Minute << 8)),
                (UInt16)(dt.Hour | (dt.Day << 8)),
                (UInt16)(dt.Month | ((dt.Year-2000) << 8))
            };
        }
                
        readonly NtpTimer _ntpTimer = new NtpTimer();
        readonly AdapterParams _adapterParams = new AdapterParams();
        public void ReadAdapterVersion(CDataMedia dataMedia, EventOnEnd onEnd) {
            _DataMedia=dataMedia;
            _OnEnd=onEnd;
            CParametersList list=new CParametersList();
            list.AddReadInputRegister("AdapterParams", (UInt16)256, 13, "Параметры адаптера", 1,true,true,true,0);
            
            List<ushort[]> vals = new List<ushort[]>();
            vals.Add(null);
            DateTime pcTime = _ntpTimer.PcTime;
            DateTime ntpTime = _ntpTimer.NtpTime;
            // DateTime.MinValue means the clock is unknown. Without PC time no time write is
            // added, and vals holds only the null for the read.
            if (pcTime!=DateTime.MinValue) {                
                UInt16 regCount = 3;
                List<ushort> timeRegs = dateTimeToUshort(pcTime);
                if (ntpTime != DateTime.MinValue) { // Вставляем время серевра, если оно есть
                    timeRegs.AddRange(dateTimeToUshort(ntpTime));
                    regCount+=3;
                }                
                vals.Add(timeRegs.ToArray());
                // Writes three registers for PC time, or six when NTP time is appended. The last
                // argument changes once an earlier read has set IsValid.
                list.AddWriteHoldingRegister("Time", 281, regCount, "Время адаптера", 1, true, true, true, _adapterParams.IsValid ? 2 : 0);
            }
            _DataMedia.ReadWriteItems(32, list.Items, vals.ToArray(), onReadAdapterVersion, null);
        }
    }
}
