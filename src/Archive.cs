/*
 * Stores meter archive readings per serial number in a local SQLite database and reads them back
 * for charts. SaveReportDataToDB finds the serial in a parsed report, turns its month, day and
 * hour records into row structs through GetMonthArchive and GetDayArchive, and inserts them into
 * tables named month, day and hour. GetSns, GetDates, DeleteData and GetData open the same file
 * from DataBaseFileName and filter rows with SnCondition. GetData reshapes the three tables into
 * plot series, including per-interval flow taken as differences between consecutive totals. Test
 * writes generated readings for one serial through the same save path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CounterExplorer
{
    public class Archive
    {
        /// <summary>
        /// Every method here opens the database through this path, so all of them share one file
        /// under the user's roaming application data folder, joined with a Windows backslash
        /// separator.
        /// </summary>
        static string DataBaseFileName()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CounterInspector\\" + "inspector.db";
        }

        /// <summary>
        /// Table names are concatenated straight into SQL text, so GetDates and DeleteData accept a
        /// period only if it is one of these three table names.
        /// </summary>
        private static readonly string[] Periods = { "month", "day", "hour" };

        private static bool IsPeriod(string period)
        {
            return Periods.Contains(period);
        }

        /// <summary>
        /// Builds the filter used by every read and delete. A serial that does not parse as a long
        /// leaves value at 0, so "abc" or an empty string yields "WHERE Sn=0"; parsing also means
        /// only digits and a sign reach the SQL.
        /// </summary>
        private static string SnCondition(string sn)
        {
            long value;
            long.TryParse(sn, out value);
            return "WHERE Sn=" + value;
        }

        /// <summary>
        /// Receives the min(Date) and max(Date) aliases as text; GetDates parses them into
        /// MinMaxDateItem afterwards.
        /// </summary>
        private struct MinMaxItem
        {
            public string MinDate;
            public string MaxDate;
        }

        public struct MinMaxDateItem
        {
            public DateTime MinDate;
            public DateTime MaxDate;
        }

        /// <summary>
        /// Single-column shape used by GetSns to read the grouped Sn values as strings.
        /// </summary>
        private struct SnItem
        {
            public string Sn;
        }

        /// <summary>
        /// One chart series: X holds OLE Automation dates from ToOADate, and Y holds values of the
        /// same length, except that flow series drop the first date to match their one-shorter
        /// differences.
        /// </summary>
        public struct ScatterData
        {
            public string Title;
            public string Period;
            public double[] X;
            public double[] Y;
        }

        public struct PlotData
        {
            public string Name;
            public string Title;
            public ScatterData[] ScatterDatas;
        }

        /// <summary>
        /// Row shape for the month table; it is the type passed to CreateTable and ReadData for
        /// that table.
        /// </summary>
        private struct MonthArrayItem
        {
            public Int64 Sn;
            public DateTime Date;
            public double Vpriv;
            public Int64 TimeGood;
            public Int64 TimeBad;
            public Int64 TimeVer;
        }
        /// <summary>
        /// Row shape shared by the day and hour tables, since both come from the same record type
        /// in GetDayArchive.
        /// </summary>
        private struct DayArrayItem
        {
            public Int64 Sn;
            public DateTime Date;
            public double Vpriv;
            public double Vrab;
            public double K;
            public double T;
            public Int64 P;
            public double MaxFlow;
        }

        /// <summary>
        /// Converts month records into MonthArrayItem rows for one serial. A record whose Vpriv
        /// does not parse is skipped entirely, while unparsable time counters are stored as 0.
        /// Parsing uses the current culture, so the decimal separator must match it.
        /// </summary>
        public static List<object> GetMonthArchive(
            int sn,
            List<CounterInspector.CArchiveMonthRecord> months)
        {
            List<object> result = new List<object>();
            foreach (CounterInspector.CArchiveMonthRecord month in months)
            {
                DateTime dt = month._DateAsDateTime;
                double vpriv;
                if (!double.TryParse(month.Vpriv, out vpriv))
                {
                    continue;
                }
                Int64 timegood;
                Int64.TryParse(month._TimeGood, out timegood);
                Int64 timebad;
                Int64.TryParse(month._TimeBad, out timebad);
                Int64 timever;
                Int64.TryParse(month._TimeVer, out timever);
                result.Add(new MonthArrayItem
                {
                    Sn = sn,
                    Date = new DateTime(dt.Year, dt.Month, dt.Day),
                    Vpriv = vpriv,
                    TimeGood = timegood,
                    TimeBad = timebad,
                    TimeVer = timever
                });
            }
            return result;
        }


        /// <summary>
        /// Converts day or hour records into DayArrayItem rows. Vpriv, Vrab, P and T must all parse
        /// or the record is dropped, while K and MaxFlowD fall back to 0 when they do not parse.
        /// </summary>
        public static List<object> GetDayArchive(
            int sn,
            List<CounterInspector.CArchiveDayRecord> days)
        {
            List<object> result = new List<object>();
            foreach (CounterInspector.CArchiveDayRecord day in days)
            {
                DateTime dt = day.RecordDateTime;
                double vpriv;
                if (!double.TryParse(day.Vpriv, out vpriv))
                {
                    continue;
                }
                double vrab;
                if (!double.TryParse(day.Vrab, out vrab))
                {
                    continue;
                }
                double k;
                double.TryParse(day.K, out k);
                Int64 p;
                if (!Int64.TryParse(day.P, out p))
                {
                    continue;
                }
                double t;
                if (!double.TryParse(day.T, out t))
                {
                    continue;
                }
                double maxflow;
                double.TryParse(day.MaxFlowD, out maxflow);
                result.Add(new DayArrayItem
                {
                    Sn = sn,
                    Date = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0),
                    Vpriv = vpriv,
                    Vrab = vrab,
                    K = k,
                    P = p,
                    T = t,
                    MaxFlow = maxflow
                });
            }
            return result;
        }

        /// <summary>
        /// Returns every serial that has rows in any of the three tables, sorted numerically.
        /// </summary>
        public static string[] GetSns()
        {
            using (SQLiteWrapper sqlite = new SQLiteWrapper(DataBaseFileName()))
            {
                // Creating the tables first gives the three reads below tables to query even when
                // the database file is new.
                string[] primarykey = { "Sn", "Date" };
                sqlite.CreateTable<MonthArrayItem>("month", primarykey);
                sqlite.CreateTable<DayArrayItem>("day", primarykey);
                sqlite.CreateTable<DayArrayItem>("hour", primarykey);
                List<string> r = new List<string>();
                r.AddRange(sqlite.ReadData<SnItem>("month", "Sn", "GROUP BY Sn ORDER BY Sn").Select(item => item.Sn));
                r.AddRange(sqlite.ReadData<SnItem>("day", "Sn", "GROUP BY Sn ORDER BY Sn").Select(item => item.Sn));
                r.AddRange(sqlite.ReadData<SnItem>("hour", "Sn", "GROUP BY Sn ORDER BY Sn").Select(item => item.Sn));
                // Sorting parses each serial as a long, so "5" comes before "12". The Distinct
                // step then removes a serial found in several tables: "12","5","12" becomes
                // "5","12".
                return r.OrderBy(item => long.Parse(item)).Distinct().ToArray();
            }
        }

        public static MinMaxDateItem[] GetDates(string sn, string period)
        {
            // An unknown period returns an empty array without opening the database, since the
            // name would otherwise go into the query as a table name.
            if (!IsPeriod(period)) return new MinMaxDateItem[0];
            using (SQLiteWrapper sqlite = new SQLiteWrapper(DataBaseFileName()))
            {
                if (sn == "") sn = "0";
                MinMaxItem[] r1 = sqlite.ReadData<MinMaxItem>(period, "min(Date) AS MinDate, max(Date) AS MaxDate", SnCondition(sn));
                // The aggregate returns a single row even when the serial has no data; that row's
                // bounds come back empty and are filtered out here, so the caller gets an empty
                // array instead of a DateTime.Parse failure.
                return r1.Where(item => item.MinDate != "" && item.MaxDate != "").Select(item => new MinMaxDateItem { MinDate = DateTime.Parse(item.MinDate), MaxDate = DateTime.Parse(item.MaxDate) }).ToArray();
            }
        }



        /// <summary>
        /// Removes one serial's rows from each named table; unknown names are skipped rather than
        /// failing the whole call.
        /// </summary>
        public static void DeleteData(string sn, string[] periods)
        {
            using (SQLiteWrapper sqlite = new SQLiteWrapper(DataBaseFileName()))
            {
 
                foreach (string period in periods)
                {
                    if (!IsPeriod(period)) continue;
                    sqlite.DeleteData(period, SnCondition(sn));
                }
            }
        }


        /// <summary>
        /// Reads all rows of one serial from the three tables and builds four chart groups: volume,
        /// flow, temperature and pressure. Column arrays are taken once per table, and several
        /// series share the same arrays.
        /// </summary>
        public static PlotData[] GetData(string sn)
        {
            using (SQLiteWrapper sqlite = new SQLiteWrapper(DataBaseFileName()))
            {
                MonthArrayItem[] rm = sqlite.ReadData<MonthArrayItem>("month", "*", SnCondition(sn));
                double[] mdate = rm.Select(item => item.Date.ToOADate()).ToArray();
                double[] mvpriv = rm.Select(item => item.Vpriv).ToArray();
                DayArrayItem[] rd = sqlite.ReadData<DayArrayItem>("day", "*", SnCondition(sn));
                double[] ddate = rd.Select(item => item.Date.ToOADate()).ToArray();
                double[] dvpriv = rd.Select(item => item.Vpriv).ToArray();
                double[] dvrab = rd.Select(item => item.Vrab).ToArray();
                double[] dt = rd.Select(item => item.T).ToArray();
                double[] dk = rd.Select(item => item.K).ToArray();
                // Pressure is stored as an integer and cast so it fits the double-only Y arrays.
                double[] dp = rd.Select(item => (double)item.P).ToArray();
                double[] dmaxflow = rd.Select(item => item.MaxFlow).ToArray();
                DayArrayItem[] rh = sqlite.ReadData<DayArrayItem>("hour", "*", SnCondition(sn));
                double[] hdate = rh.Select(item => item.Date.ToOADate()).ToArray();
                double[] hvpriv = rh.Select(item => item.Vpriv).ToArray();
                double[] hvrab = rh.Select(item => item.Vrab).ToArray();
                double[] ht = rh.Select(item => item.T).ToArray();
                double[] hk = rh.Select(item => item.K).ToArray();
                double[] hp = rh.Select(item => (double)item.P).ToArray();
                double[] hmaxflow = rh.Select(item => item.MaxFlow).ToArray();
                return new PlotData[]
                {
                    new PlotData
                    {
                        Name = "Volume",
                        Title = "Объем, м3",
                        ScatterDatas = new ScatterData[]
                        {
                            new ScatterData
                            {
                                Period = "month",
                                Title = "Приведенный по месяцам",
                                X = mdate,
                                Y = mvpriv
                            },
                            new ScatterData
                            {
                                Period = "day",
                                Title = "Приведенный по дням",
                                X = ddate,
                                Y = dvpriv
                            },
                            new ScatterData
                            {
                                Period = "day",
                                Title = "Рабочий по дням",
                                X = ddate,
                                Y = dvrab
                            },
                            new ScatterData
                            {
                                Period = "hour",
                                Title = "Приведенный по часам",
                                X = hdate,
                                Y = hvpriv
                            },
                            new ScatterData
                            {
                                Period = "hour",
                                Title = "Рабочий по часам",
                                X = hdate,
                                Y = hvrab
                            }
                        }
                    },
                    new PlotData
                    {
                        Name = "Flow",
                        Title = "Расход, м3",
                        ScatterDatas = new ScatterData[]
                        {
                            new ScatterData
                            {
                                // Flow is the change in the cumulative volume between neighbouring
                                // rows. Skip(1).Zip pairs each value with the one before it, so
                                // totals [10, 12, 15] give [2, 3], and X likewise drops the first
                                // date so both arrays stay the same length; fewer than two rows
                                // give empty series.
                                Period = "month",
                                Title = "Приведенный за месяц",
                                X = mdate.Skip(1).ToArray(),
                                Y = mvpriv.Skip(1).Zip(mvpriv, (curr, prev) => new { diff = curr- prev}).Select(item => item.diff).ToArray()
                            },
                            new ScatterData
                            {
                                Period = "day",
                                Title = "Приведенный за день",
                                X = ddate.Skip(1).ToArray(),
                                Y = dvpriv.Skip(1).Zip(dvpriv, (curr, prev) => new { diff = curr- prev}).Select(item => item.diff).ToArray()
                            },
                            new ScatterData
                            {
                                Period = "day",
                                Title = "Рабочий за день",
                                X = ddate.Skip(1).ToArray(),
                                Y = dvrab.Skip(1).Zip(dvrab, (curr, prev) => new { diff = curr- prev}).Select(item => item.diff).ToArray()
                            },
                            new ScatterData
                            {
                                Period = "hour",
                                Title = "Приведенный за час",
                                X = hdate.Skip(1).ToArray(),
                                Y = hvpriv.Skip(1).Zip(hvpriv, (curr, prev) => new { diff = curr- prev}).Select(item => item.diff).ToArray()
                            },
                            new ScatterData
                            {
                                Period = "hour",
                                Title = "Рабочий за час",
                                X = hdate.Skip(1).ToArray(),
                                Y = hvrab.Skip(1).Zip(hvrab, (curr, prev) => new { diff = curr- prev}).Select(item => item.diff).ToArray()
                            },
                        }
                    },
                    new PlotData
                    {
                        Name = "T",
                        Title = "Температура, °C",
                        ScatterDatas = new ScatterData[]
                        {
                            new ScatterData
                            {
                                // Temperature series only come from the day and hour tables,
                                // because MonthArrayItem has no T column.
                                Period = "day",
                                Title = "По дням",
                                X = ddate,
                                Y = dt
                            },
                            new ScatterData
                            {
                                Period = "hour",
                                Title = "По часам",
                                X = hdate,
                                Y = ht
                            },
                        }
                    },
                    new PlotData
                    {
                        Name = "P",
                        Title = "Давление, Па",
                        ScatterDatas = new ScatterData[]
                        {
                            new ScatterData
                            {
                                // Pressure values are the P column of the day and hour tables
                                // converted to double.
                                Period = "day",
                                Title = "По дням",
                                X = ddate,
                                Y = dp
                            },
                            new ScatterData
                            {
                                Period = "hour",
                                Title = "По часам",
                                X = hdate,
                                Y = hp
                            },
                        }
                    }
                };
            }
        }

        public static void SaveReportDataToDB(
            CounterInspector.CReportData rd)
        {
            int sn;
            // Nothing is saved when the serial is missing or is not an int, including when no
            // entry has this description.
            if (!int.TryParse(rd.MainDatas.FirstOrDefault(item => item.Description == "Серийный номер счетчика")?.Value, out sn))
                return;
            // Tables are created before inserting so the first save into a new database file has
            // tables to write to.
            using (SQLiteWrapper sqlite = new SQLiteWrapper(DataBaseFileName()))
            {
                string[] primarykey = { "Sn", "Date" };
                sqlite.CreateTable<MonthArrayItem>("month", primarykey);
                sqlite.CreateTable<DayArrayItem>("day", primarykey);
                sqlite.CreateTable<DayArrayItem>("hour", primarykey);
                // GetDayArchive serves both day and hour archives because both use
                // CArchiveDayRecord; only the target table differs.
                sqlite.InsertData("month", GetMonthArchive(sn, rd.MonthArchive).ToArray());
                sqlite.InsertData("day", GetDayArchive(sn, rd.DaysArchive).ToArray());
                sqlite.InsertData("hour", GetDayArchive(sn, rd.HoursArchive).ToArray());
            }
        }


        /// <summary>
        /// Builds synthetic month, day and hour archives for one serial and saves them through
        /// SaveReportDataToDB, so they then appear in GetSns and GetData.
        /// </summary>
        public static void Test()
        {
            string sn = "20073";
            List<CounterInspector.CArchiveMonthRecord> months = new List<CounterInspector.CArchiveMonthRecord>();
            double now = DateTime.Now.ToOADate();
            for (int i = 0; i < 10; i++)
            {
                // h1 is the offset in hours from now: 720 hours, or 30 days, per month step. h2 is
                // a small jitter that shrinks as h1 grows, and the 0.01 keeps i = 0 from dividing
                // by zero, giving h2 = 0 there.
                double h1 = i * 24 * 30;
                double h2 = Math.Sin(h1) / (h1 + 0.01);
                h1 += h2;
                // Hours are turned into days because OLE Automation dates count whole days, so 720
                // hours adds 30 to now.
                double days = h1 / 24;
                months.Add(new CounterInspector.CArchiveMonthRecord
                {
                    _DateAsDateTime = DateTime.FromOADate(now + days),
                    _Vpriv = h1.ToString("F4"),
                    _TimeGood = (i+100).ToString(),
                    _TimeBad = i.ToString(),
                    _TimeVer = (i + 5).ToString()
                });
            }
            // Three hundred daily records, one per 24 hours. Temperature, K and pressure are built
            // around 20, 1.05 and 100000 and moved by h2.
            List<CounterInspector.CArchiveDayRecord> days1 = new List<CounterInspector.CArchiveDayRecord>();
            for (int i = 0; i < 300; i++)
            {
                double h1 = i * 24;
                double h2 = Math.Sin(h1) / (h1 + 0.01);
                h1 += h2;
                double days = h1 / 24;
                days1.Add(new CounterInspector.CArchiveDayRecord
                {
                    _recordDateTime = DateTime.FromOADate(now + days),
                    _Vpriv = h1.ToString("F4"),
                    _Vrab = (h1*1.01).ToString("F4"),
                    _T = (20+h2*30).ToString("F1"),
                    _K = (1.05-h2/10).ToString("F3"),
                    _P = (100000+(int)(h2*1000)).ToString()
                });
            }
            // 7200 hourly records covering the same 300 days. These are the only generated records
            // that set MaxFlowD.
            List<CounterInspector.CArchiveDayRecord> hours1 = new List<CounterInspector.CArchiveDayRecord>();
            for (int i = 0; i < 24 * 300; i++)
            {
                double h1 = i;
                double h2 = Math.Sin(h1) / (h1 + 0.01);
                h1 += h2;
                double days = h1 / 24;
                hours1.Add(new CounterInspector.CArchiveDayRecord
                {
                    _recordDateTime = DateTime.FromOADate(now + days),
                    _Vpriv = (h1/1.01).ToString("F4"),
                    _Vrab = (h1*1.02).ToString("F4"),
                    _T = (20-h2*30).ToString("F1"),
                    _K = (1.03-h2/10).ToString("F3"),
                    _P = (100000+(int)(h2*1000)).ToString(),
                    _MaxFlowD = Math.Abs(h2*10).ToString("F3")
                });
            }
            // The serial goes into MainDatas under the same description that SaveReportDataToDB
            // looks for; without it nothing would be saved.
            CounterInspector.CReportData rd = new CounterInspector.CReportData(
                CounterInspector.ReportMode.ReportAllDays
                )
            {
                MainDatas = new List<CounterInspector.CMainData>() { new CounterInspector.CMainData("Серийный номер счетчика",sn) },
                MonthArchive = months,
                DaysArchive = days1,
                HoursArchive = hours1
            };
            SaveReportDataToDB(rd);
        }
    }
}
