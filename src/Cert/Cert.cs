/*
 * Signs PDF documents with a key and certificate chain read from an embedded PKCS#12 store, and
 * later checks those signatures. The constructor opens the store, which fills the key, the chain
 * and isOpen. process then either signs the input stream into the output file with a visible
 * signature on page 1, or copies the input unchanged if the store did not open. Check reads a
 * file's signature fields and passes each one to InspectSignature. InspectSignature also requires
 * the signer's leaf certificate to match the one loaded from the store, so Check only succeeds
 * when the store has opened.
 */
using System.IO;
using CounterExplorer.Properties;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;

namespace Cert
{
    class Cert
    {

        /// <summary>
        /// Private key set by Open and used by process to sign.
        /// </summary>
        private AsymmetricKeyParameter akp;
        private X509Certificate[] chain;
        /// <summary>
        /// Raw chain entries from the store; entry 0 supplies the signer name and the reference
        /// certificate for verification.
        /// </summary>
        private X509CertificateEntry[] chainEntries;
        /// <summary>
        /// Signer chain of the signature most recently inspected, overwritten by each
        /// InspectSignature call.
        /// </summary>
        private X509Certificate[] signerChain;

        private X509Certificate[] Chain
        {
            get { return chain; }
        }


        private AsymmetricKeyParameter Akp
        {
            get { return akp; }
        }

        string path = "";
        private string Path
        {
            get { return path; }
        }

        private string _p = "KEYSTORE_PASSWORD_PLACEHOLDER";

        private string p { get { return _p; } set { _p = value; } }
        int v2 = 1;
        /// <summary>
        /// Set only when Open finishes every step; process and Check rely on it and on the fields
        /// filled with it.
        /// </summary>
        bool isOpen = false;
        internal void Open()
        {
            // The constructor has already raised v2 to 2, so the first call gives i = 754 and
            // leaves v2 at 3. Each call advances v2, so repeated calls build different passwords.
            var i = 752 + v2; v2++;
            string alias = null;
            string pass = "lds" + i.ToString();
            try
            {
                var jks = new MemoryStream(Resources.CounterExplorer);
                var p12 = new Pkcs12Store(jks, (pass + _p).ToCharArray());

                // Keeps the first alias that holds a private key. If none does, alias ends as the
                // last alias, or null for an empty store, and the lines below throw into the
                // catch.
                foreach (string al in p12.Aliases)
                {
                    alias = al;
                    if (p12.IsKeyEntry(alias))
                        break;
                }

                akp = p12.GetKey(alias).Key;

                X509CertificateEntry[] ce = p12.GetCertificateChain(alias);
                chainEntries = ce;
                chain = new X509Certificate[ce.Length];
                for (var k = 0; k < ce.Length; ++k)
                    chain[k] = ce[k].Certificate;

                isOpen = true;
            }
            catch { }
        }

        /// <summary>
        /// Raises v2 to 2 and appends that value to _p before Open derives its own number from the
        /// same counter.
        /// </summary>
        internal Cert()
        {
            v2++;
            p += v2.ToString();
            Open();
        }

