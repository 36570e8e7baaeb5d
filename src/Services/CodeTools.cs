using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Esprima;

namespace NiceExplorer.Services;

/// <summary>
/// Mini-motore per i file di codice: riporta l'indentazione al giusto livello
/// (con i tag void di HTML tollerati) e controlla coppie di tag, parentesi,
/// stringhe, JSON e XML. Capisce PHP/HTML/CSS/JS/ColdFusion quanto basta
/// per seguire la struttura del file.
/// </summary>
public static class CodeTools
{
    private static readonly string[] CodeExtensions = {
        ".php", ".phtml", ".inc", ".html", ".htm", ".xhtml", ".shtml",
        ".js", ".mjs", ".cjs", ".jsx", ".ts", ".tsx",
        ".css", ".scss", ".less", ".cfm", ".cfc", ".cfml",
        ".xml", ".xsl", ".xslt", ".svg", ".json"
    };

    // Tag HTML "void": non si chiudono MAI. Restano fuori dalle coppie.
    private static readonly HashSet<string> Void = new(StringComparer.OrdinalIgnoreCase)
    { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta",
      "param", "source", "track", "wbr" };

    // Tag che la specifica lascia chiudere o omettere: niente avvisi
    // (li<li> o p prima di un titolo sono perfettamente validi in HTML).
    private static readonly HashSet<string> OptionalClose = new(StringComparer.OrdinalIgnoreCase)
    { "li", "p", "td", "th", "tr", "thead", "tbody", "tfoot", "option", "dt", "dd",
      "colgroup", "html", "head", "body" };

    // Tag ColdFusion che hanno davvero il tag di chiusura.
    private static readonly HashSet<string> CfBlock = new(StringComparer.OrdinalIgnoreCase)
    { "cfif", "cfloop", "cfoutput", "cfquery", "cfswitch", "cfcase", "cfdefaultcase",
      "cftry", "cfcatch", "cffinally", "cffunction", "cfcomponent", "cfinterface",
      "cfform", "cfmail", "cfsavecontent", "cfscript", "cftransaction", "cflock",
      "cfthread", "cfsilent", "cfstoredproc", "cfdocument", "cfreport", "cfgrid",
      "cfselect", "cftable", "cfmenu", "cftree", "cfzip", "cfimap", "cfpop", "cfftp",
      "cfhtmlhead", "cfajaxproxy", "cfchart", "cfdiv", "cfwindow", "cflayout", "cfpod",
      "cfsprydataset", "cftimer", "cftextarea", "cfxml" };

    public static bool IsCodeFile(string path) =>
        path != null && CodeExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    // -------------------------------------------------------- indentation

    /// <summary>Riporta il testo al giusto livello: un tab per ogni struttura aperta,
    /// uno in piu' per le righe che continuano un tag lasciato aperto. Le righe che
    /// iniziano con chiusure (")", "}", "&lt;/p&gt;") si allineano con quella che ha aperto.
    /// Le righe dentro a stringhe, heredoc, commenti e &lt;pre&gt; restano intatte.
    /// <paramref name="baseLevel"/> sposta tutto di quanti tab serve.</summary>
    public static string Reindent(string text, string ext, int baseLevel = 0)
    {
        // Line endings are turned into "\n" for scanning and restored at the end if the input had
        // any "\r\n".
        bool crlf = text.Contains("\r\n");
        string t = text.Replace("\r\n", "\n");
        var sc = new Scanner(t, ext.ToLowerInvariant());
        sc.Run();
        string[] lines = t.Split('\n');
        var sb = new StringBuilder();
        for (int j = 0; j < lines.Length; j++)
        {
            string line = lines[j];
            bool prot = j < sc.Prot.Count && sc.Prot[j];
            // Blank lines lose their whitespace; protected lines keep their leading text and lose
            // only trailing spaces.
            if (line.Trim().Length == 0) line = "";
            else if (!prot && j < sc.Levels.Count)
                line = new string('\t', Math.Max(0, baseLevel + sc.Levels[j])) + line.Trim();
            else
                line = line.TrimEnd(); // dentro a stringhe/heredoc/pre/commenti non si tocca
            sb.Append(line);
            if (j < lines.Length - 1) sb.Append('\n');
        }
        string result = sb.ToString();
        return crlf ? result.Replace("\n", "\r\n") : result;
    }

    private sealed class Frame
    {
        public string Kind = "";   // tag, {, (, [, case, alt
        public string Name = "";
        public int Line;           // indice 0-based
        public bool Switch;
    }

    // --------------------------------------------------- motore a scansione

    private sealed class Scanner
    {
        private readonly string t;
        private readonly int n;
        private readonly string ext;
        private readonly bool xml;
        private readonly bool scssLike, phpLike, cfLike;
        public readonly List<int> Levels = new();
        public readonly List<bool> Prot = new(); // riga percorsa da stringhe/heredoc/commenti/pre
        public readonly List<CodeIssue> Issues = new();
        public readonly List<(int First, string Text)> Scripts = new(); // JS incassato, una prima riga per blocco

