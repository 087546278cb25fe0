// Test helper: résumé files the tests make (.pdf through PdfPig's writer, .docx as its XML part, .txt).
using System.IO.Compression;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ValneLio.Tests.LiveJobs;

public static class Files
{
    public static string Pdf(string dir, string name, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        // Lines run down the A4 page from y = 780 in 18-point steps at x = 40, in 11-point
        // Helvetica. For example, the third line sits at y = 744.
        for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 11, new PdfPoint(40, 780 - 18 * i), font);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    public static string Docx(string dir, string name, params string[] lines)
    {
        var path = Path.Combine(dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Only word/document.xml is written. The writer is declared after the archive, so it is
        // disposed first and the entry is flushed before the archive closes.
        using var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
        // Each line becomes one paragraph with one run, and its text goes in as given.
        w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + string.Concat(lines.Select(l => $"<w:p><w:r><w:t>{l}</w:t></w:r></w:p>")) + "</w:body></w:document>");
        return path;
    }

    public static string Txt(string dir, string name, params string[] lines)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }
}
