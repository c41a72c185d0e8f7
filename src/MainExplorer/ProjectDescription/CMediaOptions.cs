/*
 * Abstract base for per-connection option sets; GetCopy returns a shallow MemberwiseClone, so
 * reference-typed fields are shared with the copy.
 */
using System.Xml.Serialization;

namespace CounterExplorer.MainExplorer.ProjectDescription
{
    [XmlInclude(typeof(CMediaOptions))]
    [XmlInclude(typeof(CMediaSerial.CMediaSerialOptions))]
    [XmlInclude(typeof(CMediaOverIP.CMediaOverIPOptions))]
    public abstract class CMediaOptions
    {
        public CMediaOptions GetCopy()
        {
            return (CMediaOptions)MemberwiseClone();
        }
    }


}
