namespace CounterExplorer.CounterInspector {
    /// <summary>
    /// Sets whether times are shown in local time or UTC.
    /// </summary>
    public enum TimeMode {
        /// <summary>
        /// Местное
        /// </summary>
        LocalTime = 0,
        /// <summary>
        /// По Гринвичу (UTC)
        /// </summary>
        UTCTime = 1,
    }
}