        private int i, line;                 // line: indice 0-based della riga in corso
        private int startDepth, leadClosers; // strutture aperte all'inizio della riga / chiuse su di esse, a capo
        private bool leading = true;         // solo spazi e tag di CHIUSURA da inizio riga
        private bool contLine;                // la riga corrente continua un tag aperto sulla precedente
        private bool inTag;                   // dentro ai <...> di un tag: a capo la riga dopo e' una continuazione
        private bool inBlockComment, inHtmlComment, inString, inHeredoc;
        private int preDepth;                 // dentro a <pre>/<textarea>: non si tocca l'HTML
        private string mode;                  // html | php | js | css | cfs
        private string rawEnd;                // sotto-lingua incassata da cercare (</script, </cfscript)
        private string heredocLabel = "";
        private string returnMode = "html";
        private int scriptStartLine, scriptStartOffset = -1;
        private bool scriptCollect;           // js da analizzare (e da incassare in Scripts per altri rilievi)
        private readonly Dictionary<string, int> ids = new();
        private bool pendingSwitch;           // la prossima { e' di un switch: i case vivono li' e non chiudono nulla
        private bool altPending;              // if/elseif/foreach/for/while: serve il ':' (sintassi alternativa)
        private bool altSuppressPush;         // elseif si chiude da solo, ma apre ancora il suo blocco
        private bool altKwLeading;            // la keyword era a inizio riga quando ha aperto: da' il ritorno a capo
        private int altBaseParens;            // livello entro cui stanno condizione e :
        private char prevSig;                 // ultimo carattere significativo (per capire se "/" e' regex o divisione)
        private string prevWord = "";

        public Scanner(string text, string ext)
        {
            t = text;
            n = text.Length;
            this.ext = ext;
            xml = ext is ".xml" or ".xsl" or ".xslt" or ".svg";
            scssLike = ext is ".scss" or ".less";
            phpLike = ext is ".php" or ".phtml" or ".inc";
            cfLike = ext is ".cfm" or ".cfc" or ".cfml";
            // .cfc puo' essere sia un componente con tag (<cfcomponent>...) sia un
            // sorgente CFScript puro che parte direttamente con component { ... }
            mode = ext switch
            {
                ".js" or ".ts" or ".mjs" or ".cjs" or ".jsx" or ".tsx" or ".json" => "js",
                ".css" or ".scss" or ".less" => "css",
                ".cfc" when !t.TrimStart().StartsWith("<") => "cfs",
                _ => "html"
            };
        }

        private bool At(string s) => string.CompareOrdinal(t, i, s, 0, s.Length) == 0;
        private bool AtI(string s) => string.Compare(t, i, s, 0, s.Length, StringComparison.OrdinalIgnoreCase) == 0;

        private void Issue(CodeIssueKind k, string msg, int atLine) =>
            Issues.Add(new CodeIssue(atLine + 1, k, msg));

        private void Content() => leading = false; // da qui in poi la riga e' materiale, non solo chiusure

        /// <summary>Avanza registrando le righe attraversate (i capi riga spezzano stringhe e tag).</summary>
        private void Adv(int k = 1)
        {
            for (int step = 0; step < k && i < n; step++)
            {
                if (t[i] == '\n') EndLine();
                i++;
            }
        }

        /// <summary>Chiusura di una riga: il suo livello e' quello delle strutture aperte
        /// all'inizio, meno quelle chiuse in testa alla riga, piu' uno se la riga
        /// continua un tag.</summary>
        private void EndLine()
        {
            // A line's indent is the depth at its start minus the structures it closes before any
            // content, so "}" or "</div>" at the start of a line lines up with its opener; Max(0)
            // guards against closers that had nothing to close.
            int baseIndent = Math.Max(0, startDepth - leadClosers);
            if (contLine) baseIndent += 1;
            Levels.Add(baseIndent);
            line++;
            // The flag describes the state when the newline is reached, and so belongs to the line
            // that follows; Run adds the false entry for line 0 first so the indexes stay aligned.
            Prot.Add(inBlockComment || inHtmlComment || inString || inHeredoc || preDepth > 0);
            startDepth = st.Count;
            leadClosers = 0;
            leading = true;
            // inTag is still true while a tag's attributes run onto the next line, so that next
            // line gets one extra tab.
            contLine = inTag; // un tag che continua sulla riga dopo vale come continuazione anche li'
            // The heredoc ends when the next line begins with its label; the check runs right
            // after the newline so that closing line is not treated as protected.
            if (inHeredoc)
            {
                int s = i + 1;
                int e = t.IndexOf('\n', Math.Min(s, n));
                if (e < 0) e = n;
                string first = s <= n && s < n ? t.Substring(s, e - s).TrimStart() : "";
                if (first.StartsWith(heredocLabel, StringComparison.Ordinal)) inHeredoc = false;
            }
        }

        private readonly List<Frame> st = new();

        private void Push(string kind, string name) => st.Add(new Frame { Kind = kind, Name = name, Line = line });

