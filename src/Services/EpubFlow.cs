/*
 * Turns an EPUB archive into a WPF FlowDocument that keeps the book's text formatting and
 * pictures. Build opens the ZIP, reads the package through EpubPackage, adds an optional cover and
 * a title/author heading, and then processes each chapter in spine order. Each chapter's body
 * element goes to Walk, which decides node by node whether content becomes its own block or joins
 * a running paragraph. Inline formatting is handled by AddInlines and AddInline, which call each
 * other recursively. The open archive and the chapter's path are passed down every call so that
 * image sources resolve against the folder of the chapter that uses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace NiceExplorer.Services
{
    /// <summary>
    /// Converte un EPUB (ZIP con XHTML + immagini) in un <see cref="FlowDocument"/>, con formattazione
    /// diversa per titoli, corsivi, grassetti, sottolineati, elenchi, citazioni, tabelle e <b>immagini nel testo</b>.
    /// Si sfogliano i capitoli nell'ordine dello spine, si tiene il formato (H1-H6, em/strong/u, pre, li,
    /// blockquote, tr) e si inseriscono le immagini come blocchi centrati o via InlineUIContainer.
    /// </summary>
    public static class EpubFlow
    {
        /// <summary>
        /// Pictures wider than this are decoded at this pixel width to limit memory; a
        /// 2000-pixel-wide picture is decoded 900 pixels wide.
        /// </summary>
        private const int MaxImageWidth = 900;
        /// <summary>
        /// Element names, matched without regard to case, that Walk treats as block-level; Walk
        /// also uses the set to spot inline elements that contain blocks.
        /// </summary>
        private static readonly HashSet<string> BlockNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "blockquote", "pre", "hr", "table", "tr",
              "section", "article", "figure", "figcaption", "body", "aside", "header", "footer", "nav", "dl", "dt", "dd" };

        /// <summary>
        /// Throws InvalidDataException when no chapter yields any block; errors from opening the
        /// archive or package are not caught. The dim brush is used only for the author line.
        /// </summary>
        public static FlowDocument Build(string path, Brush foreground, Brush background, Brush dim)
        {
            // The archive is disposed when Build returns, which works because every picture is
            // fully decoded and frozen in Image before that.
            using var zip = ZipFile.OpenRead(path);

            var pkg = EpubPackage.Open(zip);
            var opfDoc = pkg.Opf;
            string baseDir = pkg.BaseDir;
            var manifest = pkg.Manifest;
            var spine = pkg.Spine;

            var doc = new FlowDocument
            {
                FontFamily = new FontFamily("Georgia, Cambria, Segoe UI"),
                FontSize = 17d,
                LineHeight = 26d,
                TextAlignment = TextAlignment.Justify,
                PagePadding = new Thickness(56, 40, 56, 40),
                ColumnWidth = 520d,
                Foreground = foreground,
                Background = background,
                IsOptimalParagraphEnabled = false
            };

            // Copertina + titolo/autore come testata.
            string? title = opfDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "title")?.Value;
            string? author = opfDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "creator")?.Value;
            // The cover is found through a meta element named "cover" whose content attribute is a
            // manifest id.
            var coverId = opfDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "meta" && (string?)e.Attribute("name") == "cover")?.Attribute("content")?.Value;
            if (coverId != null && manifest.TryGetValue(coverId, out var coverItem))
            {
                var cover = Image(zip, EpubPackage.ResolveEntry(baseDir, coverItem.Attribute("href")!.Value), 640);
                // The cover is added only when the first spine chapter contains no img or image
                // tag, so that a cover-page chapter does not show the picture twice. If the spine
                // is empty or its first id is not in the manifest, the text tested is "" and the
                // cover is added.
                if (cover != null && !Regex.IsMatch((spine.FirstOrDefault() is { } s0 && manifest.TryGetValue(s0, out var c0)
                    ? EpubPackage.ReadText(zip, EpubPackage.ResolveEntry(baseDir, c0.Attribute("href")!.Value)) : ""), "<img|<image", RegexOptions.IgnoreCase))
                    doc.Blocks.Add(new BlockUIContainer(cover) { TextAlignment = TextAlignment.Center });
            }
            if (!string.IsNullOrWhiteSpace(title))
            {
                // BreakPageBefore is true only when a cover block precedes the title, so the title
                // starts on its own page.
                doc.Blocks.Add(new Paragraph(new Run(title!.Trim())) { FontSize = 30d, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 60, 0, 10), BreakPageBefore = doc.Blocks.Count > 0 });
                if (!string.IsNullOrWhiteSpace(author))
                    doc.Blocks.Add(new Paragraph(new Run(author!.Trim())) { FontSize = 18d, Foreground = dim, TextAlignment = TextAlignment.Center });
            }

            foreach (var idref in spine)
            {
                // Spine ids that are missing from the manifest are skipped silently.
                if (!manifest.TryGetValue(idref, out var item)) continue;
                var chapterPath = EpubPackage.ResolveEntry(baseDir, item.Attribute("href")!.Value);
                var body = EpubPackage.ReadText(zip, chapterPath);
                if (body.Length == 0) continue;

                // The block count before the chapter lets the loop find the first block this
                // chapter adds.
                int before = doc.Blocks.Count;
                try
                {
                    // Entities not defined in XML (&nbsp; and the like) make Parse throw, which
                    // sends the chapter to the plain-text fallback.
                    var xml = XDocument.Parse(body, LoadOptions.None);
                    var root = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
                    // A chapter without a body element adds nothing and therefore gets no page
                    // break. Walk starts at list depth 0.
                    if (root != null) Walk(root, doc.Blocks, zip, chapterPath, foreground, 0);
                }
                catch
                {
                    // XHTML non valido: ripiega sul testo semplice.
                    foreach (var line in EbookReader.HtmlToText(body).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        doc.Blocks.Add(new Paragraph(new Run(line)));
                }
                // A chapter that added no blocks gets no page break, so empty spine items do not
                // create blank pages.
                if (doc.Blocks.Count > before)
                    doc.Blocks.ElementAt(before).BreakPageBefore = true;  // Capitolo nuovo: nuova pagina.
            }

            if (doc.Blocks.Count == 0) throw new InvalidDataException("Il libro non contiene testo leggibile.");
            return doc;
        }

        // ---- Percorsi -------------------------------------------------------------------

        private static Image? Image(ZipArchive zip, string name, int maxHeight = 640)
        {
            try
            {
                // An exact lookup is tried first, then a case-insensitive scan, for hrefs whose
                // case differs from the entry name.
                var ent = zip.GetEntry(name) ?? zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
                if (ent == null) return null;
                using var s = ent.Open();
                // The entry is copied into a MemoryStream because it is read twice, once to
                // measure it and once to decode it, and a ZIP entry stream cannot be rewound.
                var ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0;
                // Misura senza decodificare tutto: BitmapDecoder legge solo l'header.
                int w = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0].PixelWidth;
                // The stream is rewound because the measuring decoder has already read from it.
                ms.Position = 0;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the picture during EndInit, so the bitmap no longer needs the
                // stream or the archive. Freeze makes it immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                // Only the width is set, so WPF scales the height to keep the aspect ratio.
                if (w > MaxImageWidth) bi.DecodePixelWidth = MaxImageWidth;
                bi.EndInit(); bi.Freeze();
                // DownOnly stretching never enlarges small pictures; they are only shrunk to fit
                // the 640-wide limit and maxHeight.
                return new Image { Source = bi, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, MaxHeight = maxHeight, MaxWidth = 640d, Margin = new Thickness(0, 6, 0, 6) };
            }
            catch { return null; } // Immagine rotta non deve impedire il resto.
        }

        /// <summary>
        /// Every run of whitespace becomes one space, so "a \n\t b" becomes "a b". Single edge
        /// spaces are kept so that words stay apart across inline boundaries.
        /// </summary>
        private static string Collapse(string s) => Regex.Replace(s, @"\s+", " ");

        // ---- EPUB -> FlowDocument -------------------------------------------------------

        private static void Walk(XElement parent, BlockCollection blocks, ZipArchive zip, string chapterPath, Brush fg, int depth)
        {
            // cur gathers inline content that lies between blocks. Flush adds it only if it holds
            // something and then clears it, before every block and once at the end.
            Paragraph? cur = null;
            void Flush()
            {
                if (cur != null && cur.Inlines.Count > 0) blocks.Add(cur);
                cur = null;
            }

            foreach (var node in parent.Nodes())
            {
                if (node is XText t)
                {
                    string txt = Collapse(t.Value);
                    // Whitespace-only text between blocks is skipped, but inside a running
                    // paragraph it stays as one separating space. The first run of a paragraph is
                    // trimmed at the start.
                    if (txt.Trim().Length == 0 && cur == null) continue;
                    (cur ??= new Paragraph()).Inlines.Add(new Run(cur.Inlines.Count == 0 ? txt.TrimStart() : txt));
                    continue;
                }
                if (node is not XElement e) continue;
                string name = e.Name.LocalName.ToLowerInvariant();
                if (name is "script" or "style" or "head" or "title") continue;

                if (name is "img" or "image" or "svg")
                {
                    Flush();
                    // For svg, only its nested image elements are rendered and any other SVG
                    // content is dropped. For img and image, the element itself is used.
                    foreach (var im in name == "svg" ? e.Descendants().Where(d => d.Name.LocalName == "image") : new[] { e })
                    {
                        // img elements use src. Any attribute whose local name is href is also
                        // accepted, which covers a namespaced href on SVG image elements.
                        string? src = (string?)im.Attribute("src") ?? im.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
                        if (src == null) continue;
                        // For example, "OEBPS/Text/ch1.xhtml" gives the folder "OEBPS/Text", and a
                        // path without a slash gives "".
                        string dir = chapterPath.Contains('/') ? chapterPath[..chapterPath.LastIndexOf('/')] : "";
                        var img = Image(zip, EpubPackage.ResolveEntry(dir, src));
                        // Block pictures use the default 640 maximum height and are centered.
                        if (img != null) blocks.Add(new BlockUIContainer(img) { TextAlignment = TextAlignment.Center });
                    }
                    continue;
                }

                // A br starts a paragraph if none is open, so a leading line break is kept.
                if (name == "br") { (cur ??= new Paragraph()).Inlines.Add(new LineBreak()); continue; }
                // A horizontal rule is drawn as an empty paragraph with only a bottom border.
                if (name == "hr") { Flush(); blocks.Add(new Paragraph { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 10, 0, 10) }); continue; }

                bool block = BlockNames.Contains(name);
                // An inline element such as span or a that contains blocks or pictures is walked
                // as a container, so its blocks are not squeezed into one inline span.
                bool nested = !block && e.Descendants().Any(d => BlockNames.Contains(d.Name.LocalName.ToLowerInvariant()) || d.Name.LocalName is "img" or "image");

                if (block)
                {
                    Flush();
                    switch (name)
                    {
                        case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                        {
                            // The digit gives the level: "h3" is level 3, which maps to size 21.
                            // Index 0 of the size table is never used.
                            int lvl = name[1] - '0';
                            // KeepWithNext keeps a heading on the same page as the block that
                            // follows it.
                            var p = new Paragraph { FontWeight = FontWeights.Bold, FontSize = new[] { 0, 28, 24, 21, 19, 17, 16 }[lvl], TextAlignment = TextAlignment.Left,
                                                    Margin = new Thickness(0, 18, 0, 10), KeepWithNext = true };
                            AddInlines(e, p.Inlines, zip, chapterPath);
                            if (p.Inlines.Count > 0) blocks.Add(p);
                            continue;
                        }
                        case "pre":
                            // e.Value joins all descendant text with its whitespace untouched, so
                            // line breaks are kept and inner formatting is dropped.
                            blocks.Add(new Paragraph(new Run(e.Value)) { FontFamily = new FontFamily("Consolas"), FontSize = 14d, TextAlignment = TextAlignment.Left });
                            continue;
                        case "dt": case "dd": case "p": case "figcaption":
                        {
                            // A paragraph that contains a picture is walked as a container so the
                            // picture becomes a centered block. Its text goes into plain
                            // paragraphs without the 8-unit bottom margin.
                            if (e.Descendants().Any(d => d.Name.LocalName is "img" or "image"))
                            {
                                Walk(e, blocks, zip, chapterPath, fg, depth + 1);
                                continue;
                            }
                            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                            AddInlines(e, p.Inlines, zip, chapterPath);
                            if (p.Inlines.Count > 0) blocks.Add(p);
                            continue;
                        }
                        case "ul": case "ol":
                            // Lists only raise the depth. Ordered and unordered items both get the
                            // same bullet, and no numbers are generated.
                            Walk(e, blocks, zip, chapterPath, fg, depth + 1);
                            continue;
                        case "li":
                        {
                            // Walked from the body at depth 0, a top-level list's items arrive at
                            // depth 1 and get 24 + 16 = 40 units of indent, and a sublist's items
                            // get 56. An item is added even when it holds only the bullet.
                            var p = new Paragraph { Margin = new Thickness(24 + depth * 16, 0, 0, 4), TextAlignment = TextAlignment.Left };
                            p.Inlines.Add(new Run("•  "));
                            // Nested ul/ol are kept out of the item's paragraph and walked as
                            // deeper list levels after it.
                            foreach (var ln in e.Nodes())
                            {
                                // Text here is collapsed but not trimmed, so whitespace between
                                // inline children stays as one space.
                                if (ln is XText lt) { string ltxt = Collapse(lt.Value); if (ltxt.Length > 0) p.Inlines.Add(new Run(ltxt)); }
                                else if (ln is XElement le && le.Name.LocalName.ToLowerInvariant() is not ("ul" or "ol")) AddInline(le, p.Inlines, zip, chapterPath);
                            }
                            blocks.Add(p);
                            // Only direct child lists are walked after the item. Lists nested
                            // deeper inside inline children are dropped.
                            foreach (var sub in e.Elements().Where(s => s.Name.LocalName.ToLowerInvariant() is "ul" or "ol"))
                                Walk(sub, blocks, zip, chapterPath, fg, depth + 1);
                            continue;
                        }
                        case "blockquote":
                        {
                            // The italic style and left indent are set on the Section, so every
                            // block walked into it inherits them.
                            var b = new Section { Margin = new Thickness(28, 4, 0, 4), FontStyle = FontStyles.Italic };
                            Walk(e, b.Blocks, zip, chapterPath, fg, depth + 1);
                            if (b.Blocks.Count > 0) blocks.Add(b);
                            continue;
                        }
                        case "tr":
                        {
                            // Each direct child cell is flattened to text and empty cells are
                            // dropped, so a row can have fewer columns than its neighbours. Table
                            // and tbody reach this case through the default branch.
                            var cells = e.Elements().Select(c => Collapse(c.Value).Trim()).Where(c => c.Length > 0);
                            var row = new Paragraph(new Run(string.Join("   |   ", cells))) { TextAlignment = TextAlignment.Left };
                            if (row.Inlines.Count > 0) blocks.Add(row);
                            continue;
                        }
                        default:
                            // Containers such as div, section, table and figure are walked at the
                            // same depth, so they add no indentation.
                            Walk(e, blocks, zip, chapterPath, fg, depth);
                            continue;
                    }
                }

                // The open paragraph is flushed first so that text before the container comes
                // before the container's blocks.
                if (nested)
                {
                    Flush();
                    Walk(e, blocks, zip, chapterPath, fg, depth + 1);
                }
                else
                {
                    // A plain inline element is added to the running paragraph, which is created
                    // if needed.
                    if (cur == null) cur = new Paragraph();
                    AddInline(e, cur.Inlines, zip, chapterPath);
                }
            }

            // Commits any inline content left after the last block.
            Flush();
        }

        /// <summary>
        /// Text is collapsed, and the first run of the collection is trimmed at the start. Together
        /// with AddInline this builds nested spans: &lt;em&gt;a &lt;b&gt;b&lt;/b&gt;&lt;/em&gt;
        /// becomes an Italic holding "a " and a Bold holding "b".
        /// </summary>
        private static void AddInlines(XElement e, InlineCollection into, ZipArchive zip, string chapterPath)
        {
            foreach (var node in e.Nodes())
            {
                if (node is XText t)
                {
                    string txt = Collapse(t.Value);
                    if (txt.Length > 0) into.Add(new Run(into.Count == 0 ? txt.TrimStart() : txt));
                    continue;
                }
                if (node is XElement el) AddInline(el, into, zip, chapterPath);
            }
        }

        private static void AddInline(XElement e, InlineCollection into, ZipArchive zip, string chapterPath)
        {
            string name = e.Name.LocalName.ToLowerInvariant();
            if (name is "script" or "style") return;
            if (name == "br") { into.Add(new LineBreak()); return; }
            if (name is "img" or "image")
            {
                // Inline pictures are capped at a height of 200 so they sit within a line of text.
                string? src = (string?)e.Attribute("src") ?? e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
                if (src != null)
                {
                    string dir = chapterPath.Contains('/') ? chapterPath[..chapterPath.LastIndexOf('/')] : "";
                    var im = Image(zip, EpubPackage.ResolveEntry(dir, src), 200);
                    if (im != null) into.Add(new InlineUIContainer(im));
                }
                return;
            }
            // Unknown elements such as span or a become a plain Span, so their children keep their
            // own formatting.
            Span span = name switch
            {
                "em" or "i" or "cite" or "dfn"  => new Italic(),
                "strong" or "b"                  => new Bold(),
                "u" or "ins"                      => new Underline(),
                "sup"                             => new Span { BaselineAlignment = BaselineAlignment.Superscript, FontSize = 12d },
                "sub"                             => new Span { BaselineAlignment = BaselineAlignment.Subscript, FontSize = 12d },
                "small"                           => new Span { FontSize = 14d },
                "tt" or "code" or "kbd"          => new Span { FontFamily = new FontFamily("Consolas") },
                _                                 => new Span()
            };
            AddInlines(e, span.Inlines, zip, chapterPath);
            // Spans that produced no inlines are left out.
            if (span.Inlines.Count > 0) into.Add(span);
        }
    }
}
