/*
 * Builds a bubble diagram of the rooms on one level, plus an optional chart grading rooms from
 * public to private. Run lists the levels that have rooms and lets the user pick a level and an
 * entrance. A DiaGraph is rebuilt and solved on every change so the preview stays current. The
 * primary button passes element ids, not list indexes, to Make. Make rebuilds the graph and, in
 * one transaction, creates an optional sheet and the drafting views. It then draws them with
 * DrawMain and DrawGradient, places the viewports and writes a summary message.
 */
using Autodesk.Revit.DB; using Autodesk.Revit.UI; using PelvaLix.Tools; using PelvaLix.UI; using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Windows.Controls; namespace PelvaLix.Presentation { internal static class BubblesFeature {
/// <summary>
/// Scale is used both as the drafting view scale and by each DiaPaint, so sizes passed as W and H
/// are paper millimetres at that scale.
/// </summary>
const int Scale=100; const HorizontalTextAlignment HL=HorizontalTextAlignment.Left, HC=HorizontalTextAlignment.Center, HR=HorizontalTextAlignment.Right; const VerticalTextAlignment VT=VerticalTextAlignment.Top, VM=VerticalTextAlignment.Middle, VB=VerticalTextAlignment.Bottom;
public static void Run(UIApplication app) { var doc=app.ActiveUIDocument.Document; var levels=DiaGraph.LevelsWithRooms(doc); if(levels.Count==0){ RevitHelpers.Report("В проекте нет размещённых помещений.\n\nРасставьте и назовите помещения (Архитектура → Помещение) — схема строится по ним и по дверям между ними."); return; }
 // The preselected level is the active view's level when it has rooms; otherwise it is the first
 // level with the most rooms. For example, room counts 3, 7, 7 give index 1.
 var active=doc.ActiveView?.GenLevel; int start=active==null?-1:levels.FindIndex(x=>x.Level.Id==active.Id); if(start<0){ int most=levels.Max(x=>x.Rooms); start=levels.FindIndex(x=>x.Rooms==most); }
 var f=new PrivavexForm("Подача · Схемы","Пузырьковая схема зонирования.","Кружок — помещение (площадь кружка по площади помещения), цвет — зона, линии — двери. Раскладка повторяет план.",620);
 var cLevel=f.AddCombo("Уровень", levels.Select(x=>$"{x.Level.Name} — помещений {x.Rooms}"), start); var cEntrance=f.AddCombo("Вход в квартиру / здание", Array.Empty<string>());
 var preview=f.AddPreview("Помещения, зоны и связи",170); var cWeak=f.AddCheck("Проёмы и разделители помещений — тоже связи (пунктиром)",true);
 var cGrad=f.AddCheck("Добавить схему «публичное → приватное» (по числу дверей от входа)",true); var cSheet=f.AddCheck("Разместить на новом листе «Подача · Схемы»",true);
 f.AddNote("Зоны — по названиям: прихожая, холл — вход; гостиная, кухня, столовая — общая; спальня, кабинет, детская — приватная; санузел, ванная, гардеробная, кладовая — служебная.");
 // The entrance combo always has an "Auto" entry at index 0, so combo index k>0 refers to node
 // k-1. Rebuild replaces the graph, resets the entrance to Auto and re-solves.
 DiaGraph graph=null; void Rebuild(){ graph=DiaGraph.Build(doc,levels[Math.Max(0,cLevel.SelectedIndex)].Level,cWeak.IsChecked==true); int auto=graph.AutoEntrance(); cEntrance.Items.Clear(); cEntrance.Items.Add(auto>=0?"Авто — "+graph.Nodes[auto].Label:"Авто"); foreach(var nd in graph.Nodes)cEntrance.Items.Add(nd.Label); cEntrance.SelectedIndex=0; Solve(auto); }
 // Solve reruns the hop search from entrance e and refreshes the preview lines. Hops[i] < 0 marks
 // a room that no path reaches from the entrance.
 void Solve(int e){ if(graph==null)return; graph.Solve(e); PrivavexForm.Fill(preview,graph.Nodes.Select((nd,i)=>$"{nd.Label} · {DiaColor.M2(nd.AreaM2)} м² · {DiaGraph.ZoneNames[nd.Zone].ToLowerInvariant()} · связей {nd.Degree}"+(i==graph.Entrance?" · ВХОД":graph.Hops[i]<0?" · нет связи со входом":" · дверей от входа "+graph.Hops[i]))); f.SetStatus($"Связей: {graph.Links.Count} (дверей {graph.DoorLinks}, проёмов и разделителей {graph.WeakLinks})."); }
 cLevel.SelectionChanged+=(s,e)=>Rebuild(); cWeak.Checked+=(s,e)=>Rebuild(); cWeak.Unchecked+=(s,e)=>Rebuild();
 // Undoes the one-entry offset of the Auto item when turning the combo index into a node index.
 cEntrance.SelectionChanged+=(s,e)=>{ if(graph==null||cEntrance.SelectedIndex<0)return; Solve(cEntrance.SelectedIndex==0?graph.AutoEntrance():cEntrance.SelectedIndex-1); };
 Rebuild();
 BubblesResult result=null;
 // The entrance is passed as a room id, or null for Auto, because Make builds its own graph and
 // node order is not carried over.
 f.AddPrimary("Построить схему",()=>{ result=Make(doc,new BubblesOptions{LevelId=levels[cLevel.SelectedIndex].Level.Id,EntranceRoomId=cEntrance.SelectedIndex>0?graph.Nodes[cEntrance.SelectedIndex-1].Room.Id:null,Weak=cWeak.IsChecked==true,Gradient=cGrad.IsChecked==true,Sheet=cSheet.IsChecked==true}); f.Close(); });
 f.AddSecondary("Отмена",f.Close);
 // result stays null when the dialog is closed through Cancel or the window, and then nothing is
 // reported.
 f.ShowDialog(); if(result==null) return;
 // Opens the sheet when one was made, otherwise the main drafting view. A failure to switch views
 // is ignored, since the elements are already committed.
 try{ app.ActiveUIDocument.ActiveView=result.Sheet??(Autodesk.Revit.DB.View)result.Main; }catch{}
 RevitHelpers.Report(result.Message); }

public static BubblesResult Make(Document doc,BubblesOptions o){
 var level=doc.GetElement(o.LevelId) as Level ?? throw new InvalidOperationException("Уровень не найден.");
 var g=DiaGraph.Build(doc,level,o.Weak); if(g.Nodes.Count==0)throw new InvalidOperationException("На уровне «"+level.Name+"» нет размещённых помещений.");
 // Falls back to the automatic entrance when no entrance was given or its room is not among the
 // rebuilt nodes.
 int entrance=o.EntranceRoomId==null?-1:g.Nodes.FindIndex(nd=>nd.Room.Id==o.EntranceRoomId); if(entrance<0)entrance=g.AutoEntrance();
 g.Solve(entrance);
 var result=new BubblesResult{Rooms=g.Nodes.Count,Links=g.Links.Count,DoorLinks=g.DoorLinks,WeakLinks=g.WeakLinks,Unreached=g.Unreached,Entrance=g.Nodes[entrance].Name};
 using(var tx=new Transaction(doc,"Privavex: схема зонирования")){ tx.Start(); RevitHelpers.Quiet(tx);
  // These sizes are used only when no sheet is requested; with a sheet they are replaced by the
  // sheet's content box, and mainAt/gradAt stay null.
  double mainW=400, mainH=300;
  double gradW=300, gradH=110;
  XYZ mainAt=null, gradAt=null;
  if(o.Sheet){ result.Sheet=Kit.NewSheet(doc,"Подача · Схемы",false,true); doc.Regenerate();
   var box=DiaSheet.Content(doc,result.Sheet);
   DiaSheet.Header(doc,result.Sheet,box,"ФУНКЦИОНАЛЬНЫЕ СХЕМЫ",DiaSheet.ProjectName(doc)+" · "+level.Name+" · зонирование, связи помещений, градиент приватности");
   // The usable area is the content box minus a 4 mm margin, less the header band in height.
   double budgetW=box.Wmm-4, budgetH=box.Hmm-DiaSheet.HeaderMm-4;
   // The main view takes 58% of the width when the gradient shares the sheet and 62% otherwise.
   // For example, budgetW 400 gives 232 or 248.
   double mw=Math.Round(budgetW*(o.Gradient?0.58:0.62));
   mainW=mw; mainH=budgetH;
   // The gradient gets the rest of the width after a 12 mm gap, at least 120. Its height is 36% of
   // the budget, clamped to 70..130; budgetH 250 gives 90.
   gradW=Math.Max(120,budgetW-mw-12); gradH=Math.Max(70,Math.Min(130,budgetH*0.36));
   // Both views are anchored at the same top edge just below the header, the gradient shifted
   // right by the main width plus the gap.
   double top=box.Y1-Kit.Mm(DiaSheet.HeaderMm);
   mainAt=new XYZ(box.X0+Kit.Mm(2),top,0);
   gradAt=new XYZ(box.X0+Kit.Mm(2+mw+12),top,0);
  }
  result.Main=NewDrafting(doc,"Подача · Схема зонирования");
  var pt=new DiaPaint(doc,result.Main,Scale); result.Overlaps=DrawMain(pt,g,mainW,mainH); result.Elements+=pt.Count;
  if(o.Gradient){ result.Gradient=NewDrafting(doc,"Подача · Публичное → приватное"); var pg=new DiaPaint(doc,result.Gradient,Scale); DrawGradient(pg,g,gradW,gradH); result.Elements+=pg.Count; }
  // Viewports are counted only when Place returns a viewport, so a view that could not be placed
  // is left out of the count.
  if(result.Sheet!=null){ doc.Regenerate(); if(DiaSheet.Place(doc,result.Sheet,result.Main,mainAt)!=null)result.Viewports++; if(result.Gradient!=null&&DiaSheet.Place(doc,result.Sheet,result.Gradient,gradAt)!=null)result.Viewports++; }
  tx.Commit(); }
 var sb=new StringBuilder();
 sb.AppendLine($"Схема зонирования готова: {result.Rooms} помещ., связей {result.Links} (дверей {result.DoorLinks}{(result.WeakLinks>0?$", проёмов и разделителей {result.WeakLinks}).":").")}");
 sb.AppendLine($"Вход — «{result.Entrance}».");
 if(result.Unreached>0)sb.AppendLine($"Без связи со входом: {result.Unreached} помещ. — проверьте двери (у двери должно быть помещение с обеих сторон).");
 sb.AppendLine(); sb.AppendLine("Виды: «"+result.Main.Name+"»"+(result.Gradient!=null?", «"+result.Gradient.Name+"»":"")+".");
 if(result.Sheet!=null)sb.AppendLine($"Лист {result.Sheet.SheetNumber} «{result.Sheet.Name}» — справа внизу оставлено место для «Потоков и маршрутов».");
 result.Message=sb.ToString().TrimEnd();
 return result; }

