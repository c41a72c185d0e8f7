// Stand-in for iTextSharp 5, a PDF signing library (not served by any registry): only the members
// CounterExplorer's Cert calls. It reads a PDF's signature fields; it signs and verifies nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace iTextSharp.text
{
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury) { Left = llx; Bottom = lly; Right = urx; Top = ury; }
        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
        public float Width => Right - Left;
        public float Height => Top - Bottom;
    }

    public class BaseColor
    {
        public BaseColor(System.Drawing.Color color) { }
    }

    public class Font
    {
        public const int NORMAL = 0;
        public Font(pdf.BaseFont baseFont, float size, int style, BaseColor color) { }
    }
}

namespace iTextSharp.text.pdf
{
    public class BaseFont
    {
        public const string IDENTITY_H = "Identity-H";
        /// <summary>
        /// Returns an empty font whatever the name and encoding; iTextSharp loads the named font
        /// and throws when it cannot find it.
        /// </summary>
        public static BaseFont CreateFont(string name, string encoding, bool embedded) => new BaseFont();
    }

    public class PdfReader : IDisposable
    {
        internal readonly byte[] Bytes;
        AcroFields fields;

        public PdfReader(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            Bytes = ms.ToArray();
            // Only looks for the header in the first 1024 bytes; iTextSharp's PdfReader also
            // parses the cross-reference data and trailer here.
            if (AcroFields.Latin1.GetString(Bytes, 0, Math.Min(1024, Bytes.Length)).IndexOf("%PDF-", StringComparison.Ordinal) < 0)
                throw new IOException("PDF header signature not found.");
        }

        public AcroFields AcroFields => fields ?? (fields = new AcroFields(AcroFields.Latin1.GetString(Bytes)));
        public void Dispose() { }
    }

    public class AcroFields
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly Dictionary<string, string> objects = new Dictionary<string, string>();

        internal AcroFields(string pdf)
        {
            // Plain (uncompressed) objects of the file, later revisions replacing earlier ones.
            foreach (Match m in Regex.Matches(pdf, @"(\d+)\s+\d+\s+obj\b(.*?)\bendobj", RegexOptions.Singleline))
                objects[m.Groups[1].Value] = m.Groups[2].Value;
        }

        public class FieldPosition
        {
            public int page;
            public Rectangle position;
        }

