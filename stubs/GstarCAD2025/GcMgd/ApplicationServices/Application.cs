// Stands in for GstarCAD 2025's .NET API (Gssoft.Gscad.ApplicationServices), written for this project from
// its calls: the application, its documents, their locks and command events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Interop;
using Gssoft.Gscad.Internal;

namespace Gssoft.Gscad.ApplicationServices.Core
{
    public class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static void ShowAlertDialog(string message) => Dialogs.Alert(message);
        // Mono's editable grid loses the columns after the first two when it sizes its new row's cells, and keeps that new row as an
        // empty record: such grids keep their widths, and in script mode get rows from the answers only.
        public static DialogResult ShowModalDialog(Form formToShow)
        {
            foreach (var g in formToShow.Controls.OfType<DataGridView>().Where(g => !g.ReadOnly)) { g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; g.AllowUserToAddRows &= !CommandLine.Script; }
            return formToShow.ShowDialog();
        }
        public static void ShowModelessDialog(Form formToShow) => formToShow.Show();
    }
}

namespace Gssoft.Gscad.ApplicationServices
{
    public sealed class Application : Core.Application { }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }
        internal DocumentCollectionEventArgs(Document d) { Document = d; }
    }

    /// <summary>The open documents; the host opens and closes them (one active at a time).</summary>
    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> docs = new List<Document>();
        Document active;
        public Document MdiActiveDocument { get => active; private set { active = value; if (value != null) HostApplicationServices.WorkingDatabase = value.Database; } }
        public IEnumerator GetEnumerator() => docs.GetEnumerator();
        public event DocumentCollectionEventHandler DocumentCreated, DocumentToBeDestroyed;

        internal Document Add(Database db, string name)
        {
            var d = new Document(db, name);
            docs.Add(d); MdiActiveDocument = d;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            return d;
        }
        internal void Close(Document d)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(d));
            docs.Remove(d);
            if (MdiActiveDocument == d) MdiActiveDocument = docs.Count > 0 ? docs[docs.Count - 1] : null;
            d.Database.Dispose();
        }
    }

    public enum DocumentLockMode { NotLocked, ExclusiveWrite }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public class CommandEventArgs : EventArgs
    {
        public string GlobalCommandName { get; }
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
    }

    public sealed class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        /// <summary>The global name of the command running, "" between commands.</summary>
        public string CommandInProgress { get; internal set; } = "";
        public TransactionManager TransactionManager => Database.TransactionManager;
        internal int Locks;

        public DocumentLock LockDocument() => new DocumentLock(this);
        public DocumentLockMode LockMode() => Locks > 0 ? DocumentLockMode.ExclusiveWrite : DocumentLockMode.NotLocked;
        /// <summary>Queues the text on the command line; it runs once the current command has ended.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => CommandLine.Send(command);

        public event CommandEventHandler CommandWillStart, CommandEnded, CommandCancelled, CommandFailed;
        /// <summary>Raises the command event of the given kind: 0 will start, 1 ended, 2 cancelled, 3 failed.</summary>
        internal void Raise(int kind, string name) =>
            new[] { CommandWillStart, CommandEnded, CommandCancelled, CommandFailed }[kind]?.Invoke(this, new CommandEventArgs(name));
    }

    public sealed class DocumentLock : IDisposable
    {
        Document doc;
        internal DocumentLock(Document d) { doc = d; d.Locks++; }
        public void Dispose() { if (doc != null) doc.Locks--; doc = null; }
    }
}