/// <summary>
/// Takes the first drafting view family type. The template, name and scale are each set in a
/// separate try so one failure does not skip the others.
/// </summary>
internal static ViewDrafting NewDrafting(Document doc,string name){ var type=new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x=>x.ViewFamily==ViewFamily.Drafting)?? throw new InvalidOperationException("В проекте нет типа чертёжного вида."); var v=ViewDrafting.Create(doc,type.Id); try{v.ViewTemplateId=ElementId.InvalidElementId;}catch{} try{v.Name=Kit.UniqueViewName(doc,name);}catch{} try{v.Scale=Scale;}catch{} return v; }

/// <summary>
/// W and H are view sizes in millimetres. The routine returns the number of circle pairs
/// DiaLayout.Overlaps still reports after fitting.
/// </summary>
static int DrawMain(DiaPaint pt,DiaGraph g,double W,double H){
 int n=g.Nodes.Count,E=g.Entrance;
 // The top 38 mm hold the title, rule and legend, and 26 mm are left below the circles.
 double left=14,right=W-14,top=38,bottom=H-20-6;
 double availW=Math.Max(60,right-left),availH=Math.Max(60,bottom-top);
 double acx=(left+right)/2,acy=(top+bottom)/2;

 // Room centres are converted from Revit's internal feet to metres so they share units with the
 // area-based radii.
 double[] cx=g.Nodes.Select(nd=>nd.C.X*0.3048).ToArray(), cy=g.Nodes.Select(nd=>nd.C.Y*0.3048).ToArray();
 // rho is the radius of a circle with the room's area, with the area floored at 0.5 m². For
 // example, 12.57 m² gives about 2 m.
 double[] rho=g.Nodes.Select(nd=>Math.Sqrt(Math.Max(nd.AreaM2,0.5)/Math.PI)).ToArray();
 double minX=Enumerable.Range(0,n).Min(i=>cx[i]-rho[i]), maxX=Enumerable.Range(0,n).Max(i=>cx[i]+rho[i]);
 double minY=Enumerable.Range(0,n).Min(i=>cy[i]-rho[i]), maxY=Enumerable.Range(0,n).Max(i=>cy[i]+rho[i]);
 double rMax=Math.Max(10.5,Math.Min(availW,availH)*0.28);
 // f maps plan metres to view millimetres, fitting the extents of all room circles into the
 // available area with 10% slack.
 double f=Math.Min(availW/Math.Max(1,maxX-minX),availH/Math.Max(1,maxY-minY))*0.9;
 // Drawn radii are 84% of the scaled true radii, clamped between 10.5 mm and rMax (28% of the
 // smaller side). For example, availW 372 and availH 256 give rMax about 71.7.
 double[] r=rho.Select(x=>Math.Max(10.5,Math.Min(rMax,0.84*x*f))).ToArray();
 double mx=(minX+maxX)/2,my=(minY+maxY)/2;
 // Home positions keep the plan arrangement centred in the available area, and the layout pass
 // starts from them.
 double[] homeX=cx.Select(x=>acx+(x-mx)*f).ToArray(), homeY=cy.Select(y=>acy+(y-my)*f).ToArray();
 double[] px=(double[])homeX.Clone(), py=(double[])homeY.Clone();
 DiaLayout.Run(px,py,r,homeX,homeY,g.Links,5);
 // если раскладка выбила чуть за рамку вида — сжимаем к центру и разделяем (с учётом радиусов).
 for(int t=0;t<4;t++){ double a=Enumerable.Range(0,n).Min(i=>px[i]-r[i]), b=Enumerable.Range(0,n).Max(i=>px[i]+r[i]), c=Enumerable.Range(0,n).Min(i=>py[i]-r[i]), d=Enumerable.Range(0,n).Max(i=>py[i]+r[i]);
  // Up to four passes run; a pass shrinks only while the circles' bounding box exceeds the area
  // (sfit < 1). Radii never drop below 10.5, so a very dense plan can still overflow after the
  // last pass.
  double sfit=Math.Min(availW/Math.Max(1,b-a),availH/Math.Max(1,d-c)); if(sfit>=1)break; double cx0=(a+b)/2,cy0=(c+d)/2; for(int i=0;i<n;i++){ px[i]=cx0+(px[i]-cx0)*sfit; py[i]=cy0+(py[i]-cy0)*sfit; r[i]=Math.Max(10.5,r[i]*sfit); } DiaLayout.Separate(px,py,r,5); }
 double minX2=Enumerable.Range(0,n).Min(i=>px[i]-r[i]),maxX2=Enumerable.Range(0,n).Max(i=>px[i]+r[i]),minY2=Enumerable.Range(0,n).Min(i=>py[i]-r[i]),maxY2=Enumerable.Range(0,n).Max(i=>py[i]+r[i]);
 // Shifts everything so the final bounding box is centred in the available area.
 double dxAll=acx-(minX2+maxX2)/2,dyAll=acy-(minY2+maxY2)/2; for(int i=0;i<n;i++){ px[i]+=dxAll; py[i]+=dyAll; }
 int overlaps=DiaLayout.Overlaps(px,py,r,0.5);

 Color ink=DiaColor.Hex("1F1D1D"), mid=DiaColor.Hex("8A847E"), gold=DiaColor.Hex("B08D57");
 // двери и проёмы под кружками; главный путь — толще и чернее
 foreach(var l in g.Links.OrderBy(l=>l.Uses).ThenBy(l=>l.A).ThenBy(l=>l.B)){
  // Links are sorted by Uses, so heavier path links are drawn last and lie on top.
  int A=l.A,B=l.B; double ux=px[B]-px[A],uy=py[B]-py[A],len=Math.Sqrt(ux*ux+uy*uy);
  // Each segment is trimmed to 1.2 mm outside both circles and skipped when under 1.5 mm would
  // remain.
  if(len<1e-6)continue; ux/=len; uy/=len; double rA=r[A]+1.2, rB=len-r[B]-1.2; if(rB-rA<1.5)continue;
  // Tree links are dark with width 3+min(6,Uses), so at most 9. Other links are thin grey, and a
  // link without a door is drawn with the dashed flag.
  bool tree=l.Tree; pt.Seg(pt.P(px[A]+ux*rA,py[A]+uy*rA),pt.P(px[A]+ux*rB,py[A]+uy*rB),tree?ink:mid,tree?3+Math.Min(6,l.Uses):2,!l.Door); }
 // кружки
 for(int i=0;i<n;i++){ var nd=g.Nodes[i]; var c=DiaColor.Hex(DiaGraph.ZoneHex[nd.Zone]); pt.Disc(pt.P(px[i],py[i]),pt.U(r[i]),c,DiaColor.Darker(c,0.72),i==E?5:2);
  if(i==E)pt.Ring(pt.P(px[i],py[i]),pt.U(r[i]+1.8),gold,3);
  double ts=r[i]>=16?2.5:2.2;
  // cap is the number of characters that fit across 1.7 r at about 0.6 of the text size each. For
  // example, r=20 and ts=2.5 give 22.
  int cap=Math.Max(6,(int)Math.Floor(1.7*r[i]/(0.6*ts)));
  pt.Text(pt.P(px[i],py[i]+0.7),string.Join("\r",DiaColor.Wrap(nd.Name,cap)),ts,"1F1D1D",true,HC,VB);
  pt.Text(pt.P(px[i],py[i]-0.9),DiaColor.M2(nd.AreaM2)+" м²",2,"736E6E",false,HC,VT); }
 // The arrow points along the plan direction from the entrance room to its exterior door when
 // there is one. Otherwise it points away from the centroid of all circles.
 var en=g.Nodes[E]; double ox,oy; if(en.ExteriorDoor!=null){ox=en.ExteriorDoor.X-en.C.X;oy=en.ExteriorDoor.Y-en.C.Y;} else {ox=px[E]-px.Average();oy=py[E]-py.Average();}
 // A zero-length direction falls back to pointing left.
 double olen=Math.Sqrt(ox*ox+oy*oy); if(olen<1e-6){ox=-1;oy=0;}else{ox/=olen;oy/=olen;}
 double gap=r[E]+1.8; var to=pt.P(px[E]+ox*(gap+16),py[E]+oy*(gap+16)); var from=pt.P(px[E]+ox*(gap+1.2),py[E]+oy*(gap+1.2));
 // The shaft runs from gap+16 to gap+4.2, and the arrowhead at gap+1.2 points back into the
 // entrance circle.
 pt.Seg(to,pt.P(px[E]+ox*(gap+4.2),py[E]+oy*(gap+4.2)),ink,5,false); pt.Arrow(from,pt.Dir(-ox,-oy),3.6,1.7,ink);
 // The label's alignment follows the arrow's direction so the text extends away from the circle.
 var ha=ox>0.35?HorizontalTextAlignment.Left:(ox<-0.35?HorizontalTextAlignment.Right:HorizontalTextAlignment.Center); var va=oy>0.35?VerticalTextAlignment.Bottom:(oy<-0.35?VerticalTextAlignment.Top:VerticalTextAlignment.Middle);
 pt.Text(pt.P(px[E]+ox*(gap+18),py[E]+oy*(gap+18)),"ВХОД",2.5,"1F1D1D",true,ha,va);
 pt.Text(pt.P(6,H-4),"Схема зонирования",5,"1F1D1D",true,HL,VT);
 pt.Text(pt.P(6,H-12.5),$"{g.Level.Name} · {n} {DiaColor.Plural(n,"помещение","помещения","помещений")} · {DiaColor.M2(g.TotalM2)} м² · вход — {g.Nodes[E].Name}",2.2,"736E6E",false,HL,VT);
 pt.Seg(pt.P(6,32),pt.P(W-6,32),DiaColor.Hex("D2D2D7"),1,false);
 var lg=new DiaLegendFlow(pt,6,W-6,23,7.5);
 // Only zones that contain rooms get a legend item, each labelled with the zone's total area.
 for(int z=0;z<DiaGraph.ZoneNames.Length;z++){ var zn=z; var inZ=g.Nodes.Where(nd=>nd.Zone==zn).ToList(); if(inZ.Count==0)continue; var zc=DiaColor.Hex(DiaGraph.ZoneHex[zn]);
  lg.Item(DiaGraph.ZoneNames[zn]+" · "+DiaColor.M2(inZ.Sum(x=>x.AreaM2))+" м²",7,(x,y)=>pt.Disc(pt.P(x+2.6,y),pt.U(2.6),zc,DiaColor.Darker(zc,0.72),1)); }
 lg.NewRow(); lg.Item("путь от входа (толщина — сколько помещений за ним)",13,(x,y)=>{ pt.Seg(pt.P(x,y),pt.P(x+10,y),ink,7,false); }); lg.Item("дверь",13,(x,y)=>{ pt.Seg(pt.P(x,y),pt.P(x+10,y),mid,2,false); }); if(g.WeakLinks>0)lg.Item("проём без двери",13,(x,y)=>{ pt.Seg(pt.P(x,y),pt.P(x+10,y),mid,2,true); }); lg.Item("вход",13,(x,y)=>{ pt.Seg(pt.P(x,y),pt.P(x+7,y),ink,5,false); pt.Arrow(pt.P(x+10.5,y),pt.Dir(1,0),3.6,1.7,ink); }); lg.Item("размер кружка — площадь помещения",0,null);
 return overlaps;
}

