/*
 * Network connection whose options are an IP address, a TCP port and a socket timeout, all kept as
 * strings, which matches the raw text the options dialog writes back into fields.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using CounterExplorer.Utils;

namespace CounterExplorer.MainExplorer.ProjectDescription
{
    [XmlInclude(typeof(CMediaOverIP))]
    public class CMediaOverIP : CMediaBase
    {

        public CMediaOverIP()
        {
            Init(EMediaType.OverIP, new CMediaOverIPOptions());
        }

        public CMediaOverIP(CMediaOverIPOptions overIPOptions)
        {
            Init(EMediaType.OverIP, overIPOptions);
        }

        public override string Name
        {
            get
            {
                return Options is CMediaOverIPOptions
                    ? ((CMediaOverIPOptions)Options).IP + ":" + ((CMediaOverIPOptions)Options).Port
                    : "";
            }
            set { }
        }


        public class CMediaOverIPOptions : CMediaOptions
        {
            [Description("IP адрес")] 
            public string IP = "127.0.0.1";

            [Description("TCP порт")] 
            public string Port = "8080";

            [Description("Socket Timeout")]
            public string SocketTimeout = 1900.ToString();

            /// <summary>
            /// Numeric port for callers; text that doesn't parse as an int falls back to 8080.
            /// </summary>
            public int PortN
            {
                get
                {
                    int port;
                    return int.TryParse(Port, out port) ? port : 8080;
                }
            }

            /// <summary>
            /// Equal only when all three strings match exactly, so a Port of "08080" differs from
            /// "8080".
            /// </summary>
            public override bool Equals(object obj)
            {
                var p = obj as CMediaOverIPOptions;

                if (p != null)
                {
                    return (IP == p.IP && Port == p.Port && SocketTimeout==p.SocketTimeout);
                }

                return false;
            }
            
        }

    }
}
