/*
 * Holds adapter identity, hardware bytes and license state; IsValid records whether the last read
 * succeeded.
 */
namespace CounterExplorer.CounterInspector {
    internal class AdapterParams {
        public bool IsValid = false;
        public int Sn;
        public byte HwType;
        public byte HwVersion;
        public byte HwFlags;

        public readonly AdapterLicState LicState = new AdapterLicState();
    }
}
