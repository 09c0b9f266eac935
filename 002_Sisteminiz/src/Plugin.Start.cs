using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;
using Application = Gssoft.Gscad.ApplicationServices.Application;

namespace Sebeke
{
    // The plug-in's load and unload: every open and every new document is hooked (Hook), closing ones are
    // cleaned up (Closing), and the route colour overrule is registered for all entities.
    public partial class Plugin : IExtensionApplication
    {
        public void Initialize()
        {
            DocumentCollection docs = Application.DocumentManager;
            docs.DocumentCreated += Created; docs.DocumentToBeDestroyed += Closing;
            // Documents already open at load raise no DocumentCreated event, so they are hooked
            // here.
            foreach (Document d in docs) Hook(d);
            if (colorOverrule == null) colorOverrule = new RouteColorOverrule();
            // Overruling is switched on globally; without it the registered colour overrule has no
            // effect.
            Overrule.AddOverrule(RXObject.GetClass(typeof(Entity)), colorOverrule, false); Overrule.Overruling = true;
            Log("Load", "RenbeRo " + Version + " yüklendi");
        }
        public void Terminate()
        {
            DocumentCollection docs = Application.DocumentManager;
            docs.DocumentCreated -= Created; docs.DocumentToBeDestroyed -= Closing;
            if (colorOverrule != null) Overrule.RemoveOverrule(RXObject.GetClass(typeof(Entity)), colorOverrule);
        }
        static void Created(object sender, DocumentCollectionEventArgs e) { Hook(e.Document); }
        static void WriteLog(string message) { Log("Log", message); }
    }
}
