// Stands in for GstarCAD 2025's host program (gcad.exe), written for this project: its start with the
// arguments the installer passes (/p profile, /t template, /b script, a drawing) and its command line on
// standard input and output; script mode (dialogs printed and answered as text) when the input is piped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Gssoft.Gscad.Internal;
using Gssoft.Gscad.DatabaseServices;

namespace Gcad
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string profile = null, template = null, script = null, drawing = null;
            for (int i = 0; i < args.Length; i++)
                switch (args[i].ToLowerInvariant())
                {
                    case "/p": profile = args[++i]; break;
                    case "/t": template = args[++i]; break;
                    case "/b": script = args[++i]; break;
                    default: drawing = args[i]; break;
                }
            string dwt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserDataCache", "Template", "gcadiso.dwt");
            if (!File.Exists(dwt) || args.Contains("/template")) { Directory.CreateDirectory(Path.GetDirectoryName(dwt)); new Database(true, true).SaveAs(dwt, DwgVersion.Current); }
            if (args.Contains("/template")) return 0;
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            var start = new Queue<string>(script != null ? File.ReadAllLines(script) : new string[0]);
            var lines = new BlockingCollection<string>();
            var stdin = new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8);
            new Thread(() => { string l; while ((l = stdin.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            bool piped = Console.IsInputRedirected;
            var typed = Host.Pumped(lines);
            using (var host = new Host(drawing, template, piped, profile))
                host.RunInput(() => { CommandLine.Echo = piped || start.Count > 0; return start.Count > 0 ? start.Dequeue() : typed(); });
            return 0;
        }
    }
}
