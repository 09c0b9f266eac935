/*
 * Runs self-tests for the pipe network model and writes pass or fail lines to named log files
 * through PlanLog. SBTESTV7 builds nodes, pipes, a basin and a profile in one transaction. It
 * removes intermediate manholes, checks what the merged pipe keeps, and then renders reference
 * labels for each authority and scale. The erase tests are a chain of commands: each one queues
 * the next through SendStringToExecute, and they share eraseTestKey, eraseRoute and eraseLog
 * across the ERASE, undo and redo checks. The remaining helpers build sequential node names and
 * read stored drawing defaults.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Sebeke {
    public partial class Plugin : IExtensionApplication {
        /// <summary>
        /// Runs TestV6 first, then collects assertions in a local log. Any exception inside the try
        /// is caught and recorded as a FAIL line, so the log file is still written at the end.
        /// </summary>
        [CommandMethod("SBTESTV7")]
        public void TestV7() {
            if (!RequireLicense()) return;
            TestV6();
            var log = new List<string>();
            try {
                // Whole-number labels round half up: 37.5 becomes "38", while 37.49 becomes "37".
                AssertTest(LabelNumber(37.5, true, "0.00") == "38" && LabelNumber(37.49, true, "0.00") == "37", "Tam sayı yuvarlama yarımda yukarı", log);
                // The same magnitude gives "1/48" for a positive slope and a "TERS" prefix for a
                // negative one; a zero slope gives "YATAY".
                AssertTest(Reciprocal(37, 0.77, true) == "1/48" && Reciprocal(37, -0.77, true) == "TERS 1/48" && Reciprocal(37, 0, true) == "YATAY", "Eğim yuvarlaması ters/yatay durumunu korur", log);
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction()) {
                    BlockTableRecord space = Space(t, Doc.Database);
                    var model = new Model();
                    // Three nodes in a rising chain, so the middle one is an intermediate manhole
                    // that can be removed.
                    Node first = NewNode(t, space, model, new Point3d(1000, 1000, 0), 775, 2);
                    Node middle = NewNode(t, space, model, new Point3d(1037, 1004, 0), 774, 2);
                    Node last = NewNode(t, space, model, new Point3d(1075, 1012, 0), 773, 2);
                    // A long name is used later to check that it still fits inside the callout
                    // circle.
                    first.Name = "Y1-123456789";
                    SaveNode(t, first);
                    // The upper pipe is 300 with levels 773 to 772, and the lower pipe is 400 with
                    // 772 to 771. After merging, the expected values are diameter 400 and outer
                    // levels 773 and 771.
                    Pipe upper = NewPipe(t, space, model, first, middle, 300, "V7TEST", 773, 772);
                    Pipe lower = NewPipe(t, space, model, middle, last, 400, "V7TEST", 772, 771);
                    upper.Material = lower.Material = "BB";
                    // Only the outer ends are locked (A of upper at first, B of lower at last), so
                    // the merge must carry both locks onto the joined pipe.
                    upper.LockA = lower.LockB = true;
                    SavePipe(t, upper);
                    SavePipe(t, lower);

                    // Closed triangle outline for the basin. It is added before any rendering, so
                    // it never appears among the newly drawn entities counted below.
                    var outline = new Polyline();
                    outline.AddVertexAt(0, new Point2d(990, 1010), 0, 0, 0);
                    outline.AddVertexAt(1, new Point2d(1040, 1010), 0, 0, 0);
                    outline.AddVertexAt(2, new Point2d(1040, 1030), 0, 0, 0);
                    outline.Closed = true;
                    // The basin is assigned to both pipes, so after merging, its pipe list must
                    // collapse to the single joined key.
                    var basin = new Basin {
                        Id = Add(t, space, outline, "SB_VERI"),
                        Input = new BasinInput { Id = "V7BASIN", Name = "Test", AreaM2 = 500, DirectLs = 10, Pipes = new List<string> { upper.Key, lower.Key } }
                    };
                    SaveBasin(t, basin);
                    model.Basins.Add(basin);

                    var profile = new DBPoint(new Point3d(1000, 900, 0));
                    Add(t, space, profile, "SB_VERI");
                    Put(profile, new string[] { "R", "V7TEST", "765", "5", ".5", upper.Key, lower.Key, "1" });
                    model.Profiles.Add(profile);

                    // Total flow of the last computed result is taken before removal, then
                    // compared afterwards within 1e-8.
                    double total = Compute(t, model).Last().TotalLs;
                    RemoveManholes(t, space, model, new string[] { middle.Key });
                    // Single throws unless exactly one pipe remains; the outer catch then logs it
                    // as FAIL.
                    Pipe joined = model.Pipes.Single();
                    AssertTest(model.Nodes.Count == 2 && joined.A == first.Key && joined.B == last.Key, "Ara baca silinince menba ve mansap tek boruyla bağlanır", log);
                    AssertTest(joined.Diameter == 400 && joined.Za == 773 && joined.Zb == 771 && joined.LockA && joined.LockB, "Büyük çap, dış uç kotları ve kilitleri korunur", log);
                    AssertTest(basin.Input.Pipes.SequenceEqual(new string[] { joined.Key }) && Math.Abs(Compute(t, model).Last().TotalLs - total) < 1e-8, "Birleşen borunun havza ataması ve toplam debisi korunur", log);
                    AssertTest(ReferenceEquals(ProfilePipes(model, Data(profile)).Single(), joined), "Kısmi profil başlangıç/bitiş kimlikleri yeni boruya aktarılır", log);

                    // Removing an end manhole must throw. Any exception type counts, and the node
                    // count must stay at 2.
                    bool rejected = false;
                    try {
                        RemoveManholes(t, space, model, new string[] { first.Key });
                    } catch {
                        rejected = true;
                    }
                    AssertTest(rejected && model.Nodes.Count == 2, "Uç baca belirsiz bağlantı oluşturmadan reddedilir", log);

                    // Two authorities times three scales gives six render passes. Each pass stores
                    // a STYLE setting, refreshes the reference layers and clears labelOffsets
                    // before drawing.
                    foreach (string authority in new string[] { "ILBANK", "ISKI" }) {
                        foreach (int scale in new int[] { 200, 500, 1000 }) {
                            StoreSetting(t, space, "STYLE", new string[] { F(scale), authority, "V7 test", "1" });
                            ReferenceLayers(t, Doc.Database);
                            labelOffsets.Clear();
                            // Counts entities before rendering; Skip(before) then keeps only those
                            // appended by RenderReference.
                            int before = space.Cast<ObjectId>().Count();
                            RenderReference(t, space, model);
                            List<Entity> drawn = space.Cast<ObjectId>().Skip(before).Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<Entity>().ToList();

                            // ILBANK expects no wipeout and ISKI exactly one; both expect exactly
                            // one closed three-vertex polyline among the new entities.
                            bool layout = drawn.OfType<Wipeout>().Count() == (authority == "ILBANK" ? 0 : 1)
                                && drawn.OfType<Polyline>().Count(pl => pl.Closed && pl.NumberOfVertices == 3) == 1;
                            AssertTest(layout, authority + " 1/" + scale + ": kurumuna göre üçgen ve maske düzeni", log);

                            bool wholeLength = drawn.OfType<DBText>().Any(x => {
                                string[] data = Data(x);
                                return data != null && data.Contains("L:" + joined.Key) && !x.TextString.Contains(".");
                            });
                            AssertTest(wholeLength, authority + " 1/" + scale + ": plan boyu tam sayı", log);

                            if (authority == "ILBANK") {
                                // The callout circle is found by its data fields; First throws if
                                // it is missing, which ends the test as FAIL.
                                Circle circle = drawn.OfType<Circle>().First(x => Get(Data(x), 1) == "CALLOUT" && Get(Data(x), 2) == first.Key);
                                DBText label = drawn.OfType<DBText>().First(x => x.TextString == first.Name);
                                // The clone is rotated by minus the label rotation about the
                                // circle centre, so its extents are axis-aligned. The half-extents
                                // are measured from the centre, and the diagonal must be less than
                                // the radius, which puts every box corner inside the circle. For
                                // example, half width 3 and half height 4 need a radius above 5.
                                using (var copy = (DBText)label.Clone()) {
                                    copy.TransformBy(Matrix3d.Rotation(-label.Rotation, Vector3d.ZAxis, circle.Center));
                                    Extents3d extents = copy.GeometricExtents;
                                    double halfWidth = Math.Max(Math.Abs(extents.MinPoint.X - circle.Center.X), Math.Abs(extents.MaxPoint.X - circle.Center.X));
                                    double halfHeight = Math.Max(Math.Abs(extents.MinPoint.Y - circle.Center.Y), Math.Abs(extents.MaxPoint.Y - circle.Center.Y));
                                    AssertTest(Math.Sqrt(halfWidth * halfWidth + halfHeight * halfHeight) < circle.Radius, "Uzun baca adı 1/" + scale + " çemberine sığar", log);
                                }
                            } else {
                                // Two leader lines are expected because only first and last nodes
                                // remain after the merge.
                                AssertTest(drawn.OfType<Line>().Count(l => Data(l) != null && Data(l).Length == 3 && Data(l)[1] == "LEADER") == 2, "İSKİ 1/" + scale + ": baca başına yalnız bir bağlantı çizgisi", log);
                            }
                        }
                    }

                    // Moving the label by 20,20 places the balloon along the (1,1) diagonal. A dot
                    // product within 1e-9 of 1 means the leader points exactly along that
                    // direction.
                    first.LabelX = 20;
                    first.LabelY = 20;
                    // Stores the ISKI 1/500 style with last field "0" before rendering again.
                    StoreSetting(t, space, "STYLE", new string[] { "500", "ISKI", "V7 test", "0" });
                    int count = space.Cast<ObjectId>().Count();
                    RenderReference(t, space, model);
                    Line leader = space.Cast<ObjectId>().Skip(count).Select(id => t.GetObject(id, OpenMode.ForRead)).OfType<Line>().First(l => {
                        string[] data = Data(l);
                        return data != null && data.Length == 3 && data[1] == "LEADER" && data[2] == first.Key;
                    });
                    Vector3d direction = (leader.EndPoint - leader.StartPoint).GetNormal();
                    AssertTest(Math.Abs(direction.DotProduct(new Vector3d(1, 1, 0).GetNormal()) - 1) < 1e-9, "Taşınan İSKİ balonu doğrudan bacaya yönelir", log);
                    AssertTest(!DrawingStyle(t).WholeNumbers && LabelNumber(37.45, false, "0.00") == "37.45", "Ondalıklı gösterime geri dönülebilir", log);
                    // The joined pipe's length must equal the straight distance from first to
                    // last, and its levels must be unchanged by the label options.
                    AssertTest(joined.Za == 773 && joined.Zb == 771 && Math.Abs(Length(model, joined) - first.P.DistanceTo(last.P)) < 1e-9, "Etiket seçenekleri gerçek geometri ve kotları değiştirmez", log);

                    // Extends the chain last, fourth, fifth so that two adjacent intermediate
                    // manholes can be removed in one call.
                    Node fourth = NewNode(t, space, model, new Point3d(1100, 1012, 0), 772, 2);
                    Node fifth = NewNode(t, space, model, new Point3d(1125, 1012, 0), 771, 2);
                    Pipe third = NewPipe(t, space, model, last, fourth, 400, "V7TEST", 771, 770);
                    Pipe fourthPipe = NewPipe(t, space, model, fourth, fifth, 400, "V7TEST", 770, 769);
                    third.Material = fourthPipe.Material = "BB";
                    SavePipe(t, third);
                    SavePipe(t, fourthPipe);
                    // Removing last and fourth together must leave a single pipe from first to
                    // fifth.
                    RemoveManholes(t, space, model, new string[] { last.Key, fourth.Key });
                    AssertTest(model.Pipes.Count == 1 && model.Pipes[0].A == first.Key && model.Pipes[0].B == fifth.Key, "İki bitişik ara baca tek bağlantıya dönüşür", log);

                    // The side branch makes fifth a junction with two incoming pipes and one
                    // outgoing pipe. Removal must throw and leave all three pipes.
                    Node side = NewNode(t, space, model, new Point3d(1125, 1040, 0), 772, 2);
                    Node outlet = NewNode(t, space, model, new Point3d(1150, 1012, 0), 770, 2);
                    NewPipe(t, space, model, side, fifth, 400, "YAN-TEST", 770, 769);
                    NewPipe(t, space, model, fifth, outlet, 400, "V7TEST", 769, 768);
                    rejected = false;
                    try {
                        RemoveManholes(t, space, model, new string[] { fifth.Key });
                    } catch {
                        rejected = true;
                    }
                    AssertTest(rejected && model.Pipes.Count == 3, "Birleşim bacası yanlış kollar bağlanmadan reddedilir", log);
                }
            } catch (System.Exception ex) {
                log.Add("FAIL: " + ex);
            }
            // Written even after a failure, since the catch above only appends to the log.
            PlanLog("plan-test-v09.txt", log);
        }

        /// <summary>
        /// Builds a straight three-node line at x 20000 to 20050, erases the middle node with the
        /// native ERASE command, and queues SBTESTERASECHECK.
        /// </summary>
        [CommandMethod("SBTESTERASE")]
        public void TestNativeErase() {
            if (!RequireLicense()) return;
            eraseLog.Clear();
            Run((t, b, m) => {
                // The later checks count pipes by eraseRoute, so an earlier run in the same
                // drawing would skew them; this step refuses in that case.
                if (m.Pipes.Any(p => p.Route == eraseRoute)) throw new System.Exception("Bu test çiziminde ERASE testi zaten var.");
                Node first = NewNode(t, b, m, new Point3d(20000, 0, 0), 102, 2);
                Node middle = NewNode(t, b, m, new Point3d(20025, 0, 0), 101, 2);
                Node last = NewNode(t, b, m, new Point3d(20050, 0, 0), 100, 2);
                NewPipe(t, b, m, first, middle, 300, eraseRoute, 100, 99);
                NewPipe(t, b, m, middle, last, 300, eraseRoute, 99, 98);
                // Stored in a field because the follow-up commands run later and look the node up
                // by this key.
                eraseTestKey = middle.Key;
                // handent resolves the node's handle to an entity for ERASE; the check command
                // runs only after ERASE completes.
                Doc.SendStringToExecute("_.ERASE (handent \"" + middle.Id.Handle.ToString() + "\") \nSBTESTERASECHECK\n", true, false, false);
            });
        }

        /// <summary>
        /// NoUndoMarker keeps this command from adding its own undo mark, so the queued U steps
        /// back over the ERASE.
        /// </summary>
        [CommandMethod("SBTESTERASECHECK", CommandFlags.NoUndoMarker)]
        public void CheckNativeErase() {
            if (!RequireLicense()) return;
            try {
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction()) {
                    Model m = Read(t, Doc.Database);
                    // After ERASE, the node must be gone and the route must hold exactly one pipe.
                    AssertTest(!m.Nodes.Any(n => n.Key == eraseTestKey) && m.Pipes.Count(p => p.Route == eraseRoute) == 1, "Native ERASE ara bacayı silip hattı birleştirir", eraseLog);
                }
                // A failed assertion is only logged and the chain continues; an exception skips
                // this line and ends the chain.
                Doc.SendStringToExecute("_.U\nSBTESTERASEUNDO\n", true, false, false);
            } catch (System.Exception ex) {
                eraseLog.Add("FAIL: " + ex);
            }
            // The log is rewritten at each step with all entries gathered since SBTESTERASE
            // cleared it.
            PlanLog("erase-test-v09.txt", eraseLog);
        }

        [CommandMethod("SBTESTERASEUNDO", CommandFlags.NoUndoMarker)]
        public void CheckNativeEraseUndo() {
            if (!RequireLicense()) return;
            try {
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction()) {
                    Model m = Read(t, Doc.Database);
                    // After one U, the node and both original pipes must be back.
                    AssertTest(m.Nodes.Any(n => n.Key == eraseTestKey) && m.Pipes.Count(p => p.Route == eraseRoute) == 2, "Tek UNDO silinen bacayı ve iki boruyu geri getirir", eraseLog);
                }
                Doc.SendStringToExecute("_.REDO\nSBTESTERASEREDO\n", true, false, false);
            } catch (System.Exception ex) {
                eraseLog.Add("FAIL: " + ex);
            }
            PlanLog("erase-test-v09.txt", eraseLog);
        }

        [CommandMethod("SBTESTERASEREDO", CommandFlags.NoUndoMarker)]
        public void CheckNativeEraseRedo() {
            if (!RequireLicense()) return;
            try {
                using (Transaction t = Doc.Database.TransactionManager.StartTransaction()) {
                    Model m = Read(t, Doc.Database);
                    // After REDO, the state must again match the single merged pipe.
                    AssertTest(!m.Nodes.Any(n => n.Key == eraseTestKey) && m.Pipes.Count(p => p.Route == eraseRoute) == 1, "REDO tek birleşmiş boruya döner", eraseLog);
                }
            } catch (System.Exception ex) {
                eraseLog.Add("FAIL: " + ex);
            }
            PlanLog("erase-test-v09.txt", eraseLog);
        }

        /// <summary>
        /// Requires an empty drawing. It stores an ILBANK 1/500 style and draws three 300 pipes
        /// running first, second, third, outlet with material BB.
        /// </summary>
        [CommandMethod("SBV7GORSEL")]
        public void VisualV7() {
            if (!RequireLicense()) return;
            Run((t, b, m) => {
                if (m.Nodes.Count > 0) throw new System.Exception("Boş test çizimi kullanın.");
                StoreSetting(t, b, "STYLE", new string[] { "500", "ILBANK", "Kullanıcının 18.09.2026 görseli", "1" });
                Node outlet = NewNode(t, b, m, new Point3d(-20, -12, 0), 775, 2);
                Node third = NewNode(t, b, m, new Point3d(0, 0, 0), 774.01, 1.5);
                Node second = NewNode(t, b, m, new Point3d(36.3, 7, 0), 774.78, 1.5);
                Node first = NewNode(t, b, m, new Point3d(65, 32, 0), 775.5, 1.5);
                third.Name = "Y1-5";
                second.Name = "Y1-6";
                SaveNode(t, third);
                SaveNode(t, second);
                Pipe[] pipes = {
                    NewPipe(t, b, m, first, second, 300, "Y1", 774.08, 773.28),
                    NewPipe(t, b, m, second, third, 300, "Y1", 773.28, 772.51),
                    NewPipe(t, b, m, third, outlet, 300, "Y1", 772.51, 772.39)
                };
                foreach (Pipe p in pipes) {
                    p.Material = "BB";
                    SavePipe(t, p);
                }
            });
            // Queued after Run, so the zoom window is applied once the drawing command has
            // finished.
            Doc.SendStringToExecute("_.ZOOM _W -8,-11 47,15 ", true, false, false);
        }

        /// <summary>
        /// Finds the highest number already used after "prefix-" (case-insensitive) and returns the
        /// next one with at least two digits. For prefix "Y1-" trimmed to "Y1" and names "Y1-05",
        /// "y1-7", "Y1-A", the highest is 7 and the result is "Y1-08". An empty prefix throws.
        /// </summary>
        static string NumberedName(IEnumerable<string> names, string prefix) {
            prefix = prefix.Trim().TrimEnd('-');
            if (string.IsNullOrWhiteSpace(prefix)) throw new System.Exception("Ön ek boş olamaz.");
            var used = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            int highest = 0;
            foreach (string name in used) {
                int number;
                if (name.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase) && int.TryParse(name.Substring(prefix.Length + 1), out number))
                    highest = Math.Max(highest, number);
            }
            string result;
            do {
                highest++;
                result = prefix + "-" + highest.ToString("00");
            } while (used.Contains(result));
            return result;
        }

        static string NodePrefix(Transaction t) {
            DBPoint setting = Setting(t, "NAMING");
            // Falls back to "B" when no NAMING setting exists; otherwise it takes data field 1.
            return setting == null ? "B" : Data(setting)[1];
        }

        static string NextNodeName(Transaction t, Model m) {
            return NumberedName(m.Nodes.Select(n => n.Name), NodePrefix(t));
        }

        static DrawDefaults ReadDrawSettings(Transaction t) {
            var defaults = new DrawDefaults();
            // Fields 1 to 7 of DRAW08 fill the defaults. Reverse is true only for exactly "1".
            DBPoint setting = Setting(t, "DRAW08");
            if (setting != null) {
                string[] data = Data(setting);
                defaults.Ground = Num(data[1]);
                defaults.Depth = Num(data[2]);
                defaults.Diameter = Num(data[3]);
                defaults.Spacing = Num(data[4]);
                defaults.Prefix = data[5];
                defaults.Material = data[6];
                defaults.Reverse = data[7] == "1";
            }
            // Read outside the if, so the node prefix is set even when DRAW08 is missing.
            defaults.NodePrefix = NodePrefix(t);
            return defaults;
        }
    }
}