        // Signed signature fields: /FT /Sig with a value /V, by their name /T.
        Dictionary<string, string> Signatures() => objects.Values
            .Where(b => Regex.IsMatch(b, @"/FT\s*/Sig\b") && Regex.IsMatch(b, @"/V\s*(<<|\d)"))
            .Select(b => new { Name = Name(b), Body = b }).Where(s => s.Name != null)
            .GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.Last().Body);

        static string Name(string field)
        {
            var m = Regex.Match(field, @"/T\s*(?:\(((?:\\.|[^\\)])*)\)|<([0-9A-Fa-f\s]*)>)");
            if (!m.Success) return null;
            var s = m.Groups[1].Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1")
                : Latin1.GetString(Regex.Matches(m.Groups[2].Value, "[0-9A-Fa-f]{2}").Cast<Match>().Select(h => Convert.ToByte(h.Value, 16)).ToArray());
            return s.StartsWith("\u00FE\u00FF") ? Encoding.BigEndianUnicode.GetString(Latin1.GetBytes(s.Substring(2))) : s;
        }

        public List<string> GetSignatureNames() => Signatures().Keys.ToList();

        /// <summary>The field's /Rect and its page /P, counted in the order the page objects appear in the file.</summary>
        public IList<FieldPosition> GetFieldPositions(string name)
        {
            if (!Signatures().TryGetValue(name, out var field)) return null;
            var r = Regex.Match(field, @"/Rect\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)");
            if (!r.Success) return null;
            float F(int i) => float.Parse(r.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            var p = Regex.Match(field, @"/P\s+(\d+)\s+\d+\s+R");
            var pages = objects.Where(o => Regex.IsMatch(o.Value, @"/Type\s*/Page\b")).Select(o => o.Key).ToList();
            var rect = new Rectangle(Math.Min(F(1), F(3)), Math.Min(F(2), F(4)), Math.Max(F(1), F(3)), Math.Max(F(2), F(4)));
            // A field without /P, or whose page object is not among the plain objects, gets page 0
            // here, where iTextSharp gives the field's real page number.
            return new List<FieldPosition> { new FieldPosition { page = pages.IndexOf(p.Groups[1].Value) + 1, position = rect } };
        }

        /// <summary>
        /// Always throws, so no signature can be checked; iTextSharp returns a PdfPKCS7 describing
        /// the named signature.
        /// </summary>
        public PdfPKCS7 VerifySignature(string name) => throw new NotSupportedException("The stand-in verifies no signatures.");
        public bool SignatureCoversWholeDocument(string name) => throw new NotSupportedException("The stand-in verifies no signatures.");
    }

    public class PdfSignatureAppearance
    {
        public Font Layer2Font { get; set; }
        public string Layer2Text { get; set; }
        public DateTime SignDate { get; set; } = DateTime.Now;
        public void SetVisibleSignature(Rectangle rect, int page, string fieldName) { }
    }

    /// <summary>Writes the reader's PDF through unchanged when disposed.</summary>
    public class PdfStamper : IDisposable
    {
        readonly PdfReader reader;
        readonly Stream output;
        PdfStamper(PdfReader reader, Stream output) { this.reader = reader; this.output = output; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion) => new PdfStamper(reader, os);
        public IDictionary<string, string> MoreInfo { get; set; }
        public byte[] XmpMetadata { get; set; }
        public PdfSignatureAppearance SignatureAppearance { get; } = new PdfSignatureAppearance();
        public void Dispose() => output.Write(reader.Bytes, 0, reader.Bytes.Length);
    }
}

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CADES }

    public interface IExternalSignature { }

    public class PrivateKeySignature : IExternalSignature
    {
        public PrivateKeySignature(AsymmetricKeyParameter key, string hashAlgorithm) { }
    }

    public static class MakeSignature
    {
        /// <summary>Signs nothing: the stamper writes the document through unchanged.</summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature signature, ICollection<X509Certificate> chain,
            object crlList, object ocspClient, object tsaClient, int estimatedSize, CryptoStandard standard) { }
    }

    public static class CertificateInfo
    {
        public static X509Name GetSubjectFields(X509Certificate cert) => new X509Name(cert.SubjectDN);

        public class X509Name
        {
            readonly Org.BouncyCastle.Asn1.X509.X509Name name;
            internal X509Name(Org.BouncyCastle.Asn1.X509.X509Name name) { this.name = name; }

            public string GetField(string field)
            {
                var values = name.GetValueList((Org.BouncyCastle.Asn1.DerObjectIdentifier)Org.BouncyCastle.Asn1.X509.X509Name.DefaultLookup[field.ToLowerInvariant()]);
                return values.Count > 0 ? (string)values[0] : null;
            }
        }
    }

    public class PdfPKCS7
    {
        /// <summary>
        /// Never set, so always null; in iTextSharp it holds the signer's certificate chain.
        /// </summary>
        public X509Certificate[] SignCertificateChain { get; }
        public bool Verify() => throw new NotSupportedException();
    }

    public class SignaturePermissions { }
}

namespace iTextSharp.text.xml.xmp
{
    /// <summary>Writes an empty XMP packet on Close.</summary>
    public class XmpWriter
    {
        readonly Stream output;
        public XmpWriter(Stream os) { output = os; }

        public void Close()
        {
            var b = Encoding.UTF8.GetBytes("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\">"
                + "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"/></x:xmpmeta><?xpacket end=\"w\"?>");
            output.Write(b, 0, b.Length);
        }
    }
}