        /// <summary>Gestisce la chiusura di un tag HTML: in modo "tollerante", perche'
        /// in HTML si possono chiudere piu' tag insieme (chiudendo un div si chiudono
        /// anche gli span/li rimasti aperti). Puo' scendere di PIU' strutture di una
        /// volta (l'HTML permesso li chiude via, ma in PHP/PHTML/CFML sono piu'
        /// probabilmente una parentesi o un tag lasciati aperti per errore).
        /// Ritorna quante strutture e' sceso.</summary>
        private int Pop(string kind, string name, string shown)
        {
            int idx = -1;
            for (int j = st.Count - 1; j >= 0; j--)
            {
                var f = st[j];
                if (f.Kind != kind) continue;
                if (kind != "tag" || string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) { idx = j; break; }
            }
            if (idx < 0)
            {
                Issue(CodeIssueKind.Error, $"chiusura inattesa {shown}: non c'e' niente da chiudere", line);
                leading = false;
                return 0;
            }
            // popped counts the match and every frame above it, all of which are removed; at the
            // start of a line they all count as leading closers, so one "</div>" can outdent
            // several levels.
            int popped = st.Count - idx;
            for (int j = st.Count - 1; j > idx; j--)
            {
                var f = st[j];
                // Unclosed tags in PHP/CFML are only warnings, since markup there is often split
                // across code branches; unclosed brackets are always errors.
                if (f.Kind == "tag" && !OptionalClose.Contains(f.Name))
                    Issue(phpLike || cfLike ? CodeIssueKind.Warning : CodeIssueKind.Error,
                          $"<{f.Name}> aperto alla riga {f.Line + 1} non e' chiuso prima di {shown}", line);
                else if (f.Kind is "{" or "(" or "[")
                    Issue(CodeIssueKind.Error,
                          $"'{f.Kind}' aperta alla riga {f.Line + 1} non e' chiusa prima di {shown}", line);
            }
            st.RemoveRange(idx, st.Count - idx);
            // Closers only reduce the indent while the line holds nothing but closers so far;
            // after the first content, closing no longer changes this line's level.
            if (leading) leadClosers += popped;
            leading = false;
            return popped;
        }

        private void ElseLike()
        {
            // else/cfelse at the start of a line outdents that line by one without removing a
            // frame, so it lines up with its if.
            if (leading) leadClosers++;
            leading = false;
        }

        // ------------------------------------------------------- passaggi

        public void Run()
        {
            // riga 0 e chiusura dell'ultima riga sono gestite dentro Adv/EndLine
            Prot.Add(false);
            while (i < n)
            {
                if (mode == "html") StepHtml();
                else StepCode();
            }
            EndLine();

            if (inBlockComment) Issue(CodeIssueKind.Error, "commento /* ... */ non chiuso", line);
            if (inHtmlComment) Issue(CodeIssueKind.Error, "commento HTML non chiuso", line);
            if (inString) Issue(CodeIssueKind.Error, "stringa non chiusa", line);

            foreach (var f in st)
            {
                if (f.Kind is "{" or "(" or "[")
                    Issue(CodeIssueKind.Error,
                          $"'{f.Kind}' aperta alla riga {f.Line + 1} non e' mai chiusa", f.Line);
                else if (f.Kind == "alt")
                    Issue(CodeIssueKind.Error,
                          $"blocco con ':' aperto alla riga {f.Line + 1} senza endif/endforeach/endwhile", f.Line);
                else if (f.Kind == "tag" && !OptionalClose.Contains(f.Name))
                    Issue(phpLike || cfLike ? CodeIssueKind.Warning : CodeIssueKind.Error,
                          $"<{f.Name}> aperto alla riga {f.Line + 1} non e' mai chiuso", f.Line);
            }
            Issues.Sort((a, b) => a.Line.CompareTo(b.Line));
        }

        private void StepHtml()
        {
            char c = t[i];
            if (c == '<')
            {
                if (At("<?"))
                {
                    if (AtI("<?xml")) { Content(); SkipUntil("?>"); return; }
                    EnterPhp();
                    return;
                }
                if (At("<!---")) { ReadHtmlComment("--->"); return; }
                if (At("<!--")) { ReadHtmlComment("-->"); return; }
                if (At("<![CDATA["))
                {
                    Content();
                    while (i < n && !At("]]>")) Adv(1);
                    Adv(3);
                    return;
                }
                if (At("<!")) { Content(); SkipUntil(">"); return; }
                if (At("</")) { CloseTag(); return; }
                if (i + 1 < n && char.IsLetter(t[i + 1])) { OpenTag(); return; }
            }
            if (!char.IsWhiteSpace(c)) Content();
            Adv(1);
        }

        private void SkipUntil(string mark)
        {
            while (i < n && !At(mark)) Adv(1);
            Adv(mark.Length);
        }

        private void ReadHtmlComment(string end)
        {
            Content();
            inHtmlComment = true;
            Adv(end == "--->" ? 5 : 4);
            while (i < n && !At(end)) Adv(1);
            Adv(end.Length);
            inHtmlComment = false;
        }

