/*
 * Holds the plug-in's shared static state: record and application names, per-document registries,
 * the terrain cache, handles to the live and properties forms, pending property edits, render
 * tracking and visual hooks. Every field is static or const, so a plain field holds one value for
 * all open documents. Only the collections keyed by Document or ObjectId keep per-document or
 * per-entity entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Windows;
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
        private const string BasinRecord = "BSH_BASIN_PIPES122";
        /// <summary>
        /// Version appears in the load log and the SBSURUM notice. MarkCalculation also stores it
        /// as the third field of the calculation record.
        /// </summary>
        private const string Version = "13.1";
        private const string OwnerApp = "BSH_RENDER_10";
        private const string SystemApp = "BSH_SYSTEM12";
        private const string HiddenRoutes = "BSH_HIDDEN_ROUTES123";
        private const string NamedRoutes = "BSH_NAMED_ROUTES123";
        private const string HiddenEntities = "BSH_HIDDEN_ENTITIES123";
        private static PaletteSet palette;
        /// <summary>
        /// RefreshStages sets this for the whole life of its progress dialog and restores the
        /// previous value in a finally block, so a nested refresh leaves the outer value intact.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// A set, so adding a document that is already present has no effect.
        /// </summary>
        private static readonly HashSet<Document> hooked = new HashSet<Document>();
        private static Dictionary<string, Vector3d> labelOffsets = new Dictionary<string, Vector3d>();
        /// <summary>
        /// The invariant culture fixes '.' as the decimal separator wherever this culture is
        /// passed, whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo DraftCulture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Sixteen column titles for waste networks. The rain list below has fourteen because it
        /// lacks "Boru ici cap" and "Cukurova", so column positions after "Cap" differ between the
        /// two.
        /// </summary>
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
        /// <summary>
        /// Brand colours as RGB triples, shared by all branded forms.
        /// </summary>
        private static readonly Color BrandBackground = Color.FromArgb(18, 25, 34);
        private static readonly Color BrandSurface = Color.FromArgb(29, 40, 52);
        private static readonly Color BrandText = Color.FromArgb(248, 250, 248);
        private static readonly Color BrandOrange = Color.FromArgb(240, 145, 36);
        /// <summary>
        /// One deletion snapshot per open document.
        /// </summary>
        private static readonly Dictionary<Document, DeletionSnapshot> deletionSnapshots = new Dictionary<Document, DeletionSnapshot>();
        private static string eraseTestKey;
        private static string eraseRoute = "TEST-ERASE";
        private static readonly List<string> eraseLog = new List<string>();
        private static bool addingRelated;
        private static readonly Dictionary<ObjectId, double> invertAngles = new Dictionary<ObjectId, double>();
        /// <summary>
        /// Keyed by the drawing's BlockTableId, so each drawing keeps only its latest terrain
        /// surface; CachedTerrain replaces the entry whenever the input hash changes.
        /// </summary>
        private static readonly Dictionary<ObjectId, TerrainCache> terrainCache = new Dictionary<ObjectId, TerrainCache>();
        private static Form properties;
        private static Document propertiesDocument;
        private static DataGridView propertiesGrid;
        private static Label propertiesStatus;
        private static ObjectId[] propertyTargets;
        /// <summary>
        /// Each change flag pairs with the value field below it and marks whether that property is
        /// to be written.
        /// </summary>
        private static bool changeDiameter;
        private static bool changeN;
        private static bool changeMaterial;
        private static double diameterValue;
        private static double nValue;
        private static string materialValue;
        private static string renderOwner;
        private static HashSet<string> dirtyRender;
        private static Dictionary<string, string> pendingRender;

        private static RouteColorOverrule colorOverrule;
        /// <summary>
        /// One route view per document.
        /// </summary>
        private static readonly Dictionary<Document, RouteView> routeViews = new Dictionary<Document, RouteView>();
        private static readonly HashSet<Document> visualHooks = new HashSet<Document>();
        private static bool visualIdle;
        private static List<string> visualLog = new List<string>();
        private static HashSet<string> crownScope;

        private static RenbeRo.Licensing.LicenseClient licenseClient;
    }
}
