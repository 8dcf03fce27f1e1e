using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Alrolio.NetworkMonitor.Capture;

/// <summary>
/// Extract text from a file at rest and scan via the shared DLP engine for the
/// Files-tab "Scan" action, so parity with macOS FileScan (which extracts PDFs
/// natively via PDFKit) holds where it's cheap and the verdict is honest where
/// it isn't.
///
/// Supported (text or native zip-archive XML):
///   txt, md, markdown, csv, tsv, log, json, yaml, html/htm/xml/rtf (tags stripped), docx, xlsx, pptx, odt
///
/// Noted as a gap, not faked:
///   pdf (no in-box extractor — mac scans PDFs via PDFKit, Windows has no
///        equivalent managed lib; parity gap until an extractor lands),
///   doc/xls/ppt (legacy binary), images (OCR on Windows — Windows.Media.OCR
///        exists but isn't wired), archives (no in-memory unzip of unknown inner
///        formats), secrets (fixed known prefixes only, matching Dlp.Detect).
/// </summary>
internal static class FileScan
{
    /// <summary>Max chars fed to DLP per file, matching the macOS FileScanner cap.</summary>
    private const int MaxScanChars = 1_000_000;

    private static readonly HashSet<string> TextLike = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "md", "markdown", "csv", "tsv", "log", "json", "yaml", "yml",
        "xml", "html", "htm", "rtf", "tex", "srt", "vtt",
    };
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "gif", "webp", "heic", "bmp", "tiff",
    };

    internal enum VerdictKind { Clean, Flagged, Unscannable }

    internal sealed record Result(
        VerdictKind Verdict, string[] Types, string Reason, int BytesScanned, string Extractor);

    /// <summary>Shared entry — <paramref name="types"/> is the content-protection
    /// selection (CoreIntent.DlpScanTypes intersect at call site if needed; here we
    /// pass what's selected so the service applies its Allow list instead).</summary>
    internal static Result Scan(string path, ISet<string> types)
    {
        // Comparisons below rely on this lowercased, dot-free extension. A file with no extension
        // gives "", which falls through to the unsupported branch.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

        if (ext == "pdf")
            return new Result(VerdictKind.Unscannable, Array.Empty<string>(),
                "PDF text extraction not yet available on Windows (macOS scans via PDFKit)", 0, "none");

        if (TextLike.Contains(ext))
        {
            string? text = ReadText(path);
            if (text == null)
                return new Result(VerdictKind.Unscannable, Array.Empty<string>(), "file could not be decoded as text", 0, "text");

            // Strip markup so DLP sees prose, not tag soup (matches macOS).
            bool tagStripped = ext is "html" or "htm" or "xml" or "rtf";
            if (tagStripped) text = StripMarkup(text, ext);
            return Finish(text, tagStripped ? "tag-strip" : "text", types);
        }

        if (ext is "docx" or "xlsx" or "pptx" or "odt")
        {
            string? text = ExtractZipXml(path, ext);
            // Whitespace-only output counts the same as a failed extraction. An empty document is
            // therefore reported as unscannable, not clean.
            if (!string.IsNullOrWhiteSpace(text))
                return Finish(text, "ziparchive", types);
            return new Result(VerdictKind.Unscannable, Array.Empty<string>(),
                $"could not extract text from {ext} (encrypted, corrupt, or empty)", 0, "ziparchive");
        }

        if (ext is "doc" or "xls" or "ppt")
            return new Result(VerdictKind.Unscannable, Array.Empty<string>(),
                $"legacy {ext} format not extractable natively", 0, "none");

        if (Images.Contains(ext))
            return new Result(VerdictKind.Unscannable, Array.Empty<string>(),
                "image content not yet scanned (OCR pending)", 0, "none");

        return new Result(VerdictKind.Unscannable, Array.Empty<string>(),
            $"unsupported file type: {(ext.Length == 0 ? "(none)" : ext)}", 0, "none");
    }

    /// <summary>
    /// Caps the text at MaxScanChars before detection. Any hit in the first slice is a real
    /// finding, so Flagged wins even when the file is over the cap. Example: 1,500,000 chars are
    /// scanned as 1,000,000, and BytesScanned reports 1,000,000.
    /// </summary>
    private static Result Finish(string raw, string extractor, ISet<string> types)
    {
        bool overCap = raw.Length > MaxScanChars;
        var slice = overCap ? raw[..MaxScanChars] : raw;
        var hits = Dlp.Detect(slice, types);
        if (hits.Count > 0)
            return new Result(VerdictKind.Flagged,
                hits.OrderBy(t => t, StringComparer.Ordinal).ToArray(),
                "", slice.Length, extractor);

        // Over-cap unflagged content still gets surfaced as unscannable: the tail
        // was never examined, so a clean verdict would be a lie.
        if (overCap)
            return new Result(VerdictKind.Unscannable, Array.Empty<string>(),
                $"file exceeds {MaxScanChars}-char scan cap; tail unverified", slice.Length, extractor);

        return new Result(VerdictKind.Clean, Array.Empty<string>(), "", slice.Length, extractor);
    }

    private static string? ReadText(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // Try strict UTF-8 first, fall back to Latin-1 for non-UTF-8 logs — the
            // same "always-decodable" trick macOS LogScan uses for lossless content
            // surfacing.
            try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
            catch { return Encoding.Latin1.GetString(bytes); }
        }
        catch { return null; }
    }

    private static string StripMarkup(string text, string ext)
    {
        if (ext == "rtf")
            // Crude RTF control-word strip — keeps prose, enough for DLP which
            // primarily targets distinct known prefixes.
            return Regex.Replace(text, @"\\[a-z]+-?\d*\s?|[{}]", "", RegexOptions.IgnoreCase);
        // HTML/XML: tags drop, common entities decode.
        return Regex.Replace(text, @"<[^>]*>", "")
                    .Replace("&lt;", "<").Replace("&gt;", ">")
                    .Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&nbsp;", " ").Replace("&amp;", "&");
    }

    /// <summary>Parse OOXML/ODF zip entries per format and concatenate the text nodes.
    /// Stops reading further entries once <see cref="MaxScanChars"/> is reached,
    /// so a large document can't grow an unbounded StringBuilder here.</summary>
    private static string? ExtractZipXml(string path, string ext)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Each format lists only the parts that hold user-visible text. For example, docx
            // reads headers and footers by prefix, since Word numbers them header1.xml,
            // header2.xml and so on.
            IEnumerable<ZipArchiveEntry> entries = ext switch
            {
                "docx" => zip.Entries.Where(e =>
                    e.FullName == "word/document.xml" ||
                    e.FullName.StartsWith("word/header") ||
                    e.FullName.StartsWith("word/footer") ||
                    e.FullName == "word/comments.xml"),
                "xlsx" => zip.Entries.Where(e =>
                    e.FullName == "xl/sharedStrings.xml" ||
                    (e.FullName.StartsWith("xl/worksheets/") && e.FullName.EndsWith(".xml"))),
                "pptx" => zip.Entries.Where(e =>
                    (e.FullName.StartsWith("ppt/slides/") ||
                     e.FullName.StartsWith("ppt/notesSlides/")) && e.FullName.EndsWith(".xml")),
                "odt" => zip.Entries.Where(e => e.FullName == "content.xml"),
                _ => Enumerable.Empty<ZipArchiveEntry>(),
            };

            var sb = new StringBuilder();
            foreach (var entry in entries)
            {
                // Checked only before each entry, so one large entry can push the builder past the
                // cap. Finish trims it afterwards.
                if (sb.Length >= MaxScanChars) break;
                using var stream = new StreamReader(entry.Open(), Encoding.UTF8);
                var xml = stream.ReadToEnd();
                // Paragraph/row/cell/shared-string breaks → newline keeps "DATA-001" at a
                // boundary so the `\b` anchoring in DLP works; tags then just drop.
                xml = Regex.Replace(xml, @"</w:p>|</text:p>|</a:p>|</row>|</c>|</si>", "\n");
                // Entry text is appended with no separator. Without the newline substitution
                // above, the last word of one part would run straight into the first word of the
                // next.
                sb.Append(Regex.Replace(xml, "<[^>]*>", ""));
            }

            // XML entities: the five predefined ones, "&amp;" last so its output isn't decoded again.
            return sb.ToString()
                .Replace("&lt;", "<").Replace("&gt;", ">")
                .Replace("&quot;", "\"").Replace("&#39;", "'").Replace("&amp;", "&");
        }
        catch { return null; }
    }
}