        private void EnterPhp()
        {
            returnMode = mode;
            mode = "php";
            Adv(2); // <?
            // Both the "<?php" and "<?=" openers are consumed, so "php" or "=" is not scanned as
            // code.
            if (AtI("php")) Adv(3);
            else if (i < n && t[i] == '=') Adv(1); // <?= su una riga sola
            prevSig = '\0';
            prevWord = "";
        }

        private void SkipPhpInline()
        {
            Adv(2);
            while (i < n && !At("?>")) Adv(1);
            Adv(2);
        }

        private void CloseTag()
        {
            Adv(2); // </
            int s = i;
            while (i < n && (char.IsLetterOrDigit(t[i]) || t[i] is '-' or '.' or ':' or '_')) i++;
            string name = t[s..i];
            while (i < n && t[i] != '>') Adv();
            Adv(); // >
            if (name.Length == 0) return;
            // A stray closing tag for a void element changes no depth, but it is still content, so
            // leading is cleared.
            if (!xml && Void.Contains(name)) { leading = false; return; } // tag void malamente chiuso: non riguarda i conteggi
            // preDepth is kept at zero or above so a spare </pre> does not make it negative.
            if (name.Equals("pre", StringComparison.OrdinalIgnoreCase) || name.Equals("textarea", StringComparison.OrdinalIgnoreCase))
                preDepth = Math.Max(0, preDepth - 1);
            // cf tags without a closing form are ignored here, matching OpenTag, which never
            // pushes them.
            if (name.StartsWith("cf", StringComparison.OrdinalIgnoreCase) && !CfBlock.Contains(name)) { leading = false; return; }
            Pop("tag", name, "</" + name + ">");
        }