        internal void process(Stream isp, string pdfFileName)
        {
            using (var fileStream = new FileStream(pdfFileName, FileMode.Create, FileAccess.Write))
            {
                // Without a loaded key, the output file is a plain, unsigned copy of the input.
                if (!isOpen) { isp.CopyTo(fileStream); return; }
                using (var reader = new PdfReader(isp))
                {
                    // A failure while signing reaches the caller.
                    {
                        // The '\0' version argument keeps the input's PDF version, and the stamper
                        // writes the signed document directly into fileStream.
                        using (var stamper = PdfStamper.CreateSignature(reader, fileStream, '\0'))
                        {
                            var meta = new MetaData();
                            var info = meta.getMetaData();
                            var info2 = new System.Collections.Generic.Dictionary<string, string>();
                            foreach (System.Collections.DictionaryEntry entry in info)
                                info2.Add((string)entry.Key, (string)entry.Value);
                            stamper.MoreInfo = info2;
                            stamper.XmpMetadata = MetaData.getStreamedMetaData();
                            var fontLocation = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts), "ARIAL.TTF");
                            var baseFont = BaseFont.CreateFont(fontLocation, BaseFont.IDENTITY_H, false);
                            var appearance = stamper.SignatureAppearance;
                            appearance.Layer2Font = new Font(baseFont, 8, Font.NORMAL, new BaseColor(System.Drawing.Color.DarkBlue));
                            var text = new System.Text.StringBuilder();

                            text.Append("Подписано цифровой подписью:\n");

                            string name = null;
                            // The signer name comes from the subject of the first chain entry,
                            // falling back from CN to E and then to an empty string.
                            var x500name = CertificateInfo.GetSubjectFields(chainEntries[0].Certificate);
                            if (x500name != null)
                            {
                                name = x500name.GetField("CN");
                                if (name == null) name = x500name.GetField("E");
                            }
                            if (name == null) name = "";
                            text.Append(name).Append("\nДата: ").Append(appearance.SignDate.ToString("dd.MM.yyyy HH:mm:ss"));
                            appearance.Layer2Text = text.ToString();

                            // Lower-left (436, 778) to upper-right (580, 820) gives a 144 by 42
                            // box for the field "sig" on page 1.
                            appearance.SetVisibleSignature(new Rectangle(436, (792 - 14), 580, (792 + 28)), 1, "sig");
                            IExternalSignature pks = new PrivateKeySignature(Akp, "SHA-256");
                            // Makes a detached CAdES signature over the chain loaded by Open, with
                            // no CRL, OCSP or timestamp clients.
                            MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CADES);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Prints the field's position, then accepts the signature only if it verifies, covers the
        /// whole file, and its leaf certificate carries the same signature value as the store's
        /// first certificate. A rejected signature gets an empty result.
        /// </summary>
        SignaturePermissions InspectSignature(AcroFields fields, string name, SignaturePermissions perms, out bool isOk, out string result)
        {
            var itePositions = fields.GetFieldPositions(name);
            if (itePositions != null && itePositions.Count > 0)
            {
                var fieldPosition = itePositions[0];
                var rect = fieldPosition.position;
                if (rect.Width == 0 || rect.Height == 0)
                    System.Console.WriteLine("Invisible signature");
                else
                    System.Console.WriteLine("Field on page {0}; llx: {1}, lly: {2}, urx: {3}; ury: {4}",
                        fieldPosition.page, rect.Left, rect.Bottom, rect.Right, rect.Top);
            }
            var verif = fields.VerifySignature(name);
            signerChain = verif.SignCertificateChain;
            // Compares the certificates' own signature values instead of the whole certificates.
            var c1 = chainEntries[0].Certificate.CertificateStructure.Signature;
            var c2 = signerChain[0].CertificateStructure.Signature;
            if (c1.Equals(c2) && fields.SignatureCoversWholeDocument(name) && verif.Verify())
            {
                isOk = true;
                result = "Документ созданный программой CounterInspector\n не был изменен с момента подписания";
            }
            else { isOk = false; result = ""; }
            // perms passes through unchanged.
            return perms;
        }

        internal bool Check(string pdfFileName, out string message)
        {
            try
            {
                using (var fileStream = new FileStream(pdfFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var reader = new PdfReader(fileStream);
                    var fields = reader.AcroFields;
                    var names = fields.GetSignatureNames();
                    // A file without signature fields is reported as unsigned rather than as an
                    // error.
                    if (names.Count == 0) { message = "Электронная цифровая подпись отсутствует"; return false; } // нет ничего для проверки

                    SignaturePermissions perms = null;
                    foreach (var name in names)
                    {
                        bool isOk; string result;
                        perms = InspectSignature(fields, name, perms, out isOk, out result);
                        // The first accepted signature ends the loop. Rejected ones have an empty
                        // result, so the search continues.
                        if (!string.IsNullOrEmpty(result)) { message = result; return isOk; }
                    }
                }
            }
            catch { }
            // Reached when no signature is accepted, or when any step throws, including when the
            // store never opened and chainEntries is null.
            message = "Ошибка проверки электронной цифровой подписи"; return false;
        }
    }
}
