namespace CounterExplorer.Gost.DeviceEditor
{
    /// <summary>
    /// Baud rates offered for a COM port; the number of each is its place in the list.
    /// </summary>
    public enum BaudRates
    {
        BR_1200,
        BR_1800,
        BR_2400,
        BR_4800,
        BR_7200,
        BR_9600,
        BR_14400,
        BR_19200,
        BR_38400,
        BR_57600,
        BR_115200,
    }
}
