namespace CounterExplorer.CounterInspector
{

    /// <summary>
    /// Numeric values may be stored or sent elsewhere, so existing numbers should stay fixed.
    /// </summary>
    public enum ReportMode {
       /// <summary>
       /// Месячный отчет
       /// Выбранные параметры и промежутки(64 шт.), 1 байт-месяц (01 - 31), 2 байт - год (20-99) 
       /// </summary>
        ReportByMonth = 0,
        /// <summary>
        /// Report over a chosen date range.
        /// </summary>
        ReportByPeriod = 1,
        /// <summary>
        /// Report covering all days.
        /// </summary>
        ReportAllDays = 2,
        /// <summary>
        /// Yearly report.
        /// </summary>
        ReportByYear = 3,
        /// <summary>
        /// Покрный месячный отчет
        /// Выбранные параметры и промежутки(64 шт.), 1 байт-месяц (01 - 31), 2 байт - год (20-99) 
        /// </summary>
        HourReportByMonth = 4,        
        /// <summary>
        /// Покрный дневой отчет
        /// Выбранные параметры и промежутки(64 шт.), 1 байт-день (01 - 31), 2 байт - месяц (01-12), 3 байт - год (20-99) 
        /// </summary>
        HourReportByDay = 5,        
        /// <summary>
        /// Покрный отчет по выбранному периоду
        /// Выбранные параметры и промежутки(64 шт.), 
        /// Дата-время начала периода (первый параметр - месяц, второй - число, третий - год), 
        /// Дата-время окончания периода- аналогично  
        /// </summary>
        HourReportByPeriod = 6,
        /// <summary>
        /// Консолидированый отчет (Сумма выбранных параметров и диапазонов - 64 шт регистра каждый)
        /// </summary>
        Consolidated=7,
        /// <summary>
        /// Reads parameters selected by a mask.
        /// </summary>
        ReadByMask=8,
        /// <summary>
        /// Report from the start of the gas-day cycle.
        /// </summary>
        StartOfDayCycle=9,
    }
}