        private void OpenTag()
        {
            bool startedLead = leading;
            Content();
            int at = i;
            int tagLine = line;
            Adv(); // <
            int s = i;
            while (i < n && (char.IsLetterOrDigit(t[i]) || t[i] is '-' or '.' or ':' or '_')) i++;
            string name = t[s..i];
            string lower = name.ToLowerInvariant();

            inTag = true; // fino al > di chiusura del tag le righe nuove sono continuazioni
            bool selfClose = false;
            bool closed = false;
            while (i < n)
            {
                char c = t[i];
                if (c is '"' or '\'')
                {
                    char q = c;
                    Adv();
                    while (i < n && t[i] != q)
                    {
                        // PHP inside a quoted attribute is skipped as a whole, so quotes or '>' in
                        // the PHP do not end the attribute.
                        if (At("<?")) SkipPhpInline(); else Adv();
                    }
                    Adv();
                    continue;
                }
                if (At("<?")) { SkipPhpInline(); continue; }
                if (c == '>')
                {
                    // The tag self-closes only when '/' sits right before its '>'; at guards
                    // against reading before the tag start.
                    selfClose = i > at && t[i - 1] == '/';
                    Adv();
                    closed = true;
                    break;
                }
                // A '<' before the closing '>' means the tag was never finished; it is reported
                // and nothing is pushed.
                if (c == '<') break; // tag malformato
                Adv();
            }
            inTag = false;
            if (!closed)
            {
                Issue(CodeIssueKind.Error, "il tag <" + name + "> iniziato qui non finisce con '>'", tagLine);
                return;
            }

            string whole = t[at..Math.Min(i, n)];
            // Duplicate ids are checked only in HTML; values containing quotes, angle brackets,
            // '?' or '#' are skipped, since they are likely produced by templates.
            var mId = Regex.Match(whole, "\\bid\\s*=\\s*[\"']([^\"'<>?#]+)[\"']", RegexOptions.IgnoreCase);
            if (mId.Success && !xml)
            {
                string id = mId.Groups[1].Value;
                if (ids.TryGetValue(id, out int prev))
                    Issue(CodeIssueKind.Warning, $"id \"{id}\" duplicato (gia' usato alla riga {prev + 1})", tagLine);
                else ids[id] = tagLine;
            }

            if (lower.StartsWith("cf"))
            {
                if (lower is "cfelse" or "cfelseif")
                {
                    // startedLead is saved before Content() clears leading, so cfelse at the start
                    // of a line still outdents.
                    if (startedLead) leadClosers++; // cfelse/cfelseif a inizio riga si allinea con cfif
                    return;
                }
                if (CfBlock.Contains(lower) && !selfClose)
                {
                    Push("tag", lower);
                    if (lower == "cfscript")
                    {
                        mode = "cfs";
                        rawEnd = "</cfscript";
                        scriptCollect = false;
                        prevSig = '\0';
                        prevWord = "";
                    }
                }
                return; // CFML "leggero" (<cfset> e <cfreturn>): nessuna pignoleria sui tag
            }

            if (!xml && Void.Contains(lower)) return;
            if (selfClose) return;
            Push("tag", name);

            if (lower == "script")
            {
                mode = "js";
                rawEnd = "</script";
                prevSig = '\0';
                prevWord = "";
                var ts = Regex.Match(whole, "\\btype\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase);
                // Only scripts with no type, an empty type, or a javascript/module type are
                // collected for the JS parser, and never one with src.
                scriptCollect = !ts.Success || ts.Groups[1].Value.Length == 0 ||
                    Regex.IsMatch(ts.Groups[1].Value, "javascript|module", RegexOptions.IgnoreCase);
                if (Regex.IsMatch(whole, "\\bsrc\\s*=", RegexOptions.IgnoreCase)) scriptCollect = false;
                scriptStartOffset = i;
                scriptStartLine = line;
            }
            else if (lower == "style")
            {
                mode = "css";
                rawEnd = "</style";
                prevSig = '\0';
            }
            else if (lower is "pre" or "textarea") preDepth++;
        }

        private void LeaveRaw()
        {
            if (mode == "js" && scriptCollect && scriptStartOffset >= 0)
                Scripts.Add((scriptStartLine + 1, t.Substring(scriptStartOffset, i - scriptStartOffset)));
            scriptCollect = false;
            scriptStartOffset = -1;
            rawEnd = null;
            mode = "html";
            // Pending switch or alternative-syntax state does not carry from one embedded block
            // into the HTML that follows.
            pendingSwitch = false;
            altPending = false;
        }

        private int ParenCount() => st.Count(f => f.Kind == "(");

        private void StepCode()
        {
            char c = t[i];
            bool php = mode == "php";

            if (php)
            {
                if (At("?>"))
                {
                    Adv(2);
                    mode = returnMode;
                    return;
                }
            }
            else if (At("<?")) { EnterPhp(); return; }
            else if (rawEnd != null && AtI(rawEnd)) { LeaveRaw(); return; }

            // In PHP a '#' starts a line comment unless it opens a "#[" attribute; in CSS only
            // SCSS/LESS accept '//'.
            bool lineComment = php ? At("//") || (c == '#' && !At("#[")) :
                               mode == "css" ? scssLike && At("//") : At("//");
            if (lineComment)
            {
                Content();
                while (i < n && t[i] != '\n' && (!php || !At("?>")) && (rawEnd == null || !AtI(rawEnd))) Adv();
                return;
            }
            if (At("/*"))
            {
                Content();
                inBlockComment = true;
                Adv(2);
                while (i < n && !At("*/")) Adv();
                Adv(2);
                inBlockComment = false;
                return;
            }
            if (c is '"' or '\'' || (c == '`' && !php && mode != "css"))
            {
                ReadString(c);
                prevSig = '"';
                prevWord = "";
                return;
            }
            if (php && At("<<<"))
            {
                ReadHeredoc();
                return;
            }
            if (c == '/' && (mode is "js" or "cfs") && RegexAllowed())
            {
                ReadRegex();
                prevSig = '/';
                prevWord = "";
                return;
            }

            switch (c)
            {
                case '{':
                    Content();
                    Push("{", "");
                    if (pendingSwitch) { st[^1].Switch = true; pendingSwitch = false; }
                    prevSig = c;
                    prevWord = "";
                    Adv();
                    return;
                case '}':
                    Pop("{", "", "'}'");
                    prevSig = c;
                    prevWord = "";
                    Adv();
                    return;
                case '(':
                    Content();
                    Push("(", "");
                    prevSig = c;
                    prevWord = "";
                    Adv();
                    return;
                case '[':
                    Content();
                    Push("[", "");
                    prevSig = c;
                    prevWord = "";
                    Adv();
                    return;
                case ')':
                    Pop("(", "", "')'");
                    prevSig = c;
                    prevWord = "";
                    Adv();
                    // "if (x):" e simili, quando la condizione si chiude
                    if (php && altPending && ParenCount() == altBaseParens)
                    {
                        altPending = false;
                        int k = i;
                        while (k < n && (t[k] == ' ' || t[k] == '\t')) k++;
                        // A single ':' after the condition's ')' starts PHP alternative syntax;
                        // '::' is a static access, not a block opener.
                        if (k < n && t[k] == ':' && !(k + 1 < n && t[k + 1] == ':'))
                        {
                            // elseif only marks its own line as one level back; the alt frame
                            // opened by the original if stays, so it is not pushed a second time.
                            if (altSuppressPush) { if (altKwLeading) leadClosers++; }
                            else Push("alt", "");
                        }
                        altSuppressPush = false;
                    }
                    return;
                case ']':
                    Pop("[", "", "']'");
                    prevSig = c;
                    prevWord = "";
                    Adv();
                    return;
                case ';':
                    pendingSwitch = false;
                    prevSig = c;
                    prevWord = "";
                    Content();
                    Adv();
                    return;
            }

            if (char.IsLetter(c) || c == '_' || (php && c == '$'))
            {
                int s = i;
                i++;
                while (i < n && (char.IsLetterOrDigit(t[i]) || t[i] is '_' or '$')) i++;
                string w = t[s..i];
                HandleWord(w, php);
                prevSig = 'a';
                prevWord = w;
                return;
            }

            if (!char.IsWhiteSpace(c))
            {
                Content();
                prevSig = c;
                prevWord = "";
            }
            Adv();
        }

        private void HandleWord(string w, bool php)
        {
            string lw = w.ToLowerInvariant();
            // case/default dentro a uno switch: sostituiscono il case precedente (non si accumula il rientro)
            if ((lw == "case" || (lw == "default" && NextIsColon())) && st.Count > 0)
            {
                var top = st[^1];
                // A new case replaces the previous case frame, so consecutive cases sit at one
                // level instead of piling up.
                if (top.Kind == "case") { Pop("case", "", "case"); Push("case", ""); } // case-con-statement dentro il case: sostituito
                else if (top.Kind == "{" && top.Switch) Push("case", "");
                Content();
                return;
            }
            if (lw == "switch") pendingSwitch = true;

            if (php)
            {
                if (lw == "else" && NextIsColon()) { ElseLike(); return; }
                if (lw is "endif" or "endforeach" or "endfor" or "endwhile" or "endswitch") { PopAlt(); return; }
                if (lw is "if" or "elseif" or "foreach" or "for" or "while" or "switch")
                {
                    altPending = true;
                    altBaseParens = ParenCount();
                    altKwLeading = leading;
                    altSuppressPush = lw == "elseif";
                }
            }
            Content();
        }

        private void PopAlt()
        {
            int idx = st.FindLastIndex(f => f.Kind == "alt");
            if (idx < 0)
            {
                Issue(CodeIssueKind.Error, "endif/endforeach/endwhile senza il blocco aperto con ':'", line);
                Content();
                return;
            }
            int popped = st.Count - idx;
            st.RemoveRange(idx, st.Count - idx);
            if (leading) leadClosers += popped;
            leading = false;
        }

        private bool NextIsColon()
        {
            int j = i;
            while (j < n && (t[j] == ' ' || t[j] == '\t')) j++;
            return j < n && t[j] == ':' && !(j + 1 < n && t[j + 1] == ':');
        }

        private void ReadString(char q)
        {
            Content();
            inString = true;
            Adv();
            while (i < n && t[i] != q)
            {
                if (t[i] == '\\' && i + 1 < n) { Adv(2); continue; }
                // Inside an embedded script or style, a quote left open at the end of a line ends
                // the string there, so a stray apostrophe in text does not swallow the rest of the
                // page; backtick templates and PHP strings may span lines.
                if (rawEnd != null && q != '`' && t[i] == '\n' && mode != "php")
                {
                    inString = false;
                    Issue(CodeIssueKind.Error, "stringa non chiusa a fine riga", line);
                    return; // l'apostrofo senza chiusura (it's) non rovina il resto
                }
                Adv();
            }
            Adv();
            inString = false;
        }

        private void ReadHeredoc()
        {
            Content();
            Adv(3);
            while (i < n && (t[i] == ' ' || t[i] == '\t')) Adv();
            if (i < n && (t[i] == '\'' || t[i] == '"')) Adv();
            int s = i;
            while (i < n && (char.IsLetterOrDigit(t[i]) || t[i] == '_')) i++;
            heredocLabel = t[s..i];
            // With no label this is not a heredoc, and no protected region is started.
            if (heredocLabel.Length == 0) return;
            while (i < n && t[i] != '\n') Adv();
            inHeredoc = true;
        }

        private bool RegexAllowed()
        {
            // Regex versus division: after nothing, an operator, an opening bracket or a keyword
            // like return, "/" starts a regex; after a name, number or closing bracket it divides.
            if (prevSig == '\0') return true;
            if (prevSig == 'a')
                return prevWord is "return" or "typeof" or "delete" or "case" or "void" or "else" or "in" or "of" or "do" or "throw" or "new";
            return "(,=:[!&|?{};+-*%<>~^".IndexOf(prevSig) >= 0;
        }

        private void ReadRegex()
        {
            Content();
            Adv();
            bool cls = false;
            // Regex literals cannot span lines, so the scan stops at the newline; '/' inside a
            // [...] class does not end the pattern.
            while (i < n && t[i] != '\n')
            {
                char ch = t[i];
                if (ch == '\\') { Adv(2); continue; }
                if (ch == '[') cls = true;
                else if (ch == ']') cls = false;
                else if (ch == '/' && !cls) break;
                Adv();
            }
            Adv();
            while (i < n && char.IsLetter(t[i])) i++;
        }
    }

