/*
 * Models the contents of a counter report and builds its rows from arrays of 16-bit registers.
 * CArchiveDayRecord and CArchiveMonthRecord decode registers into display strings, using the
 * marker Н/Д wherever a value is missing. AddDeltaVolume and AddDelta then turn the cumulative
 * volumes into differences against the preceding record. CReportData holds the record, event and
 * main-value lists, computes totals and averages over them each time they are read, and loads or
 * saves itself as XML under the user's application data folder. CMainData, CEventData and both
 * record types flatten to object arrays for display rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CounterExplorer.CounterInspector
{
    public class CReportData
    {
        public bool ShowMaxFlow = false;
        private List<CEventData> _actions = null;
        private List<CMainData> _mainDatas = null;

        private List<CArchiveDayRecord> _daysArchive = null;
        private List<CArchiveDayRecord> _hoursArchive = null;
        private List<CArchiveMonthRecord> _monthArchive = null;

        public ReportMode Mode { get { return _mode; } }
        /// <summary>
        /// When no list has been assigned, each read returns a new empty list, so items added to it
        /// are not kept; assign a list through the setter to store data.
        /// </summary>
        public List<CEventData> Actions { get { return _actions != null ? _actions : new List<CEventData>(); } set { _actions = value; } }

        public DateTime CounterDate { get; set; }
        public DateTime PCDate { get; set; }

        public List<CMainData> MainDatas { get { return _mainDatas != null ? _mainDatas : new List<CMainData>(); } set { _mainDatas = value; } }

        public List<CArchiveDayRecord> DaysArchive { get { return _daysArchive != null ? _daysArchive : new List<CArchiveDayRecord>(); } set { _daysArchive = value; } }
        public List<CArchiveDayRecord> HoursArchive { get { return _hoursArchive != null ? _hoursArchive : new List<CArchiveDayRecord>() ; } set { _hoursArchive = value; } }
        public List<CArchiveMonthRecord> MonthArchive { get { return _monthArchive != null ? _monthArchive : new List<CArchiveMonthRecord>() ; } set { _monthArchive = value; } }

        /// <summary>
        /// Computed anew on every read, and every read also stores the summary in the first
        /// record's Summ.
        /// </summary>
        public List<CArchiveSumm> DaysArchiveSumm { get { return GetArchiveSum(DaysArchive); } }
        public List<CArchiveSumm> HoursArchiveSumm { get { return GetArchiveSum(HoursArchive); } }
        public List<CMonthArchiveSumm> MonthArchiveSumm { get { return GetMonthArchiveSum(MonthArchive); } }

        /// <summary>
        /// Produces one summary row. Volume deltas are summed, while pressure and temperature are
        /// averaged over only the records that have them. For example, pressures 100 and 103 with a
        /// third missing give 203/2 = 101, because PiS is an int and the division truncates. A null
        /// or empty list yields an empty result and touches no record.
        /// </summary>
        private static List<CArchiveSumm> GetArchiveSum(List<CArchiveDayRecord> archive)
        {
           List<CArchiveSumm> result = new List<CArchiveSumm>();
            if (archive != null && archive.Count > 0)
            {
                CArchiveSumm record = new CArchiveSumm();
                int pCount = 0;
                int tCount = 0;

                for (int i = 0; i < archive.Count; i++)
                {
                    int Pi;
                    if (archive[i].GetPAsInt(out Pi))
                    {
                        record.PiS += Pi;
                        pCount += 1;
                    }

                    double Tf;
                    if (archive[i].GetTAsFloat(out Tf))
                    {
                        record.TfS += Tf;
                        tCount += 1;
                    }

                    double volume;
                    if (archive[i].GetVprivDAsFloat(out volume))
                        record.VprivDfS += volume;
                    if (archive[i].GetVrabDAsFloat(out volume))
                        record.VrabDfS += volume;                    
                }

                if (pCount > 0)
                    record.PiS /= pCount;
                if (tCount > 0)
                    record.TfS /= tCount;
                
                // The summary is also attached to the first record, replacing whatever was there.
                archive[0].Summ = record;

                result.Add(record);
            }
            return result;
        }

        /// <summary>
        /// Same pattern for month records, summing only the volume deltas.
        /// </summary>
        private static List<CMonthArchiveSumm> GetMonthArchiveSum(List<CArchiveMonthRecord> archive)
        {
            List<CMonthArchiveSumm> result = new List<CMonthArchiveSumm>();
            if (archive != null && archive.Count > 0)
            {
                CMonthArchiveSumm record = new CMonthArchiveSumm();

                for (int i = 0; i < archive.Count; i++)
                {
                    
                    double vPriv;
                    if (archive[i].GetVprivDAsFloat(out vPriv))
                        record.VprivDfS += vPriv;
                }
                archive[0].Summ = record;

                result.Add(record);
            }
            return result;
        }

        public CReportData(ReportMode mode)
        {
            _mode = mode;
        }

        private CReportData()
        {
        }

        /// <summary>
        /// Has no public setter, so XmlSerializer does not write it; a report read back by Load
        /// always has ReportByMonth from this initializer.
        /// </summary>
        private ReportMode _mode = ReportMode.ReportByMonth;

        /// <summary>
        /// Reads reportData.xml from a CounterInspector folder under the roaming application data
        /// folder. Any failure, including a missing file or malformed XML, returns a new
        /// ReportByMonth report instead of throwing.
        /// </summary>
        public static CReportData Load()
        {
            try
            {
                using System.IO.StreamReader reader = new System.IO.StreamReader(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\CounterInspector\reportData.xml");
                System.Xml.Serialization.XmlSerializer s = new System.Xml.Serialization.XmlSerializer(typeof(CReportData));

                CReportData result = (CReportData)s.Deserialize(reader);
                reader.Close();
                return result;
            }
            catch {
                return new CReportData(ReportMode.ReportByMonth);
            }
        }

        /// <summary>
        /// The file name carries PCDate down to the second, so saves with different PC times
        /// produce separate files rather than replacing reportData.xml, the file Load reads.
        /// Exceptions are swallowed, so a failed save reports nothing.
        /// </summary>
        public void Save()
        {
            try {
                using System.IO.StreamWriter writer = new System.IO.StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\CounterInspector\reportData_" + PCDate.ToString("yyMMddHHmmss") + ".xml");
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(CReportData));
                serializer.Serialize(writer, this);
                writer.Flush();
                writer.Close();
            }
            catch (Exception) {                
            }
        }
    }
    public class CArchiveSumm
    {
        public double VprivDfS { get; set; }
        public double VrabDfS { get; set; }

        public int PiS { get; set; }
        public double TfS { get; set; }
    }

    public class CMonthArchiveSumm
    {
        public double VprivDfS { get; set; }
    }

    public class CMainData
    {
        public CMainData(string description, string value)
        {
            Description = description;
            Value = value;
        }

        public CMainData()
        {
        }

        public string Value { get; set; }
        public string Description { get; set; }

        public object[] ToObjects()
        {
            return new List<Object>() { Description, Value }.ToArray();
        }
    }

    public class CEventData
    {
        public CEventData(string number, string description, string value)
        {
            Description = description;
            Value = value;
            Number = number;
        }

        private CEventData()
        {
        }

        public string Number { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }

        public object[] ToObjects()
        {
            return new List<Object>() {Number,  Description, Value }.ToArray();
        }

    }


    /// <summary>
    /// One day or hour archive entry. Values are kept as display strings, with Н/Д meaning not
    /// read. The Get...As methods parse them back and return false for Н/Д, while the ...f
    /// properties return 0 for Н/Д, so zero and missing cannot be told apart through them.
    /// </summary>
    public class CArchiveDayRecord
    {
        public DateTime _recordDateTime;
        public string _Date = "Н/Д";
        public string _Vpriv = "Н/Д";
        public string _Vrab = "Н/Д";
        public string _VprivD = "Н/Д";
        public string _VrabD = "Н/Д";
        public string _K = "Н/Д";
        public string _P = "Н/Д";
        public string _T = "Н/Д";
        public string _MaxFlowD = "Н/Д";

        public int EventsFlags = 0;

        /// <summary>
        /// Filled by CReportData's summary properties, and only on the first record of a list.
        /// </summary>
        public CArchiveSumm Summ = null;

        public string Date { get { return _Date; } }
        public DateTime RecordDateTime { get { return _recordDateTime; } }
        public string Vpriv { get { return _Vpriv; } }
        public bool GetVprivAsFloat(out double value)
        {
            value = 0;
            if (_Vpriv == "Н/Д")
                return false;
            else
            {
                // Parses with the current culture, which is also the culture this class's
                // constructor used with ToString, so the decimal separators match.
                value = double.Parse(_Vpriv);
                return true;
            }
        }
        public string Vrab { get { return _Vrab; } }
        public bool GetVrabAsFloat(out double value)
        {
            value = 0;
            if (_Vrab == "Н/Д")
                return false;
            else
            {
                value = double.Parse(_Vrab);
                return true;
            }            
        }

        public string VprivD { get { return _VprivD; } }
        public bool GetVprivDAsFloat(out double value)
        {
            value = 0;
            if (_VprivD == "Н/Д")
                return false;
            else
            {
                value = double.Parse(_VprivD);
                return true;
            }
        }
        public string VrabD { get { return _VrabD; } }
        public bool GetVrabDAsFloat(out double value)
        {
            value = 0;
            if (_VrabD == "Н/Д")
                return false;
            else
            {
                value = double.Parse(_VrabD);
                return true;
            }
        }

        public string K { get { return _K; } }

        public string P { get { return _P; } }
        public bool GetPAsInt(out int value)
        {
            value = 0;
            if (_P == "Н/Д")
                return false;
            else
            {
                value = int.Parse(_P);
                return true;
            }
        }

        public bool GetTAsFloat(out double value)
        {
            value = 0;
            if (_T == "Н/Д")
                return false;
            else
            {
                value = double.Parse(_T);
                return true;
            }
        }

        public string T { get { return _T; } }
        public string MaxFlowD { get { return _MaxFlowD; } }



        /// <summary>
        /// Needs the date and both cumulative volumes; AddDeltaVolume computes nothing for a record
        /// that fails this check.
        /// </summary>
        public bool IsValid { get { return _Date != "Н/Д" && Vpriv != "Н/Д" && Vrab != "Н/Д"; } }

        public double VprivDf { get { if (_VprivD == "Н/Д") return 0; else return double.Parse(_VprivD); } set { _VprivD = value.ToString(); } }
        public double VrabDf { get { if (_VrabD == "Н/Д") return 0; else return double.Parse(_VrabD); } set { _VrabD = value.ToString(); } }

        public int Pi { get { if (_P == "Н/Д") return 0; else return int.Parse(_P); } set { _P = value.ToString(); } }
        public double Tf { get { if (_T == "Н/Д") return 0; else return double.Parse(_T); } set { _T = value.ToString(); } }




        /// <summary>
        /// A volume spans three registers: the upper two form the whole part (high * 65536 + low)
        /// and the first holds the fraction in ten-thousandths. Registers 5000, 3, 1 give 65536 + 3
        /// + 0.5 = 65539.5.
        /// </summary>
        private static double GetValve(ushort[] data, uint startIdx = 0 /* Индекс первого регистра числа */)
        {
            return (double)(data[(int)startIdx + 2] * 65536 + data[(int)startIdx + 1]) + 0.0001 * (double)data[(int)startIdx];
        }

        public static Byte MinRegCount()
        {
            return 13;
        }

        /// <summary>
        /// Returns the default DateTime instead of throwing when the fields do not form a valid
        /// date; the constructor compares against that default to detect a bad date.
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
        /// Register layout after any leading register is dropped: year; month and day packed into
        /// high and low bytes; hour and minute likewise; pressure as low then high word; signed
        /// temperature in tenths; K in thousandths; cumulative volumes at 7 and 10; max flow at 13;
        /// event flags at 14 and 15. With fewer than 13 registers every field stays Н/Д.
        /// </summary>
        public CArchiveDayRecord(ushort[] regs, TimeMode timeMode, int timeZone)
        {
            if (regs != null)
            {
                ushort[] regs1;
                // An array longer than 13 is taken to begin with one extra register, which is
                // skipped. A 14-register array therefore becomes 13 and gets no max flow.
                if (regs.Length > 13)
                {
                    regs1 = new ushort[regs.Length - 1];
                    Array.Copy(regs, 1, regs1, 0, regs.Length - 1);
                }
                else
                {
                    regs1 = regs;
                }

                if (regs1.Length >= 13)
                {
                    // For example, regs1[1] = 0x030F gives month 3 and day 15.
                    DateTime date = tryDateTime(regs1[0] /*год*/, (regs1[1] & 0xFF00) >> 8 /*месяц*/, regs1[1] & 0x00FF /*число*/, (regs1[2] & 0xFF00) >> 8 /*часы*/ ,regs1[2] & 0x00FF /*минуты*/, 0 /*секунды*/);
                    if (date != new DateTime())
                    {
                        if (timeMode == TimeMode.LocalTime)
                            date = date.AddMinutes(timeZone);
                        _Date = date.ToString("dd.MM.yy HH:mm");
                        _recordDateTime = date;
                    }

                    _P = (regs1[4] * 65536 + regs1[3]).ToString();  
                    // The register is read as signed, so 0xFFF6 becomes -10 and is shown as -1.0.
                    _T = (0.1 * unchecked((short)regs1[5])).ToString("F1");
                    _K = (0.001 * regs1[6]).ToString("F3");
                    
                    double vpriv = GetValve(regs1, 7);
                    double vrab = GetValve(regs1, 10);
                    _Vpriv = vpriv.ToString("F4");
                    _Vrab = vrab.ToString("F4");
                }

                if (regs1.Length > 13)
                {
                    _MaxFlowD = (0.001 * regs1[13]).ToString("F3");
                }    
            
                if (regs1.Length > 15)
                {
                    // The second register supplies the upper 16 bits of the flags.
                    EventsFlags = regs1[14] | (regs1[15] << 16);
                }
            }
        }

        /// <summary>
        /// Replaces the delta strings with this record's cumulative volumes minus those of prev.
        /// Nothing changes unless this record is valid and prev is non-null with readable volumes;
        /// otherwise the deltas stay Н/Д. The 0.00001 added before rounding to four decimals moves
        /// a difference that lands just under a half step (0.00005) through floating-point error
        /// onto the rounded-up value.
        /// </summary>
        public void AddDeltaVolume(CArchiveDayRecord prev)
        {
            if (IsValid)
            {
                double vPriv, vWork;
                if (GetVprivAsFloat(out vPriv) && GetVrabAsFloat(out vWork))
                {
                    if (prev != null )
                    {
                        double vPrivPrev;
                        if (prev.GetVprivAsFloat(out vPrivPrev))
                            _VprivD = (vPriv - vPrivPrev + 0.00001).ToString("F4");
                        double vWorkPrev;
                        if (prev.GetVrabAsFloat(out vWorkPrev))
                            _VrabD = (vWork - vWorkPrev + 0.00001).ToString("F4");
                    }
                }
            }
        }

        public CArchiveDayRecord()
        {
        }

        /// <summary>
        /// Fixes the column order of a display row; reordering shifts every column that reads the
        /// array.
        /// </summary>
        public object[] ToObjects()
        {
 	        return new List<object>() {Date, VrabD, VprivD, P, T, K, Vrab, Vpriv, MaxFlowD }.ToArray();
        }
    }

    

    /// <summary>
    /// One month archive entry, built either from registers or from ready strings, with the same
    /// Н/Д convention as the day record.
    /// </summary>
    public class CArchiveMonthRecord
    {
        public string _Date = "Н/Д";
        public string _Vpriv = "Н/Д";
        public string _VprivD = "Н/Д";
        public string _TimeGood = "Н/Д";
        public string _TimeBad = "Н/Д";
        public string _TimeVer = "Н/Д";

        public DateTime _DateAsDateTime = new DateTime();

        public CMonthArchiveSumm Summ = null;

        public string Date { get { return _Date; } }
        public string TimeGood { get { return _TimeGood; } }
        public string TimeBad { get { return _TimeBad; } }
        public string TimeVer { get { return _TimeVer; } }

        public string Vpriv { get { return _Vpriv; } }
        public bool GetVprivAsFloat(out double value)
        {
            value = 0;
            if (_Vpriv == "Н/Д")
                return false;
            else
            {
                value = double.Parse(_Vpriv);
                return true;
            }
        }
        public string VprivD { get { return _VprivD; } }
        public bool GetVprivDAsFloat(out double value)
        {
            value = 0;
            if (_VprivD == "Н/Д")
                return false;
            else
            {
                value = double.Parse(_VprivD);
                return true;
            }
        }
        public bool IsValid { get { return _Date != "Н/Д" && Vpriv != "Н/Д"; } }

        public double VprivDf { get { if (_VprivD == "Н/Д") return 0; else return double.Parse(_VprivD); } set { _VprivD = value.ToString(); } }
        
        /// <summary>
        /// Joins two registers with the low word first: 0x0001 and 0x0002 give 0x00020001 = 131073.
        /// </summary>
        private static uint GetULong(ushort[] data, uint startIdx = 0 /* Индекс первого регистра числа */)
        {
            return (uint)(data[(int)startIdx + 1] << 16 | data[(int)startIdx]);
        }

        /// <summary>
        /// The whole part always comes from registers 2 and 3, and the fraction from the pair at
        /// startIdx in billionths. With the default 0, registers 1, 0, 5, 0 give 5 + 0.000000001.
        /// </summary>
        private static double GetValve(ushort[] data, uint startIdx = 0 /* Индекс первого регистра числа */)
        {
            return (double)(GetULong(data,2)) + 0.000000001 * GetULong(data,startIdx);
        }

        /// <summary>
        /// Turns a count of seconds into short text. Zero gives ---, under an hour shows seconds,
        /// under a day shows whole minutes, and longer shows whole hours, truncating; 7200 gives
        /// 120 Мин and 90000 gives 25 Час.
        /// </summary>
        private static string GetTimeSec(ushort[] data, uint startIdx = 0 /* Индекс первого регистра числа */)
        {
            uint rez = GetULong(data, startIdx); 
            if (rez == 0)
                return "---";
            else if (rez < 60*60)
                return rez.ToString() + " Сек";
            else
                if (rez < 60 * 60 * 24)
                    return (rez / 60).ToString() + " Мин";
                else
                    return (rez / (60 * 60)).ToString() + " Час";
        }

        public CArchiveMonthRecord(string date, string vpriv = "Н/Д", string vprivD = "Н/Д", string timeGood = "Н/Д", string timeBad = "Н/Д", string timeVer = "Н/Д")
        {
            _Date = date;
            _Vpriv = vpriv;
            _VprivD = vprivD;
            _TimeGood = timeGood;
            _TimeBad = timeBad;
            _TimeVer = timeVer;
        }

        private static DateTime tryDateTime(int year, int month, int day, int hour = 0, int minute = 1)
        {
            try
            {
                return new DateTime(year, month, day, hour, minute, 0);
            }
            catch (Exception)
            {
                return new DateTime();
            }
        }

        /// <summary>
        /// dateRegs must hold exactly five values (year, month, day, hour, minute), and valueRegs
        /// exactly ten: the volume in 0 to 3, then three durations in seconds at 4, 6 and 8. Other
        /// lengths leave those fields at Н/Д, and nothing is decoded when dateRegs is null.
        /// </summary>
        public CArchiveMonthRecord(ushort[] dateRegs, ushort[] valueRegs)
        {
            if (dateRegs != null)
            {
                if (dateRegs.Length == 5)
                {
                    DateTime date = tryDateTime(dateRegs[0], dateRegs[1], dateRegs[2], dateRegs[3], dateRegs[4]);
                    if (date != new DateTime())
                    {
                        _DateAsDateTime = date;
                        _Date = date.ToString("dd.MM.yy");
                    }
                }

                if (valueRegs.Length == 10)
                {
                    _Vpriv = GetValve(valueRegs).ToString("F9");

                    _TimeGood = GetTimeSec(valueRegs, 4);
                    _TimeBad = GetTimeSec(valueRegs, 6);
                    _TimeVer = GetTimeSec(valueRegs, 8);
                }
            }
        }
        /// <summary>
        /// Sets VprivD to this month's cumulative volume minus prev's, at nine decimals and without
        /// the day record's rounding nudge. An invalid record instead gets defDate as its date
        /// label, so its row still shows a date.
        /// </summary>
        public void AddDelta(CArchiveMonthRecord prev, string defDate)
        {
            if (IsValid)
            {
                double vPriv;
                if (GetVprivAsFloat(out vPriv))
                {
                    if (prev != null)
                    {
                        double vPrivPrev;
                        if (prev.GetVprivAsFloat(out vPrivPrev))
                            _VprivD = (vPriv - vPrivPrev).ToString("F9");
                    }
                }
            }
            else
                _Date = defDate;
        }

        public CArchiveMonthRecord()
        {
        }

        public object[] ToObjects()
        {
            return new List<Object>() { Date, VprivD, Vpriv, TimeGood, TimeBad, TimeVer }.ToArray();
        }

    }
}
