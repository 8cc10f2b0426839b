// Stand-in for Google's servers: Drive's export of Google-native files (their text) to Office,
// PDF, text and image files, and the conversion of uploaded files back to text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace GoogleStandIn
{
    public static class DriveExport
    {
        public const string Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        public const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        public const string Pptx = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
        public const string Pdf = "application/pdf";

        private const string ContentTypesStart = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>";
        private const string RelsStart = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
        private const string OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

        /// <summary>The export formats of each Google-native type.</summary>
        private static readonly Dictionary<string, string[]> s_formats = new Dictionary<string, string[]>
        {
            { DriveStore.Document, new[] { Docx, Pdf, "text/plain", "text/html" } },
            { DriveStore.Spreadsheet, new[] { Xlsx, Pdf, "text/csv" } },
            { DriveStore.Presentation, new[] { Pptx, Pdf, "text/plain" } },
            { DriveStore.Drawing, new[] { "image/png", "image/jpeg", "image/svg+xml", Pdf } },
        };

        /// <summary>The text of a Google-native file as a file of exportMimeType, or null when Drive can't export to it.</summary>
        public static byte[] Export(string googleMimeType, string text, string exportMimeType)
        {
            string[] formats;
            if (exportMimeType == null || !s_formats.TryGetValue(googleMimeType, out formats) || !formats.Contains(exportMimeType))
                return null;
            string[] lines = text.Replace("\r", "").Split('\n');
            switch (exportMimeType)
            {
                case Docx: return MakeDocx(lines);
                case Xlsx: return MakeXlsx(lines);
                case Pptx: return MakePptx(lines);
                case Pdf: return MakePdf(lines);
                case "text/csv": return Encoding.UTF8.GetBytes(String.Join("\r\n", lines.Select(l => String.Join(",", l.Split('\t')))));
                case "text/html": return Encoding.UTF8.GetBytes("<html><body>" + String.Concat(lines.Select(l => "<p>" + SecurityElement.Escape(l) + "</p>")) + "</body></html>");
                case "image/svg+xml": return Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"400\" height=\"" + (20 * lines.Length + 10) + "\">" + String.Concat(lines.Select((l, i) => "<text x=\"5\" y=\"" + (20 * i + 20) + "\">" + SecurityElement.Escape(l) + "</text>")) + "</svg>");
                case "image/png": return MakeImage(ImageFormat.Png);
                case "image/jpeg": return MakeImage(ImageFormat.Jpeg);
                default: return Encoding.UTF8.GetBytes(String.Join("\r\n", lines));
            }
        }

        /// <summary>Whether the bytes are a readable zip, as Office files are.</summary>
        public static bool IsZip(byte[] data)
        {
            try
            {
                new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read).Dispose();
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>The text Drive keeps when it converts an upload to a Google-native file: paragraphs or rows of an Office file, or the bytes as text.</summary>
        public static string TextOf(byte[] data)
        {
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                {
                    var shared = new List<string>();
                    var sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
                    if (sharedEntry != null)
                        shared = Load(sharedEntry).Descendants().Where(e => e.Name.LocalName == "si").Select(Texts).ToList();
                    var lines = new List<string>();
                    var parts = zip.Entries.Where(e => e.FullName == "word/document.xml" || e.FullName.StartsWith("xl/worksheets/") || e.FullName.StartsWith("ppt/slides/slide")).Where(e => e.FullName.EndsWith(".xml")).OrderBy(e => e.FullName);
                    foreach (var part in parts)
                    {
                        foreach (var e in Load(part).Descendants().Where(x => x.Name.LocalName == "p" || x.Name.LocalName == "row"))
                        {
                            if (e.Name.LocalName == "p")
                                lines.Add(Texts(e));
                            else
                                lines.Add(String.Join("\t", e.Elements().Where(c => c.Name.LocalName == "c").Select(c => (string)c.Attribute("t") == "s" ? shared[int.Parse(c.Elements().First(v => v.Name.LocalName == "v").Value)] : Texts(c))));
                        }
                    }
                    return String.Join("\n", lines);
                }
            }
            catch (InvalidDataException)
            {
                return Encoding.UTF8.GetString(data);
            }
        }

        private static XDocument Load(ZipArchiveEntry entry)
        {
            using (var s = entry.Open())
                return XDocument.Load(s);
        }

        private static string Texts(XElement e)
        {
            return String.Concat(e.Descendants().Where(t => t.Name.LocalName == "t").Select(t => t.Value));
        }

        private static byte[] Zip(params string[] namesAndTexts)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            {
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open(), new UTF8Encoding(false)))
                        w.Write(namesAndTexts[i + 1]);
                }
            }
            return ms.ToArray();
        }

        private static string Rel(string id, string type, string target)
        {
            return "<Relationship Id=\"" + id + "\" Type=\"" + type + "\" Target=\"" + target + "\"/>";
        }

        private static string Override(string part, string type)
        {
            return "<Override PartName=\"" + part + "\" ContentType=\"" + type + "\"/>";
        }

        private static byte[] MakeDocx(string[] lines)
        {
            string body = String.Concat(lines.Select(l => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(l) + "</w:t></w:r></w:p>"));
            return Zip(
                "[Content_Types].xml", ContentTypesStart + Override("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml") + "</Types>",
                "_rels/.rels", RelsStart + Rel("rId1", OfficeDocument, "word/document.xml") + "</Relationships>",
                "word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
        }

        /// <summary>One row per line, one inline-string cell per tab-separated field.</summary>
        private static byte[] MakeXlsx(string[] lines)
        {
            string rows = String.Concat(lines.Select((l, r) => "<row r=\"" + (r + 1) + "\">" + String.Concat(l.Split('\t').Take(26).Select((v, c) => "<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + SecurityElement.Escape(v) + "</t></is></c>")) + "</row>"));
            return Zip(
                "[Content_Types].xml", ContentTypesStart + Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml") + Override("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml") + "</Types>",
                "_rels/.rels", RelsStart + Rel("rId1", OfficeDocument, "xl/workbook.xml") + "</Relationships>",
                "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                "xl/_rels/workbook.xml.rels", RelsStart + Rel("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet1.xml") + "</Relationships>",
                "xl/worksheets/sheet1.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + rows + "</sheetData></worksheet>");
        }

        /// <summary>One slide with one text box.</summary>
        private static byte[] MakePptx(string[] lines)
        {
            const string ns = " xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
            string paras = String.Concat(lines.Select(l => "<a:p><a:r><a:t>" + SecurityElement.Escape(l) + "</a:t></a:r></a:p>"));
            return Zip(
                "[Content_Types].xml", ContentTypesStart + Override("/ppt/presentation.xml", "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml") + Override("/ppt/slides/slide1.xml", "application/vnd.openxmlformats-officedocument.presentationml.slide+xml") + "</Types>",
                "_rels/.rels", RelsStart + Rel("rId1", OfficeDocument, "ppt/presentation.xml") + "</Relationships>",
                "ppt/presentation.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:presentation" + ns + "><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId1\"/></p:sldIdLst><p:sldSz cx=\"9144000\" cy=\"6858000\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>",
                "ppt/_rels/presentation.xml.rels", RelsStart + Rel("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide", "slides/slide1.xml") + "</Relationships>",
                "ppt/slides/slide1.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><p:sld" + ns + "><p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/><p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Text\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"457200\" y=\"457200\"/><a:ext cx=\"8229600\" cy=\"5943600\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr><p:txBody><a:bodyPr/><a:lstStyle/>" + paras + "</p:txBody></p:sp></p:spTree></p:cSld></p:sld>");
        }

        /// <summary>A one-page PDF showing the lines in Helvetica.</summary>
        public static byte[] MakePdf(string[] lines)
        {
            string text = String.Concat(lines.Select(l => "(" + new string(l.Select(c => c < 32 || c > 126 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* "));
            string stream = "BT /F1 12 Tf 14 TL 72 760 Td " + text + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets)
                pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static byte[] MakeImage(ImageFormat format)
        {
            using (var bmp = new Bitmap(200, 100))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.White);
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }
    }
}
