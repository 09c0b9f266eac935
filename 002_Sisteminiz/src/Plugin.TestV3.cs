/*
 * Holds a reference-table regression test, the calculation tables and their viewer, and the shared
 * helpers that find setting markers and build terrain surfaces. Setting scans model space for the
 * active system's marker with a given code, which Criteria and the terrain commands use.
 * BuildTerrain turns selected points, 3DFACEs and straight polylines into survey points or
 * triangles, sampling polyline segments through SampleSegment under a 10000-point limit, and
 * passes them to CachedTerrain. TerrainValues reads marker data in both the inline form and the
 * Xrecord form written by SaveTerrainValues.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Exception = System.Exception;

namespace Sebeke
{
public partial class Plugin : IExtensionApplication
{
    [CommandMethod("SBTESTV3")]
    public void TestV3()
    {
        if (!RequireLicense()) return;
        // TestV2 runs first, so these checks work on the drawing it leaves.
        TestV2();
        var r=new List<string>(); string dir=Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        try
        {
            Point3dHolder moved=new Point3dHolder();
            string labelKey=null;
            using(Transaction t=Doc.Database.TransactionManager.StartTransaction())
            {
                var m=Read(t,Doc.Database);var results=Compute(t,m);
                AssertTest(ReferenceResults(m,results,false).Columns.Count==25,"Atıksu cetveli 25 sütun",r);
                AssertTest(ReferenceResults(m,results,false).Rows.Count==4,"Atıksu cetveli tüm boruları içeriyor",r);
                // The first basin becomes a rain basin only in memory, to build a rain table
                // without saving that change.
                m.Basins[0].Input.Kind="Yagmur";m.Basins[0].Input.Runoff=0.7;m.Basins[0].Input.IntensityMmH=36;m.Basins[0].Input.DurationMin=10;
                var rain=ReferenceResults(m,Compute(t,m),true);
                AssertTest(rain.Columns.Count==26&&rain.Rows.Count==4,"Yağmursuyu cetveli 26 sütun ve mansap tür aktarımı",r);
                AssertTest(Math.Abs(double.Parse(Convert.ToString(rain.Rows[rain.Rows.Count-1][5]))-0.07)<1e-8,"Kümülatif izafi havza alanı 0.07 ha",r);
                var label=m.Labels.Select(id=>t.GetObject(id,OpenMode.ForRead)).OfType<DBText>().First(e=>BaseLayer(e.Layer)=="ILBANK_BacaKotu");
                // The label key in entry 2 identifies the same label after refreshes rebuild the
                // drawing.
                labelKey=Data(label)[2];
                // The label is moved by (3,4), a distance of 5, and the next block expects two
                // refreshes to leave it at that position.
                label.UpgradeOpen();label.Position=label.Position+new Vector3d(3,4,0);moved.P=label.Position;
                t.Commit();
            }
            Refresh(Doc);Refresh(Doc);
            using(Transaction t=Doc.Database.TransactionManager.StartTransaction())
            {
                var m=Read(t,Doc.Database);
                var labels=m.Labels.Select(id=>t.GetObject(id,OpenMode.ForRead)).OfType<DBText>().ToList();
                var label=labels.First(e=>BaseLayer(e.Layer)=="ILBANK_BacaKotu"&&Data(e)[2]==labelKey);
                AssertTest(label.Position.DistanceTo(moved.P)<1e-8,"Elle taşınan yazı iki yenilemede korunur",r);
                AssertTest(labels.Count(e=>BaseLayer(e.Layer)=="ILBANK_AkarKotu")==m.Pipes.Count*2,"Her boruda iki bağımsız akar kotu etiketi",r);
                AssertTest(labels.Any(e=>e.TextString=="BACA NO")&&labels.Any(e=>e.TextString=="KAPAK ÜST KOTU")&&labels.Any(e=>e.TextString=="KESİT VE TİPİ"),"Boykesit referans bant başlıkları",r);
                AssertTest(labels.Any(e=>e.TextString=="1:1000")&&labels.Any(e=>e.TextString=="1:100"),"Profil yatay/düşey ölçekleri",r);
                AssertTest(labels.Any(e=>e.TextString.Contains("BACASINDAN GELEN KOL")),"Yan kol bağlantı notu",r);
                AssertTest(labels.Any(e=>BaseLayer(e.Layer)=="TurProfTxt"&&e.TextString=="B-03"),"Profil son bacası etiketlenir",r);
            }
            Doc.Database.SaveAs(Path.Combine(dir,"Ornek-v09.dwg"),DwgVersion.Current);
        }
        catch(Exception ex){r.Add("FAIL: "+ex);}
        File.WriteAllLines(Path.Combine(dir,"referans-test-v09.txt"),r,Encoding.UTF8); Doc.Editor.WriteMessage("\n"+string.Join("\n",r));
    }
    static DataTable ReferenceResults(Model m, List<EdgeResult> results, bool rain)
    {
        return Tables(m, results, rain);
    }

    /// <summary>
    /// Builds a table row by row in result order; upstream totals are added to each pipe's end
    /// node, so they carry downstream only when upstream pipes come earlier in the list.
    /// </summary>
    static DataTable LegacyResults(Model m, List<EdgeResult> results, bool rain)
    {
        var table=new DataTable(rain?"YAĞMURSUYU":"ATIKSU");
        foreach(var name in rain?RainHeaders:WasteHeaders)table.Columns.Add(name);
        var byName=results.ToDictionary(r=>r.Pipe.Id,r=>r.Pipe);
        var upstream=m.Nodes.ToDictionary(n=>n.Key,n=>0.0);
        var kinds=m.Nodes.ToDictionary(n=>n.Key,n=>new HashSet<string>());
        var flows=m.Nodes.ToDictionary(n=>n.Key,n=>new HashSet<double>());
        foreach(var result in results)
        {
            var edge=result.Pipe;var from=m.Nodes.First(n=>n.Key==edge.From);
            var to=m.Nodes.First(n=>n.Key==edge.To);
            double local=0,runoffArea=0;
            // Basin kinds and rain intensities seen upstream are inherited from the start node,
            // then this pipe's own basins are added.
            var inherited=new HashSet<string>(kinds[edge.From]);var intensities=new HashSet<double>(flows[edge.From]);
            foreach(var basin in m.Basins.Where(b=>b.Input.Pipes.Contains(edge.Id)))
            {
                var input=basin.Input;inherited.Add(input.Kind);
                if(input.Kind=="Yagmur")
                {
                    // A rain basin's area is split over its pipes by length and given in ha; e.g.
                    // 5000 m² over pipes of 40 m and 60 m gives the 40 m pipe 0.5·40/100 = 0.2 ha.
                    double area=input.AreaM2/10000*edge.Length/input.Pipes.Sum(p=>byName[p].Length);
                    local+=area;runoffArea+=area*input.Runoff;intensities.Add(input.IntensityMmH);
                }
            }
            // Totals pass to the end node before the kind filter, so pipes left out of this table
            // still feed downstream area.
            double totalRain=upstream[edge.From]+local;
            upstream[edge.To]=upstream[edge.To]+totalRain;
            kinds[edge.To].UnionWith(inherited);
            flows[edge.To].UnionWith(intensities);
            // The rain table keeps only pipes with rain upstream, and the waste table only pipes
            // without it.
            if ((rain && !inherited.Contains("Yagmur")) || (!rain && inherited.Contains("Yagmur"))) continue;
            double depth=result.Hydraulic.DepthRatio*edge.DiameterMm/1000;
            // Full and half flow are shown only when the upstream invert lies above the downstream
            // invert; otherwise a dash.
            string fullFlow=edge.UpInvert>edge.DownInvert?S(result.Hydraulic.FullLs):"—";
            string halfFlow=edge.UpInvert>edge.DownInvert?S(result.Hydraulic.FullLs/2):"—";
            string slope=Reciprocal(edge.Length,edge.UpInvert-edge.DownInvert,false);
            // When the result has no finite intensity, a single distinct upstream intensity is
            // used; zero or several give NaN.
            double rainIntensity=NetworkEngine.Finite(result.RainIntensity)?result.RainIntensity:(intensities.Count==1?intensities.First():double.NaN);
            if(rain)
            {
                // Intensity·10000/3600 converts mm/h to L/s per hectare, e.g. 36 mm/h gives 100;
                // flow time is length/velocity/60 in minutes.
                table.Rows.Add(
                    from.Name,to.Name,S(local),local>0?S(runoffArea/local):"—",
                    NetworkEngine.Finite(result.RainDuration)?S(result.RainDuration):"Hesaplanmadı",
                    S(rainIntensity),S(rainIntensity*10000/3600),
                    result.Hydraulic.Velocity>0?S(edge.Length/result.Hydraulic.Velocity/60):"—",
                    S(runoffArea),S(totalRain),S(edge.DiameterMm),S(result.TotalLs),slope,S(depth),
                    S(result.Hydraulic.Velocity),S(edge.Length),fullFlow,S(result.Hydraulic.DepthRatio*100),
                    S(from.Ground),S(to.Ground),S(edge.UpInvert),S(edge.DownInvert),
                    S(from.Ground-edge.UpInvert),S(to.Ground-edge.DownInvert),halfFlow);
            }
            else
            {
                table.Rows.Add(
                    from.Name,to.Name,S(edge.Length),S(result.LocalLs),S(result.UpstreamLs),
                    S(result.TotalLs),S(from.Ground),S(to.Ground),S(edge.UpInvert),S(edge.DownInvert),
                    S(from.Ground-edge.UpInvert),S(to.Ground-edge.DownInvert),S(edge.UpInvert-edge.DownInvert),
                    slope,S(edge.DiameterMm),S(result.Hydraulic.DepthRatio*100),halfFlow,
                    fullFlow,S(result.Hydraulic.Velocity),S(depth));
            }
        }
        return table;
    }

    static void ReferenceWindow(Model m, List<EdgeResult> results)
    {
        using (var f=new Form { Text="Örnek cetvel düzeni — v0.10", Width=1400, Height=650, StartPosition=FormStartPosition.CenterParent })
        {
            var tabs=new TabControl { Dock=DockStyle.Fill };
            // A table without a name gets the checks-and-warnings tab title.
            foreach (var table in new []{ReferenceResults(m,results,false),ReferenceResults(m,results,true),Results(m,results)})
            {
                var page=new TabPage(string.IsNullOrEmpty(table.TableName)?"Kontroller / uyarılar":table.TableName);
                var grid=new DataGridView { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false,
                    DataSource=table, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells,
                    ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize };
                grid.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True;
                page.Controls.Add(grid);
                tabs.TabPages.Add(page);
            }
            f.Controls.Add(tabs);
            f.Controls.Add(new Label { Dock=DockStyle.Top, Height=65, Text="Örnek Excel sütun düzeni; tüm debiler L/s, doluluk y/D yüzdesidir. — : sonuç yok / uygulanamaz.\nYağmursuyu: projede seçilen sabit yağış veya IDF yöntemi kullanılır. Akış zamanı L/v ile bulunur.\nUyarılar sekmesini kontrol edin. İLBANK / İSKİ uygunluğu doğrulanmadı." });
            ShowBrandedDialog(f);
        }
    }

    /// <summary>
    /// Scans every model-space DBPoint and returns the first whose data starts with exactly code;
    /// Data ignores the inactive system, so each system finds only its own markers.
    /// </summary>
    static DBPoint Setting(Transaction t, string code)
    {
        foreach (ObjectId id in Space(t, Doc.Database))
        {
            var point=t.GetObject(id, OpenMode.ForRead) as DBPoint;
            if(point!=null){var data=Data(point); if(data!=null&&data.Length>0&&data[0]==code)return point;}
        }
        return null;
    }

    static SurveyPoint Survey(Point3d p) => new SurveyPoint(p.X,p.Y,p.Z);
    /// <summary>
    /// Uses planar length only and ignores Z; e.g. 25 m with step 10 gives ceil(2.5)=3 intervals
    /// and four points. Each call adds both ends, so joined segments repeat their shared vertex.
    /// </summary>
    static void SampleSegment(List<SurveyPoint> points, Point3d a, Point3d z, double step)
    {
        double planar=Math.Sqrt((a.X-z.X)*(a.X-z.X)+(a.Y-z.Y)*(a.Y-z.Y));
        double intervals=Math.Max(1,Math.Ceiling(planar/step));
        // Throws before adding anything when the list would pass 10000 points.
        if(intervals+1>10000-points.Count)throw new Exception("Arazi 10000 örnek sınırını aşıyor; daha büyük örnek aralığı seçin.");
        int n=(int)intervals;
        if(points.Count+n+1>10000)throw new Exception("Arazi 10000 örnek sınırını aşıyor; daha büyük örnek aralığı seçin.");
        for(int i=0;i<=n;i++)points.Add(Survey(a+(z-a)*((double)i/n)));
    }
    static TerrainSurface BuildTerrain(Transaction t,IEnumerable<ObjectId>ids,double span,double step)
    {
        var points=new List<SurveyPoint>();var inputLines=new List<SurveyPoint>();var triangles=new List<SurveyTriangle>();int sourceCount=0;
        foreach(var id in ids)
        {
            sourceCount++;
            // Any entity carrying network data of the active system is refused as a source.
            var entity=t.GetObject(id,OpenMode.ForRead) as Entity;if(entity==null||Data(entity)!=null)throw new Exception("Şebeke elemanları arazi kaynağı olarak seçilemez.");
            var dbPoint=entity as DBPoint;if(dbPoint!=null){points.Add(Survey(dbPoint.Position));continue;}
            var face=entity as Face;
            if(face!=null)
            {
                var a=Survey(face.GetVertexAt(0));var b=Survey(face.GetVertexAt(1));var c=Survey(face.GetVertexAt(2));var d=Survey(face.GetVertexAt(3));
                // A 3DFACE gives triangle a-b-c and, unless its fourth vertex coincides with the
                // third, also a-c-d.
                triangles.Add(new SurveyTriangle(a,b,c));if(SurveyTriangle.Distance(c,d)>1e-8)triangles.Add(new SurveyTriangle(a,c,d));continue;
            }
            var poly=entity as Polyline;
            if(poly!=null)
            {
                // An open polyline yields one segment per pair of neighbouring vertices; a closed
                // one adds the last-to-first segment through the modulo index.
                for(int i=0;i<poly.NumberOfVertices-(poly.Closed?0:1);i++)
                {
                    // Bulged arc segments throw; only straight segments are sampled.
                    if(Math.Abs(poly.GetBulgeAt(i))>1e-10)throw new Exception("Arazi polyline yay içeriyor; düz segmentler kullanın.");
                    SampleSegment(inputLines,poly.GetPoint3dAt(i),poly.GetPoint3dAt((i+1)%poly.NumberOfVertices),step);
                }
                continue;
            }
            var line3 = entity as Polyline3d;
            if(line3!=null){var vertices=line3.Cast<ObjectId>().Select(vertexId=>((PolylineVertex3d)t.GetObject(vertexId,OpenMode.ForRead)).Position).ToList();for(int i=0;i<vertices.Count-(line3.Closed?0:1);i++)SampleSegment(inputLines,vertices[i],vertices[(i+1)%vertices.Count],step);continue;}
            // Any other entity type ends the whole build with an error.
            throw new Exception("Desteklenen kaynaklar: POINT, düz 2B/3B POLYLINE, 3DFACE. Civil 3D özel yüzey nesnesini önce 3DFACE olarak dışa aktarın.");
        }
        points.AddRange(inputLines);
        // The check runs after the sampled lines are merged, so faces mixed with polylines are
        // refused as well as faces mixed with points.
        if(triangles.Count>0&&points.Count>0)throw new Exception("3DFACE yüzeyleri ile nokta/polyline kaynaklarını aynı seçimde karıştırmayın.");
        if(triangles.Count==0)
        {
            // Without faces, stored constraint entries starting with BREAK| add their points to
            // the survey set.
            foreach(var link in ReadTerrainConstraints(t).Where(v=>v.StartsWith("BREAK|")))points.AddRange(ConstraintPoints(link));
            return CachedTerrain(t,points,triangles,span,step,sourceCount);
        }
        // Only face vertices are checked for NaN or infinite coordinates before the surface is
        // built.
        if(triangles.Any(triangle=>new[]{triangle.A,triangle.B,triangle.C}.Any(p=>!NetworkEngine.Finite(p.X)||!NetworkEngine.Finite(p.Y)||!NetworkEngine.Finite(p.Z))))throw new Exception("Yüzeyde geçersiz koordinat.");
        return CachedTerrain(t,points,triangles,span,step,sourceCount);
    }
    static string[] TerrainValues(Transaction t,DBPoint marker)
    {
        // Without XRECORD_V1 at index 3 the inline handles are returned unchanged; with it, the
        // first three values are joined with the handles read from the Xrecord.
        var values=Data(marker);if(values.Length<4||values[3]!="XRECORD_V1")return values;
        // A flagged marker without an extension dictionary throws, asking for the terrain to be
        // linked again.
        if(marker.ExtensionDictionary.IsNull)throw new Exception("Arazi kaynak kaydı bulunamadı; SBARAZI ile yeniden bağlayın.");
        var dict=(DBDictionary)t.GetObject(marker.ExtensionDictionary,OpenMode.ForRead);
        var record=(Xrecord)t.GetObject(dict.GetAt("SB_TERRAIN_SOURCES"),OpenMode.ForRead);
        using(var data=record.Data)return values.Take(3).Concat(data.AsArray().Select(x=>Convert.ToString(x.Value))).ToArray();
    }
}
}
