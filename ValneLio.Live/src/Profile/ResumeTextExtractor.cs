/*
 * Reads a resume or description file into plain text and passes that text to the vocabulary-based
 * profile and redaction helpers. DocumentText is the single source of raw text: it checks the
 * extension and a 10 MB cap, hands the file to a PDF, DOCX or RTF reader or decodes its bytes as
 * UTF-8, then turns every line ending into '\n'. KeywordProfile and WorkText add file metadata to
 * their results. The notes and role methods fall back to cleaned, redacted text cut with a 6000
 * limit. Read and parse failures surface as ResumeLoadException carrying a user-facing message.
 */
using System.Text;

namespace ValneLio.Live.Profile;

public sealed class ResumeTextExtractor : IResumeTextExtracting
{
    /// <summary>
    /// Public so callers can recognise the empty-work case; WorkText and NotesSource throw it when
    /// nothing survives extraction.
    /// </summary>
    public const string NoWorkContentMessage = "No work content found in the resume.";

    public const string UnreadableMessage = "Resume file not found or not readable.";

    public const string NoRoleTextMessage = "No text found in the job or thesis description.";

    /// <summary>
    /// Matched case-insensitively and without the leading dot, so "Resume.PDF" matches "pdf". Only
    /// pdf, docx and rtf get a format reader; the other four are decoded as UTF-8 text.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedExtensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pdf",
            "docx",
            "rtf",
            "txt",
            "md",
            "markdown",
            "text",
        };

    /// <summary>
    /// Null when the vocabulary could not be loaded; each method that needs it then throws instead
    /// of extracting, while RoleBankSource and the static helpers keep working.
    /// </summary>
    private readonly LiveResumeVocabulary? _vocabulary;

    public ResumeTextExtractor()
        : this(LiveResumeVocabulary.Shared)
    {
    }

    /// <summary>
    /// Lets a caller supply a different vocabulary, or null to reach the unavailable path.
    /// </summary>
    internal ResumeTextExtractor(LiveResumeVocabulary? vocabulary)
    {
        _vocabulary = vocabulary;
    }

    /// <summary>
    /// Parses the document once and hands its text to the keyword profiler, whose warnings pass
    /// through as returned. File holds only the name, not the directory.
    /// </summary>
    public ResumeKeywordOutput KeywordProfile(string resumePath)
    {
        var vocabulary = _vocabulary
            ?? throw new ResumeLoadException(
                "Resume keywords unavailable: the vocabulary could not be loaded.");
        var (profile, warnings) = LiveResumeProfile.KeywordProfile(DocumentText(resumePath), vocabulary);
        return new ResumeKeywordOutput(
            profile,
            Path.GetFileName(resumePath),
            Sha256OfFile(resumePath),
            MTime(resumePath),
            warnings);
    }

    /// <summary>
    /// Unlike NotesSource, an empty work section is an error here rather than a cue to fall back,
    /// and only this method records the file hash in its output. The third element of the WorkText
    /// result is discarded.
    /// </summary>
    public WorkTextOutput WorkText(string resumePath)
    {
        var vocabulary = _vocabulary
            ?? throw new ResumeLoadException(
                "Resume keywords unavailable: the vocabulary could not be loaded.");
        var text = DocumentText(resumePath);
        var (workText, denyTerms, _) = LiveResumeProfile.WorkText(text, vocabulary);
        if (workText.Length == 0)
        {
            throw new ResumeLoadException(NoWorkContentMessage);
        }

        return new WorkTextOutput(workText, denyTerms, Sha256OfFile(resumePath));
    }

    /// <summary>
    /// Tries the vocabulary's work-text extraction first and falls back to the whole document as
    /// notes only when that yields nothing. The fallback still redacts the deny terms found by the
    /// first attempt, so they are removed from the raw notes too.
    /// </summary>
    public WorkTextOutput NotesSource(string path)
    {
        var vocabulary = _vocabulary
            ?? throw new ResumeLoadException(
                "Resume keywords unavailable: the vocabulary could not be loaded.");
        var text = DocumentText(path);
        var (workText, denyTerms, _) = LiveResumeProfile.WorkText(text, vocabulary);
        if (workText.Length > 0)
        {
            return new WorkTextOutput(workText, denyTerms);
        }

        // Fallback pipeline: truncate with an empty term list, split into lines, clean each line,
        // drop lines that clean to empty, rejoin with '\n', redact, then cut with a 6000 limit.
        var truncated = LiveResumeProfile.Truncated(text, []);
        var lines = Py.SplitLines(truncated)
            .Select(LiveResumeProfile.CleanLine)
            .Where(l => l.Length > 0);
        var redacted = LiveResumeProfile.RedactTerms(string.Join("\n", lines), denyTerms);
        var notes = ProfileNotes.Cut(redacted, 6000);
        if (notes.Length == 0)
        {
            throw new ResumeLoadException(NoWorkContentMessage);
        }

        return new WorkTextOutput(notes, denyTerms);
    }

    /// <summary>
    /// Treats the input as a job or thesis description, so the extracted work text is ignored and
    /// only its deny terms are reused to redact the full cleaned text. An empty result reports
    /// NoRoleTextMessage instead of the resume message.
    /// </summary>
    public WorkTextOutput RoleSource(string path)
    {
        var vocabulary = _vocabulary
            ?? throw new ResumeLoadException(
                "Resume keywords unavailable: the vocabulary could not be loaded.");
        var text = DocumentText(path);
        var denyTerms = LiveResumeProfile.WorkText(text, vocabulary).Item2;
        var truncated = LiveResumeProfile.Truncated(text, []);
        var lines = Py.SplitLines(truncated)
            .Select(LiveResumeProfile.CleanLine)
            .Where(l => l.Length > 0);
        var redacted = LiveResumeProfile.RedactTerms(string.Join("\n", lines), denyTerms);
        var notes = ProfileNotes.Cut(redacted, 6000);
        if (notes.Length == 0)
        {
            throw new ResumeLoadException(NoRoleTextMessage);
        }

        return new WorkTextOutput(notes, denyTerms);
    }

    /// <summary>
    /// Needs no vocabulary: deny terms come from LiveRoleNames.PersonNames run over the cleaned,
    /// joined text, and that same joined text is what gets redacted.
    /// </summary>
    public WorkTextOutput RoleBankSource(string path)
    {
        var text = DocumentText(path);
        var truncated = LiveResumeProfile.Truncated(text, []);
        var lines = Py.SplitLines(truncated)
            .Select(LiveResumeProfile.CleanLine)
            .Where(l => l.Length > 0);
        var joined = string.Join("\n", lines);
        var denyTerms = LiveRoleNames.PersonNames(joined);
        var redacted = LiveResumeProfile.RedactTerms(joined, denyTerms);
        var notes = ProfileNotes.Cut(redacted, 6000);
        if (notes.Length == 0)
        {
            throw new ResumeLoadException(NoRoleTextMessage);
        }

        return new WorkTextOutput(notes, denyTerms);
    }

    /// <summary>
    /// Example: "cv.Markdown" gives ext "markdown" and is read as UTF-8, while "cv" with no
    /// extension gives "" and is rejected before the file is touched.
    /// </summary>
    public static string DocumentText(string path)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (!SupportedExtensions.Contains(ext))
        {
            throw new ResumeLoadException(
                "Unsupported resume format. Export it as PDF or DOCX (Google Docs: File → Download).");
        }

        long length;
        try
        {
            // A missing file raises FileNotFoundException, which is an IOException, and an invalid
            // path raises ArgumentException; both report UnreadableMessage.
            length = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ResumeLoadException(UnreadableMessage);
        }

        // The cap is 10 * 1024 * 1024 = 10,485,760 bytes, and it is checked before any parsing, so
        // an oversized file is never loaded.
        if (length > 10 * 1024 * 1024)
        {
            throw new ResumeLoadException(
                "Resume file is larger than 10 MB; export a smaller file.");
        }

        string raw;
        try
        {
            // RTF is read as Latin1 so every byte becomes exactly one char and the ASCII control
            // words stay intact for RtfText; txt, md, markdown and text are decoded as UTF-8.
            raw = ext switch
            {
                "pdf" => PdfText(path),
                "docx" => DocxText(path),
                "rtf" => RtfText(File.ReadAllText(path, Encoding.Latin1)),
                _ => Encoding.UTF8.GetString(File.ReadAllBytes(path)),
            };
        }
        catch (ResumeLoadException)
        {
            // Parser messages such as "Could not read PDF." pass through unchanged instead of
            // being replaced by UnreadableMessage.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ResumeLoadException(UnreadableMessage);
        }

        // Example: "a\r\nb\rc" becomes "a\nb\nc"; CRLF is replaced first so it yields one newline,
        // not two.
        return raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>
    /// Extracts each page in content order and joins the pages with '\n'. IO and access errors are
    /// left out of the filter so they reach DocumentText and become UnreadableMessage; any other
    /// failure, such as a damaged file, becomes "Could not read PDF.".
    /// </summary>
    private static string PdfText(string path)
    {
        try
        {
            using var document = UglyToad.PdfPig.PdfDocument.Open(path);
            return string.Join(
                '\n',
                document.GetPages().Select(page =>
                    UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor
                        .GetText(page)));
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new ResumeLoadException("Could not read PDF.");
        }
    }

    /// <summary>
    /// A file that is not a ZIP archive raises InvalidDataException, and malformed XML or any DTD
    /// raises XmlException; both map to "Could not convert file.". The missing-entry exception
    /// thrown inside the try does not match the filter and passes out unchanged.
    /// </summary>
    internal static string DocxText(string path)
    {
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(path);
            var entry = archive.GetEntry("word/document.xml")
                ?? throw new ResumeLoadException("Could not convert file.");
            using var stream = entry.Open();
            return DocumentXmlText(stream);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
        {
            throw new ResumeLoadException("Could not convert file.");
        }
    }

    /// <summary>
    /// Walks the WordprocessingML stream and keeps only the character data of w:t elements, turning
    /// w:tab into a tab and w:br or w:cr into a newline. Elements in other namespaces are ignored.
    /// </summary>
    internal static string DocumentXmlText(Stream xml)
    {
        const string wordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var output = new System.Text.StringBuilder();
        using var reader = System.Xml.XmlReader.Create(
            xml,
            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null });
        // Makes each w:p after the first emit one newline before its content, so paragraphs "A"
        // and "B" become "A\nB" with no leading or trailing newline.
        var pendingBreak = false;
        // Set at the start of a non-empty w:t and cleared at its end tag; text nodes anywhere else
        // are dropped.
        var readingText = false;
        while (reader.Read())
        {
            // The text check runs before the element checks so that whitespace nodes inside a w:t
            // are kept as content.
            if (readingText && reader.NodeType is System.Xml.XmlNodeType.Text or System.Xml.XmlNodeType.CDATA or System.Xml.XmlNodeType.SignificantWhitespace or System.Xml.XmlNodeType.Whitespace)
            {
                output.Append(reader.Value);
                continue;
            }

            if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.NamespaceURI == wordNamespace && reader.LocalName == "t")
            {
                readingText = false;
                continue;
            }

            if (reader.NodeType != System.Xml.XmlNodeType.Element || reader.NamespaceURI != wordNamespace)
            {
                continue;
            }

            switch (reader.LocalName)
            {
                case "p":
                    if (pendingBreak)
                    {
                        output.Append('\n');
                    }

                    pendingBreak = true;
                    break;
                case "t":
                    // An empty <w:t/> produces no end tag, so setting the flag there would capture
                    // all text that follows it.
                    readingText = !reader.IsEmptyElement;
                    break;
                case "tab":
                    output.Append('\t');
                    break;
                case "br":
                case "cr":
                    output.Append('\n');
                    break;
            }
        }

        return output.ToString();
    }

    internal static string RtfText(string rtf)
    {
        var output = new System.Text.StringBuilder();
        // Holds the skipping state of each enclosing group, so '}' restores it and a skipped
        // destination ends with its group; an unmatched '}' resets skipping to false.
        var skips = new Stack<bool>();
        var skipping = false;
        var ucSkip = 1;
        var pendingSkip = 0;
        var encoding = CodePagesEncoding();

        for (var i = 0; i < rtf.Length; i++)
        {
            var current = rtf[i];
            if (current == '{')
            {
                skips.Push(skipping);
                continue;
            }
            if (current == '}')
            {
                skipping = skips.Count > 0 && skips.Pop();
                continue;
            }
            if (current != '\\')
            {
                // Raw newlines in RTF source are only formatting and produce no output; breaks
                // come from \par, \line and similar words.
                if (current != '\n' && current != '\r')
                {
                    if (pendingSkip > 0)
                    {
                        pendingSkip--;
                    }
                    else if (!skipping)
                    {
                        output.Append(current);
                    }
                }
                continue;
            }

            if (i + 1 >= rtf.Length)
            {
                break;
            }

            var marker = rtf[i + 1];
            if (marker == '\\' || marker == '{' || marker == '}')
            {
                if (!skipping)
                {
                    output.Append(marker);
                }
                i++;
                continue;
            }

            // \* marks an ignorable destination; skipping stays on until the enclosing group
            // closes.
            if (marker == '*')
            {
                skipping = true;
                i++;
                continue;
            }

            // Reads two hex digits as one byte and decodes it with code page 1252 or Latin1, then
            // steps past both digits; "\'e9" parses to value 233 (0xE9).
            if (marker == '\'')
            {
                if (i + 3 < rtf.Length && int.TryParse(
                    rtf.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    if (pendingSkip > 0)
                    {
                        pendingSkip--;
                    }
                    else if (!skipping)
                    {
                        output.Append(encoding.GetString([(byte)value]));
                    }
                }
                i += 3;
                continue;
            }

            if (marker == '~')
            {
                if (!skipping)
                {
                    output.Append('\u00A0');
                }
                i++;
                continue;
            }

            if (marker == '\n' || marker == '\r')
            {
                if (!skipping)
                {
                    output.Append('\n');
                }
                i++;
                continue;
            }

            // Letters form the control word, an optional '-' or digit run forms its parameter, and
            // one trailing space is a consumed delimiter. Example: "\fs24 Hi" gives word "fs" and
            // parameter "24", and i lands on the space, so the next pass starts at 'H'.
            var start = i + 1;
            var end = start;
            while (end < rtf.Length && char.IsAsciiLetter(rtf[end]))
            {
                end++;
            }

            var word = rtf[start..end];
            var parameterEnd = end;
            if (parameterEnd < rtf.Length &&
                (rtf[parameterEnd] == '-' || char.IsAsciiDigit(rtf[parameterEnd])))
            {
                parameterEnd++;
                while (parameterEnd < rtf.Length && char.IsAsciiDigit(rtf[parameterEnd]))
                {
                    parameterEnd++;
                }
            }
            var parameter = rtf[end..parameterEnd];
            if (parameterEnd < rtf.Length && rtf[parameterEnd] == ' ')
            {
                parameterEnd++;
            }
            i = parameterEnd - 1;
            // An empty word means a control symbol not handled above: a '-' or digit was consumed
            // as a parameter, otherwise the loop resumes on that character and emits it as text.
            if (word.Length == 0)
            {
                continue;
            }

            switch (word)
            {
                // These name destinations and tables whose text is not document content; the flag
                // stays set until the group's closing brace.
                case "fonttbl" or "rsidtbl" or "filetbl" or "fldinst" or "colortbl" or "xmlnstbl" or "stylesheet" or "info" or "pict" or "header" or "footer" or "revtbl" or "object" or "listtable" or "generator" or "themedata" or "datastore" or "listoverridetable" or "colorschememapping" or "latentstyles":
                    skipping = true;
                    break;
                case "page" or "line" or "sect" or "par":
                    if (!skipping)
                    {
                        output.Append('\n');
                    }

                    break;
                case "tab":
                    if (!skipping)
                    {
                        output.Append('\t');
                    }

                    break;
                case "uc":
                    if (int.TryParse(parameter, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var count))
                    {
                        ucSkip = count;
                    }

                    break;
                case "u":
                    if (int.TryParse(parameter, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var codepoint))
                    {
                        if (!skipping)
                        {
                            output.Append((char)(codepoint < 0 ? codepoint + 65536 : codepoint));
                        }

                        pendingSkip = ucSkip;
                    }

                    break;
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Gets code page 1252 from the code-pages provider and uses Latin1 when the provider returns
    /// null or rejects the request.
    /// </summary>
    private static Encoding CodePagesEncoding()
    {
        try
        {
            return System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return Encoding.Latin1;
        }
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 (64 characters), or null when the file is missing, over 10
    /// MB or unreadable, instead of throwing for IO or access errors.
    /// </summary>
    public static string? Sha256OfFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 10 * 1024 * 1024)
            {
                return null;
            }

            using var stream = File.OpenRead(path);
            return Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Formats the last write time as UTC with whole seconds and a literal Z suffix; IO or access
    /// errors yield null.
    /// </summary>
    private static string? MTime(string path)
    {
        try
        {
            var value = File.GetLastWriteTimeUtc(path).ToUniversalTime();
            return value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
