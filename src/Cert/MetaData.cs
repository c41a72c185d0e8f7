using System.Collections;
using System.IO;
using iTextSharp.text.xml.xmp;

namespace Cert
{
    /// <summary>
    /// Supplies an empty info dictionary and an XMP packet for the signed output.
    /// </summary>
    class MetaData
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MetaData()
        {

        }

        /// <summary>
        /// Holds value of property info.
        /// </summary>
        private readonly Hashtable info = new Hashtable();

        /**
        * Gets the metadata dictionary that is to be added to the output.
        * @return the metadata dictionary that is to be added to the output
        */

        internal Hashtable getMetaData()
        {
            return info;
        }

        internal static byte[] getStreamedMetaData()
        {
            var os = new MemoryStream();
            var writer = new XmpWriter(os);
            // Closing right away serializes the packet with no properties added.
            writer.Close();
            return os.ToArray();
        }



    }
}
