/*
 * Writes a minimal PDF 1.4 by hand from text lines and returns it as ASCII bytes. Build splits the
 * lines into pages and emits a catalog, a page tree and one Type1 font. For each page it adds a
 * page object and a content stream drawn by BuildPageStream. It then records each object's byte
 * offset to write the xref table and trailer.
 */
using System.Text;

namespace VEHICLELOGAPP;

internal static class TripExportPdf
{
    public static byte[] Build(IReadOnlyList<string> lines, bool monospace = false, bool landscape = false, bool showAppHeader = true)
    {
        var fontSize = monospace ? 8 : 10;
        var maxChars = landscape ? 160 : 115;
        var fontName = monospace ? "Courier" : "Helvetica";
        var mediaBox = landscape ? "[0 0 842 595]" : "[0 0 595 842]";
        var linesPerPage = landscape ? 32 : 45;
        // Empty input still yields one blank page, so /Kids is never empty. For example, 100 lines
        // in portrait split into pages of 45, 45 and 10.
        var pageChunks = (lines.Count == 0 ? new[] { Array.Empty<string>() } : lines.Chunk(linesPerPage)).Select(chunk => chunk.ToArray()).ToList();
        // Objects 1 to 3 are fixed, so page 0 uses objects 4 and 5, page 1 uses 6 and 7, and so
        // on. This must match the append order below, because xref entries follow list order.
        var pageRefs = Enumerable.Range(0, pageChunks.Count).Select(index => (PageObj: 4 + index * 2, ContentObj: 5 + index * 2)).ToList();
        var objects = new List<string>
        {
            "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n",
            $"2 0 obj << /Type /Pages /Kids [{string.Join(" ", pageRefs.Select(page => $"{page.PageObj} 0 R"))}] /Count {pageRefs.Count} >> endobj\n",
            $"3 0 obj << /Type /Font /Subtype /Type1 /BaseFont /{fontName} >> endobj\n"
        };

        for (var index = 0; index < pageChunks.Count; index++)
        {
            var (pageObj, contentObj) = pageRefs[index];
            var stream = BuildPageStream(pageChunks[index], fontSize, maxChars, index + 1, pageChunks.Count, landscape, showAppHeader);
            objects.Add($"{pageObj} 0 obj << /Type /Page /Parent 2 0 R /MediaBox {mediaBox} /Resources << /Font << /F1 3 0 R >> >> /Contents {contentObj} 0 R >> endobj\n");
            // /Length counts ASCII bytes, one per character, the same way offsets are counted.
            objects.Add($"{contentObj} 0 obj << /Length {Encoding.ASCII.GetByteCount(stream)} >> stream\n{stream}\nendstream endobj\n");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        // The leading 0 stands for the free object 0 and is skipped when writing entries.
        var offsets = new List<int> { 0 };

        foreach (var item in objects)
        {
            // Each offset is taken before appending, so it points at the start of that object,
            // counted from the header.
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append(item);
        }

        var xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");

        foreach (var offset in offsets.Skip(1))
        {
            // Ten-digit offsets make each entry exactly 20 bytes, as the fixed-width xref format
            // needs.
            pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        }

        pdf.Append($"trailer << /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static string BuildPageStream(IReadOnlyList<string> lines, int fontSize, int maxLength, int pageNumber, int pageCount, bool landscape, bool showAppHeader)
    {
        // Coordinates are in points inside the chosen media box.
        var left = landscape ? 30 : 40;
        var top = landscape ? 555 : 790;
        var footerLeft = landscape ? 752 : 505;
        var stream = new StringBuilder($"BT /F1 {fontSize} Tf {left} {top} Td ");
        foreach (var line in lines)
        {
            // Lines are cut to maxLength before escaping, and each one moves down 16 points. In
            // portrait, 45 lines starting at 790 put the last at 86; in landscape, 32 lines
            // starting at 555 put the last at 59.
            stream.Append('(').Append(Escape(line.Length > maxLength ? line[..maxLength] : line)).Append(") Tj 0 -16 Td ");
        }
        stream.Append($"ET BT /F1 8 Tf {footerLeft} 24 Td (Page {pageNumber} of {pageCount}) Tj ET");
        if (showAppHeader)
        {
            // The header sits 24 points above the first line.
            stream.Append($" BT /F1 8 Tf {left} {top + 24} Td (Vehicle Log Management) Tj ET");
        }
        return stream.ToString();
    }

    private static string Escape(string value)
    {
        // Backslashes are doubled first, so the backslashes added before parentheses are not
        // doubled again.
        return value
            .Replace("\\", "\\\\")
            .Replace("(", "\\(")
            .Replace(")", "\\)");
    }
}
