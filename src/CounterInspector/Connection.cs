/*
 * Declares action modes and the members a connection exposes, including its Modbus master and
 * Close.
 */
using Modbus.Device;

namespace CounterExplorer.CounterInspector {
    public enum ActionsMode { ActionsDisable, ActionsArchive, ActionsRegistr };

    public interface IConnectionData {
        string LastError { get; set; }
        bool IsOpened { get; set; }
        int TimeoutDef { get; }
        ModbusMaster Master { get; }
        void Close();
    }
}
