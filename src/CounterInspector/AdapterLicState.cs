/*
 * Holds an adapter's license state and turns its raw fields into display text. Day counts from the
 * start of 2000 become dates. Enabled-command bits pick operation names. The last activation
 * result code picks a message.
 */
using System;
using System.Collections.Generic;

namespace CounterExplorer.CounterInspector {
    internal class AdapterLicState {
        /// <summary>
        /// Bit i enables AllOperations[i], so the bit order here must match the order of that
        /// array.
        /// </summary>
        [Flags]
        public enum MasksCmdEnable:int {
            MASK_RESET_OPEN_COVER	    = 0x0001,
            MASK_CALIBR	                = 0x0002,
        }
        private enum LicChangeError:byte {
            LIC_OK=0,
            LIC_BAD_DECRYPT=1,
            LIC_UNKNOWN_VERSION=2,
            LIC_BAD_TIME_RANGE=3,
            LIC_OLD_TIME_BY_PC=4,
            LIC_IS_OLD=5,
            LIC_OLD_TIME_BY_LIC=6,
            LIC_BAD_PC_TIME=7,
        }
        private enum LicErrorFlags:byte  {
            LIC_PC_TIME_END=0,
            LIC_PC_TIME_BACK=1,
            LIC_PC_BAD_TIME=2,            
            LIC_ACS5002_TIME_END=3,
            LIC_NTP_BAD_TIME=5,
            LIC_BAD_EEPROM_PARAM=6,
            LIC_BAD_EEPROM_STATE=7,
        }
        public string FirstDateAsString {
            get {
                DateTime dt = new DateTime(2000, 1, 1);
                // Date counts whole days from the base day, so adding it gives the first licensed
                // day.
                dt = dt.AddDays(Date);
                return dt.ToString("dd-MM-yyyy");
            }
        }
        public string LastDateAsString {
            get {
                DateTime dt = new DateTime(2000, 1, 1);
                // The last day is Date plus Interval days after the base; with Date 10 and
                // Interval 5 it is 15 days after it.
                dt = dt.AddDays(Date+Interval);
                return dt.ToString("dd.MM.yyyy");
            }
        }
        static string[] AllOperations = new string[]{
            "Сброс признака отключения батареи",
            "Калибровка",
        };

        /// <summary>
        /// Tests the low bit and shifts the mask right once per operation, keeping an operation
        /// when the bit is set. With MaskEnable 0x0002 only the second name is returned, and bits
        /// beyond the array length are ignored.
        /// </summary>
        public string[] GetAvalabeOperation() {
            List<string> L = new List<string>();
            uint mask=(uint)MaskEnable;
            foreach(string s in AllOperations) {
                if((mask&0x1)!=0) L.Add(s);
                mask>>=1;
            }
            return L.ToArray();
        }
        /// <summary>
        /// Indexed directly by the activation result code, so the entry order must follow codes 0
        /// to 7.
        /// </summary>
        static string[] LicChangeErrors = new string[]{
            "Лицензия успешно записана",
            "Некорректный код лицензии (1)",
            "Некорректный код лицензии (2)",
            "Некорректный код лицензии (3)",
            "Лицензия устарела (4)",
            "Лицензия устарела (5)",
            "Лицензия устарела (6)",
            "Лицензия устарела (7)",
        };
        public string GetLicActivatoionResultAsString() {
            // Codes 8 and above fall outside the table and get a generic message that includes the
            // number.
            if (LastLicActivatoionResult < LicChangeErrors.Length) return LicChangeErrors[LastLicActivatoionResult];
            return "Неизвестная ошибка лицензии (" + LastLicActivatoionResult.ToString() + ")";
        }

        public UInt16 Date;
        public UInt16 Interval;
        public UInt16 ErrorsMask;
        public MasksCmdEnable MaskEnable;
        /// <summary>
        /// Filled with two bytes, low byte first, taken from one register.
        /// </summary>
        public byte[] ErrorsCount;
        public UInt16 LastLicActivatoionResult;
    }
}
