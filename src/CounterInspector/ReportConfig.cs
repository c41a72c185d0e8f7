/*
 * Holds the settings for one report request: the report mode, actions and time modes, a requested
 * month or date range, and values read from the counter. Assigning CounterDateTime runs
 * UpdateArchiveMonth. That method uses the mode and month fixed by the constructor to find which
 * archive month holds the data and, for most modes, to fill Date1 and Date2. The constructor's
 * values must therefore be in place before the counter time is set.
 */
using System;

namespace CounterExplorer.CounterInspector
{
    public class ReportConfig
    {
        public ushort Version = 63;
        private ReportMode _reportMode;
        public int TimeZone = 0;
        public int HWInfoFlags = 0;
        public int Voltage = 0;
        public int StartGasDayInMin = 0;
        public int DayOffset = 0;

        private DateTime _counterDateTime;

        /// <summary>
        /// Each assignment recomputes ArchiveMonth, and in the month, year and all-days modes it
        /// overwrites Date1 and Date2.
        /// </summary>
        public DateTime CounterDateTime { get { return _counterDateTime; } set { _counterDateTime = value; UpdateArchiveMonth(value); } }

        private DateTime _date1;
        private DateTime _date2;
        private int _month;

        private TimeMode _timeMode = TimeMode.LocalTime;
        public DateTime Date1 { get { return _date1; } set { _date1 = value; } }
        public DateTime Date2 { get { return _date2; } set { _date2 = value; } }
        
        public ReportMode ReportMode { get { return _reportMode; } }
        public int Month { get { return _month; } }
        private ActionsMode _actionsMode;
        public ActionsMode ActionMode { get { return _actionsMode; } }

        /// <summary>
        /// Stays -1 until a counter time is assigned, and is set back to -1 when the requested
        /// month lies more than two months back.
        /// </summary>
        private int _archiveMonth = -1;
        public int ArchiveMonth { get { return _archiveMonth; } }

        public TimeMode TimeMode { get { return _timeMode; } set { _timeMode = value; } }

        // Вычисление номера месяца в архиве
        private void UpdateArchiveMonth(DateTime current)
        {
            switch (_reportMode)
            {
                case CounterInspector.ReportMode.ReportByMonth:
                case CounterInspector.ReportMode.HourReportByMonth:
                    // Counts months back from the current one. For example, current March (3) and
                    // requested January (1) give 2, so Date1 becomes 1 January of the same year.
                    _archiveMonth = current.Month - _month;
                    // A requested month later than the current one is taken to be last year. For
                    // example, current January (1) and requested November (11) gives 1-11+12 = 2.
                    if (_archiveMonth < 0)
                    {
                        _archiveMonth += 12;
                        // As in the same-year branch, only months 0 to 2 back are in the archive;
                        // one further back gives -1.
                        if (_archiveMonth <= 2)
                            _date1 = new DateTime(current.Year - 1, this._month, 1);
                        else
                        {
                            _archiveMonth = -1;
                            return;
                        }
                    }
                    else if (_archiveMonth <= 2)
                        _date1 = new DateTime(current.Year, this._month, 1);
                    else
                    {
                        _archiveMonth = -1;
                        return;
                    }
                    // The last day of the requested month is the first of the next month minus one
                    // day, e.g. 31 January.
                    _date2 = _date1.AddMonths(1).AddDays(-1);
                    break;

                case CounterInspector.ReportMode.ReportByPeriod:
                    // Period mode keeps the caller's dates and only counts how many months Date1
                    // lies before the current month, wrapping across a year end: current February
                    // and Date1 in November give 2-11+12 = 3.
                    _archiveMonth = current.Month - _date1.Month;
                    if (_archiveMonth < 0)
                        _archiveMonth += 12;
                    break;

                case CounterInspector.ReportMode.ReportByYear:
                    _date2 = current;
                    // Starts at the first day of the current month twelve months earlier, so a
                    // current 15 May gives 1 May of the previous year.
                    _date1 = _date2.AddDays(1 - current.Day).AddMonths(-12);
                    _archiveMonth = 0;
                    break;

                case CounterInspector.ReportMode.ReportAllDays:
                    _date2 = current;
                    // Spans the current month and the two before it: a current 15 May gives Date1
                    // 1 March and index 2.
                    _date1 = _date2.AddDays(1 - current.Day).AddMonths(-2);
                    _archiveMonth = 2;
                    break;
            }
        }

        public ReportConfig(ReportMode reportMode, ActionsMode actionsMode, TimeMode timeMode, DateTime date1, DateTime date2)
        {
            // The dates are stored in order so Date1 is never after Date2, whichever way the
            // caller passes them.
            if (date1 > date2)
            {
                this._date1 = date2;
                this._date2 = date1;
            }
            else
            {
                this._date1 = date1;
                this._date2 = date2;
            }
            this._reportMode = reportMode;
            this._month = -1;
            this._actionsMode = actionsMode;
            this._timeMode = timeMode;
        }

        /// <summary>
        /// Date1 and Date2 stay at their defaults here and are filled when CounterDateTime is set
        /// in a month mode.
        /// </summary>
        public ReportConfig(ReportMode reportMode, ActionsMode actionsMode, TimeMode timeMode, int month)
        {
            this._reportMode = reportMode;
            this._month = month;            
            this._actionsMode = actionsMode;
            this._timeMode = timeMode;
        }

        public ReportConfig(ReportMode reportMode,  ActionsMode actionsMode, TimeMode timeMode)
        {
            this._reportMode = reportMode;
            this._month = -1;
            this._actionsMode = actionsMode;
            this._timeMode = timeMode;
        }

        public string ReportPeriodDescription { get { return "c " + _date1.ToString("dd.MM.yyyy") + " по " + _date2.ToString("dd.MM.yyyy"); } }
    }
}
