/*
 * Each network command runs inside a document lock and one transaction. The model is read, the
 * command's action edits it, and the model is read again before the labels are rebuilt and the
 * transaction commits. Prompt helpers throw OperationCanceledException on cancel, and Run swallows
 * that silently, so the transaction is discarded. A shared busy flag marks work done by the
 * plug-in, and the hooked document events check it so the plug-in's own edits never start the
 * erase repair.
 */
using System;
using System.Globalization;
using System.Linq;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;

namespace Sebeke
{
    // Running a network command: one transaction, the model read, the labels redrawn, errors shown.
    public partial class Plugin : IExtensionApplication
    {
        static void Run(Action<Transaction, BlockTableRecord, Model> action) { Run(Doc, action); }
        static void Run(Document d, Action<Transaction, BlockTableRecord, Model> action)
        {
            // The previous busy value is restored in finally, so a Run nested inside another keeps
            // the flag set until the outer one ends.
            if (d == null) return; bool wasBusy = busy; busy = true;
            try
            {
                using (d.LockDocument())
                using (Transaction t = d.Database.TransactionManager.StartTransaction())
                {
                    Setup(t, d.Database); Model m = Read(t, d.Database);
                    // The model is read again after the action so the redraw sees the action's
                    // edits rather than the state before it.
                    if (action != null) { action(t, Space(t, d.Database), m); m = Read(t, d.Database); }
                    // Commit is reached only without an exception; a cancel or an error disposes
                    // the transaction and discards the action's changes.
                    RefreshInTransaction(d, t, m); t.Commit();
                }
            }
            catch (OperationCanceledException) { }
            catch (System.Exception ex) { Log("Run", ex.ToString()); Notice(ex.Message); }
            finally { busy = wasBusy; }
        }
        static void Refresh(Document d) { Run(d, null); }
        // Redraws every label, profile and sketch of the model that changed since the last drawing.
        static void RefreshInTransaction(Document d, Transaction t, Model m)
        {
            Database db = d.Database; var b = (BlockTableRecord)t.GetObject(m.Drawing.IsNull ? Space(t, db).ObjectId : m.Drawing, OpenMode.ForWrite);
            RegisterOwner(t, db); ReferenceLayers(t, db); UpdateTerrain(t, m); CaptureLabels(t, m);
            // ClearRender sits in finally so render state prepared here never carries over from a
            // failed draw into the next refresh.
            try { PrepareRender(t, m); RenderReference(t, b, m); FinishRender(t, b); } finally { ClearRender(); }
            RenderRouteNames(t, b, m); UpdateSketches(t, b, m); RenderParcels(t, b); ResolvePlanTextCollisions(t, b); ResolveCallouts(t, b, m);
            DrawCrossings(t, b, m); UpdateSheetViews(t, m); SheetTitles(t, m);
            DrawRevisionMarks(t, b, m); ApplyRouteVisibility(t, m); SystemLayers(t, db);
        }
        static ObjectId Pick(string prompt, Type type)
        {
            for (; ; )
            {
                // The loop repeats until an object of the requested type is picked; Escape or any
                // other non-OK status returns ObjectId.Null.
                PromptEntityResult r = Doc.Editor.GetEntity("\n" + prompt); if (r.Status != PromptStatus.OK) return ObjectId.Null;
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                    if (type.IsInstanceOfType(t.GetObject(r.ObjectId, OpenMode.ForRead))) return r.ObjectId;
                Doc.Editor.WriteMessage("\nSeçilen nesne uygun değil.");
            }
        }
        static string AskText(string label, string value)
        {
            var r = Doc.Editor.GetString(new PromptStringOptions("\n" + label + " <" + value + ">: ") { AllowSpaces = true, DefaultValue = value, UseDefaultValue = true });
            if (r.Status != PromptStatus.OK) throw new OperationCanceledException();
            return string.IsNullOrEmpty(r.StringResult) ? value : r.StringResult.Trim();
        }
        static double Ask(string label, double value)
        {
            for (; ; )
            {
                double v; string s = AskText(label, F(value));
                // Commas become dots, so both 2,5 and 2.5 parse as 2.5 under the invariant
                // culture; text that does not parse repeats the prompt.
                if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
                Note("Sayı girin.");
            }
        }
        static bool Prompt(string label, double value, out double result) { result = Ask(label, value); return true; }
        static bool Prompt(string label, string value, out string result) { result = AskText(label, value ?? ""); return true; }
        static bool Prompt(string label, ref string value)
        {
            // Unlike the other overloads, this one turns a cancel into false instead of letting
            // the exception reach Run.
            try { value = AskText(label, value ?? ""); return true; } catch (OperationCanceledException) { return false; }
        }
        static void Note(string message) { Doc.Editor.WriteMessage("\n" + message); }
        // The document events the plug-in follows (undone again by Closing when the document closes).
        static void Hook(Document d)
        {
            // hooked.Add returns false for a document already in the set, so handlers are never
            // attached twice.
            if (d == null || !hooked.Add(d)) return;
            d.CommandWillStart += BeforeCommand; d.CommandEnded += Ended;
            d.CommandCancelled += ClearDeletion; d.CommandFailed += ClearDeletion;
            d.Editor.SelectionAdded += SelectRelated;
        }
        // After a native ERASE the neighbours of erased manholes are joined (same undo step), then labels follow.
        static void Ended(object sender, CommandEventArgs e)
        {
            // Only an ERASE that BeforeCommand snapshotted is repaired, and never while the
            // plug-in itself is running a command.
            var d = sender as Document; if (d == null || busy || !deletionSnapshots.ContainsKey(d)) return;
            RepairNativeDeletion(d); Refresh(d);
        }
    }
}
