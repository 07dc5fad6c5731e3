// Stand-in for Microsoft Word's automation interface (Microsoft.Office.Interop.Word), with only the
// members that CalibCertif calls. Word is a host program that this machine lacks: this opens the
// .dotx (a zip holding word/document.xml), replaces placeholder text, and exports the document's
// paragraphs as a plain one-page PDF.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }
    public enum WdExportRange { wdExportAllDocument = 0, wdExportSelection = 1, wdExportCurrentPage = 2, wdExportFromTo = 3 }
    public enum WdExportItem { wdExportDocumentContent = 0, wdExportDocumentWithMarkup = 7 }
    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0, wdExportCreateHeadingBookmarks = 1, wdExportCreateWordBookmarks = 2 }
    public enum WdSaveOptions { wdDoNotSaveChanges = 0, wdPromptToSaveChanges = -2, wdSaveChanges = -1 }
    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1, wdFindAsk = 2 }
    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1, wdReplaceAll = 2 }

    public class Application
    {
        public Application()
        {
            Documents = new Documents(this);
        }

        public Documents Documents { get; private set; }

        public Window ActiveWindow { get; internal set; }

        public void Quit()
        {
            ActiveWindow = null;
        }
    }

    public class Documents
    {
        private readonly Application app;

        internal Documents(Application app)
        {
            this.app = app;
        }

        public Document Open(string FileName)
        {
            return new Document(app, FileName);
        }
    }

    public class Document
    {
        private readonly Application app;
        internal string Xml;

        internal Document(Application app, string fileName)
        {
            this.app = app;
            using (ZipArchive zip = ZipFile.OpenRead(fileName))
            using (StreamReader reader = new StreamReader(zip.GetEntry("word/document.xml").Open()))
            {
                Xml = reader.ReadToEnd();
            }
        }

        public void Activate()
        {
            app.ActiveWindow = new Window(this);
        }

        public void Close(WdSaveOptions SaveChanges)
        {
        }

        /// <summary>
        /// Writes the text of each paragraph, one line each, to a one-page PDF.
        /// </summary>
        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport,
            WdExportOptimizeFor OptimizeFor, WdExportRange Range, int From, int To, WdExportItem Item,
            bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, ref object FixedFormatExtClassPtr)
        {
            if (Path.GetExtension(OutputFileName) == "")
                OutputFileName += ".pdf";
            StringBuilder content = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
            foreach (Match p in Regex.Matches(Xml, "<w:p[ >].*?</w:p>", RegexOptions.Singleline))
            {
                string line = "";
                foreach (Match t in Regex.Matches(p.Value, "<w:t(?: [^>]*)?>(.*?)</w:t>", RegexOptions.Singleline))
                    line += System.Net.WebUtility.HtmlDecode(t.Groups[1].Value);
                content.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            }
            content.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + Encoding.GetEncoding(1252).GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream"
            };
            Encoding latin = Encoding.GetEncoding(1252);
            using (FileStream pdf = File.Create(OutputFileName))
            {
                List<long> offsets = new List<long>();
                byte[] head = latin.GetBytes("%PDF-1.4\n");
                pdf.Write(head, 0, head.Length);
                for (int i = 0; i < objects.Length; i++)
                {
                    offsets.Add(pdf.Position);
                    byte[] obj = latin.GetBytes((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                    pdf.Write(obj, 0, obj.Length);
                }
                long xref = pdf.Position;
                StringBuilder tail = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                    tail.Append(offset.ToString("D10") + " 00000 n \n");
                tail.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                byte[] end = latin.GetBytes(tail.ToString());
                pdf.Write(end, 0, end.Length);
            }
        }
    }

    public class Window
    {
        internal Window(Document document)
        {
            Selection = new Selection(document);
        }

        public Selection Selection { get; private set; }
    }

    public class Selection
    {
        internal Selection(Document document)
        {
            Find = new Find(document);
        }

        public Find Find { get; private set; }
    }

    public class Replacement
    {
        public string Text { get; set; }

        public void ClearFormatting()
        {
        }
    }

    public class Find
    {
        private readonly Document document;

        internal Find(Document document)
        {
            this.document = document;
            Replacement = new Replacement();
        }

        public Replacement Replacement { get; private set; }
        public bool Forward { get; set; }
        public WdFindWrap Wrap { get; set; }
        public bool MatchCase { get; set; }
        public string Text { get; set; }

        public void ClearFormatting()
        {
        }

        /// <summary>
        /// Finds Text in the document; with wdReplaceAll it puts Replacement.Text in place of every
        /// occurrence. Returns whether Text was found.
        /// </summary>
        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord,
            ref object MatchWildcards, ref object MatchSoundsLike, ref object MatchAllWordForms,
            ref object Forward, ref object Wrap, ref object Format, ref object ReplaceWith,
            ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
        {
            string key = SecurityElement.Escape(Text);
            RegexOptions options = this.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            if (!Regex.IsMatch(document.Xml, Regex.Escape(key), options))
                return false;
            if (Replace is WdReplace && (WdReplace)Replace == WdReplace.wdReplaceAll)
                document.Xml = Regex.Replace(document.Xml, Regex.Escape(key),
                    SecurityElement.Escape(Replacement.Text ?? "").Replace("$", "$$"), options);
            return true;
        }
    }
}
