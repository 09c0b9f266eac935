// Stands in for GstarCAD 2025's host program (gcad.exe), written for this project: one document, a command
// line read line by line (a terminal, a pipe, a /b script or a test's text alike), the [CommandMethod] commands
// of every assembly loaded with NETLOAD, and the built-in commands the project sends or a user needs:
// NETLOAD, OPEN, SAVEAS, LIST, ERASE, U, REDO, ZOOM, MENU, RIBBON, QUIT.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Customization;
using Gssoft.Gscad.Internal;
using Gssoft.Gscad.Interop;
using Forms = System.Windows.Forms;
using Exception = System.Exception;

namespace Gcad
{
    public sealed class Host : IDisposable
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        readonly Dictionary<string, (MethodInfo method, CommandFlags flags)> commands = new Dictionary<string, (MethodInfo, CommandFlags)>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Action> builtins;
        readonly Dictionary<(Document, Type), object> instances = new Dictionary<(Document, Type), object>();
        readonly List<IExtensionApplication> apps = new List<IExtensionApplication>();
        readonly HashSet<Assembly> loaded = new HashSet<Assembly>();
        string menu;
        bool quit;
        int depth;
        static Document Doc => Application.DocumentManager.MdiActiveDocument;

        /// <summary>Starts a document (a new empty drawing, or opens <paramref name="drawing"/>) in script mode.</summary>
        public Host(string drawing = null) : this(drawing, null, true, null) { }

        internal Host(string drawing, string template, bool script, string profile)
        {
            // QUIT here only sets the flag that ends the command loop, without the prompt GstarCAD
            // gives to save a changed drawing first.
            builtins = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            { ["NETLOAD"] = NetLoad, ["OPEN"] = OpenCommand, ["SAVEAS"] = SaveAs, ["LIST"] = List, ["ERASE"] = Erase, ["U"] = () => Step(true),
              ["REDO"] = () => Step(false), ["ZOOM"] = Zoom, ["MENU"] = LoadMenu, ["RIBBON"] = Ribbon, ["QUIT"] = () => quit = true };
            Profile(profile);
            OnUi(() =>
            {
                CommandLine.Clear();
                CommandLine.Script = CommandLine.Echo = script;
                CommandLine.Execute = Execute;
                Open(drawing ?? template, drawing ?? "Drawing1.dwg");
                return 0;
            });
        }

        public Database Database => Doc.Database;

        /// <summary>Feeds these lines to the command line and runs until every line and every queued
        /// SendStringToExecute text is consumed; returns all that was printed.</summary>
        public string Run(string script)
        {
            var input = new StringReader(script);
            return OnUi(() =>
            {
                var output = new StringWriter();
                CommandLine.Out = output;
                CommandLine.Source = input.ReadLine;
                try { Loop(); } finally { CommandLine.Out = Console.Out; CommandLine.Source = () => null; }
                return output.ToString();
            });
        }

        /// <summary>The command loop: a command name (with _ or . prefixes), a point picking into the
        /// pickfirst set, an AutoLISP form, or in script mode an answer to an open modeless window.</summary>
        internal void Loop()
        {
            while (!quit)
            {
                if (CommandLine.Script && ui.Ready) Dialogs.ShowNew();
                CommandLine.TakeSent();
                CommandLine.Write("\nCommand: ");
                string line = CommandLine.PeekLine();
                if (line == null) break;
                line = line.Trim();
                bool window = CommandLine.Script && ui.Ready && !line.StartsWith("(") && (line.StartsWith("[") || line.Contains("=") || line.Equals("CANCEL", StringComparison.OrdinalIgnoreCase));
                object a = CommandLine.Ask("", window);
                if (a == null) break;
                if (CommandLine.WasLisp) { if (!(a is string s0) || s0 != "") CommandLine.Write(CommandLine.Text(a) + "\n"); continue; }
                if (a == CommandLine.Cancel) { Doc.Editor.Implied = new ObjectId[0]; continue; }
                string s = ((string)a).Trim();
                if (s == "") continue;
                if (window) { if (!Dialogs.Answer(s)) CommandLine.Write("No open window has that field or button.\n"); }
                else if (s.Contains(",") && Doc.Editor.Point(s, Point3d.Origin) != null) Doc.Editor.PickFirst(s);
                else Execute(s);
            }
        }

