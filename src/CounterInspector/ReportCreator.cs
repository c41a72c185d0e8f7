/*
 * Builds a gas-meter report by chaining Modbus reads through CDataMedia. Each step queues a list
 * of register items with ReadItems or ReadWriteItems and names the callback to run next. That
 * callback parses _dataMedia.Data, fills the shared CReportData, and starts the following step. A
 * two-element object array, with the CReportData at index 0 and the ReportConfig at index 1, is
 * passed to every callback. The chain starts in StartReport with device information, then reads
 * time and time-zone registers chosen by firmware version, then monthly, daily, hourly and event
 * archives as the report mode and the ReadByMask set require. It ends in _onGetReport or, when
 * needBreakReport was raised, in _onBreakReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CounterExplorer.ModbusParameter;
using CounterExplorer.CounterInspector;
using System.Windows.Forms;

namespace CounterExplorer.CounterInspector
{
    /// <summary>
    /// Класс по работенно с архивами счетчика, для построения отчетов.
    /// </summary>
    class ReportCreator
    {

        // Блок отчетов
        private static string[] monthNames = new string[] { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" };

        /// <summary>
        /// Callbacks read this object's ModbusParameters and Data arrays. Their positions follow
        /// the order in which items were queued for the last request, so parsing code addresses
        /// results by that index.
        /// </summary>
        private CDataMedia _dataMedia;                              // Класс, который будет работать с физическими и логическими адресами Modbus канала.
        private InspectorParameters.CInspectorParameters _parameters;           // Настройки прибора
        private EventChangeStatus _onChangeStatus;                  // Метод входного параметра, обработчик изменения состояния
        private EventBreakReport _onBreakReport;                    // Метод входного параметра, вызывается, при ошибочном выполнении отчета
        private EventGetReport _onGetReport;                        // Метод входного параметра, вызывается, при успешной генерации данных для отчета.
        /// <summary>
        /// The supplier, consumer and location strings are captured by StartReport and added as
        /// header rows by onGetMainData only when they are not blank.
        /// </summary>
        private String _Postavshik;
        private String _Potrebitel;
        private String _Location;

        /// <summary>
        /// Caps the number of event records read from newer firmware and parsed in
        /// onGetActionsData. It is also the amount added to StartReport's estimate when events are
        /// requested.
        /// </summary>
        private const int MaxEventCount = 100;
        /// <summary>
        /// Start of the half-open window [StartDateHour, EndDateHour) set by GetHourArhivesData.
        /// onGetHourArhivesData keeps only hourly records inside it.
        /// </summary>
        private DateTime StartDateHour;
        private DateTime EndDateHour;
        /// <summary>
        /// Cleared again by whichever callback sees it and reports the break, so the next report
        /// starts unflagged.
        /// </summary>
        private bool needBreakReport = false;                       // Запрос на прерывание формирования отчета
        private bool _isOverIP = false;
        /// <summary>
        /// Read only in ReadByMask mode. Its members decide which archives are read, always in the
        /// order month, day, hour.
        /// </summary>
        private HashSet<ReportMode> _ReportSet = null;
        /// <summary>
        /// Set by GetVersionData according to which time registers were queued. onGetVersionData
        /// uses it to label the counter time row.
        /// </summary>
        private bool IsLocalTime = false;
        /// <summary>
        /// Incremented whenever a day or hour record has the same date text as the record before it
        /// and is dropped. It is not reset inside this class.
        /// </summary>
        private int err = 0;
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="dataMedia">Основной класс работы по Modbus</param>
        /// <param name="onChangeStatus">Обратная функция при изменении состояния</param>
        /// <param name="onBreakReport">Обращная функция при прерывании отчета</param>
        /// <param name="onGetReport">Обратная функция при получении отчета</param>
        /// <param name="parameters">Настройки инспектора/счетчика</param>
        public ReportCreator(CDataMedia dataMedia, EventChangeStatus onChangeStatus, EventBreakReport onBreakReport,
                    EventGetReport onGetReport, InspectorParameters.CInspectorParameters parameters, bool isOverIP)
        {
            // Stores the collaborators only. No Modbus traffic happens until StartReport is
            // called.
            _dataMedia = dataMedia;
            _parameters = parameters;
            _onChangeStatus = onChangeStatus;
            _onBreakReport = onBreakReport;
            _onGetReport = onGetReport;
            _isOverIP = true;
        }

        /// <summary>
        /// Sets the break flag and also asks the data channel to stop. The next callback to run
        /// sees the flag, or IsNeedBreak, and reports the break instead of continuing.
        /// </summary>
        public void UserBreakReport()
        {
            needBreakReport = true;
            _dataMedia.BreakWork();
        }

        /// <summary>
        /// Only raises the flag. The read in progress completes, and its callback then calls
        /// _onBreakReport instead of queuing the next step.
        /// </summary>
        public void BreakReport()
        {
            needBreakReport = true;
        }

        /// <summary>
        /// Zero-based: index 0 gives the first name. An index outside 0..11 throws
        /// IndexOutOfRangeException from the array access.
        /// </summary>
        public static String GetMonthByIndex(int index)
        {
            return monthNames[index];
        }

        /// <summary>
        /// Returns a one-based month by exact, case-sensitive comparison; for example, the third
        /// name gives 3. Text that matches no name returns -1, which the month-based report modes
        /// pass unchanged into ReportConfig.
        /// </summary>
        public static int GetMonthByString(String text)
        {
            for (int i = 1; i <= 12; i++)
                if (monthNames[i - 1] == text) return i;
            return -1;
        }
        /// <summary>
        /// Запускается генератор отчета, который может генерировать 6 видов отчетов и время в отчетах er регулируется ReportConfig
        /// </summary>
        public int StartReport(ReportMode reportMode, DateTime date1, DateTime date2, String month, ActionsMode actionsMode,
                               String postavshik, String potrebitel, String location, TimeMode timeMode, HashSet<ReportMode> reportSet)
        {
            // Stores the header strings and the mask set, and builds a ReportConfig for the mode.
            // It then queues the first read, of device information, and returns an estimated item
            // count. That estimate is the per-mode figure from the switch plus the eight device
            // items; for example, ReportByYear with ActionsArchive gives 13 + 100 + 8 = 121.
            _Postavshik = postavshik;
            _Potrebitel = potrebitel;
            _Location = location;
            _ReportSet = reportSet;
            CReportData rd = new CReportData(reportMode);
            // Records the PC clock at the moment the report was requested.
            rd.PCDate = DateTime.Now;
            ReportConfig rc;
            int evtRecCount = 0;
            // The month modes convert the month name with GetMonthByString. ReportByYear forces
            // local time. Consolidated forces the event archive and UTC, and ReadByMask disables
            // events and uses UTC, whatever the caller passed.
            switch (reportMode)
            {
                case ReportMode.ReportByMonth:
                    rc = new ReportConfig(reportMode, actionsMode, timeMode, GetMonthByString(month));
                    evtRecCount = 34 + (actionsMode == ActionsMode.ActionsArchive ? MaxEventCount : 0);
                    break;
                case ReportMode.ReportByPeriod:
                    rc = new ReportConfig(reportMode, actionsMode, timeMode, date1, date2);
                    // The day span is taken from the two dates. For a start and end nine days
                    // apart, (9 + 3) = 12, plus 100 when the event archive is requested. Math.Abs
                    // keeps the figure positive if the dates are reversed.
                    evtRecCount = Math.Abs((date2 - date1).Days + 3) + (actionsMode == ActionsMode.ActionsArchive ? MaxEventCount : 0);
                    break;
                case ReportMode.ReportByYear:
                    rc = new ReportConfig(reportMode, actionsMode, TimeMode.LocalTime);
                    evtRecCount = 13 + (actionsMode == ActionsMode.ActionsArchive ? MaxEventCount : 0);
                    break;
                case ReportMode.HourReportByMonth:
                    rc = new ReportConfig(reportMode, actionsMode, timeMode, GetMonthByString(month));
                    evtRecCount = 800 + (actionsMode == ActionsMode.ActionsArchive ? MaxEventCount : 0);
                    break;
                case ReportMode.HourReportByPeriod:
                    rc = new ReportConfig(reportMode, actionsMode, timeMode, date1, date2);
                    // The hourly estimate multiplies days by 25. Two days apart gives 2 * 25 + 3 =
                    // 53, before any events are added.
                    evtRecCount = Math.Abs((date2 - date1).Days * 25 + 3) + (actionsMode == ActionsMode.ActionsArchive ? MaxEventCount : 0);
                    break;
                case ReportMode.HourReportByDay:
                    rc = new ReportConfig(reportMode, actionsMode, timeMode, date1, date1);
                    evtRecCount = 28 + (actionsMode == ActionsMode.ActionsArchive ? MaxEventCount : 0);
                    break;
                case ReportMode.Consolidated:
                    rc = new ReportConfig(reportMode, ActionsMode.ActionsArchive, TimeMode.UTCTime);
                    evtRecCount = 956;
                    break;
                case ReportMode.ReadByMask:
                    rc = new ReportConfig(reportMode, ActionsMode.ActionsDisable, TimeMode.UTCTime);
                    // Sums a fixed figure for each archive selected in the mask. With nothing
                    // selected, the figure stays 0 and only the eight device items are returned.
                    if (_ReportSet.Contains(ReportMode.ReportByMonth)) evtRecCount += 13;
                    if (_ReportSet.Contains(ReportMode.ReportAllDays)) evtRecCount += 93;
                    if (_ReportSet.Contains(ReportMode.HourReportByPeriod)) evtRecCount += 750;
                    break;
                // Modes without their own case, such as ReportAllDays, keep the caller's settings
                // and contribute 0 to the estimate.
                default:
                    rc = new ReportConfig(reportMode, actionsMode, timeMode);
                    break;
            }

            // Every callback casts objects[0] to CReportData and objects[1] to ReportConfig, so
            // this order must not change.
            object[] objects = new object[2] { rd, rc };
            CParametersList parList = new CParametersList();
            // The order of these items is the order of the results onGetMainData walks. Register
            // 27 is not shown in the header; its value becomes rc.Version, which GetVersionData
            // and every later step use to choose registers. Register 26 selects the model name,
            // and holding register 10 carries the 0.0001 multiplier applied when it is displayed.
            parList.AddReadInputRegister("", 26, 1, "Прибор");
            parList.AddReadHoldingRegister("", 2, 2, "Серийный номер счетчика");
            parList.AddReadInputRegister("", 4, 2, "Общее время работы (наработка)");
            parList.AddReadInputRegister("", 8, 2, "Время работы после поверки");
            parList.AddReadInputRegister("", 6, 2, "Время нахождения в неисправности");
            parList.AddReadInputRegister("", 16, 1, "Остаточный срок службы батареи");
            parList.AddReadHoldingRegister("", 10, 1, "Коэффициент сжимаемости", 0.0001);
            parList.AddReadInputRegister("", 27, 1, "Версия ПО счетчика", 1, false);

            // onGetMainData continues the chain with the same objects array once the data channel
            // has the responses.
            _dataMedia.ReadItems(_parameters.ModbusAddress, parList.Items, onGetMainData, objects);
            // The returned number is only an estimate for the caller. The report itself is
            // delivered through _onGetReport.
            return evtRecCount + parList.Items.Count;
        }

        /// <summary>
        /// Needs at least four registers. The bytes of each register are swapped, then the words
        /// are combined with vals[2] highest, followed by vals[3], vals[0] and vals[1]. For
        /// example, {0x0100, 0, 0, 0} gives 1 for vals[0], in the second-lowest word, so the result
        /// is 65536.
        /// </summary>
        private static long GetInt64FromModbusReg(ushort[] vals)
        {
            long result = 0;
            result += ((vals[2] & 0xff00) >> 8) + ((vals[2] & 0x00ff) << 8);
            result = result * 65536 + ((vals[3] & 0xff00) >> 8) + ((vals[3] & 0x00ff) << 8);
            result = result * 65536 + ((vals[0] & 0xff00) >> 8) + ((vals[0] & 0x00ff) << 8);
            result = result * 65536 + ((vals[1] & 0xff00) >> 8) + ((vals[1] & 0x00ff) << 8);
            return result;
        }

        /// <summary>
        /// Начальная функция генерации отчета. Получает данные о устройстве, дне, расходах
        /// </summary>
        /// <param name="objects"></param>
        private void onGetMainData(object[] objects)
        {
            // A missing or short objects array is handled like a user break. The flag is cleared
            // so a following report can run.
            if (needBreakReport || _dataMedia.IsNeedBreak || objects == null || objects.Length < 2)
            {
                needBreakReport = false;
                _onBreakReport();
            }
            else
            {
                // Header rows start with the creation date and the optional supplier, consumer and
                // location, followed by the device rows in queue order. Later callbacks insert
                // rows at fixed positions 1, 6, 7, 8 and 11, so which rows those positions fall
                // between depends on how many optional rows were added here.
                List<CMainData> md = new List<CMainData>();
                md.Add(new CMainData("Дата создания отчета", System.DateTime.Now.ToString("dd.MM.yyyy")));
                if (!String.IsNullOrWhiteSpace(_Postavshik))
                    md.Add(new CMainData("Поставщик", _Postavshik)); //Поставщик
                if (!String.IsNullOrWhiteSpace(_Potrebitel))
                    md.Add(new CMainData("Потребитель", _Potrebitel)); //Потребитель
                if (!String.IsNullOrWhiteSpace(_Location))
                    md.Add(new CMainData("Адрес установки прибора", _Location));

                // Parameters and responses are paired by index. The value stays "---" when the
                // response is missing, or when it has fewer registers than the parameter declares.
                for (int i = 0; i < _dataMedia.ModbusParameters.Count; i++)
                {
                    string val = "---";
                    CModbusParameter mp = _dataMedia.ModbusParameters[i];
                    ushort[] vals = _dataMedia.Data[i];
                    if (vals != null && mp != null && vals.Length >= mp.Length)
                    {
                        // Four-register values are assembled by GetInt64FromModbusReg with its
                        // byte and word reordering.
                        if (mp.Length == 4)
                        {
                            val = GetInt64FromModbusReg(vals).ToString();
                        }
                        else
                            if (mp.Address.Value == 21)
                            {
                                // Two registers shown as hours and minutes; for example, {6, 0}
                                // becomes "06:00".
                                val = String.Format("{0:D2}:{1:D2}", vals[0], vals[1]);
                            }
                            else
                                if (mp.Address.Value == 26)
                                {
                                    string[] sizeNames = new string[] { "G1,6", "G2,5", "G4", "G6", "G10", "G16", "G25", "G40", "G60", "G100" };
                                    // The model index is looked up in sizeNames; an index past the
                                    // end is shown as "Gxx".
                                    val = String.Format("счетчик газа Принц-{0}", vals[0] < sizeNames.Length ? sizeNames[vals[0]] : "Gxx");
                                }
                                else
                                {
                                    // Other values are built with the first register as the lowest
                                    // 16 bits. For example, {5, 1} gives 5 + 1 * 65536 = 65541.
                                    long value = 0;
                                    for (int j = 0; j < mp.Length; j++)
                                    {
                                        value += vals[j] * (1L << j * 16);
                                    }
                                    // Input registers 4 to 8 hold durations in seconds. Values
                                    // under 600 are shown in seconds, values under 36000 in whole
                                    // minutes, and larger values in whole hours. For example, 7200
                                    // gives "120 мин" and 40000 gives "11 час", because integer
                                    // division truncates.
                                    if (mp.DataType == Modbus.Data.ModbusDataType.InputRegister && mp.Address.Value >= 4 && mp.Address.Value <= 8)
                                    {
                                        if (value < 600)
                                        {
                                            val = value.ToString() + " сек";
                                        }
                                        else if (value < 3600 * 10)
                                        {
                                            val = (value / 60).ToString() + " мин";
                                        }
                                        else
                                        {
                                            val = (value / 3600).ToString() + " час";
                                        }
                                    }
                                    else if (mp.DataType == Modbus.Data.ModbusDataType.InputRegister && mp.Address.Value == 16)
                                    {
                                        // Input register 16 is shown as a count of months.
                                        val = value.ToString() + " мес";
                                    }
                                    else if (mp.DataType == Modbus.Data.ModbusDataType.HoldingRegister && mp.Address.Value == 10)
                                    {
                                        // Holding register 10 is scaled by the parameter's
                                        // multiplier, 0.0001 as queued in StartReport, and printed
                                        // with six decimals. A raw 9980 prints as 0.998000, with
                                        // the decimal separator of the current culture.
                                        val = (mp.Mult * value).ToString("0.000000");
                                    }
                                    else
                                        val = value.ToString();
                                }
                    }
                    // The firmware version register is kept out of the header. Its first word is
                    // stored in rc.Version for GetVersionData.
                    if (mp.Address.Value == 27)
                    {
                        if (vals != null) ((ReportConfig)objects[1]).Version = vals[0];
                    }
                    else
                        md.Add(new CMainData(mp.Description, val));
                }

                ((CReportData)objects[0]).MainDatas = md;

                // Запускаем следующий вопрос, который отвечает за определение версии устройства
                GetVersionData(objects);
            }
        }

        /// <summary>
        /// From version 64 on, the date/time and gas-day registers are chosen by TimeMode: input 10
        /// and holding 21 for local time, input 28 and holding 27 for UTC. The time-zone register
        /// 25 is added in both cases, and after version 92 so are battery voltage (36) and the
        /// hardware register (37). onGetVersionData relies on this queue order: Data[0] date/time,
        /// Data[1] gas day, Data[2] zone, Data[3] voltage, Data[4] flags.
        /// </summary>
        private void GetVersionData(object[] objects)
        {
            ReportConfig rc = (ReportConfig)objects[1];
            ushort version = rc.Version;
            CParametersList parList = new CParametersList();
            if (version >= 64)
            {
                if (rc.TimeMode == TimeMode.LocalTime)
                {
                    parList.AddReadInputRegister("", 10, 6, "Дата и время (местное)");
                    parList.AddReadHoldingRegister("", 21, 2, "Начало газового дня (местное время)", 1, false);
                    IsLocalTime = true;
                }
                else
                {
                    parList.AddReadInputRegister("", 28, 6, "Дата и время (всемирное)");
                    parList.AddReadHoldingRegister("", 27, 2, "Начало газового дня (всемирное время)", 1, false);
                    IsLocalTime = false;
                }
                parList.AddReadHoldingRegister("", 25, 1, "Часовой пояс");
                if (version > 92)
                {
                    parList.AddReadInputRegister("", 36, 1, "Напряжение батареи");
                    parList.AddReadInputRegister("", 37, 1, "Исполнение");
                }
            }
            else
            {
                // Older firmware only offers local time. The config is switched to LocalTime so
                // later parsing and the DayOffset logic follow local time.
                rc.TimeMode = TimeMode.LocalTime;
                parList.AddReadInputRegister("", 10, 6, "Дата и время (местное)");
                parList.AddReadHoldingRegister("", 21, 2, "Начало газового дня (местное время)", 1, false);
                IsLocalTime = true;
            }
            _dataMedia.ReadItems(_parameters.ModbusAddress, parList.Items, onGetVersionData, objects);
        }

        /// <summary>
        /// Returns default(DateTime) when the parts do not form a valid date, for example month 13.
        /// Callers compare against new DateTime() to detect that case. If not given, the hour is 0,
        /// the minute 1 and the second 0.
        /// </summary>
        static DateTime tryDateTime(int year, int month, int day, int hour = 0, int minute = 1, int second = 0)
        {
            try
            {
                return new DateTime(year, month, day, hour, minute, second);
            }
            catch (System.Exception)
            {
                return new DateTime();
            }
        }

        /// <summary>
        /// Parses the counter clock, the period rows, the gas-day start, the time zone and the
        /// battery voltage into the header and config. It then chooses the next archive read from
        /// the report mode.
        /// </summary>
        private void onGetVersionData(object[] objects)
        {
            if (needBreakReport || _dataMedia.IsNeedBreak || objects == null || objects.Length < 2)
            {
                needBreakReport = false;
                _onBreakReport();
            }
            else
            {
                // Версия устройства
                ReportConfig rc = (ReportConfig)objects[1];
                CReportData rd = (CReportData)objects[0];
                // The six registers run from seconds in vals[0] up to the year in vals[5], so they
                // are passed to tryDateTime in reverse order.
                ushort[] vals = _dataMedia.Data[0];
                if (vals != null && vals.Length == 6)
                {
                    DateTime cd = tryDateTime(vals[5], vals[4], vals[3], vals[2], vals[1], vals[0]);
                    // An unreadable counter date falls back to the PC clock for all later date
                    // arithmetic.
                    if (cd != new DateTime())
                    {
                        rc.CounterDateTime = cd;
                    }
                    else
                    {
                        rc.CounterDateTime = DateTime.Now;
                    }

                    // The consolidated period runs from the first day of the month thirteen months
                    // back to the counter date. With the counter on the 20th of May, Date1 becomes
                    // the first day of April of the previous year.
                    if (rc.ReportMode == ReportMode.Consolidated)
                    {
                        String dts = "Период отчета (всемирное время)";
                        rc.Date2 = rc.CounterDateTime.Date;
                        rc.Date1 = rc.Date2.AddDays(-rc.CounterDateTime.Date.Day + 1).AddYears(-1).AddMonths(-1);
                        // The period row is inserted at header index 6. Its text comes from
                        // ReportConfig.ReportPeriodDescription.
                        rd.MainDatas.Insert(6, new CMainData(dts, rc.ReportPeriodDescription));
                    }
                    else if (rc.ReportMode != ReportMode.ReportByYear)
                    {
                        // Yearly reports get no period row here; onGetMonthArchives adds one at
                        // index 1 after reading the months. The label follows the time mode.
                        String dts = "Период отчета (";
                        if (rc.TimeMode == TimeMode.LocalTime)
                            dts += "местное время)";
                        else
                            dts += "всемирное время)";
                        rd.MainDatas.Insert(6, new CMainData(dts, rc.ReportPeriodDescription));
                    }

                    // The gas-day start is stored in minutes, so {6, 30} gives 390 and the row
                    // "06:30". A missing response makes the indexing throw, and the catch then
                    // writes "Н/Д". Hourly modes skip this step entirely.
                    if (rc.ReportMode != ReportMode.HourReportByDay &&
                        rc.ReportMode != ReportMode.HourReportByMonth &&
                        rc.ReportMode != ReportMode.HourReportByPeriod)
                    {
                        var mp = _dataMedia.ModbusParameters[1];
                        var vl = _dataMedia.Data[1];
                        try
                        {
                            rc.StartGasDayInMin = vl[0] * 60 + vl[1];
                            string val = String.Format("{0:D2}:{1:D2}", vl[0], vl[1]);
                            rd.MainDatas.Add(new CMainData(mp.Description, val));
                        }
                        catch
                        {
                            rd.MainDatas.Add(new CMainData(mp.Description, "Н/Д"));
                        }
                    }
                    // The zone is read only when the firmware queued it (version 64 or later), the
                    // report is not yearly, and a third response exists.
                    ushort[] zone;
                    if (rc.Version >= 64 && rc.ReportMode != ReportMode.ReportByYear &&
                        _dataMedia.Data.Length > 2 && (zone = _dataMedia.Data[2]) != null)
                    {
                        if (zone.Length == 1)
                        {
                            // The register holds signed minutes. A raw 180 shows as "UTC+03:00"; a
                            // raw 65356 becomes -180 after the short cast and shows as
                            // "UTC-03:00".
                            rc.TimeZone = (short)zone[0];
                            string val = String.Format("{0:D2}:{1:D2}",
                                Math.Abs(rc.TimeZone) / 60, Math.Abs(rc.TimeZone) % 60);
                            if (rc.TimeZone < 0)
                                val = "UTC-" + val;
                            else
                                val = "UTC+" + val;
                            rd.MainDatas.Insert(7, new CMainData("Часовой пояс счетчика", val));
                        }

                        // Voltage and hardware flags are used only from firmware above 92, and
                        // only when both of the last two responses arrived.
                        ushort[] vol, infoFlags;
                        if (rc.Version > 92 && _dataMedia.Data.Length > 4 &&
                             (vol = _dataMedia.Data[3]) != null &&
                             (infoFlags = _dataMedia.Data[4]) != null)
                        {
                            rc.Voltage = (short)vol[0];
                            rc.HWInfoFlags = (short)infoFlags[0];
                            // The voltage is in millivolts and is shown only between 1000 and 4000
                            // exclusive; 3600 shows as "3.60 В". The row goes to index 11 when the
                            // header is long enough, otherwise to the end.
                            if (rc.Voltage > 1000 && rc.Voltage < 4000)
                            {
                                CMainData md = new CMainData("Напряжение батареи", String.Format("{0:F2} В", rc.Voltage / 1000.0));
                                if (rd.MainDatas.Count > 11) 
                                    rd.MainDatas.Insert(11, md);
                                else
                                    rd.MainDatas.Add(md);
                            }
                        }
                    }
                    // Formatted from the raw counter reading cd, not from the PC-clock fallback
                    // stored in rc.CounterDateTime.
                    string cds = String.Format("{0:D2}.{1:D2}.{2:D4} {3:D2}:{4:D2}", cd.Day, cd.Month, cd.Year, cd.Hour, cd.Minute);
                    // The label says local when the local-time registers were read, or when the
                    // zone is zero.
                    rd.MainDatas.Insert(8, new CMainData("Время счетчика " + ((IsLocalTime || rc.TimeZone == 0) ? "(местное)" : "(всемирное)"), cds));
                    // In local mode, a positive zone sets DayOffset to 1 and a negative one to -1.
                    // A zero zone leaves the config's value. GetDayArhivesData uses the offset to
                    // read one extra day at the edge of the period.
                    if (rc.TimeMode == TimeMode.LocalTime)
                    {
                        if (rc.TimeZone > 0)
                            rc.DayOffset = 1;
                        else if (rc.TimeZone < 0)
                            rc.DayOffset = -1;
                    }
                    // Hourly archives need firmware 88 or later. Older counters get an empty
                    // status line, then the message, and the report is broken off.
                    if (rc.ReportMode == ReportMode.HourReportByDay ||
                        rc.ReportMode == ReportMode.HourReportByMonth ||
                        rc.ReportMode == ReportMode.HourReportByPeriod)
                    {
                        if (rc.Version < 88)
                        {
                            _onChangeStatus("");
                            _onChangeStatus("Счетчик не поддерживает чтение часовых архивов");
                            _onBreakReport();
                        }
                        else GetHourArhivesData(objects);
                    }
                    else if(rc.ReportMode == ReportMode.ReportByYear || rc.ReportMode == ReportMode.Consolidated)
                        GetMonthData(objects);
                    else if (rc.ReportMode == ReportMode.ReadByMask)
                    {
                        if (_ReportSet.Contains(ReportMode.ReportByMonth))
                        {
                            GetMonthData(objects);
                            return;
                        } else if (_ReportSet.Contains(ReportMode.ReportAllDays))
                        {
                            GetDayArhivesData(objects);
                            return;
                        } else if (_ReportSet.Contains(ReportMode.HourReportByPeriod))
                        {
                            GetHourArhivesData(objects);
                            return;
                        } else onGetReportData(objects);
                    }
                    else GetDayArhivesData(objects);
                }
                else
                {
                    // A date/time response that is not exactly six registers aborts the report,
                    // because every later step depends on the counter date.
                    _onChangeStatus("");
                    _onChangeStatus("Не удалось прочитать текущее время");
                    _onBreakReport();
                }
            }
        }

        /// <summary>
        /// Queues thirteen monthly records from oldest to newest. Each record is two reads: 5
        /// registers at 100 + 15 * (i - 1), then 10 registers five addresses later. For example, i
        /// = 13 reads 280 and 285, and i = 1 reads 100 and 105. onGetMonthArchives depends on this
        /// strict pairing.
        /// </summary>
        private void GetMonthData(object[] objects)
        {
            CParametersList parList = new CParametersList();
            _onChangeStatus("Чтение помесячного архива за год");

            for (int i = 13; i >= 1; i--)
            {
                ushort addr = (ushort)(100 + (15 * (i - 1)));
                parList.AddReadInputRegister("", addr, 5, "Месячный архив за " + ((-i).ToString()) + " месяц", 1, false, true, false);
                parList.AddReadInputRegister("", (ushort)(addr + 5), 10, "Месячный архив за " + ((-i).ToString()) + " месяц", 1, false, true);
            }

            _dataMedia.ReadItems(_parameters.ModbusAddress, parList.Items, onGetMonthArchives, objects);
        }

        /// <summary>
        /// Turns the paired month responses into CArchiveMonthRecord objects, computes month deltas
        /// and the covered period, then routes to the next step.
        /// </summary>
        private void onGetMonthArchives(object[] objects)
        {
            if (needBreakReport)
            {
                needBreakReport = false;
                _onBreakReport();
            }
            else
            {
                ushort[][] regs = _dataMedia.Data;
                List<CArchiveMonthRecord> mcs = new List<CArchiveMonthRecord>();
                List<CEventData> acts = new List<CEventData>();
                ReportConfig rc = (ReportConfig)objects[1];
                String pds = rc.ReportPeriodDescription;
                // At least one full pair is needed. Otherwise the month list stays empty and the
                // config's period text is used.
                if (regs.Length > 1)
                {
                    List<CArchiveMonthRecord> mcrl = new List<CArchiveMonthRecord>();
                    DateTime minda = new DateTime();
                    DateTime maxda = new DateTime();
                    // Record k is built from Data[2k], the 5-register head, and Data[2k+1], the
                    // 10-register body.
                    for (int i = 0; i < regs.Length / 2; i++)
                    {
                        if (regs[i * 2 + 1] != null) // Чтобы не показывать записи, которые не получены.
                            mcrl.Add(new CArchiveMonthRecord(regs[(i * 2)], regs[(i * 2 + 1)]));
                    }
                    // Сортировка по  возрастанию
                    CArchiveMonthRecord[] mcr = mcrl.ToArray();
                    // Records are ordered by their own dates, so the archive order on the counter
                    // does not matter.
                    Array.Sort(mcr, (x, y) => x._DateAsDateTime.CompareTo(y._DateAsDateTime));
                    // The earliest and latest valid dates, skipping default dates, become the "c …
                    // по …" period text.
                    for (int i = 0; i < mcr.Length; i++)
                    {
                        DateTime cda = mcr[i]._DateAsDateTime;
                        if (cda != new DateTime())
                        {
                            if (minda == new DateTime()) minda = cda;
                            else if (minda > cda) minda = cda;
                            if (maxda == new DateTime()) maxda = cda;
                            else if (maxda < cda) maxda = cda;
                        }
                    }
                    // The counter date is passed to AddDelta as "dd.MM.yy" text.
                    DateTime curda = rc.CounterDateTime; // переменная с атрибутом даты-время текущей записи
                    int pdm = 0;    // номер записи предыдущего месяца
                    // pdm is the index of the last record kept. For the first record pdm equals i,
                    // so no predecessor is passed, and an invalid predecessor is replaced by null.
                    // For example, if record 0 is invalid and record 1 is valid, record 1 gets
                    // null as its predecessor and then becomes the predecessor of record 2.
                    for (int i = 0; i < mcr.Length; i++)
                    {
                        CArchiveMonthRecord pmr = (pdm == i) ? null : mcr[pdm];
                        if (pmr != null && !pmr.IsValid) pmr = null;
                        var cmr = mcr[i];
                        cmr.AddDelta(pmr, curda.ToString("dd.MM.yy"));
                        if (cmr.IsValid)
                        {
                            mcs.Add(cmr);
                            pdm = i;
                        }
                    }
                    // The period text from the actual record dates replaces the config description
                    // only when both ends were found.
                    if (minda != new DateTime() && maxda != new DateTime())
                        pds = "c " + minda.ToString("dd.MM.yyyy") + " по " + maxda.ToString("dd.MM.yyyy");
                }
                // Consolidated reports already have their UTC period row at index 6. Other modes
                // get this period row at index 1.
                if (rc.ReportMode != ReportMode.Consolidated)
                {
                    String pds1 = "Период отчета (местное время)";
                    CReportData rd = (CReportData)objects[0];
                    rd.MainDatas.Insert(1, new CMainData(pds1, pds));
                }
                ((CReportData)objects[0]).MonthArchive = mcs;
                ((CReportData)objects[0]).Actions = acts;
                // Consolidated goes on to the daily archive, and the event archive comes next when
                // requested. Mask mode continues with days, then hours. Otherwise the report is
                // finished.
                if (rc.ReportMode == ReportMode.Consolidated)
                    GetDayArhivesData(objects);
                else if (rc.ActionMode == ActionsMode.ActionsArchive)
                    GetActionsData(objects);
                else if (rc.ReportMode == ReportMode.ReadByMask)
                {
                    if (_ReportSet.Contains(ReportMode.ReportAllDays))
                    {
                        GetDayArhivesData(objects);
                        return;
                    }
                    else if (_ReportSet.Contains(ReportMode.HourReportByPeriod))
                    {
                        GetHourArhivesData(objects);
                        return;
                    }
                    else onGetReportData(objects);
                }
                else
                    onGetReportData(objects);
            }
        }
        /// <summary>
        /// Each read is named "0", so GetRecordRegistersFromRespond treats every such response as a
        /// record of its own.
        /// </summary>
        private static void AddReadInputRegisterEx(CParametersList list, ushort address, ushort length, string description)
        {
            list.AddReadInputRegister("0", address, length, description, 1, false, true, false);
        }
        /// <summary>
        /// Получение дневных архивов за месяц или период.
        /// </summary>
        /// <param name="objects"></param>
        private void GetDayArhivesData(object[] objects)
        {
            // Queues daily records for the mode. A record is 13 registers on firmware up to 63 and
            // 17 registers on later firmware.
            ReportConfig rc = (ReportConfig)objects[1];
            ushort version = rc.Version;
            CParametersList parList = new CParametersList();
            ushort length = (ushort)(version <= 63 ? 13 : 17);
            switch (rc.ReportMode)
            {
                case ReportMode.ReportByMonth: // Посуточный отчет за месяц.
                    {

                        // Получаем дневные архивы за месяц
                        _onChangeStatus("Чтение посуточного архива за месяц");

                        // cm is the number of months back from the counter date, and da is a date
                        // in the requested month.
                        DateTime curda = rc.CounterDateTime;
                        int cm = (byte)rc.ArchiveMonth;
                        DateTime da = curda.AddMonths(-cm);
                        DateTime da2 = da.AddMonths(-1);
                        // For the current or previous month, the last day of the month before is
                        // also read, as the baseline for the first day. With DayOffset -1 the day
                        // before that is read instead. For a requested March, da2 is February and
                        // dm is 28 or 29.
                        if (cm >= 0 && cm <= 1)
                        {
                            int dm = DateTime.DaysInMonth(da2.Year, da2.Month);
                            if (rc.DayOffset == -1)
                            {
                                dm--;
                            }
                            AddReadInputRegisterEx(parList, GetModbusAddresByDate(version, cm + 1, dm), length,
                                string.Format("Суточный архив за {0:D1} число предыдущего месяца", dm));
                        }
                        // Every day of the requested month, 1 to its real length, is queued.
                        int ldm = DateTime.DaysInMonth(da.Year, da.Month);
                        for (int i = 1; i <= ldm; i++)
                        {
                            AddReadInputRegisterEx(parList, GetModbusAddresByDate(version, cm, i), length, "Суточный архив за " + i.ToString() + " число");
                        }
                        // With a positive zone offset, the first day of the next archive month is
                        // added, which is only possible when cm is above 0.
                        if (rc.DayOffset == 1 && cm > 0)
                            AddReadInputRegisterEx(parList, GetModbusAddresByDate(version, cm - 1, 1), length, "Суточный архив за " + 1.ToString() + " число");
                    }
                    break;
                case ReportMode.ReportByPeriod: // Посуточный отчет за период
                    {
                        // The period is widened by one day at the start for a negative DayOffset,
                        // or at the end for a positive one.
                        _onChangeStatus("Чтение посуточного архива за период");

                        DateTime dd1 = rc.Date1.AddDays(rc.DayOffset < 0 ? rc.DayOffset : 0);
                        DateTime dd2 = rc.Date2.AddDays(rc.DayOffset > 0 ? rc.DayOffset : 0);


                        Byte m1 = (Byte)dd1.Month;
                        Byte d1 = (Byte)dd1.Day;
                        Byte m12 = (Byte)dd2.Month;
                        Byte d2 = (Byte)dd2.Day;
                        // cm is the counter's calendar month. The difference from each requested
                        // month gives the archive month (0 to 2).
                        int cm = rc.CounterDateTime.Month;

                        ////// Определение количества дней для считывания
                        if (d1 == 1)
                        {
                            // если начальный день 1-е число, то нужно получить посуточный архив за 
                            // последний день предыдущего месяца
                            int mdelta = cm - m1;
                            // The difference wraps across the year. A counter in January and a
                            // start in December give 1 - 12 + 12 = 1.
                            if (mdelta < 0)
                                mdelta += 12;
                            // The extra baseline day is read only when its archive month, mdelta +
                            // 1, is at most 2. When the start is not the 1st, d1 is decremented
                            // instead, so the day before the start is read within the same month.
                            if (mdelta >= 0 && mdelta <= 1)
                            {
                                DateTime dd0 = dd1.AddDays(-1);
                                AddReadInputRegisterEx(parList, GetModbusAddresByDate(version, mdelta + 1, dd0.Day), length,
                                    string.Format("Суточный архив за {0:D1} число предыдущего месяца", dd0.Day));
                            }
                        }
                        else
                            d1--;
                        // Across a year boundary the end month is shifted by 12, so a
                        // November-to-February period loops over 11 to 14, and months 13 and 14
                        // map back to 1 and 2.
                        if (dd2.Year == dd1.Year + 1)
                        {
                            m12 += 12;
                        }
                        for (int month = m1; month <= m12; month++)
                        {
                            int month2 = month > 12 ? month - 12 : month;
                            // Months more than two back from the counter month are skipped.
                            int monthDelta = cm - month2;
                            if (monthDelta < 0) monthDelta += 12;
                            if (monthDelta < 0 || monthDelta > 2)
                                continue;

                            // The first month starts at d1 and every other month at 1. The last
                            // month ends at d2.
                            byte i0 = (byte)((month2 == m1) ? d1 : 1);
                            byte i1 = d2;
                            byte i2 = (byte)(m12 > 12 ? m12 - 12 : m12);
                            // Every month except the final one is read to its last day. The length
                            // is taken from the counter date minus monthDelta months.
                            if (month2 != i2)
                            {
                                DateTime cd2 = rc.CounterDateTime.AddMonths(-monthDelta);
                                i1 = (byte)DateTime.DaysInMonth(cd2.Year, cd2.Month);
                            }
                            for (int j = i0; j <= i1; j++)
                            {
                                AddReadInputRegisterEx(parList, GetModbusAddresByDate(version, monthDelta, j), length,
                                    "Суточный архив за " + j.ToString() + " число " + month2.ToString() + " месяц");
                            }
                        }
                    }
                    break;
                default: // Посуточный отчет за три месяца
                    {
                        // Reads days 1 to 31 of all three archive months, oldest first. Days past
                        // a month's end are requested too, and are left to the record parsing.
                        _onChangeStatus("Чтение посуточного архива за 3 месяца");

                        for (int month = 2; month >= 0; month--)
                        {
                            // Index 2 - month maps archive month 2 to the earliest label and month
                            // 0 to the current one.
                            string[] monthText = new string[] { "самый ранний", "предыдущий", "текущий" };
                            for (int i = 1; i <= 31; i++)
                            {
                                AddReadInputRegisterEx(parList, GetModbusAddresByDate(version, month, i), length,
                                    "Суточный архив за " + i.ToString() + " число " + monthText[2 - month] + " месяц");
                            }
                        }
                    }
                    break;
            }

            // The daily responses are parsed in onGetArchives.
            _dataMedia.ReadItems(_parameters.ModbusAddress, parList.Items, onGetArchives, objects);
        }

        /// <summary>
        /// Joins pairs of elements into words with the first as the high byte; {0x12, 0x34} gives
        /// {0x1234}. A trailing odd element is dropped.
        /// </summary>
        ushort[] b2s(ushort[] a)
        {
            var r = new List<ushort>();
            for (int i = 0; i < a.Length / 2; i++)
            {
                r.Add((ushort)((a[i * 2] << 8) | a[i * 2 + 1]));
            }
            return r.ToArray();
        }

        /// <summary>
        /// Чтобы исключить нулевые записи, которые не получены при обращение, именно тогда, когда есть записи со 
        /// стартовым значением 4, для чего обнаружены нулевые записи, которые потом отображаются в отчете.
        /// </summary>
        /// <returns></returns>
        ushort[][] GetRecordRegistersFromRespond()
        {
            // Rebuilds whole records from per-item responses. A record is a run of items named
            // "0", "1", "2"… in sequence, with an empty name counted as "0". The run's arrays are
            // concatenated, and any null response in the run discards the whole record.
            var r = new List<ushort[]>();
            ushort[][] rdata = _dataMedia.Data;
            var p = _dataMedia.ModbusParameters;
            for (int i = 0; i < rdata.Length;)
            {
                // Leading null responses are skipped one at a time.
                if (rdata[i] == null)
                {
                    i++;
                    continue;
                }
                var al = new List<ushort>();
                bool err = false;
                int wp = 0;
                while (i < p.Count && i < rdata.Length)
                {
                    string name = p[i].Name;
                    if (name == "") name = "0";
                    // A name out of sequence ends the record. If the very first item of a run is
                    // already out of sequence, i is advanced so the outer loop cannot stall on it.
                    if (name != wp.ToString())
                    {
                        if (wp == 0) i++;
                        break;
                    }
                    if (rdata[i] == null)
                    {
                        err = true;
                    }
                    else if (!err) al.AddRange(rdata[i]);
                    wp++;
                    i++;
                }

                // Only runs without null parts and with data are returned, so missing responses
                // never become zero-filled records.
                if (!err && al.Count > 0)
                {
                    r.Add(al.ToArray());
                }
            }
            return r.ToArray();
        }

        /// <summary>
        /// В данном методе анализируются полученные данные и сортируются внутри массива mcr. 
        /// если начальная дата end 
        /// </summary>
        /// <param name="objects"></param>
        private void onGetArchives(object[] objects)
        {
            // Builds the daily list from whole records. It finds the first day on or after Date1
            // and that day's predecessor, computes deltas against the previous kept record, and
            // optionally decodes event flags, before routing to the next step.
            if (needBreakReport)
            {
                needBreakReport = false;
                _onBreakReport();
            }
            else
            {
                ushort[][] regs = GetRecordRegistersFromRespond(); // Пропускаем четные записи.
                List<CArchiveDayRecord> dcs = new List<CArchiveDayRecord>();

                List<CEventData> acts = new List<CEventData>();
                ReportConfig rc = (ReportConfig)objects[1];

                if (regs.Length > 0)
                {
                    List<CArchiveDayRecord> dcrl = new List<CArchiveDayRecord>();
                    // Each record is parsed with the report's time mode and zone, so its date can
                    // shift by the zone offset.
                    foreach (ushort[] item in regs)
                    {
                        CArchiveDayRecord rec = new CArchiveDayRecord(item, rc.TimeMode, rc.TimeZone);
                        if (rec._Date != "Н/Д") // Не учитываем записи с индефинитной датой
                            dcrl.Add(rec);
                    }
                    CArchiveDayRecord[] dcr = dcrl.ToArray();
                    // Records are put in chronological order before the start search.
                    Array.Sort(dcr, (x, y) => x.RecordDateTime.CompareTo(y.RecordDateTime));
                    // i1 begins at 0 and is only replaced when a record on or after Date1 is
                    // found, so when Date1 is unset or nothing matches, the loops below start at
                    // the first record.
                    int i0 = -1, i1 = 0;
                    DateTime datea = rc.Date1.Date;
                    if (datea != new DateTime())
                    {
                        //ищем индекс первого подходящего дня
                        for (int i = 0; i < dcr.Length; i++)
                        {
                            // i1 becomes the first record dated on or after Date1.
                            if (dcr[i] != null)
                            {
                                if (dcr[i].RecordDateTime.Date >= datea.Date)
                                {
                                    i1 = i; // i1 - начальный индекс
                                    break;
                                }
                            }
                        }
                        // ищем индекс записи предыдущего дня
                        if (i1 != -1 && i1 < dcr.Length)
                        {
                            // i0 is the last earlier record dated exactly one day before dcr[i1].
                            // It is the baseline for the first day's delta.
                            var d1 = dcr[i1].RecordDateTime.Date.AddDays(-1);
                            for (int i = 0; i < i1; i++)
                            {
                                if (dcr[i] != null)
                                {
                                    if (dcr[i].RecordDateTime.Date == d1.Date)
                                        i0 = i;
                                }
                            }
                        }
                    }
                    // Without a predecessor, or with an invalid one, the first day gets no
                    // baseline.
                    CArchiveDayRecord prec = i0 == -1 ? null : dcr[i0]; // для записи предыдущего дня, если все записи пусты, то он пустой(null)
                    if (prec != null && !prec.IsValid) prec = null;
                    String predate = "";
                    // Consolidated, all-days, and reports without an end date keep every record
                    // from i1 on. The other reports also require the date to lie within
                    // Date1..Date2.
                    bool isreportall = (rc.ReportMode == ReportMode.Consolidated ||
                        rc.ReportMode == ReportMode.ReportAllDays
                        || rc.Date2 == new DateTime());
                    // A valid record is kept unless its date text equals the last kept one, which
                    // is counted in err instead. Each kept record becomes the baseline for the
                    // next delta.
                    for (int i = i1; i < dcr.Length; i++)
                    {
                        CArchiveDayRecord item = dcr[i];
                        DateTime itemd = item.RecordDateTime.Date;
                        if (isreportall || (itemd >= datea && itemd <= rc.Date2))
                        {
                            item.AddDeltaVolume(prec);
                            if (item.IsValid)
                            {
                                if (item._Date == predate)
                                    err++;
                                else
                                {
                                    dcs.Add(item);
                                    prec = item;
                                    predate = item._Date;
                                }
                            }
                        }
                    }

                    // Добавление просмотра архива событий
                    if (rc.ActionMode == ActionsMode.ActionsRegistr)
                    {
                        // Registered events are taken from the kept range, walking from the newest
                        // record down to i1. di numbers the events in that order.
                        for (int di = 1, i = dcr.Length - 1; i >= i1; i--)
                        {
                            CArchiveDayRecord dcx = dcr[i];
                            if (dcx.IsValid)
                            {
                                int pac = 1;    // count of previous actions
                                // Each of the 32 flag bits is named by GetActionDesc. When a day
                                // has several bits set, every event except the first gets a
                                // bracketed ordinal. For example, with bits 1 and 4 set, bit 1 is
                                // added as "date [1]" and bit 4 as "date [2]". A single bit set is
                                // added with the plain date.
                                int actRecord = dcx.EventsFlags;
                                String pact = "";
                                String pdesc = "";
                                for (ushort j = 0; j < 32; j++)
                                {
                                    // Probe bit in fe
                                    if (((actRecord >> j) & 0x01) == 1)
                                    {
                                        if (pac > 1)
                                        {
                                            acts.Add(new CEventData("" + (di++), pact + " [" + (pac - 1).ToString() + "]", pdesc));
                                        }
                                        pact = dcx.Date;
                                        pdesc = GetActionDesc(j);
                                        pac++;
                                    }
                                }
                                if (pac == 2)
                                {
                                    acts.Add(new CEventData("" + (di++), pact, pdesc));
                                }
                                else
                                if (pac > 2)
                                {
                                    acts.Add(new CEventData("" + (di++), pact + " [" + (pac - 1).ToString() + "]", pdesc));
                                }
                            }
                        }
                    }
                }
                ((CReportData)objects[0]).DaysArchive = dcs;
                ((CReportData)objects[0]).Actions = acts;
                // Consolidated goes on to hourly archives on firmware 88 or later, and to events
                // otherwise. Mask mode goes to hours if selected. ActionsArchive reports read
                // events next, and all others finish.
                if (rc.ReportMode == ReportMode.Consolidated)
                {
                    if (rc.Version < 88)
                        GetActionsData(objects);
                    else
                        GetHourArhivesData(objects);
                }
                else if (rc.ReportMode == ReportMode.ReadByMask)
                {
                    if (_ReportSet.Contains(ReportMode.HourReportByPeriod))
                    {
                        GetHourArhivesData(objects);
                        return;
                    } else onGetReportData(objects);
                } else if (rc.ActionMode == ActionsMode.ActionsArchive)
                    GetActionsData(objects);
                else
                    onGetReportData(objects);
            }
        }

        /// <summary>
        /// Адреса часовых архивов данных
        /// </summary>
        /// <param name="hour"></param>
        /// <returns></returns>
        static ushort GetHourReportModbusAddresByHour(int hour)
        {
            // Each hour slot is 30 registers apart from 6000, so hour 0 is at 6000 and hour 23 at
            // 6690.
            return (ushort)(6000 + hour * 30);
        }

        /// <summary>
        /// Соответствие адреса по дате для получения суточного архива счетчика
        /// </summary>
        /// <param name="day">Начиная с 1</param>
        /// <returns>Modbus-address</returns>
        static ushort GetModbusAddresByDate(ushort version, int archiveMonth, int day)
        {
            // Day slots are 13 registers apart within 500-register months on firmware up to 63,
            // and 30 registers apart within 1000-register months on later firmware. For example,
            // version 64, archive month 1, day 5 gives 5000 - 1000 + 120 = 4120.
            if (version <= 63)
                return (ushort)(2000 - 500 * archiveMonth + (day - 1) * 13);
            else
                return (ushort)(5000 - 1000 * archiveMonth + (day - 1) * 30);
        }

        /// <summary>
        /// Соответствие адреса по дате 
        /// </summary>
        /// <param name="archiveMonth">Архивный месяц</param>
        /// <returns>Modbus-address</returns>
        static ushort GetModbusAddresByMonth(int archiveMonth)
        {
            // Month records are 15 registers apart, starting at 100. Example:
            // archiveMonth 2 gives 115.
            return (ushort)(100 + (15 * (archiveMonth - 1)));
        }

        /// <summary>
        /// Queues a write of the day selector followed by reads of the chosen hours. The payload is
        /// the year, then month &lt;&lt; 8 | day, so the 5th of March gives 0x0305. It is stored at
        /// the write item's own index so payloads and items stay aligned, and read items leave null
        /// slots.
        /// </summary>
        void addRegistersByDay(DateTime dt, ref ushort[][] sendData,
            CParametersList list, int firstHour, int lastHour)
        {
            sendData[list.Items.Count] = new ushort[] { (ushort)dt.Year, (ushort)((dt.Month << 8) | dt.Day) };
            list.AddWriteHoldingRegister("", 121, 2,
                String.Format("Часовой архив за {0:D2}.{1:D2}.{2:D4}", dt.Day, dt.Month, dt.Year), 1, false, true);
            for (int i = firstHour; i <= lastHour; i++)
                AddReadInputRegisterEx(list, GetHourReportModbusAddresByHour(i), 17,
                    String.Format("Часовой архив за {0:D2}.{1:D2}.{2:D4} {3:D1}:00",
                        dt.Day, dt.Month, dt.Year, i));
        }

        /// <summary>
        /// Получение часового архива за период, используемый так же для получения архива за месяц
        /// 
        /// Начальная дата предшествующую похоже на 2 дня раньше но это нужно для получения корректного архива т. к. 
        /// он получается за любые даты, но корректируется(заменяется на null) в последующей обработке. 
        /// </summary>
        /// <param name="objects"></param>
        private void GetHourArhivesData(object[] objects)
        {
            // Works out the day range for the mode, then queues, per day, a date write to holding
            // register 121 followed by reads of the hourly slots. In local mode the hour range is
            // shifted by the counter's zone.
            CParametersList list = new CParametersList();
            CReportData rd = (CReportData)objects[0];
            ReportConfig rc = (ReportConfig)objects[1];
            DateTime startDate = rc.Date1;
            int days = 1;
            switch (rc.ReportMode)
            {
                // Other modes, such as the consolidated report, take the 32 days ending on the
                // counter date, with the start 31 days before it.
                default: // За последний месяц
                    _onChangeStatus("Чтение часового архива за последние 32 дня");
                    days = 32;
                    startDate = rc.CounterDateTime.AddDays(-days + 1);
                    break;
                case ReportMode.HourReportByMonth: // За месяц
                    _onChangeStatus("Чтение часового архива за месяц");
                    // A month report covers every day of Date1's month, starting at Date1.
                    days = DateTime.DaysInMonth(rc.Date1.Year, rc.Date1.Month);
                    break;
                case ReportMode.HourReportByPeriod: // За период
                    _onChangeStatus("Чтение часового архива за выбраный период");
                    // Inclusive count, so equal start and end dates give one day.
                    days = rc.Date2.Date.Subtract(rc.Date1.Date).Days + 1;
                    break;
                // A day report keeps days = 1 starting at Date1.
                case ReportMode.HourReportByDay: // За сутки
                    _onChangeStatus("Чтение архива за сутки");
                    break;
            }

            // The window keeps startDate's time of day and spans exactly days days.
            StartDateHour = startDate;
            EndDateHour = startDate.AddDays(days);
            // curdelta is the zone in whole hours, truncated toward zero: 90 minutes gives 1 and
            // -90 gives -1.
            int first = 1;
            int curdelta = 0;
            if (rc.TimeMode == TimeMode.LocalTime) // если отчет с учетом времени пользователя
            {
                curdelta += rc.TimeZone / 60;
                first += curdelta; // смещаем первый час дня на таймзону. один вопрос заменяет два
            }
            // An upper bound on the item count, trimmed later to the real number of queued items.
            ushort[][] arraySend = new ushort[days * 25 * 10 + 2][];
            // For zones of zero or more, the previous day's last hours from 24 - first up to 23
            // are read, and the final day stops curdelta hours early. With +180 minutes, first is
            // 4: the day before is read from hour 20, and the last day ends at hour 20. In UTC
            // only hour 23 of the day before is read.
            if (first > 0)
            {
                addRegistersByDay(startDate.AddDays(-1), ref arraySend, list, 24 - first, 23);
                for (int i = 1; i <= days; i++)
                    addRegistersByDay(startDate.AddDays(i - 1), ref arraySend,
                        list, 0, i == days ? 23 - curdelta : 23);
            }
            else
            {
                // For zones of -60 minutes or less, the first day starts at hour -first and an
                // extra day after the range is read up to hour -first. With -180 minutes, first is
                // -2, so the first day starts at hour 2 and the extra day runs from 0 to 2.
                addRegistersByDay(startDate, ref arraySend, list, -first, 23);
                for (int i = 2; i <= days; i++)
                    addRegistersByDay(startDate.AddDays(i - 1), ref arraySend, list, 0, 23);
                addRegistersByDay(startDate.AddDays(days), ref arraySend, list, 0, -first);
            }
            // Trimmed so that every payload index matches a queued item.
            Array.Resize(ref arraySend, list.Items.Count);

            // The write payloads go out together with the reads. onGetHourArhivesData receives the
            // combined responses.
            _dataMedia.ReadWriteItems(_parameters.ModbusAddress, list.Items, arraySend, onGetHourArhivesData, objects);
        }

        /// <summary>
        /// Parses hourly records, computes deltas against the previous kept record, and keeps only
        /// records inside the hour window before moving on to events or finishing.
        /// </summary>
        private void onGetHourArhivesData(object[] objects)
        {
            if (needBreakReport)
            {
                needBreakReport = false;
                _onBreakReport();
            }
            else
            {
                ushort[][] regs = GetRecordRegistersFromRespond(); // Пропускаем четные записи.
                List<CArchiveDayRecord> dcs = new List<CArchiveDayRecord>();

                List<CEventData> acts = new List<CEventData>();
                ReportConfig rc = (ReportConfig)objects[1];

                if (regs.Length > 0)
                {
                    List<CArchiveDayRecord> dcrl = new List<CArchiveDayRecord>();
                    foreach (ushort[] item in regs)
                    {
                        CArchiveDayRecord rec = new CArchiveDayRecord(item, rc.TimeMode, rc.TimeZone);
                        if (rec._Date != "Н/Д") // Не учитываем записи с индефинитной датой
                            dcrl.Add(rec);
                    }
                    CArchiveDayRecord[] dcr = dcrl.ToArray();
                    Array.Sort(dcr, (x, y) => x.RecordDateTime.CompareTo(y.RecordDateTime));
                    // The baseline starts as the earliest record when that record is valid.
                    CArchiveDayRecord pdcr = dcr.Length > 0 ? dcr[0] : null; // для записи предыдущего дня, если все записи пусты, то он пустой(null)
                    if (pdcr != null && !pdcr.IsValid) pdcr = null;
                    String predate = "";
                    // Here predate follows every record, kept or not. A valid record with the same
                    // date text as the one just before it counts in err. Otherwise it is kept only
                    // inside [StartDateHour, EndDateHour), and only kept records become the next
                    // baseline.
                    for (int i = 0; i < dcr.Length; i++)
                    {
                        CArchiveDayRecord dcx = dcr[i];
                        dcx.AddDeltaVolume(pdcr);
                        if (dcx.IsValid)
                        {
                            if (dcx._Date == predate)
                                err++;
                            else if (dcx.RecordDateTime >= StartDateHour && dcx.RecordDateTime < EndDateHour)
                            {
                                dcs.Add(dcx);
                                pdcr = dcx;
                            }
                        }
                        predate = dcx._Date;
                    }
                }
                ((CReportData)objects[0]).HoursArchive = dcs;
                ((CReportData)objects[0]).Actions = acts;

                // Добавление просмотра архива событий
                if (rc.ActionMode == ActionsMode.ActionsArchive)
                    GetActionsData(objects);
                else
                    onGetReportData(objects);
            }
        }

        /// <summary>
        /// Queues event records of 6 registers each from address 300, for example record 2 at 312.
        /// Firmware below 122 gets 90 records, later firmware MaxEventCount.
        /// </summary>
        private void GetActionsData(object[] objects)
        {
            _onChangeStatus("Чтение событий");
            CParametersList parList = new CParametersList();
            ushort addr = 300;
            ReportConfig rc = (ReportConfig)objects[1];
            ushort version = rc.Version;
            int n = version < 122 ? 90 : MaxEventCount;
            for (int i = 0; i < n; i++)
                parList.AddReadInputRegister("", (ushort)(addr + 6 * i), 6, (i + 1).ToString() + "я запись", 1, false, true, false);

            _dataMedia.ReadItems(_parameters.ModbusAddress, parList.Items, onGetActionsData, objects);
        }

        /// <summary>
        /// Maps a code to its text. It serves both the flag bit numbers in daily records and the
        /// code word in event records. Codes past the table give a text that includes the number.
        /// </summary>
        static string GetActionDesc(ushort actionId)
        {
            string[] eventNames = new string[] { "Батарея подключена",
                                          "Используется подстановочный расход",
                                          "Используется измеренный расход",
                                          "Используется подстановочная температура",
                                          "Используется измеренная температура",
                                          "Датчик температуры не подсоединен (в обрыве)",
                                          "Самонастройка выполняется слишком часто",
                                          "Самонастройка выполняется с нормальной периодичностью",
                                          "Изменение предустановленных значений давления или коэф-та сжимаемости",
                                          "Записан пароль Modbus по умолчанию",
                                          "Ошибка в данных отчета",
                                          "Изменение даты или времени",
                                          "Изменение начала газового дня",
                                          "Изменение подстановочного расхода",
                                          "Открыта крышка корпуса",
                                          "Закрыта крышка корпуса",
                                          "Используется подстановочное давление",
                                          "Используется измеренное давление",
                                          "Температура в допустимом диапазоне",
                                          "Температура ниже минимальной",
                                          "Температура выше максимальной",
                                          "Расход в допустимом диапазоне",
                                          "Расход ниже Qmin",
                                          "Расход выше QMax",
                                          "Давление в допустимом диапазоне",
                                          "Давление ниже минимального",
                                          "Давление выше максимального",
                                          "Превышено количество записей 'Используется подстановочный расход'",
                                          "Низкое напряжение батареи",
                                          "Батарея отключена",
                                          "Изменение подстановочного значения температуры",
                                          "Изменение подстановочного значения давления",
                                          "Открыта крышка отсека адаптера",
                                          "Закрыта крышка отсека адаптера",
                                          "Сброс признака открытия крышки или отключенной батареи",
                                          "Отключение контроля Qmin",
                                          "Включение контроля Qmin"
            };
            // Out-of-range codes are reported by number instead of throwing.
            return actionId < eventNames.Length ? eventNames[actionId] : "Неизвестный код события " + actionId.ToString();
        }

        /// <summary>
        /// Registers 0 to 4 are year, month, day, hour and minute, with seconds fixed at 0. In
        /// local mode a valid date is shifted by the zone in minutes; an invalid date stays default
        /// and is not shifted.
        /// </summary>
        static DateTime tryActionsDateTime(ushort[] regs, TimeMode timeMode, int timeZone)
        {
            DateTime dtm = tryDateTime(regs[0], regs[1], regs[2], regs[3], regs[4]);
            if (dtm != new DateTime() && timeMode == TimeMode.LocalTime) dtm = dtm.AddMinutes(timeZone);
            return dtm;
        }
        /// <summary>
        /// Получение результата событий
        /// </summary>
        /// <param name="objects"></param>
        private void onGetActionsData(object[] objects)
        {
            // Parses up to MaxEventCount event records into the actions list and then finishes the
            // report.
            if (needBreakReport)
            {
                needBreakReport = false;
                _onBreakReport();
            }
            else
            {
                ushort[][] regs = _dataMedia.Data;
                List<CEventData> acts = new List<CEventData>();
                int ic = 1;
                ReportConfig rc = (ReportConfig)objects[1];
                string prevevent = "";
                // Null responses are skipped. Numbering with ic counts only events that are added.
                for (int i = 0; i < regs.Length && i < MaxEventCount; i++)
                {
                    ushort[] vals = regs[i];
                    if (vals == null) continue;
                    DateTime dt = tryActionsDateTime(vals, rc.TimeMode, rc.TimeZone);
                    // An event identical in time and text to the record just before it is dropped,
                    // so runs of repeats appear once. Only adjacent records are compared.
                    string evtdesc = dt.ToString("dd.MM.yyyy HH:mm") + GetActionDesc(vals[5]);
                    if (evtdesc != prevevent)
                        acts.Add(new CEventData("" + (ic++), dt.ToString("dd.MM.yyyy HH:mm"), GetActionDesc(vals[5])));
                    prevevent = evtdesc;
                }
                ((CReportData)objects[0]).Actions = acts;
                // Events are the last archive step in the chain, so the report is completed here.
                onGetReportData(objects);
            }
        }

        /// <summary>
        /// Метод для завершения отчета. Поэтому в этом методе можно управлять результирующим CReportData к которому всегда идет проверка.
        /// Если бы проверка шла только для соответствующего класса (напр при получении записи событий)
        /// если бы он не выставлялся бы в null при чтении=false, то не гарантируется завершение построения отчета
        /// </summary>
        /// <param name="objects"></param>
        private void onGetReportData(object[] objects)
        {
            // A final check, so a break requested during the last read still ends in
            // _onBreakReport rather than delivering a partial report.
            if (needBreakReport)
            {
                needBreakReport = false;
                _onBreakReport();
                return;
            }
            else
                _onGetReport((CReportData)objects[0], (ReportConfig)objects[1]);
        }

        /// <summary>
        /// Делегат ошибки
        /// </summary>
        public delegate void EventBreakReport();
        /// <summary>
        /// Делегат получения результата для отображения
        /// </summary>
        /// <param name="reportData">Данные отчета</param>
        /// <param name="reportConfig">Конфигурация отчета</param>
        public delegate void EventGetReport(CReportData reportData, ReportConfig reportConfig);
        /// <summary>
        /// Делегат изменения состояния
        /// </summary>
        /// <param name="message"></param>
        public delegate void EventChangeStatus(String message);
    }
}
