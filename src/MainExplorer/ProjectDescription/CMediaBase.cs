/*
 * Holds a connection's type and its options object; subclasses set both through Init, and the
 * XmlInclude attributes let XmlSerializer handle the subclasses through a CMediaBase reference.
 */
using System.Xml.Serialization;

namespace CounterExplorer.MainExplorer.ProjectDescription
{
    [XmlInclude(typeof(CMediaOptions))]
    [XmlInclude(typeof(CMediaSerial))]
    [XmlInclude(typeof(CMediaOverIP))]
    public class CMediaBase
    {
        private EMediaType _MediaType;

        private CMediaOptions _Options;

        public EMediaType MediaType
        {
            get { return _MediaType; }
            set { _MediaType = value; }
        }

        public CMediaOptions Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

        /// <summary>
        /// Plain stored text here; CMediaOverIP overrides it to derive the text from its options.
        /// </summary>
        public virtual string Name { get; set; }

        public void Init(EMediaType mediaType, CMediaOptions options)
        {
            _MediaType = mediaType;
            _Options = options;
        }

    }
}