        /// <summary>Runs one command inside the document's undo step, raising the document's command events.</summary>
        bool Execute(string typed)
        {
            string name = typed.TrimStart('_', '.').ToUpperInvariant();
            Document d = Doc;
            Action run;
            if (builtins.TryGetValue(name, out run)) { }
            else if (commands.TryGetValue(name, out var c))
            {
                if ((c.flags & CommandFlags.UsePickSet) == 0) d.Editor.Implied = new ObjectId[0];
                run = () =>
                {
                    object target = null;
                    if (!c.method.IsStatic && !instances.TryGetValue((d, c.method.DeclaringType), out target))
                        instances[(d, c.method.DeclaringType)] = target = Activator.CreateInstance(c.method.DeclaringType);
                    c.method.Invoke(target, null);
                };
            }
            else { CommandLine.Write("Unknown command \"" + typed + "\".\n"); return false; }
            bool outer = depth++ == 0;
            string running = d.CommandInProgress;
            d.CommandInProgress = name;
            if (outer) d.Database.BeginCommand();
            d.Raise(0, name);
            var lck = d.LockDocument();
            try { run(); d.Raise(1, name); }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                bool cancel = ex is OperationCanceledException;
                d.Raise(cancel ? 2 : 3, name);
                CommandLine.Write(cancel ? "\n*Cancel*\n" : "\n" + name + " failed: " + ex + "\n");
            }
            finally { lck.Dispose(); depth--; d.CommandInProgress = running; if (outer) d.Database.EndCommand(); }
            return true;
        }

        // ---- built-in commands ----

        static string Ask(string prompt)
        {
            var r = Doc.Editor.GetString(new PromptStringOptions(prompt) { AllowSpaces = true });
            return r.Status == PromptStatus.OK && r.StringResult.Trim() != "" ? r.StringResult.Trim().Trim('"') : null;
        }

        void NetLoad()
        {
            string path = Ask("\nAssembly file name: ");
            if (path == null) return;
            Assembly a;
            try { a = Assembly.LoadFrom(path); }
            catch (Exception ex) when (ex is IOException || ex is BadImageFormatException || ex is ArgumentException) { CommandLine.Write("\nCannot load " + path + ": " + ex.Message + "\n"); return; }
            if (!loaded.Add(a)) { CommandLine.Write("\n" + a.GetName().Name + " is already loaded.\n"); return; }
            Type[] types;
            try { types = a.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var declared = a.GetCustomAttributes(typeof(CommandClassAttribute), false).Select(x => ((CommandClassAttribute)x).Type).ToArray();
            foreach (var m in (declared.Length > 0 ? declared : types).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
                foreach (CommandMethodAttribute at in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                    { commands[at.GlobalName] = (m, at.Flags); if (at.GroupName != null) commands[at.GroupName] = (m, at.Flags); }
            var ext = (ExtensionApplicationAttribute)a.GetCustomAttribute(typeof(ExtensionApplicationAttribute));
            foreach (var t in ext != null ? new[] { ext.Type } : types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
            {
                var app = (IExtensionApplication)Activator.CreateInstance(t);
                apps.Add(app);
                app.Initialize();
            }
        }

        void Open(string path, string name)
        {
            var db = new Database(path == null, true);
            if (path != null) db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            // Opening here closes the current document before adding the new one, so there is only
            // ever one document; GstarCAD keeps several drawings open side by side.
            if (Doc != null) Application.DocumentManager.Close(Doc);
            Application.DocumentManager.Add(db, name);
        }
        void OpenCommand()
        {
            string path = Ask("\nDrawing file name: ");
            if (path == null) return;
            try { Open(path, path); CommandLine.Write("Opened " + path + "\n"); }
            catch (Gssoft.Gscad.Runtime.Exception ex) { CommandLine.Write("Cannot open " + path + ": " + ex.Message + "\n"); }
        }
        void SaveAs()
        {
            string path = Ask("\nSave drawing as: ");
            if (path == null) return;
            // This stub always saves to a typed path in the current format, whereas GstarCAD's
            // SAVEAS normally asks through a file dialog and lets the file format be chosen.
            Doc.Database.SaveAs(path, DwgVersion.Current);
            Doc.Name = path;
            CommandLine.Write("Saved " + path + "\n");
        }

        /// <summary>The pickfirst set, or else the objects selected at the prompt (null: none, list all).</summary>
        static ObjectId[] Selected(bool all)
        {
            var ed = Doc.Editor;
            var r = ed.SelectImplied();
            if (r.Status != PromptStatus.OK) r = ed.GetSelection();
            return r.Status == PromptStatus.OK ? r.Value.GetObjectIds() : r.Status == PromptStatus.Cancel || !all ? new ObjectId[0] : null;
        }
        void List()
        {
            var ids = Selected(true);
            using (var t = Doc.Database.TransactionManager.StartTransaction())
            {
                // When nothing is picked and the prompt ends without a cancel, this stub lists
                // every entity in model and paper space, whereas GstarCAD's LIST then lists
                // nothing.
                if (ids == null)
                {
                    var bt = (BlockTable)t.GetObject(Doc.Database.BlockTableId, OpenMode.ForRead);
                    ids = new[] { BlockTableRecord.ModelSpace, BlockTableRecord.PaperSpace }
                        .SelectMany(n => ((BlockTableRecord)t.GetObject(bt[n], OpenMode.ForRead)).Cast<ObjectId>()).ToArray();
                }
                foreach (var id in ids) CommandLine.Write(((Entity)t.GetObject(id, OpenMode.ForRead)).ListText() + "\n");
            }
        }
        void Erase()
        {
            var ids = Selected(false);
            using (var t = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids) t.GetObject(id, OpenMode.ForWrite).Erase();
                t.Commit();
            }
            Doc.Editor.Implied = new ObjectId[0];
            CommandLine.Write(ids.Length + " erased\n");
        }
        void Step(bool back) =>
            CommandLine.Write((back ? Doc.Database.Undo() : Doc.Database.Redo()) ? (back ? "Undone\n" : "Redone\n") : (back ? "Nothing to undo\n" : "Nothing to redo\n"));

        void Zoom()
        {
            var ed = Doc.Editor;
            var o = new PromptPointOptions("\nSpecify corner of window, enter a scale factor (nX), or [All/Center/Extents/Previous/Scale/Window/Object] <real time>: ") { AllowNone = true };
            foreach (var k in new[] { "All", "Center", "Extents", "Previous", "Scale", "Window", "Object" }) o.Keywords.Add(k);
            var r = ed.GetPoint(o);
            // Enter at this prompt just ends the command in this stub; in GstarCAD it starts
            // real-time zooming.
            if (r.Status == PromptStatus.Cancel || r.Status == PromptStatus.None) return;
            Extents3d? box = null;
            Point3d? corner = r.Status == PromptStatus.OK ? r.Value : (Point3d?)null;
            switch (r.StringResult)
            {
                // All is handled exactly like Extents here, while GstarCAD's Zoom All also takes
                // the drawing limits into account and shows whichever area is larger.
                case "All": case "Extents": box = Box(ed.Scan(e => true)); break;
                case "Object": box = Box(Selected(false)); break;
                case "Window": corner = ed.GetPoint("\nSpecify first corner: ") is var p && p.Status == PromptStatus.OK ? p.Value : (Point3d?)null; break;
                case "Center":
                    var cp = ed.GetPoint("\nSpecify center point: ");
                    var h = ed.GetDouble(new PromptDoubleOptions("\nEnter magnification or height <" + ed.Height.ToString(C) + ">: ") { UseDefaultValue = true, DefaultValue = ed.Height, AllowZero = false, AllowNegative = false });
                    if (cp.Status != PromptStatus.OK || h.Status != PromptStatus.OK) return;
                    box = new Extents3d(cp.Value - new Vector3d(h.Value * ed.Width / ed.Height / 2, h.Value / 2, 0), cp.Value + new Vector3d(h.Value * ed.Width / ed.Height / 2, h.Value / 2, 0));
                    break;
                case "Previous": if (previous != null) { ed.Center = previous.Value.c; ed.Height = previous.Value.h; ed.Width = previous.Value.w; } break;
                case "Scale":
                    var f = ed.GetString("\nEnter a scale factor (nX): ");
                    if (f.Status == PromptStatus.OK && double.TryParse(f.StringResult.TrimEnd('x', 'X'), NumberStyles.Float, C, out double s) && s > 0) { Remember(); ed.Height /= s; ed.Width /= s; }
                    break;
            }
            if (corner != null)
            {
                var q = ed.GetPoint(new PromptPointOptions("\nSpecify opposite corner: ") { UseBasePoint = true, BasePoint = corner.Value });
                if (q.Status != PromptStatus.OK) return;
                box = new Extents3d(new Point3d(Math.Min(corner.Value.X, q.Value.X), Math.Min(corner.Value.Y, q.Value.Y), 0), new Point3d(Math.Max(corner.Value.X, q.Value.X), Math.Max(corner.Value.Y, q.Value.Y), 0));
            }
            if (box is Extents3d b)
            {
                Remember();
                double ratio = ed.Width / ed.Height, w = Math.Max(b.MaxPoint.X - b.MinPoint.X, 1e-6), hh = Math.Max(b.MaxPoint.Y - b.MinPoint.Y, 1e-6);
                ed.Center = new Point2d((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2);
                ed.Height = Math.Max(hh, w / ratio); ed.Width = ed.Height * ratio;
            }
            CommandLine.Write("View centre " + ed.Center.X.ToString("0.###", C) + "," + ed.Center.Y.ToString("0.###", C) + ", height " + ed.Height.ToString("0.###", C) + "\n");
        }
        (Point2d c, double h, double w)? previous;
        void Remember() => previous = (Doc.Editor.Center, Doc.Editor.Height, Doc.Editor.Width);
        static Extents3d? Box(IEnumerable<ObjectId> ids)
        {
            Extents3d? r = null;
            using (var t = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                    if (Editor.Extents((Entity)t.GetObject(id, OpenMode.ForRead)) is Extents3d x)
                        r = r is Extents3d a ? new Extents3d(new Point3d(Math.Min(a.MinPoint.X, x.MinPoint.X), Math.Min(a.MinPoint.Y, x.MinPoint.Y), 0),
                            new Point3d(Math.Max(a.MaxPoint.X, x.MaxPoint.X), Math.Max(a.MaxPoint.Y, x.MaxPoint.Y), 0)) : x;
            }
            return r;
        }

        /// <summary>MENU loads a customization file; RIBBON prints the ribbon tabs, panels and buttons of the loaded menu.</summary>
        void LoadMenu()
        {
            string path = Ask("\nCustomization file: ");
            if (path == null) return;
            try { Ribbon(path); menu = path; CommandLine.Write("Menu loaded: " + path + "\n"); }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is System.Xml.XmlException || ex is NullReferenceException)
            { CommandLine.Write("Cannot load menu " + path + ": " + ex.Message + "\n"); }
        }
        /// <summary>
        /// RIBBON here writes the loaded menu's ribbon tabs to the command line, whereas GstarCAD's
        /// RIBBON opens the ribbon window.
        /// </summary>
        void Ribbon()
        {
            if (menu == null) { CommandLine.Write("No menu loaded.\n"); return; }
            foreach (var tab in Ribbon(menu)) CommandLine.Write(tab + "\n");
        }
        static List<string> Ribbon(string cuix)
        {
            using (var z = ZipFile.OpenRead(cuix))
                return Menu.Ribbon(n => { using (var s = z.GetEntry(n).Open()) return XDocument.Load(s); });
        }

        /// <summary>Like GstarCAD after its first start, keeps its profile under HKCU (the one named by /p current),
        /// and like Windows, a MachineGuid under HKLM.</summary>
        static void Profile(string profile)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Gstarsoft\GstarCAD\R25\gcad\Profiles"))
                {
                    string name = profile ?? k.GetValue("") as string ?? "<<Unnamed Profile>>";
                    k.CreateSubKey(name).Dispose();
                    k.SetValue("", name);
                }
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k.GetValue("MachineGuid") == null) k.SetValue("MachineGuid", Guid.NewGuid().ToString());
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is System.Security.SecurityException) { }
        }

        public void Dispose()
        {
            OnUi(() =>
            {
                foreach (var f in Forms.Application.OpenForms.Cast<Forms.Form>().ToList()) f.Close();
                if (Doc != null) Application.DocumentManager.Close(Doc);
                foreach (var app in apps) app.Terminate();
                CommandLine.Script = CommandLine.Echo = false;
                return 0;
            });
        }

        // ---- the UI thread: one STA thread runs every document, command and window ----

        static readonly Ui ui = new Ui();
        sealed class Ui
        {
            readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
            internal Thread Thread;
            internal bool Ready;
            internal Ui()
            {
                Thread = new Thread(() =>
                {
                    try { Dialogs.Install(); Ready = true; } catch (TypeInitializationException) { }
                    while (true)
                    {
                        if (work.TryTake(out Action a, 20)) a();
                        else if (Ready) Forms.Application.DoEvents();
                    }
                }) { IsBackground = true, Name = "gcad UI" };
                Thread.SetApartmentState(ApartmentState.STA);
                Thread.Start();
            }
            internal void Post(Action a) => work.Add(a);
        }
        static T OnUi<T>(Func<T> f)
        {
            if (Thread.CurrentThread == ui.Thread) return f();
            T r = default(T); ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                ui.Post(() => { try { r = f(); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); } finally { done.Set(); } });
                done.Wait();
            }
            error?.Throw();
            return r;
        }
        internal void RunInput(Func<string> source)
        {
            OnUi(() => { CommandLine.Source = source; Loop(); return 0; });
        }
        /// <summary>Waits for the next line (keeping the windows alive meanwhile); null at the end.</summary>
        internal static Func<string> Pumped(BlockingCollection<string> lines) => () =>
        {
            string l;
            while (!lines.TryTake(out l, 20)) { if (lines.IsCompleted) return null; if (ui.Ready) Forms.Application.DoEvents(); }
            return l;
        };
    }
}
