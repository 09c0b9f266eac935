/*
 * Two commands act on a whole parcel group: one gives a picked square a fixed level and sets one
 * slope denominator for its group, the other erases a group. Both pick an entity, read a fresh
 * ParcelModel inside Run and report any exception through Notice.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Sebeke {
public partial class Plugin:IExtensionApplication {
 /// <summary>
 /// On OK, the square loses its level link (Parent empty, FollowNetwork false) and takes the typed
 /// level. Every node whose Group matches, including the picked one, gets the typed denominator and
 /// is saved. Cancelling returns before anything is changed. The form is disposed in finally on
 /// either path.
 /// </summary>
 [CommandMethod("SODA_SETSLOPE","SODASLOPE",CommandFlags.Modal)] public void SodaSlope(){try{PromptEntityResult r=Doc.Editor.GetEntity("Bu grubun hangi noktası beyaz kare parsel olsun? (geri alma = önceki parsel)");if(r.Status!=PromptStatus.OK)return;Run((t,b,network)=>{ParcelModel m=ReadParcels(t,b);ParcelNode node=m.Nodes.FirstOrDefault(n=>n.Id==r.ObjectId);if(node==null)throw new System.Exception("Beyaz kare parsel düğümünü seçin.");Fields f=new Fields("Parsel kotu / eğimi");try{NumericUpDown z=f.Number("Bu düğümün akar kotu",node.Z,-10000,100000,3);NumericUpDown denom=f.Number("Grubun otomatik eğim paydası",node.Denom,1,1000000,2);f.Add("Kapsam",new Label{Text="Seçilen düğüm yeni sabit kot olur. Bu gruptaki bağlı hesaplanan kotlar eğime göre yenilenir; ana şebeke hesabı etkilenmez.",AutoSize=true});if(ShowBrandedDialog(f)!=DialogResult.OK)return;node.Parent="";node.FollowNetwork=false;node.Z=(double)z.Value;foreach(ParcelNode member in m.Nodes.Where(n=>n.Group==node.Group)){member.Denom=(double)denom.Value;SaveParcelNode(t,member);}}finally{if(f!=null)f.Dispose();}});}catch(System.Exception ex){Notice(ex.Message);}}
 /// <summary>
 /// A square or a pipe can be picked; the group comes from whichever matched. DeleteParcelGroup
 /// then erases that group's pipes and the squares left without any pipe.
 /// </summary>
 [CommandMethod("SODA_SPLIT","SODASPLIT",CommandFlags.Modal)] public void SodaSplit(){try{PromptEntityResult r=Doc.Editor.GetEntity("Ayrılacak parsel grubundaki herhangi bir parsel nesnesini seçin");if(r.Status!=PromptStatus.OK)return;Run((t,b,network)=>{ParcelModel m=ReadParcels(t,b);ParcelNode n=m.Nodes.FirstOrDefault(x=>x.Id==r.ObjectId);ParcelEdge e=m.Edges.FirstOrDefault(x=>x.Id==r.ObjectId);string group=n!=null?n.Group:(e!=null?e.Group:null);if(group==null)throw new System.Exception("Parsel nesnesi seçin.");DeleteParcelGroup(t,m,group);});}catch(System.Exception ex){Notice(ex.Message);}}
}
}
