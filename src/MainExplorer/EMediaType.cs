/*
 * Connection media kinds, each with a display description.
 */
using System.ComponentModel;

namespace CounterExplorer.MainExplorer {
    public enum EMediaType {
        [Description("COM-порт")]
        Serial=0,
        [Description("IP")]
        OverIP=1
    }
}
