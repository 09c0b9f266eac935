using System;
using System.Collections.Generic;
using System.Globalization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Windows;
using Line = Gssoft.Gscad.DatabaseServices.Line;
using DBPoint = Gssoft.Gscad.DatabaseServices.DBPoint;
using DBText = Gssoft.Gscad.DatabaseServices.DBText;
using Image = System.Drawing.Image;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using DataGridView = System.Windows.Forms.DataGridView;
using Label = System.Windows.Forms.Label;

namespace Sebeke
{
    public partial class Plugin : IExtensionApplication
    {
        private const string AppName = "SEBEKE_DEMO_1";
        private const string BasinRecord122 = "BSH_BASIN_PIPES122";
        private const string Version10 = "13.1";
        private const string OwnerApp10 = "BSH_RENDER_10";
        private const string SystemApp12 = "BSH_SYSTEM12";
        private const string HiddenRoutes123 = "BSH_HIDDEN_ROUTES123";
        private const string NamedRoutes123 = "BSH_NAMED_ROUTES123";
        private const string HiddenEntities123 = "BSH_HIDDEN_ENTITIES123";
        private static PaletteSet palette;
        private static bool busy;
        private static readonly HashSet<Document> hooked = new HashSet<Document>();
        private static Dictionary<string, Vector3d> labelOffsets = new Dictionary<string, Vector3d>();
        private static readonly CultureInfo DraftCulture = CultureInfo.InvariantCulture;
        private static string[] WasteHeaders = { "Nod", "Kot", "Yon", "Koint", "Roleve aski", "Roleve x", "Roleve y", "Roleve v",
                                                 "Cap", "Boru ici cap", "Cukurova", "I", "m^2", "m^3", "qiz", "Tumm" };
        private static string[] RainHeaders = { "Nod", "Kot", "Yon", "Koint", "Roleve aski", "Roleve x", "Roleve y",
                                                "Roleve v", "Cap", "I", "m^2", "m^3", "qiz", "Tumm" };

        private static TerrainSurface activeTerrain;
        private static string terrainError;
        private static double terrainStep;
        private static Form liveForm;
        private static DataGridView[] liveGrids;
        private static Label liveStatus;
        private static Document liveDocument;
        private static string undoPipe;
        private static string undoMaterial;
        private static List<string> undoLog = new List<string>();
        private static readonly Dictionary<string, Image> commandIcons = new Dictionary<string, Image>(StringComparer.Ordinal);
        private static readonly Color BrandBackground = Color.FromArgb(18, 25, 34);
        private static readonly Color BrandSurface = Color.FromArgb(29, 40, 52);
        private static readonly Color BrandText = Color.FromArgb(248, 250, 248);
        private static readonly Color BrandOrange = Color.FromArgb(240, 145, 36);
        private static readonly Dictionary<Document, DeletionSnapshot> deletionSnapshots = new Dictionary<Document, DeletionSnapshot>();
        private static string eraseTestKey;
        private static string eraseRoute = "TEST-ERASE";
        private static readonly List<string> eraseLog = new List<string>();
        private static bool addingRelated;
        private static readonly Dictionary<ObjectId, double> invertAngles09 = new Dictionary<ObjectId, double>();
        private static readonly Dictionary<ObjectId, TerrainCache10> terrainCache10 = new Dictionary<ObjectId, TerrainCache10>();
        private static Form properties10;
        private static Document propertiesDocument10;
        private static DataGridView propertiesGrid10;
        private static Label propertiesStatus10;
        private static ObjectId[] propertyTargets10;
        private static bool changeDiameter10;
        private static bool changeN10;
        private static bool changeMaterial10;
        private static double diameterValue10;
        private static double nValue10;
        private static string materialValue10;
        private static string renderOwner10;
        private static HashSet<string> dirtyRender10;
        private static Dictionary<string, string> pendingRender10;

        private static RouteColorOverrule124 colorOverrule124;
        private static readonly Dictionary<Document, RouteView124> routeViews124 = new Dictionary<Document, RouteView124>();
        private static readonly HashSet<Document> visualHooks124 = new HashSet<Document>();
        private static bool visualIdle124;
        private static List<string> visualLog124 = new List<string>();
        private static ObjectId[] expected124;
        private static HashSet<string> crownScope131;

        private static RenbeRo.Licensing.LicenseClient licenseClient;
    }
}
