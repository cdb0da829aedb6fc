/*
 * Runs the program on real PDFs and checks the signatures with iTextSharp. The cases cover backup
 * handling, visible signature placement, whole folders with bad files, wrong input and detached
 * signing through PDFSigner. Each test writes its settings through env.Settings, creates files in
 * a new folder and starts Main with paths as arguments. It then reads the signed file back, and
 * AssertSigned returns the name of the signature field.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using Xunit;

namespace PDF_Signer_Icon.Tests
{
    [Collection("store")]
    public class SigningTests
    {
        readonly TestEnvironment env;

        public SigningTests(TestEnvironment env)
        {
            this.env = env;
        }

        [Fact]
        public void SignsOnePdfAndKeepsTheOriginalAsBak()
        {
            env.Settings();
            // MakePdf writes a PDF with the given number of pages and returns its path.
            string pdf = TestEnvironment.MakePdf(Path.Combine(TestEnvironment.NewFolder(), "smlouva.pdf"), 1);
            byte[] original = File.ReadAllBytes(pdf);

            TestEnvironment.RunMain(new[] { pdf });

            PdfReader reader = new PdfReader(pdf);
            string name = TestEnvironment.AssertSigned(reader);
            Assert.Equal(PdfName.AdbePkcs7Detached, reader.AcroFields.GetSignatureDictionary(name).Get(PdfName.Subfilter));
            // With the default settings, the original bytes are kept unchanged beside the PDF in a
            // .bak file.
            Assert.Equal(original, File.ReadAllBytes(pdf + ".bak"));
        }

        [Fact]
        public void SignsWithoutBackupInPlaceAndRemovesTheTempFile()
        {
            // Settings takes name and value pairs that override the defaults.
            env.Settings("CreateBackup", "False");
            string dir = TestEnvironment.NewFolder();
            string pdf = TestEnvironment.MakePdf(Path.Combine(dir, "faktura.pdf"), 1);

            TestEnvironment.RunMain(new[] { pdf });

            TestEnvironment.AssertSigned(new PdfReader(pdf));
            // Only the signed PDF may remain, so this proves that neither a .bak nor a temporary
            // file is left behind.
            Assert.Equal(new[] { pdf }, Directory.GetFiles(dir));
        }

        [Fact]
        public void VisibleSignatureLandsOnTheChosenPageAndPositionWithTheBackground()
        {
            string dir = TestEnvironment.NewFolder();
            string corner = TestEnvironment.MakePdf(Path.Combine(dir, "roh.pdf"), 2);
            string custom = TestEnvironment.MakePdf(Path.Combine(dir, "vlastni.pdf"), 2);

            // Position 3 on the first page is one of the fixed positions, with no background
            // image.
            env.Settings("VisibleSign", "True", "SignFirstPage", "True", "Signposition", "3");
            TestEnvironment.RunMain(new[] { corner });
            env.Settings("VisibleSign", "True", "SignFirstPage", "False", "Signposition", "4", "SignposX", "100", "SignposY", "300", "SignBackground", "True");
            TestEnvironment.RunMain(new[] { custom });

            PdfReader first = new PdfReader(corner);
            // GetFieldPositions returns the page, then the lower-left and upper-right corners.
            // Here that is page 1 from (380,20) to (550,60), a box 170 by 40.
            Assert.Equal(new float[] { 1, 380, 20, 550, 60 }, first.AcroFields.GetFieldPositions(TestEnvironment.AssertSigned(first)));
            Assert.False(HasImage(first));
            PdfReader last = new PdfReader(custom);
            // The custom position puts the lower-left corner at SignposX and SignposY, (100,300),
            // on the last page, which is page 2. The box keeps its 170 by 40 size, so it reaches
            // (270,340).
            Assert.Equal(new float[] { 2, 100, 300, 270, 340 }, last.AcroFields.GetFieldPositions(TestEnvironment.AssertSigned(last)));
            Assert.True(HasImage(last));
        }

        /// <summary>
        /// Scans every indirect object from 1 up to XrefSize - 1, skipping object 0. OfType drops
        /// null and non-stream objects, leaving only the streams to check for an Image subtype.
        /// </summary>
        static bool HasImage(PdfReader reader)
        {
            return Enumerable.Range(1, reader.XrefSize - 1).Select(i => reader.GetPdfObject(i)).OfType<PrStream>()
                .Any(s => PdfName.Image.Equals(s.Get(PdfName.Subtype)));
        }

        [Fact]
        public void SignsEveryPdfOfAFolderAndReportsTheOneThatFails()
        {
            env.Settings();
            string dir = TestEnvironment.NewFolder();
            string[] pdfs = { TestEnvironment.MakePdf(Path.Combine(dir, "a.pdf"), 1), TestEnvironment.MakePdf(Path.Combine(dir, "b.pdf"), 2) };
            File.WriteAllText(Path.Combine(dir, "poznamka.txt"), "text");
            // A .pdf file that is not a PDF makes the program report a message starting with
            // "Error A: " while the other PDFs are still signed.
            File.WriteAllText(Path.Combine(dir, "poskozeny.pdf"), "not a pdf");

            var messages = TestEnvironment.RunMain(new[] { dir });

            foreach (string pdf in pdfs) TestEnvironment.AssertSigned(new PdfReader(pdf));
            // Files without the .pdf extension are skipped, so the text file keeps its content and
            // gets no backup.
            Assert.Equal("text", File.ReadAllText(Path.Combine(dir, "poznamka.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "poznamka.txt.bak")));
            Assert.Contains(messages, m => m.StartsWith("Error A: "));

            // A folder given by a path shorter than four characters.
            string inShort = TestEnvironment.MakePdf(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "d")).FullName, "c.pdf"), 1);
            // The relative path "d" resolves against the current directory, which is process-wide,
            // so it is changed only for this run and restored in finally.
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try { TestEnvironment.RunMain(new[] { "d" }); }
            finally { Environment.CurrentDirectory = cwd; }
            TestEnvironment.AssertSigned(new PdfReader(inShort));
        }

        [Fact]
        public void WrongInputSignsNothing()
        {
            env.Settings();
            string dir = TestEnvironment.NewFolder();
            string missing = Path.Combine(dir, "chybi.pdf");
            string text = Path.Combine(dir, "dopis.txt");
            File.WriteAllText(text, "text");

            var missingMessages = TestEnvironment.RunMain(new[] { missing });
            var textMessages = TestEnvironment.RunMain(new[] { text });

            // A missing file produces a message containing "nenalezen", and a non-PDF file
            // produces the wrong-input message with its path.
            Assert.Contains(missingMessages, m => m.Contains("nenalezen"));
            Assert.Contains(textMessages, m => m.StartsWith("Chybný vstup: " + text));
            // Neither input may create a file, so the folder still holds only the text file.
            Assert.Equal(new[] { text }, Directory.GetFiles(dir));
            // The wrong-input text is also written to the error log, where it is expected at the
            // end of a line.
            Assert.Contains(File.ReadAllLines(TestEnvironment.LogPath), l => l.EndsWith("Chybný vstup: " + text));
        }

        [Fact]
        public void SignsDetachedWithAValidDetachedSignature()
        {
            string dir = TestEnvironment.NewFolder();
            string input = TestEnvironment.MakePdf(Path.Combine(dir, "vstup.pdf"), 1);
            string output = Path.Combine(dir, "vystup.pdf");
            bool signed = false;

            // Signs through PDFSigner directly and not through Main, inside the helper that runs
            // code on the UI.
            TestEnvironment.RunUi(() =>
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Picks the signer by its position in the current user's personal store.
                X509Certificate2 card = store.Certificates[TestEnvironment.IndexOf(env.Signer)];
                // Writes the signed result to a separate output file and reports success as a
                // bool.
                signed = new PDFSigner(card).SignPDFdetach(input, output, card, "Schváleno", "Praha", "");
            });

            Assert.True(signed);
            PdfReader reader = new PdfReader(output);
            string name = TestEnvironment.AssertSigned(reader);
            // The signature must use the detached PKCS#7 subfilter.
            Assert.Equal(PdfName.AdbePkcs7Detached, reader.AcroFields.GetSignatureDictionary(name).Get(PdfName.Subfilter));
        }
    }
}
