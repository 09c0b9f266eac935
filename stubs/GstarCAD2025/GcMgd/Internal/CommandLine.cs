// Stands in for GstarCAD 2025's command line (its host program, reached through GcMgd.dll), written for this
// project: what is typed or piped in, read answer by answer, and what is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Gssoft.Gscad.Core;
using Gssoft.Gscad.DatabaseServices;

namespace Gssoft.Gscad.Internal
{
    internal static class CommandLine
    {
        internal static readonly object Cancel = new object();
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        internal static TextWriter Out = Console.Out;
        /// <summary>Script mode: dialogs are printed and answered here; Echo: answers read are printed.</summary>
        internal static bool Script, Echo;
        /// <summary>Whether the last answer read was an AutoLISP form (its value; nil reads as Enter).</summary>
        internal static bool WasLisp;
        /// <summary>The next input line, null at the end of the input.</summary>
        internal static Func<string> Source = () => null;
        /// <summary>Runs one command by name (set by the host); false when there is no such command.</summary>
        internal static Func<string, bool> Execute = n => false;
        static string pending = "";
        static bool sentText, lineStart = true;
        static readonly StringBuilder sent = new StringBuilder();

        /// <summary>Prints; a leading line break is dropped when the output already stands at a line start.</summary>
        internal static void Write(string text)
        {
            text = (text ?? "").Replace("\r", "");
            if (text.Length == 0) return;
            lock (sent)
            {
                if (lineStart && text[0] == '\n') text = text.Substring(1);
                Out.Write(text); Out.Flush();
                if (text.Length > 0) lineStart = text.EndsWith("\n");
            }
        }

        /// <summary>Puts text before what is still unread (the answers of an AutoLISP (command ...)); Drop takes it back if unread.</summary>
        internal static void Insert(string text) => pending = text + pending;
        internal static void Drop(string text) { if (pending.StartsWith(text)) pending = pending.Substring(text.Length); }

        internal static void Send(string text) { lock (sent) sent.Append(text); }
        /// <summary>A new session: nothing unread, nothing sent.</summary>
        internal static void Clear() { lock (sent) { pending = ""; sent.Clear(); lineStart = true; } }

        /// <summary>At the command prompt: puts the text sent by SendStringToExecute before what is still unread.</summary>
        internal static void TakeSent()
        {
            lock (sent) { if (sent.Length == 0) return; pending = sent.ToString().Replace("\r", "") + pending; sent.Clear(); sentText = true; }
        }

        static bool Fill()
        {
            while (pending.Length == 0)
            {
                string l = Source();
                if (l == null) return false;
                pending = l.Replace("\r", "") + "\n"; sentText = false;
            }
            return true;
        }

        /// <summary>The rest of the current input line, unread (null at the end of the input).</summary>
        internal static string PeekLine() => Fill() ? pending.Substring(0, pending.IndexOf('\n') < 0 ? pending.Length : pending.IndexOf('\n')) : null;

        /// <summary>Prints the prompt and reads one answer: text up to the end of the line (or a space unless
        /// <paramref name="spaces"/>), or the value of an AutoLISP form. Null at the end of the input;
        /// <see cref="Cancel"/> for *Cancel* or Esc.</summary>
        internal static object Ask(string prompt, bool spaces)
        {
            Write(prompt);
            WasLisp = false;
            if (!Fill()) { Write("*Cancel*\n"); return null; }
            if (pending[0] == '(')
            {
                int end;
                while ((end = FormEnd(pending)) < 0) { string l = Source(); if (l == null) { end = pending.Length; break; } pending += l + "\n"; }
                string form = pending.Substring(0, end);
                pending = pending.Substring(end);
                if (pending.Length > 0 && (pending[0] == ' ' || pending[0] == '\n')) pending = pending.Substring(1);
                if (Echo || sentText) Write(form + "\n"); else lineStart = true;
                object v = Lisp.Eval(Lisp.Parse(form));
                WasLisp = true;
                return v ?? "";
            }
            int i = spaces ? pending.IndexOf('\n') : pending.IndexOfAny(new[] { ' ', '\n' });
            if (i < 0) i = pending.Length;
            string t = pending.Substring(0, i);
            bool typedLine = i < pending.Length && pending[i] == '\n' && !sentText;
            pending = pending.Substring(Math.Min(i + 1, pending.Length));
            if (Echo || !typedLine) Write(t + "\n"); else lineStart = true;
            return t == "*Cancel*" || t == "\u001b" ? Cancel : t;
        }

        static int FormEnd(string s)
        {
            int depth = 0; bool str = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (str) { if (c == '\\') i++; else if (c == '"') str = false; }
                else if (c == '"') str = true;
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i + 1;
            }
            return -1;
        }

        /// <summary>Text for an AutoLISP value given as a command-line answer.</summary>
        internal static string Text(object v) =>
            v is ObjectId id ? "(handent \"" + id.Handle + "\")" :
            v is List<object> l ? string.Join(",", l.Select(Text)) :
            v is double d ? d.ToString("R", C) : v?.ToString() ?? "";
    }
}