    // --------------------------------------------- segnalazione degli errori

    /// <summary>Esito del controllo: i rilievi (da mostrare sul margine) e le note
    /// sui limiti del controllo (vanno nella barra di stato).</summary>
    public sealed record CheckResult(List<CodeIssue> Issues, List<string> Notes);

    /// <summary>Controlla il sorgente (riga iniziale in <paramref name="firstLine"/>,
    /// a cui si riportano i numeri di riga dei rilievi): guida alla struttura del file,
    /// ma esegue anche i controlli "seri" dove possibile: su JSON e XML i lettori di .NET;
    /// su JavaScript il parser Esprima (errori di sintassi: parentesi, virgole, operatori
    /// mancanti); su PHP, se presente sul computer, il vero "php -l"; sui CSS controlla
    /// le parentesi graffe, le stringhe e i commenti.
    /// <paramref name="fragment"/> indica che non è tutto il file, ma una parte: in quel
    /// caso parentesi e blocchi mai chiusi sono solo avvisi, e il PHP senza "&lt;?" viene
    /// controllato come codice PHP.</summary>
    public static async Task<CheckResult> CheckAsync(string text, string ext, int firstLine, bool fragment)
    {
        ext = ext.ToLowerInvariant();
        var issues = new List<CodeIssue>();
        var notes = new List<string>();
        string t = text.Replace("\r\n", "\n");
        int off = firstLine - 1;

        if (ext == ".json")
        {
            try
            {
                using var doc = JsonDocument.Parse(t, new JsonDocumentOptions
                { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
                notes.Add("JSON letto correttamente.");
            }
            catch (JsonException e)
            {
                // JsonException.LineNumber is 0-based, hence the + 1; a missing line number falls
                // back to the first line.
                issues.Add(new CodeIssue((int)(e.LineNumber ?? 0) + 1 + off, CodeIssueKind.Error,
                    "JSON non valido: " + e.Message.Split(" Path:")[0]));
            }
            return new CheckResult(issues, notes);
        }
        if (ext is ".xml" or ".xsl" or ".xslt" or ".svg")
        {
            try
            {
                // DTDs are ignored and no resolver is set, so checking never fetches external
                // entities.
                var set = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using var r = XmlReader.Create(new StringReader(t), set);
                while (r.Read()) { }
                notes.Add("XML ben formato.");
            }
            catch (XmlException e)
            {
                issues.Add(new CodeIssue(e.LineNumber + off, CodeIssueKind.Error, "XML non valido: " + e.Message));
            }
            return new CheckResult(issues, notes);
        }

        var sc = new Scanner(t, ext);
        sc.Run();
        foreach (var issue in sc.Issues)
            issues.Add(issue with { Line = issue.Line + off, Kind = fragment && issue.Kind == CodeIssueKind.Error && issue.Message.Contains("mai chius") ? CodeIssueKind.Warning : issue.Kind });
        notes.Add("Struttura controllata: tag, parentesi, stringhe e commenti.");

        // JavaScript: un file .js intero (o una selezione) e gli script incassati nell'HTML
        var js = new List<(int First, string Text)>();
        if (ext is ".js" or ".mjs" or ".cjs") js.Add((1, t));
        js.AddRange(sc.Scripts);
        int jsBlocks = 0;
        foreach (var (first, code) in js)
        {
            // PHP incassato nel codice (pagine dinamiche): sostituito da segnaposto
            // col numero di righe invariato, cosi' glifi inammissibili da JS ordinario
            // non producono falsi allarmi.
            string src = Regex.Replace(code, @"<\?(?:php|=)?[\s\S]*?\?>",
                m => "0" + new string('\n', m.Value.Count(ch => ch == '\n')));
            // ColdFusion #expr# interpolations inside scripts are replaced by a literal 0 so the
            // JS parser sees a valid expression; this only keeps line counts because the pattern
            // cannot span a newline.
            if (ext is ".cfm" or ".cfml") src = Regex.Replace(src, @"#[\w.\[\]'""()]+#", "0");
            if (src.Trim().Length == 0) continue;
            jsBlocks++;
            try
            {
                new JavaScriptParser().ParseScript(src);
            }
            catch (ParserException pe)
            {
                // A script that fails only because of import/export is retried as a module; if the
                // module parse also fails, its error replaces the first one.
                if (Regex.IsMatch(pe.Description ?? "", "import|export", RegexOptions.IgnoreCase))
                {
                    try { new JavaScriptParser().ParseModule(src); continue; }
                    catch (ParserException pe2) { pe = pe2; }
                }
                // pe.LineNumber is 1-based within the block, and first is the block's first line,
                // so an error on line 3 of a block starting at line 10 lands on line 12, then
                // shifts by off.
                issues.Add(new CodeIssue(first + Math.Max(0, pe.LineNumber - 1) + off,
                    CodeIssueKind.Error, "JavaScript: " + pe.Description));
            }
            catch { /* frammento non analizzabile come codice intero: nessun rilievo */ }
        }
        if (jsBlocks > 0) notes.Add($"JavaScript controllato con un analizzatore di sintassi ({jsBlocks} {(jsBlocks == 1 ? "blocco" : "blocchi")}).");

        // PHP: se l'interprete e' sulla macchina, si usa lui: e' l'unico parser seriamente completo.
        if (ext is ".php" or ".phtml" or ".inc")
        {
            var (phpIssues, phpNote) = await PhpLintAsync(t, fragment);
            foreach (var issue in phpIssues) issues.Add(issue with { Line = issue.Line + off });
            notes.Add(phpNote);
        }
        if (ext is ".css" or ".scss" or ".less")
            notes.Add("CSS: controllate solo le parentesi graffe, le stringhe e i commenti.");
        if (ext is ".cfm" or ".cfc" or ".cfml")
            notes.Add("ColdFusion: controllati i tag a blocco (cfif, cfloop, cfoutput...), le parentesi e gli script; la sintassi delle espressioni no.");
        if (fragment)
            notes.Add("E' un frammento: se non comprende blocchi interi, parentesi e tag lasciati aperti sono normali.");

        // Issues are sorted by line, and on the same line by kind.
        issues = issues.OrderBy(x => x.Line).ThenBy(x => x.Kind).ToList();
        return new CheckResult(issues, notes);
    }

    private static readonly string[] PhpExtra = {
        @"C:\xampp\php\php.exe", @"C:\php\php.exe",
        @"C:\wamp64\bin\php\php.exe", @"C:\laragon\bin\php\php.exe"
    };

    /// <summary>L'eseguibile PHP: nel PATH, nei percorsi tipici (WinGet, XAMPP, WAMP, Laragon).</summary>
    private static string? FindPhp()
    {
        // The PATH comes first; each candidate is checked in its own try, so a malformed entry is
        // skipped instead of ending the search.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string cand = Path.Combine(dir.Trim(), "php.exe");
                if (File.Exists(cand)) return cand;
            }
            catch { }
        }
        var extra = new List<string>();
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        try
        {
            string wg = Path.Combine(la, "Microsoft", "WinGet", "Packages");
            if (Directory.Exists(wg)) extra.AddRange(Directory.GetDirectories(wg, "PHP.PHP*").Select(d => Path.Combine(d, "php.exe")));
        }
        catch { }
        extra.AddRange(PhpExtra);
        try
        {
            foreach (string root in new[] { @"C:\wamp64\bin\php", @"C:\laragon\bin\php" })
                if (Directory.Exists(root)) extra.AddRange(Directory.GetDirectories(root).Select(d => Path.Combine(d, "php.exe")));
        }
        catch { }
        // Candidates are tried in order: WinGet packages, the fixed paths, then versioned
        // WAMP/Laragon folders.
        return extra.FirstOrDefault(File.Exists);
    }