/// <summary>
/// Puts rooms in columns by the number of doors from the entrance and colours them along the
/// public-to-private gradient.
/// </summary>
static void DrawGradient(DiaPaint pt,DiaGraph g,double W,double H){
 // There is one column per hop count 0..MaxHop, plus one for unreachable rooms. For example,
 // MaxHop 3 with unreachable rooms gives 5 columns.
 int n=g.Nodes.Count,E=g.Entrance,maxOut=g.MaxHop; bool unreach=g.Hops.Any(h=>h<0); int groups=maxOut+1+(unreach?1:0);
 double lMar=8,rMar=W-10,colW=(rMar-lMar)/groups;
 double colTop=H-18,colBot=24,colH=Math.Max(20,colTop-colBot);
 var cols=new List<int>[groups]; for(int i=0;i<groups;i++)cols[i]=new();
 for(int i=0;i<n;i++)cols[g.Hops[i]<0?groups-1:g.Hops[i]].Add(i);
 // Within a column, rooms are ordered by zone, then largest area first, then node index for a
 // stable order.
 for(int c=0;c<groups;c++)cols[c]=cols[c].OrderBy(i=>g.Nodes[i].Zone).ThenByDescending(i=>g.Nodes[i].AreaM2).ThenBy(i=>i).ToList();
 double scale=1.7; var r=new double[n];
 // Each circle takes 2r+5.5 of height, with room for its label, plus a 2.5 gap. The scale drops by
 // 10% per pass until the tallest column fits, for at most 40 passes. Radii stay within
 // 2.8..0.31·colW, so the fit is not guaranteed.
 for(int it=0;it<40;it++){ for(int i=0;i<n;i++)r[i]=Math.Max(2.8,Math.Min(colW*0.31,scale*Math.Sqrt(Math.Max(0.5,g.Nodes[i].AreaM2))));
  double maxH=cols.Max(col=>col.Sum(i=>2*r[i]+5.5)+Math.Max(0,col.Count-1)*2.5); if(maxH<=colH)break; scale*=0.90; }
 var x=new double[n]; var y=new double[n];
 // Each column's stack is centred vertically. cy starts at the top of the stack and moves down one
 // circle at a time.
 for(int c=0;c<groups;c++){ double cx=lMar+(c+0.5)*colW; double total=cols[c].Sum(i=>2*r[i]+5.5)+Math.Max(0,cols[c].Count-1)*2.5; double cy=colBot+colH/2+total/2;
 foreach(var i in cols[c]){ x[i]=cx; y[i]=cy-r[i]; cy-=2*r[i]+5.5+2.5; } }
 Color light=DiaColor.Hex("B8B2AB"), ink=DiaColor.Hex("1F1D1D");
 // Edges follow the Prev tree from the hop search. The entrance and rooms without a predecessor
 // get no incoming edge.
 for(int i=0;i<n;i++){ if(i==E||g.Prev[i]<0)continue; int pr=g.Prev[i];
  double ux=x[i]-x[pr],uy=y[i]-y[pr],len=Math.Sqrt(ux*ux+uy*uy); if(len<1e-6)continue; ux/=len;uy/=len;
  // An edge is skipped when less than 1 mm of segment would remain between the circles.
  if(len-r[pr]-r[i]-2<1)continue;
  pt.Seg(pt.P(x[pr]+ux*(r[pr]+1),y[pr]+uy*(r[pr]+1)),pt.P(x[i]-ux*(r[i]+1),y[i]-uy*(r[i]+1)),light,g.PrevLink[i].Door?2:1,!g.PrevLink[i].Door); }
 // Colour is the hop fraction of MaxHop; for example, hop 2 of 4 gives 0.5. MaxHop 0 is mapped to
 // 0 to avoid dividing by zero.
 for(int i=0;i<n;i++){ var c=g.Hops[i]<0?DiaColor.Hex("C9C3BA"):DiaColor.Grad(maxOut==0?0:(double)g.Hops[i]/maxOut);
  pt.Disc(pt.P(x[i],y[i]),pt.U(r[i]),c,i==E?ink:DiaColor.Darker(c,0.75),i==E?4:1);
  int cap=Math.Max(8,(int)Math.Floor(colW/1.1));
  pt.Text(pt.P(x[i],y[i]-r[i]-0.8),string.Join("\r",DiaColor.Wrap(g.Nodes[i].Name,cap)),1.8,"1F1D1D",false,HC,VT); }
 double barMar=lMar,barR=rMar,barStep=(barR-barMar)/12;
 // Twelve swatches sample the gradient from 0 to 1. The 0.05 overlap keeps seams from showing
 // between them.
 for(int s=0;s<12;s++)pt.Rect(barMar+s*barStep,11,barMar+(s+1)*barStep+0.05,15,DiaColor.Grad(s/11.0));
 pt.Arrow(pt.P(barR+4,13),pt.Dir(1,0),4,2,DiaColor.Grad(1));
 pt.Text(pt.P(barMar,9.5),"ПУБЛИЧНОЕ",1.8,"736E6E",true,HL,VT);
 pt.Text(pt.P(barR,9.5),"ПРИВАТНОЕ",1.8,"736E6E",true,HR,VT);
 // The extra unreachable column, when present, is always the last one.
 for(int c=0;c<groups;c++){ string lbl=unreach&&c==groups-1?"нет связи":(c==0?"0 · вход":c.ToString());
  pt.Text(pt.P(lMar+(c+0.5)*colW,16.5),lbl,1.8,"736E6E",false,HC,VB); }
 pt.Text(pt.P(4,H-3),"Публичное → приватное",4,"1F1D1D",true,HL,VT);
 pt.Text(pt.P(4,H-10),"Столбцы — сколько дверей от входа до помещения",2,"736E6E",false,HL,VT);
}
 }}
