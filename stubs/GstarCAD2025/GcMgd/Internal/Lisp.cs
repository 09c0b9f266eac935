// Stands in for GstarCAD 2025's AutoLISP (its host program), written for this project: only the forms the
// project's start script and SendStringToExecute texts contain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Internal;

namespace Gssoft.Gscad.Core
{
    /// <summary>The AutoLISP forms the project's scripts send: command, handent, setq, progn, if, findfile,
    /// getvar, setvar, alert, princ, list.</summary>
    internal static class Lisp
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        sealed class Sym { public string Name; }
        static readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, object> SysVars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["FILEDIA"] = 1, ["CMDECHO"] = 1 };

        internal static object Parse(string s)
        {
            int i = 0; return Read(s, ref i);
        }
        /// <summary>
        /// A leading quote mark is skipped rather than read as quote, so '(a b) is later evaluated
        /// as a call instead of being kept as data, unlike AutoLISP.
        /// </summary>
        static object Read(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\'')) i++;
            if (i >= s.Length) return null;
            if (s[i] == '(')
            {
                var l = new List<object>(); i++;
                while (true)
                {
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    if (i >= s.Length || s[i] == ')') { i++; return l; }
                    l.Add(Read(s, ref i));
                }
            }
            if (s[i] == '"')
            {
                var b = new StringBuilder();
                // Only \n and \t are translated, while AutoLISP also reads \r, \e and octal codes;
                // here those become the bare letter or digit.
                for (i++; i < s.Length && s[i] != '"'; i++)
                    if (s[i] == '\\' && i + 1 < s.Length) { i++; b.Append(s[i] == 'n' ? '\n' : s[i] == 't' ? '\t' : s[i]); }
                    else b.Append(s[i]);
                i++; return b.ToString();
            }
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')') i++;
            string a = s.Substring(start, i - start);
            // Every number becomes a double, so 1 and 1.0 are the same here, whereas AutoLISP
            // keeps integers as INT.
            return double.TryParse(a, NumberStyles.Float, C, out double d) ? (object)d : new Sym { Name = a };
        }

        internal static object Eval(object x)
        {
            if (x is Sym s) return s.Name.Equals("nil", StringComparison.OrdinalIgnoreCase) ? null : s.Name.Equals("t", StringComparison.OrdinalIgnoreCase) ? "T" : vars.TryGetValue(s.Name, out object v) ? v : null;
            if (!(x is List<object> l) || l.Count == 0) return x;
            string f = (l[0] as Sym)?.Name.ToLowerInvariant();
            object r = null;
            switch (f)
            {
                case "quote": return l.Count > 1 ? l[1] : null;
                case "setq": for (int i = 1; i + 1 < l.Count; i += 2) vars[((Sym)l[i]).Name] = r = Eval(l[i + 1]); return r;
                case "progn": foreach (var e in l.Skip(1)) r = Eval(e); return r;
                case "if": return Eval(l[1]) != null ? Eval(l[2]) : l.Count > 3 ? Eval(l[3]) : null;
            }
            var a = l.Skip(1).Select(Eval).ToList();
            object a0 = a.Count > 0 ? a[0] : null;
            switch (f)
            {
                case "command":
                    if (a.Count == 0) return null;
                    string rest = string.Concat(a.Skip(1).Select(v => CommandLine.Text(v) + "\n"));
                    CommandLine.Insert(rest);
                    if (!CommandLine.Execute(CommandLine.Text(a0))) CommandLine.Drop(rest);
                    return null;
                case "handent":
                    var db = Application.DocumentManager.MdiActiveDocument?.Database;
                    if (db == null || !long.TryParse(a0 as string, NumberStyles.HexNumber, C, out long h)) return null;
                    try { var id = db.GetObjectId(false, new Handle(h), 0); return id.IsErased ? null : (object)id; }
                    catch (Runtime.Exception) { return null; }
                case "findfile": return a0 is string p && File.Exists(p) ? Path.GetFullPath(p) : null;
                case "getvar": return SysVars.TryGetValue(a0 as string ?? "", out r) ? r : null;
                // Stores any name at all, while AutoLISP's setvar rejects names that are not
                // system variables.
                case "setvar": return SysVars[a0 as string ?? ""] = a.Count > 1 ? a[1] : null;
                case "alert": Application.ShowAlertDialog(CommandLine.Text(a0)); return null;
                case "princ": CommandLine.Write(CommandLine.Text(a0)); return a0 ?? "";
                case "list": return a;
            }
            CommandLine.Write("\n; error: no function definition: " + (f ?? "?").ToUpperInvariant() + "\n");
            return null;
        }
    }
}
