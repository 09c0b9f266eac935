/*
 * Maps every pipe, manhole, profile marker and pipe-attached annotation to the route names it
 * belongs to, and uses that map to hide routes, label them and select a whole route. Hidden
 * routes, named routes and the handles this code hid are kept as drawing records; SelectRoute
 * undoes visibility from that record before working it out again. SBHATSEC picks a route under the
 * cursor and selects it, and two further commands check per-system persistence across a DWG save
 * and report model sizes and timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Windows;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Builds a throwaway drawing with one waste-water (AT) and one stormwater (YS) manhole,
        /// each written while its system is active, then saves it beside the assembly and reopens
        /// it. The assertions expect the active system, each system's model, invert and calculation
        /// record, the visibility choice and the hidden system's layer state to come back, and
        /// schema 11 to be raised to 12.
        /// </summary>
        [CommandMethod("SBTESTSISTEMKAYIT12")]
        public void SystemPersistenceTest12()
        {
            if (!RequireLicense()) return;
            var notes = new List<string>(); var dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location); var path = Path.Combine(dir, "v12-sistem-kayit-test.dwg");
            try { using (var db = new Database(true, true)) { using (var t = db.TransactionManager.StartTransaction()) { Setup(t, db);
                // Inverts 100 (AT) and 99 (YS) differ so the reread shows which system's node came
                // back; the same BSH_CALC10 key is written under each system.
                var space=Space(t,db); SetActive(t,db,"AT"); var at=new Circle(new Point3d(0,0,0), Vector3d.ZAxis, .5); Add(t,space,at,"0"); Put(at,"N","AT-node","103","100","AT-01","5","0","0","Manuel"); WriteRecord(t,db,"BSH_CALC10",new[]{"AT-test","date"});
                SetActive(t,db,"YS"); var ys=new Circle(new Point3d(0,2,0), Vector3d.ZAxis, .5); Add(t,space,ys,"0"); Put(ys,"N","YS-node","103","99","YS-01","5","0","0","Manuel"); WriteRecord(t,db,"BSH_CALC10",new[]{"YS-test","date"});
                // The reopen check expects AT hidden and YS shown from this record; SystemLayers
                // runs before commit so the layer state is saved.
                WriteRaw(t,db,"BSH_SYS_VISIBLE12",new[]{"0","1"}); SystemLayers(t,db); t.Commit(); } db.SaveAs(path, DwgVersion.Current); }
                using (var db = new Database(false, true)) { db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, ""); db.CloseInput(true); using (var t = db.TransactionManager.StartTransaction()) {
                AssertTest(Active(t,db)=="YS", "DWG yeniden açmada etkin sistem korunur", notes); var m=Read(t,db); AssertTest(m.Nodes.Count==1 && m.Nodes[0].Key=="YS-node" && m.Nodes[0].Invert==99, "DWG yağmursuyu modeli ve kotu ayrı okunur", notes); AssertTest(ReadRecord(t,db,"BSH_CALC10")[0]=="YS-test", "Yağmursuyu hesap kaydı yeniden açılır", notes);
                // Switching to AT in the same transaction makes Read and ReadRecord return the
                // waste-water data.
                AssertTest(!Shown(t,db,"AT") && Shown(t,db,"YS"), "İki sistemin görünürlük tercihi DWG içinde kalır", notes); SetActive(t,db,"AT"); var wasteModel=Read(t,db); AssertTest(wasteModel.Nodes.Count==1 && wasteModel.Nodes[0].Key=="AT-node" && wasteModel.Nodes[0].Invert==100, "DWG atıksu modeli ve kotu ayrı okunur", notes); AssertTest(ReadRecord(t,db,"BSH_CALC10")[0]=="AT-test", "Atıksu hesap kaydı yeniden açılır", notes);
                // The schema record is set back to 11 so Schema has an upgrade to perform on the
                // reopened file.
                var layer=(LayerTableRecord)t.GetObject(((Entity)t.GetObject(wasteModel.Nodes[0].Id, OpenMode.ForRead)).LayerId, OpenMode.ForRead); AssertTest(layer.IsOff, "Kapalı sistem katmanı yeniden açmada kapalı kalır", notes); WriteRaw(t,db,"BSH_SCHEMA",new[]{"11"}); Schema(t,db); AssertTest(ReadRaw(t,db,"BSH_SCHEMA")[0]=="12", "v11 veri şeması v12'ye yükselir", notes); }}
            } catch(System.Exception ex){notes.Add("FAIL: "+ex);}
            PlanLog("v12-kayit-test.txt",notes);
        }

        /// <summary>
        /// Per system, times Read and Compute, counts nodes, pipes and basins, and counts each
        /// basin's pipe keys that no model pipe carries.
        /// </summary>
        [CommandMethod("SBINCELE121")]
        public void Inspect121()
        {
            if (!RequireLicense()) return;
            var lines=new List<string>(); using(var t=Doc.Database.TransactionManager.StartTransaction()){lines.Add("FILE="+Doc.Name);var active=Active(t,Doc.Database);lines.Add("ACTIVE="+active);
            // SetActive changes what Read loads; the original system is restored afterwards, and
            // the transaction is never committed, so nothing written here is kept.
            foreach(var key in new[]{"AT","YS"}){ SetActive(t,Doc.Database,key); var sw=Stopwatch.StartNew(); var m=Read(t,Doc.Database);
                lines.Add(key+" nodes="+m.Nodes.Count+" pipes="+m.Pipes.Count+" basins="+m.Basins.Count+" read_ms="+sw.ElapsedMilliseconds);
                foreach(var basin in m.Basins) lines.Add("BASIN="+basin.Input.Name+" kind="+basin.Input.Kind+" pipes="+basin.Input.Pipes.Count+" missing="+basin.Input.Pipes.Count(x=>!m.Pipes.Any(p=>p.Key==x)));
                // A failing calculation becomes a CALC_ERROR line, so the other system is still
                // inspected.
                try{sw.Restart(); var rows=Compute(t,m); lines.Add("CALC="+rows.Count+" ms="+sw.ElapsedMilliseconds);}catch(System.Exception ex){lines.Add("CALC_ERROR="+ex.Message);}
            }
            SetActive(t,Doc.Database,active);}
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"sunet-inceleme.txt"),lines); Doc.Editor.WriteMessage("\n"+string.Join("\n",lines));
        }

        /// <summary>
        /// Passes the hidden-route and named-route records through map; names with no entry are
        /// dropped and names with the same target collapse. Example: map {A→B, C→C}, stored {A, X}
        /// gives {B}.
        /// </summary>
        private static void RenameRouteState(Transaction t,Dictionary<string,string> map)
        {
            foreach(var record in new[]{HiddenRoutes, NamedRoutes}) { var set=Routes(t,record); WriteRecord(t,Doc.Database,record,set.Where(map.ContainsKey).Select(v=>map[v]).Distinct()); }
        }
        private static HashSet<string> Routes(Transaction t,string record){ return new HashSet<string>(ReadRecord(t,Doc.Database,record),StringComparer.Ordinal); }
        /// <summary>
        /// Reshows each entity listed by hex handle that still carries plugin data; unparsable,
        /// null or erased handles leave the record, and only handles whose opening threw a platform
        /// exception stay for a later try.
        /// </summary>
        private static void RestoreRouteVisibility(Transaction t)
        {
            var kept=new List<string>();
            foreach(var s in ReadRecord(t,Doc.Database,HiddenEntities))
            { long h; if(!long.TryParse(s,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out h))continue;
              try{var id=Doc.Database.GetObjectId(false,new Handle(h),0); if(id.IsNull||id.IsErased)continue; var e=t.GetObject(id,OpenMode.ForRead)as Entity;
                if(e!=null&&Data(e)!=null&&!e.Visible){e.UpgradeOpen();e.Visible=true;}}catch(Gssoft.Gscad.Runtime.Exception){kept.Add(s);}
            }
            WriteRecord(t,Doc.Database,HiddenEntities,kept);
        }
        /// <summary>
        /// A pipe gets its route, a manhole the routes of every pipe ending at it (empty when
        /// none), a profile marker the route in its data. Other model-space entities with plugin
        /// data share the set of their render owner (P:, N:, R: key) or, for an LN123 label, of
        /// that pipe; the rest are left out.
        /// </summary>
        private static Dictionary<ObjectId,HashSet<string>> RouteObjects(Transaction t,Model m)
        {
            var result=new Dictionary<ObjectId,HashSet<string>>(); var attached=new Dictionary<string,HashSet<string>>();
            var nodeRoutes=m.Pipes.SelectMany(p=>new[]{new {Node=p.A,Route=p.Route},new {Node=p.B,Route=p.Route}}).ToLookup(v=>v.Node,v=>v.Route);
            foreach(var p in m.Pipes){var set=new HashSet<string>{p.Route};result[p.Id]=set;attached["P:"+p.Key]=set;}
            foreach(var n in m.Nodes){var set=new HashSet<string>(nodeRoutes[n.Key]);result[n.Id]=set;attached["N:"+n.Key]=set;}
            foreach(var p in m.Profiles){var d=ProfileData(p);var set=new HashSet<string>{d[1]};attached["R:"+p.Handle]=set;result[p.ObjectId]=set;}
            foreach(ObjectId id in Space(t,Doc.Database)) {
                if(result.ContainsKey(id))continue;
                var e=t.GetObject(id,OpenMode.ForRead)as Entity; if(e==null)continue;
                var d=Data(e);if(d==null)continue;
                var owner=RenderOwner(e);HashSet<string> set;
                if(owner!=null&&attached.TryGetValue(owner,out set)) result[id]=set;
                else if(d.Length>=2&&d[0]=="LN123"&&attached.TryGetValue("P:"+d[1],out set)) result[id]=set;
            }
            return result;
        }
        /// <summary>
        /// First erases LN123 texts whose pipe is gone, whose route is not named, or that repeat an
        /// earlier label of the same pipe; then creates or updates one text per pipe of each named
        /// route.
        /// </summary>
        private static void RenderRouteNames(Transaction t,BlockTableRecord b,Model m)
        {
            var enabled = Routes(t,NamedRoutes);
            var pipeByKey = m.Pipes.ToDictionary(p => p.Key);
            var labels = new Dictionary<string, DBText>();
            foreach (ObjectId id in b) {
                var text = t.GetObject(id, OpenMode.ForRead) as DBText; if (text == null) continue;
                var d = Data(text); if (d == null || d.Length < 2 || d[0] != "LN123") continue;
                Pipe owner; if (!pipeByKey.TryGetValue(d[1], out owner) || !enabled.Contains(owner.Route) || labels.ContainsKey(d[1])) { text.UpgradeOpen(); text.Erase(); }
                else labels[d[1]] = text;
            }
            if (enabled.Count == 0) return;
            EnsurePlanLayer(t, "SB_HAT_ADI", 7);
            // Scale 1000 gives a text height of 1000 / 500 = 2.
            double height = DrawingStyle(t).Scale / 500.0;
            var nodes = m.Nodes.ToDictionary(n => n.Key);
            foreach (var pipe in m.Pipes.Where(p => enabled.Contains(p.Route))) {
                Node start, end; if (!nodes.TryGetValue(pipe.A, out start) || !nodes.TryGetValue(pipe.B, out end)) continue;
                var delta = end.P - start.P; if (delta.Length < .00000001) continue;
                double angle = Math.Atan2(delta.Y, delta.X);
                // Folds the angle into [-90°, 90°] so names read left to right: a pipe heading
                // 135° gets text at -45°.
                if (angle > Math.PI / 2) angle -= Math.PI; if (angle < -Math.PI / 2) angle += Math.PI;
                var normal = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);
                DBText text; if (!labels.TryGetValue(pipe.Key, out text)) { text = new DBText(); Add(t, b, text, "SB_HAT_ADI"); Put(text, "LN123", pipe.Key); } else text.UpgradeOpen();
                text.TextString = pipe.Route; text.Height = height; text.WidthFactor = .8; text.Rotation = angle;
                // Midpoint of the pipe, shifted three text heights along the left normal of the
                // folded direction.
                text.Position = start.P + delta * .5 + normal * (3 * height);
            }
        }
        /// <summary>
        /// Hides an object only when all its routes are hidden, so a shared manhole stays visible
        /// while any of its routes is shown. The record gets the handles hidden now plus
        /// already-hidden ones it listed before, and is emptied when no route is hidden.
        /// </summary>
        private static void ApplyRouteVisibility(Transaction t,Model m)
        {
            var hidden=Routes(t,HiddenRoutes);
            var changed=new List<string>();
            var before=new HashSet<string>(ReadRecord(t,Doc.Database,HiddenEntities));
            if(hidden.Count==0){WriteRecord(t,Doc.Database,HiddenEntities,changed);return;}
            foreach(var pair in RouteObjects(t,m)) {
                if(pair.Value.Count==0||pair.Value.Any(x=>!hidden.Contains(x)))continue;
                var e=(Entity)t.GetObject(pair.Key,OpenMode.ForRead);
                if(e.Visible){e.UpgradeOpen();e.Visible=false;changed.Add(e.Handle.ToString());} else if(before.Contains(e.Handle.ToString()))changed.Add(e.Handle.ToString());
            }
            WriteRecord(t,Doc.Database,HiddenEntities,changed);
        }
        private static ObjectId[] RouteSelection(Transaction t,Model m,string route)
        {
            return RouteObjects(t,m).Where(x=>x.Value.Contains(route)).Select(x=>x.Key).ToArray();
        }
        /// <summary>
        /// Only route is taken out of the hidden list, so other hidden routes stay hidden. The
        /// commit and regen come before the pick set is set; addingRelated is restored even if that
        /// call throws.
        /// </summary>
        private static void SelectRoute(string route)
        {
            using(var t=Doc.Database.TransactionManager.StartTransaction()){
                RestoreRouteVisibility(t);
                var hidden=Routes(t,HiddenRoutes);hidden.Remove(route);WriteRecord(t,Doc.Database,HiddenRoutes,hidden);
                var m=Read(t,Doc.Database);ApplyRouteVisibility(t,m);
                var ids=RouteSelection(t,m,route);t.Commit();Doc.Editor.Regen();
                bool old=addingRelated;addingRelated=true;try{Doc.Editor.SetImpliedSelection(ids);}finally{addingRelated=old;}
                Doc.Editor.WriteMessage("\n"+route+": "+ids.Length+" hat elemanı seçildi. Ortak bacalar da seçime dahildir.");
            }
        }
        /// <summary>
        /// Takes the route of the picked pipe or label, otherwise the single route of any other
        /// route object; a shared manhole with several routes yields none and a notice asks for the
        /// pipe.
        /// </summary>
        [CommandMethod("SBHATSEC",CommandFlags.Redraw|CommandFlags.UsePickSet)]
        public void SelectRouteCommand()
        {
            if(!RequireLicense()) return;
            var hover=PickRouteHover(); if(hover.Status!=PromptStatus.OK)return;
            string route=null;
            using(var t=Doc.Database.TransactionManager.StartTransaction()){
                var m=Read(t,Doc.Database); var pipe=ResolvePipe(t,m,hover.ObjectId);
                if(pipe!=null)route=pipe.Route;else{ HashSet<string> set;if(RouteObjects(t,m).TryGetValue(hover.ObjectId,out set) && set.Count==1)route=set.First();}
            }
            if(route==null) Notice("Etkin sisteme ait bir boru veya boru etiketi seçin. Ortak bacada hattın borusunu seçin.");
            else SelectRoute(route);
        }

    }
}
