/*
 * Signs PDF files with an X509 certificate. iTextSharp appends a signature field, and the .NET
 * SignedCms API computes a detached CMS signature over the signed byte ranges. Each file is first
 * moved aside, the signed output is written under the original name, and on failure the original
 * is moved back. The backup variants keep the moved file as name.pdf.bak; the Nobak variants use a
 * temporary name, check the result and delete it. Directory methods sign every *.pdf in one
 * folder, and any error lands in ErrMessage and a message box.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PDF_Signer_Icon
{
    public class PDFSigner
    {
        /// <summary>
        /// Used by SignPDF(input, output). Its private key must be reachable for SignMsg to produce
        /// a signature.
        /// </summary>
        X509Certificate2 XCertificate;

        private string Reason;
        private string Location;
        private string Contact;
        private bool Visible;
        private bool SignFirstPage;

        /// <summary>
        /// Lower-left corner, in PDF user-space units, of the visible signature box, which is 170
        /// wide and 40 high.
        /// </summary>
        private int signposX;
        private int signposY;
        private bool signBackground;

        /// <summary>
        /// Message of the last caught exception or failed check. Only the constructors reset it to
        /// empty.
        /// </summary>
        public string ErrMessage;

        /// <summary>
        /// Picks the certificate by its position in the current user's personal store, and an
        /// IDcert outside the collection throws. This constructor leaves signposX, signposY and
        /// signBackground at 0, 0 and false.
        /// </summary>
        public PDFSigner(int IDcert, string inReason, string inLocation,string inContact,bool inVisible, bool inSignFirstPage)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection cAll = store.Certificates;
            XCertificate = cAll[IDcert];
            store.Close();
            this.Reason = inReason;
            this.Location = inLocation;
            this.Contact = inContact;
            this.Visible = inVisible;
            this.SignFirstPage = inSignFirstPage;
            this.ErrMessage = "";
        }

        /// <summary>
        /// Defaults: no reason, location or contact, an invisible signature on the first page, and
        /// a box at (380, 770) with the background image.
        /// </summary>
        public PDFSigner(X509Certificate2 card)
            :this(card,null,null,null,false,true,380, 770, true)
        {
        }

        public PDFSigner(X509Certificate2 card, string inReason, string inLocation, string inContact, bool inVisible, bool inSignFirstPage,int sigpX, int sigpY, bool signbackgr)
        {
            this.XCertificate = card;
            this.Reason = inReason;
            this.Location = inLocation;
            this.Contact = inContact;
            this.Visible = inVisible;
            this.SignFirstPage = inSignFirstPage;
            this.signposX = sigpX;
            this.signposY = sigpY;            
            this.signBackground = signbackgr;
            this.ErrMessage = "";
        }

        public void SignDirectory(DirectoryInfo indir, Boolean BackupFiles)
        {
            // BackupFiles selects between the .bak variant and the temporary-file variant. The
            // three overloads below use the same switch.
            if (BackupFiles == true)
            {
                this.SignDirectory(indir);
            }
            else
            {
                this.SignDirectoryNobak(indir);
            }
        }

        public bool SignDirectory(DirectoryInfo indir, ProgressBar pb, TextBox tb, Boolean BackupFiles)
        {
            if (BackupFiles == true)
            {
                return this.SignDirectory(indir, pb, tb);
            }
            else
            {
                return this.SignDirectoryNobak(indir, pb, tb);
            }
        }

        public bool SignPDF(string input, bool BackupFiles)
        {

            if (BackupFiles == true)
            {
                return this.SignPDF(input);
            }
            else
            {
                return this.SignPDFnobak(input);
            }

        }

        public bool SignPDF(FileInfo PDFfile, bool BackupFiles)
        {
            if (BackupFiles == true)
            {
                return this.SignPDF(PDFfile);
            }
            else
            {
                return this.SignPDFnobak(PDFfile);
            }

        }

        public void SignDirectory(DirectoryInfo indir)
        {
            // Only the folder itself is searched, not its subfolders, and results are ignored.
            FileInfo[] infiles = indir.GetFiles("*.pdf");
            foreach (FileInfo pdf in infiles)
            {                
                this.SignPDF(pdf);
            }
        }

        public bool SignDirectory(DirectoryInfo indir, ProgressBar pb, TextBox tb)
        {
            bool allSigned = true;
            FileInfo[] infiles = indir.GetFiles("*.pdf");
            // Spreads 85 progress units over the files using integer division. Three files give 28
            // each (84 in total), 100 files give 0 each, and an empty folder skips the loop.
            int step = infiles.Length > 0 ? 85 / infiles.Length : 0;
            foreach (FileInfo pdf in infiles)
            {
                tb.Text = "Signing: " + pdf.Name;
                tb.Update();
                // A failed file does not stop the loop. The result is false if any file failed.
                if (!this.SignPDF(pdf))
                {
                    allSigned = false;
                }
                pb.Value += step;
                pb.Update();
                // Repaints the controls at once, because the loop runs on the UI thread and does
                // not process window messages.
                pb.Parent.Update();
            }
            return allSigned;
        }

        public bool SignPDF(string input)
        {
            FileInfo PDFfile = new FileInfo(input);
            return SignPDF(PDFfile);
        }

        /// <summary>
        /// Backup variant: rename name.pdf to name.pdf.bak, then write the signed copy to name.pdf.
        /// </summary>
        public bool SignPDF(FileInfo PDFfile)
        {
            try
            {
                string realPDFpath = PDFfile.FullName;
                string backupPDFpath = PDFfile.FullName + ".bak";

                FileInfo fi = new FileInfo(backupPDFpath);
                // An existing .bak is taken to mean the file was already handled. Nothing is
                // changed and true is returned.
                if (!fi.Exists)
                {
                    PDFfile.MoveTo(backupPDFpath);
                    if (this.SignPDF(backupPDFpath, realPDFpath))
                    {
                        return true;
                    }
                    // On failure the partial output is deleted (File.Delete ignores a missing
                    // file), and the backup is moved back so the original name again holds the
                    // unsigned file.
                    File.Delete(realPDFpath);
                    File.Move(backupPDFpath, realPDFpath);
                    return false;
                }
                return true;
            }
            catch (Exception err)
            {
                this.ErrMessage = err.Message;
                MessageBox.Show("Error SignPDF 1: " + err.Message);
                return false;
            }
        }

        //nobak

        public void SignDirectoryNobak(DirectoryInfo indir)
        {
            FileInfo[] infiles = indir.GetFiles("*.pdf");
            foreach (FileInfo pdf in infiles)
            {   
                this.SignPDFnobak(pdf);
            }
        }

        public bool SignDirectoryNobak(DirectoryInfo indir, ProgressBar pb, TextBox tb)
        {
            bool allSigned = true;
            FileInfo[] infiles = indir.GetFiles("*.pdf");
            int step = infiles.Length > 0 ? 85 / infiles.Length : 0;
            foreach (FileInfo pdf in infiles)
            {
                tb.Text = "Signing: " + pdf.Name;
                tb.Update();
                if (!this.SignPDFnobak(pdf))
                {
                    allSigned = false;
                }
                pb.Value += step;
                pb.Update();
                pb.Parent.Update();
            }
            return allSigned;
        }

        public bool SignPDFnobak(string input)
        {
            FileInfo PDFfile = new FileInfo(input);
            return SignPDFnobak(PDFfile);
        }

        public bool SignPDFnobak(FileInfo PDFfile)
        {

            try
            {
                string realPDFpath = PDFfile.FullName;
                // The suffix uses the current millisecond, from 0 to 999, for example
                // a.pdf.temp_437.
                string backupPDFpath = PDFfile.FullName + ".temp_" + DateTime.Now.Millisecond.ToString();

                // fi points at the temporary path, not the original. It is the file deleted after
                // a successful check.
                FileInfo fi = new FileInfo(backupPDFpath);

                PDFfile.MoveTo(backupPDFpath);
                if (this.SignPDF(backupPDFpath, realPDFpath))
                {                    
                    // The signed output is read back and checked before the only other copy of the
                    // original is removed.
                    if (this.VerifyPDF(realPDFpath))
                    {
                        fi.Delete();
                        return true;
                    }
                    else
                    {
                        // When the check fails, both files are kept: the signed output under the
                        // original name and the unsigned original under its .temp_ suffix.
                        this.ErrMessage = "Unable to create correct PDF. Original file is in *.temp_";
                        return false;
                    }                    
                }
                else
                {
                    File.Delete(realPDFpath);
                    File.Move(backupPDFpath, realPDFpath);
                    return false;
                }
            }
            catch (Exception err)
            {
                // Exceptions here, including one from the reader inside VerifyPDF, leave every
                // file that exists at that moment in place.
                this.ErrMessage = err.Message;
                MessageBox.Show("Error SingPDFnobak: " + err.Message);
                return false;
            }
        }

        /// <summary>
        /// Accepts a file that iTextSharp can parse and that has at least one page and a non-zero
        /// length. A parse failure throws instead of returning false.
        /// </summary>
        public bool VerifyPDF(string inp)
        {
            bool rslt = true;
            PdfReader pdfreader = new PdfReader(inp);
            if (pdfreader.NumberOfPages < 1)
            {
                rslt = false;
            }
            if (pdfreader.FileLength == 0)
            {
                rslt = false;
            }
            pdfreader.Close();
            return rslt;
        }

        public bool SignPDF(string input, string output)
        {
            // Uses the certificate and settings given to the constructor.
            return this.SignPDF(input, output, this.XCertificate, this.Reason, this.Location, this.Contact, this.Visible);
        }

        public bool SignPDF(string input, string output, X509Certificate2 card, string reason, string location, string contact, bool visible)
        {   
            PdfReader pdfreader = null;
            FileStream fout = null;
            try
            {
                X509CertificateParser cp = new X509CertificateParser();
                // The .NET certificate is converted, through its DER bytes, into the BouncyCastle
                // type that iTextSharp expects. The chain holds only the signer's certificate.
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(card.RawData) };
                pdfreader = new PdfReader(input);
                fout = new FileStream(output, FileMode.Create);
                // '\0' keeps the input's PDF version. Append mode writes the signature as an
                // incremental update, so the original bytes stay unchanged in front of it.
                PdfStamper stamper = PdfStamper.CreateSignature(pdfreader, fout, '\0', null, true);
                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                
                // Without SetVisibleSignature the signature field gets no visible widget on any
                // page.
                if (visible)
                {
                    if (this.SignFirstPage)
                    {
                        // The box runs from (signposX, signposY) to 170 and 40 units further, so
                        // the defaults 380 and 770 give (380, 770, 550, 810). It goes on page 1,
                        // or on the last page when SignFirstPage is false.
                        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(this.signposX, this.signposY, this.signposX+170, this.signposY+40), 1, null);   
                    }
                    else {
                        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(this.signposX, this.signposY, this.signposX+170, this.signposY+40), pdfreader.NumberOfPages, null);   
                    }                    
                }
                sap.SignDate = DateTime.Now;
                // Only the chain is passed, with no private key. The signature bytes come from
                // SignMsg and are inserted at Close.
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = reason;
                sap.Location = location;
                sap.Contact = contact;
                sap.Acro6Layers = true;
                sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;

                // Helvetica with the Cp1250 code page and embedding, so that the Czech diacritics
                // in the layer-2 text can be encoded.
                iTextSharp.text.Font font = FontFactory.GetFont("Helvetica", "Cp1250", true);
                sap.Layer2Font = font;

                // The resource bitmap is encoded as PNG in memory and handed to iTextSharp as
                // bytes.
                if (this.signBackground)
                {
                    System.Drawing.Image sback = PDF_Signer_Icon.Properties.Resources.sback;
                    MemoryStream sbackPng = new MemoryStream();
                    sback.Save(sbackPng, System.Drawing.Imaging.ImageFormat.Png);
                    iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(sbackPng.ToArray());
                    sap.Image = img;
                }

                // The layer-2 text shows the signer's CN, the full subject DN and the time in UTC.
                // The dictionary date below uses the local SignDate instead.
                string line1 = "Digitálně podepsal " + PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                line1 = line1 + "\r\nDN: " + chain[0].SubjectDN.ToString();
                line1 = line1 + "\r\nDatum: " + System.DateTime.UtcNow.ToString() + " UTC";
                sap.Layer2Text = line1;

                // The dictionary names a detached PKCS#7 subfilter, which matches the detached CMS
                // that SignMsg produces.
                PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Detached);

                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                // Null values are skipped, so no empty entries are written when reason, location
                // or contact are unset.
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                if (sap.Contact != null)
                    dic.Contact = sap.Contact;

                sap.CryptoDictionary = dic;

                // Reserves csize bytes for the signature. In the file they are written as hex
                // between angle brackets, hence 4000 * 2 + 2 = 8002 characters.
                int csize = 4000;
                System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
                exc[PdfName.Contents] = csize * 2 + 2;
                // PreClose writes the document with that placeholder. RangeStream then yields
                // every byte except the placeholder, and those bytes are what gets signed.
                sap.PreClose(exc);

                // ToMemoryStream reads the whole range stream and closes it.
                byte[] secondsign = SignMsg(this.ToMemoryStream(sap.RangeStream).ToArray(), card, true);

                byte[] outc = new byte[csize];
                PdfDictionary dic2 = new PdfDictionary();

                // The CMS blob is copied into a zero-filled buffer of exactly csize bytes so that
                // it fills the reserved space. A blob longer than 4000 bytes makes Array.Copy
                // throw, which the catch reports.
                Array.Copy(secondsign, 0, outc, 0, secondsign.Length);

                dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
                // Close writes the contents into the placeholder and finishes the file. Closing
                // fout again in the finally has no effect on a stream that is already closed.
                sap.Close(dic2);
                fout.Close();
                return true;
            }
            catch (Exception err)
            {
                this.ErrMessage = err.Message;
                MessageBox.Show("Error SignPDF2: " + err.Message);
                return false;
            }
            finally
            {
                // Runs on both paths and releases the input and output files, which the callers
                // then move or delete.
                if (fout != null) fout.Close();
                if (pdfreader != null) pdfreader.Close();
            }
        }

        /// <summary>
        /// Invisible variant using the PPKLite filter and no custom appearance. It follows the same
        /// reserve, sign and fill steps, reading the range stream in 8 KB chunks.
        /// </summary>
        public bool SignPDFdetach(string input, string output, X509Certificate2 card, string reason, string location, string contact)
        {
            PdfReader pdfreader = null;
            FileStream fout = null;
            try
            {
                X509CertificateParser cp = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(card.RawData) };
                pdfreader = new PdfReader(input);
                fout = new FileStream(output, FileMode.Create);
                PdfStamper stamper = PdfStamper.CreateSignature(pdfreader, fout, '\0', null, true);
                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                sap.SignDate = DateTime.Now;
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = reason;
                sap.Location = location;
                sap.Contact = contact;
                sap.Acro6Layers = true;
                sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;
                PdfSignature dic = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                if (sap.Contact != null)
                    dic.Contact = sap.Contact;
                sap.CryptoDictionary = dic;
                int csize = 4000;
                System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
                exc[PdfName.Contents] = csize * 2 + 2;
                sap.PreClose(exc);
                Stream s = sap.RangeStream;
                MemoryStream ss = new MemoryStream();
                int read = 0;
                byte[] buff = new byte[8192];
                while ((read = s.Read(buff, 0, buff.Length)) > 0)
                {
                    ss.Write(buff, 0, read);
                }
                byte[] secondsign = SignMsg(ss.ToArray(), card, true);
                byte[] outc = new byte[csize];
                PdfDictionary dic2 = new PdfDictionary();
                Array.Copy(secondsign, 0, outc, 0, secondsign.Length);
                dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
                sap.Close(dic2);
                return true;
            }
            catch (Exception err)
            {
                this.ErrMessage = err.Message;
                MessageBox.Show("Error SignPDF2: " + err.Message);
                return false;
            }
            finally
            {
                if (fout != null) fout.Close();
                if (pdfreader != null) pdfreader.Close();
            }
        }

        public static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            // Wraps msg as CMS content and signs it with the private key of signerCert. With
            // detached true the encoded result leaves msg out and carries only the signature
            // structure.
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            CmsSigner cmsSigner = new CmsSigner(signerCert);
            // The digest algorithm is chosen by OID instead of the CmsSigner default.
            cmsSigner.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
            // silent false lets the platform show a prompt, such as a PIN dialog, when the key
            // requires one.
            signedCms.ComputeSignature(cmsSigner, false);
            return signedCms.Encode();
        }

        /// <summary>
        /// Same as the main SignPDF overload that takes a certificate, except that the box is fixed
        /// at (380, 770, 550, 810) and the background image is always added.
        /// </summary>
        public bool SignPDFxxxx(string input, string output, X509Certificate2 card, string reason, string location, string contact, bool visible)
        {
            PdfReader pdfreader = null;
            FileStream fout = null;
            try
            {
                X509CertificateParser cp = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(card.RawData) };
                pdfreader = new PdfReader(input);
                fout = new FileStream(output, FileMode.Create);
                PdfStamper stamper = PdfStamper.CreateSignature(pdfreader, fout, '\0', null, true);
                PdfSignatureAppearance sap = stamper.SignatureAppearance;
                
                if (visible)
                {
                    if (this.SignFirstPage)
                    {
                        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(380, 770, 550, 810), 1, null);
                    }
                    else {
                        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(380, 770, 550, 810), pdfreader.NumberOfPages, null);
                    }
                }
                sap.SignDate = DateTime.Now;
                sap.SetCrypto(null, chain, null, null);
                sap.Reason = reason;
                sap.Location = location;
                sap.Contact = contact;
                sap.Acro6Layers = true;
                sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;

                iTextSharp.text.Font font = FontFactory.GetFont("Helvetica", "Cp1250", true);
                sap.Layer2Font = font;

                System.Drawing.Image sback = PDF_Signer_Icon.Properties.Resources.sback;
                MemoryStream sbackPng = new MemoryStream();
                sback.Save(sbackPng, System.Drawing.Imaging.ImageFormat.Png);
                iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(sbackPng.ToArray());
                sap.Image = img;

                string line1 = "Digitálně podepsal " + PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                line1 = line1 + "\r\nDN: " + chain[0].SubjectDN.ToString();
                line1 = line1 + "\r\nDatum: " + System.DateTime.UtcNow.ToString() + " UTC";
                sap.Layer2Text = line1;

                PdfSignature dic = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Detached);

                dic.Date = new PdfDate(sap.SignDate);
                dic.Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN");
                if (sap.Reason != null)
                    dic.Reason = sap.Reason;
                if (sap.Location != null)
                    dic.Location = sap.Location;
                if (sap.Contact != null)
                    dic.Contact = sap.Contact;

                sap.CryptoDictionary = dic;

                int csize = 4000;
                System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
                exc[PdfName.Contents] = csize * 2 + 2;
                sap.PreClose(exc);

                byte[] secondsign = SignMsg(this.ToMemoryStream(sap.RangeStream).ToArray(), card, true);
                

                byte[] outc = new byte[csize];
                PdfDictionary dic2 = new PdfDictionary();

                Array.Copy(secondsign, 0, outc, 0, secondsign.Length);

                dic2.Put(PdfName.Contents, new PdfString(outc).SetHexWriting(true));
                sap.Close(dic2);
                fout.Close();
                return true;
            }
            catch (Exception err)
            {
                this.ErrMessage = err.Message;
                MessageBox.Show("Error SignPDF2 (exp): " + err.Message);
                return false;
            }
            finally
            {
                if (fout != null) fout.Close();
                if (pdfreader != null) pdfreader.Close();
            }
        }

        private MemoryStream ToMemoryStream(Stream responseStream)
        {
            MemoryStream baseStream = new MemoryStream();

            try
            {
                byte[] buffer = new byte[1024];
                // Copies in 1 KB chunks until Read returns 0. The source is closed even if reading
                // throws, and the returned stream is left positioned at its end, which ToArray
                // ignores.
                int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                while (bytesRead > 0)
                {
                    baseStream.Write(buffer, 0, bytesRead);
                    bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                }
            }
            finally
            {
                responseStream.Close();
            }
            return baseStream;
        }


    }
}