    private static async Task<(List<CodeIssue> Issues, string Note)> PhpLintAsync(string src, bool fragment)
    {
        var res = new List<CodeIssue>();
        string? php = FindPhp();
        if (php == null)
            return (res, "PHP non e' installato su questo computer: la sintassi PHP non e' stata controllata (installando PHP il controllo parte da solo).");

        // Only a fragment with no "<?" at all is treated as bare PHP code; a fragment that already
        // contains "<?" is linted as written, so its leading HTML stays plain output.
        bool wrapped = fragment && !src.Contains("<?");
        string code = wrapped ? "<?php\n" + src : src;
        // A unique temp file per call, always deleted in finally, so concurrent checks do not
        // collide.
        string tmp = Path.Combine(Path.GetTempPath(), "nice_lint_" + Guid.NewGuid().ToString("N") + ".php");
        try
        {
            await File.WriteAllTextAsync(tmp, code, new UTF8Encoding(false));
            // -n ignores any php.ini so local settings cannot hide errors or block the run;
            // error_reporting=-1 reports everything.
            var psi = new System.Diagnostics.ProcessStartInfo(php, $"-n -d display_errors=1 -d error_reporting=-1 -l \"{tmp}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var outT = p.StandardOutput.ReadToEndAsync();
            var errT = p.StandardError.ReadToEndAsync();
            // The PHP linter gets 15 seconds; after that it is killed and no issues are reported.
            // Both output streams are read at the same time so a full pipe cannot stall the
            // process.
            if (!p.WaitForExit(15000))
            {
                try { p.Kill(); } catch { }
                return (res, "Il controllo PHP ha impiegato troppo tempo ed e' stato interrotto.");
            }
            string o = await outT, er = await errT;
            string all = o + "\n" + er;
            // PHP stampa una riga per ogni problema:
            // "PHP Parse error:  syntax error, unexpected ... in <file> on line N"
            var seen = new HashSet<string>();
            foreach (Match m in Regex.Matches(all, @"(?:PHP )?(Parse|Fatal) error:\s*(.+?) in .+? on line (\d+)"))
            {
                // The wrapped fragment had "<?php\n" prepended, so PHP's line numbers are one too
                // high; subtracting 1 maps them back to the selection, and Math.Max(1, l) below
                // keeps an error on the added opening line inside the range.
                int l = int.Parse(m.Groups[3].Value) - (wrapped ? 1 : 0);
                string msg = "PHP: " + m.Groups[2].Value.Trim();
                // seen drops repeats of the same message on the same line, which can show up in
                // both stdout and stderr.
                if (seen.Add(l + msg)) res.Add(new CodeIssue(Math.Max(1, l), CodeIssueKind.Error, msg));
            }
            return (res, $"PHP controllato con \"php -l\" ({Path.GetFileName(Path.GetDirectoryName(php))})" + (wrapped ? ", assumendo che la selezione sia codice PHP." : "."));
        }
        catch (Exception e)
        {
            return (res, "Controllo PHP non riuscito: " + e.Message);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }
}
