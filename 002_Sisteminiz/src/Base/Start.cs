using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;
using Application = Gssoft.Gscad.ApplicationServices.Application;

namespace Sebeke
{
    // The plug-in's load and unload: every open and every new document is hooked (Hook), closing ones are
    // cleaned up (Closing10), and the route colour overrule is registered for all entities.
    public partial class Plugin : IExtensionApplication
    {
        public void Initialize()
        {
            DocumentCollection docs = Application.DocumentManager;
            docs.DocumentCreated += Created; docs.DocumentToBeDestroyed += Closing10;
            foreach (Document d in docs) Hook(d);
            if (colorOverrule124 == null) colorOverrule124 = new RouteColorOverrule124();
            Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), colorOverrule124, false); Overrule.Overruling = true;
            Log10("Load", "RenbeRo " + Version10 + " yüklendi");
        }
        public void Terminate()
        {
            DocumentCollection docs = Application.DocumentManager;
            docs.DocumentCreated -= Created; docs.DocumentToBeDestroyed -= Closing10;
            if (colorOverrule124 != null) Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), colorOverrule124);
        }
        static void Created(object sender, DocumentCollectionEventArgs e) { Hook(e.Document); }
        static void WriteLog(string message) { Log10("Log", message); }
    }
}
