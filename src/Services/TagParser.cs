using System.Collections.Generic;

namespace NiceExplorer.Services;

/// <summary>
/// An opening/closing tag of a markup document. Offsets are the character position.
/// </summary>
public class TagNode
{
    public string Name = "";
    public int OpenStart, OpenEnd;   // <x ...>
    public int CloseStart = -1;      // </x>; -1 when self-closing or unclosed
    public int InnerStart, InnerEnd; // content
    public int End;                  // the whole element
    public TagNode? Parent;
    public List<int> Branches = new(); // <cfelse> / <cfelseif> positions (cfif)
}

/// <summary>
/// Indexes the tags of a markup document with the cursor position: from it one knows
/// which element the cursor is in (or, for cfif branches, which branch) and its
/// boundaries, for selection and tag wrapping.
/// </summary>
public static class TagParser
{
    public static List<TagNode> Parse(string t)
    {
        var nodes = new List<TagNode>();
        var stack = new List<TagNode>();
        int n = t.Length, i = 0;
        while (i < n)
        {
            i = t.IndexOf('<', i);
            if (i < 0) break;
            if (string.CompareOrdinal(t, i, "<!--", 0, 4) == 0) { int e = t.IndexOf("-->", i + 4, System.StringComparison.Ordinal); i = e < 0 ? n : e + 3; continue; }
            if (string.CompareOrdinal(t, i, "<![CDATA[", 0, 9) == 0) { int e = t.IndexOf("]]>", i + 9, System.StringComparison.Ordinal); i = e < 0 ? n : e + 3; continue; }
            if (i + 1 < n && t[i + 1] == '?') { int e = t.IndexOf("?>", i + 2, System.StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
            if (i + 1 < n && t[i + 1] == '!') { int e = t.IndexOf('>', i + 2); i = e < 0 ? n : e + 1; continue; }
            if (i + 2 < n && t[i + 1] == '/' && NameChar(t[i + 2]))
            {
                int ns = i + 2, ne = ns; while (ne < n && NameChar(t[ne])) ne++;
                string name = t.Substring(ns, ne - ns);
                int gt = t.IndexOf('>', ne);
                if (gt < 0) { i = n; break; }
                int k = stack.Count - 1;
                while (k >= 0 && !string.Equals(stack[k].Name, name, System.StringComparison.OrdinalIgnoreCase)) k--;
                if (k >= 0)
                {
                    for (int j = stack.Count - 1; j > k; j--) { var c = stack[j]; c.InnerEnd = c.End = i; } // unclosed ones
                    var nd = stack[k];
                    nd.CloseStart = i; nd.InnerEnd = i; nd.End = gt + 1;
                    stack.RemoveRange(k, stack.Count - k);
                }
                i = gt + 1;
                continue;
            }
            if (i + 1 < n && char.IsLetter(t[i + 1]))
            {
                int ns = i + 1, ne = ns; while (ne < n && NameChar(t[ne])) ne++;
                string name = t.Substring(ns, ne - ns);
                // skips any attribute, respecting quoted values (where "<" may occur)
                char q = '\0'; int gt = ne;
                while (gt < n)
                {
                    char c = t[gt];
                    if (q != '\0') { if (c == q) q = '\0'; }
                    else if (c == '"' || c == '\'') q = c;
                    else if (c == '>') break;
                    gt++;
                }
                if (gt >= n) break;
                if (name.Equals("cfelse", System.StringComparison.OrdinalIgnoreCase) || name.Equals("cfelseif", System.StringComparison.OrdinalIgnoreCase))
                {
                    for (int k = stack.Count - 1; k >= 0; k--)
                        if (stack[k].Name.Equals("cfif", System.StringComparison.OrdinalIgnoreCase)) { stack[k].Branches.Add(i); break; }
                    i = gt + 1;
                    continue;
                }
                var nd = new TagNode { Name = name, Parent = stack.Count > 0 ? stack[^1] : null, OpenStart = i, OpenEnd = gt + 1, InnerStart = gt + 1 };
                nodes.Add(nd);
                bool selfClosed = gt > 0 && t[gt - 1] == '/' || Void.Contains(name);
                if (selfClosed) { nd.InnerEnd = nd.End = gt + 1; i = gt + 1; }
                else
                {
                    stack.Add(nd);
                    i = gt + 1;
                    // raw contents: we do not look for tags inside
                    if (name.Equals("script", System.StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("style", System.StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("cfscript", System.StringComparison.OrdinalIgnoreCase))
                    {
                        int e = t.IndexOf("</" + name, i, System.StringComparison.OrdinalIgnoreCase);
                        i = e < 0 ? n : e;  // re-scan from the closing tag (if any)
                    }
                }
                continue;
            }
            i++;
        }
        foreach (var nd in stack) nd.InnerEnd = nd.End = n; // left open until the end
        return nodes;
    }

    /// <summary>Innermost element containing [start, end] (for the selection).</summary>
    public static TagNode? Innermost(List<TagNode> nodes, int start, int end)
    {
        TagNode? best = null;
        foreach (var nd in nodes)
        {
            if (nd.OpenStart > start) break;
            if (end <= nd.End && start < nd.End) best = nd;
        }
        return best;
    }

    private static bool NameChar(char c) => char.IsLetterOrDigit(c) || c == ':' || c == '_' || c == '-' || c == '.';

    // elements without a separate closing tag
    private static readonly System.Collections.Generic.HashSet<string> Void = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "br", "img", "input", "meta", "link", "hr", "area", "base", "col", "embed", "source", "track", "wbr", "param",
        // ColdFusion statements that do not answer with a </cfx>
        "cfset", "cfinclude", "cfparam", "cfargument", "cfreturn", "cfbreak", "cfcontinue", "cfabort",
        "cfdump", "cflocation", "cfheader", "cfexit", "cfthrow", "cfrethrow", "cflog", "cfhttpparam",
        "cfqueryparam", "cfprocparam", "cfflush", "cfsetting", "cfobject", "cfimport", "cfmailparam",
        "cfcookie", "cfapplication", "cfimage", "cfcache", "cfloginuser", "cflogout",
    };
}
