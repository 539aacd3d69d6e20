/*
 * Builds the sheets panel for one drawing in one of two variants: a sheet-and-title-block panel,
 * or a presentation panel when presentation is true. The panel keeps paper, units, project, scale,
 * north and sheet choices in its controls. Queue turns the current control state into one
 * OfficeSheetRequest, parks it in OfficeSheetCommands.Pending and submits MOTOFFICESHEET, which
 * runs later and reports back through the request's Completed callback. SetLogo writes the logo
 * straight into the bound drawing without going through the command.
 */
using System;
using System.Linq;
namespace Valbeno.OfficeTools;
internal sealed partial class OfficeSheetView:System.Windows.Controls.UserControl{
 /// <summary>
 /// The drawing this panel was opened for. SetLogo and Queue refuse to act when it is no longer the
 /// active document, so settings never reach another drawing.
 /// </summary>
 readonly Autodesk.AutoCAD.ApplicationServices.Document bound;
 readonly System.Windows.Controls.CheckBox legendQr=new(){Content="إظهار QR للروابط المحفوظة في الليجند الفني"};
 readonly System.Windows.Controls.ComboBox size=new(),units=new();
 readonly System.Windows.Controls.TextBox project=ToolControls.Input(""),number=ToolControls.Input(""),revision=ToolControls.Input("00"),scale=ToolControls.Input("0"),north=ToolControls.Input("0"),legendSize=ToolControls.Input("0");
 /// <summary>
 /// Chooses the panel variant: it filters which sheet kinds get checkboxes, hides the layer-tagging
 /// buttons and legend fields, and shows the template combo instead of the select-all button.
 /// </summary>
 readonly bool presentation;
 readonly System.Windows.Controls.CheckBox resetTitle=new(){Content="إعادة ضبط عناصر العنوان للّوحات المختارة"};
 readonly System.Windows.Controls.TextBlock status=new(){TextWrapping=System.Windows.TextWrapping.Wrap};
 /// <summary>
 /// One checkbox per sheet kind shown in this variant; Queue sends only the keys whose box is
 /// checked.
 /// </summary>
 readonly System.Collections.Generic.Dictionary<OfficeSheetKind,System.Windows.Controls.CheckBox> selected=new();
 /// <summary>
 /// Queue casts SelectedIndex straight to PlantPresentationMode, so the item order added below must
 /// match that enum's order.
 /// </summary>
 readonly System.Windows.Controls.ComboBox plantPresentationMode=new();
 internal OfficeSheetView(Autodesk.AutoCAD.ApplicationServices.Document document,bool presentation=false){bound=document;this.presentation=presentation;var p=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(8)};Content=p;p.Children.Add(new System.Windows.Controls.TextBlock{Text=presentation?"إظهار اللوحات":"اللوحات وTitle Block",FontSize=19,FontWeight=System.Windows.FontWeights.Bold});
 // Each button tags a selection with a fixed layer name. Queue(layer) then skips the sheet-kind
 // check and zeroes scale, legend and north.
 if(!presentation){ToolControls.Button(p,"تحديد خطوط المشروع الأساسية",()=>Queue(OfficeSheetCad.BaseLayer));ToolControls.Button(p,"تحديد عناصر لوحة الأبعاد",()=>Queue(OfficeSheetCad.DimensionLayer));ToolControls.Button(p,"تحديد عناصر التوقيع المساحي",()=>Queue(OfficeSheetCad.SetOutLayer));}
 // Index 3 makes A3 the default paper.
 foreach(string item in new[]{"A0","A1","A2","A3","A4"})size.Items.Add(item);size.SelectedIndex=3;ToolControls.Field(p,"مقاس الورق ISO أفقي",size);
 // Defaults to millimetres only when the drawing's INSUNITS is Millimeters. A null document
 // compares unequal, so it falls back to metres.
 units.Items.Add("متر");units.Items.Add("مليمتر");units.SelectedIndex=document?.Database.Insunits==Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters?1:0;ToolControls.Field(p,"وحدة رسم Model",units);
 ToolControls.Field(p,"اسم المشروع",project);ToolControls.Field(p,"رقم المشروع",number);ToolControls.Field(p,"رقم المراجعة",revision);
 ToolControls.Button(p,"اختيار أو تغيير شعار المشروع",()=>SetLogo(false));
 ToolControls.Button(p,"إزالة شعار المشروع",()=>SetLogo(true));
 ToolControls.Field(p,"رقم المقياس 1:n — صفر لاختيار مقياس مناسب",scale);
 if(!presentation){ToolControls.Field(p,"ارتفاع خط الليجند على الورق (مم) — صفر تلقائي",legendSize);p.Children.Add(legendQr);}
 p.Children.Add(resetTitle);ToolControls.Field(p,"اتجاه الشمال بالدرجات مع عقارب الساعة من أعلى البلان",north);
 foreach(var kind in Enum.GetValues(typeof(OfficeSheetKind)).Cast<OfficeSheetKind>().Where(kind=>OfficeSheetCad.IsPresentation(kind)==presentation)){var check=new System.Windows.Controls.CheckBox{Content=OfficeSheetCad.Name(kind),IsChecked=false,Margin=new System.Windows.Thickness(0,2,0,2)};selected.Add(kind,check);p.Children.Add(check);}
 foreach(string item in new[]{"تلقائي حسب نوع اللوحة وكثافة العناصر","بطاقات جانبية بأسهم مباشرة","بطاقات جانبية ومواقع مرقّمة","بطاقات مرقّمة أسفل البلان"})plantPresentationMode.Items.Add(item);plantPresentationMode.SelectedIndex=0;
 if(presentation)ToolControls.Field(p,"قالب الإظهار",plantPresentationMode);else ToolControls.Button(p,"اختيار كل اللوحات الفنية",()=>{foreach(var check in selected.Values)check.IsChecked=true;});
 // The photo/QR button passes managePresentation=true, so Queue falls back to every shown kind
 // when none is checked.
 if(presentation)ToolControls.Button(p,"اختيار صور العناصر وإضافة روابط QR",()=>Queue(null,true));ToolControls.Button(p,presentation?"إنشاء أو تحديث لوحات الإظهار":"إنشاء أو تحديث اللوحات المختارة",()=>Queue(null));ToolControls.Button(p,"إظهار أو إخفاء اللايرات في لوحة",EditLayers);p.Children.Add(status);}
 /// <summary>
 /// Access is checked again after the picker dialog returns. A null pick without remove means the
 /// user cancelled, so nothing is saved. The write happens from the panel rather than from a
 /// command, so the document is locked around the save.
 /// </summary>
 void SetLogo(bool remove){AcademyAccess.Require();if(bound==null||bound!=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)throw new ArgumentException("افتح قسم اللوحات من الرسم الحالي.");var logo=remove?null:OfficeProjectLogo.Pick(); if(logo==null&&!remove)return;AcademyAccess.Require();using(bound.LockDocument())OfficeProjectLogo.Save(bound.Database,logo);status.Text=remove?"تمت إزالة شعار المشروع. حدّث اللوحات المختارة لتطبيق الإزالة.":"تم حفظ الشعار في الرسم. حدّث اللوحات المختارة لتطبيقه. سيظهر أيضًا في مقايسة Excel.";}
 /// <summary>
 /// Layer-tagging requests need no checked kind. Sheet requests need at least one, unless the
 /// photo/QR path has already filled the list with every kind.
 /// </summary>
 void Queue(string layer,bool managePresentation=false){AcademyAccess.Require();var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(doc==null||doc!=bound)throw new ArgumentException("افتح قسم اللوحات من الرسم الحالي.");var kinds=selected.Where(x=>x.Value.IsChecked==true).Select(x=>x.Key).ToList();if(layer==null&&kinds.Count==0&&managePresentation)kinds=selected.Keys.ToList();if(layer==null&&kinds.Count==0)throw new ArgumentException("اختر لوحة واحدة على الأقل.");
 // Millimetre drawings give 1000 units per metre, metre drawings give 1. Scale, legend height and
 // north are read only for sheet requests, and a layer request sends 0 for each. The title-block
 // template is expected next to the add-in assembly.
 var options=new OfficeSheetOptions{Paper=(string)size.SelectedItem,UnitsPerMeter=units.SelectedIndex==1?1000:1,Project=project.Text.Trim(),ProjectNumber=number.Text.Trim(),Revision=revision.Text.Trim(),Denominator=layer==null?ToolControls.Number(scale):0,LegendTextHeight=layer==null?ToolControls.Number(legendSize):0,ResetTitle=resetTitle.IsChecked==true,IncludeLegendQr=legendQr.IsChecked==true,PlantMode=(PlantPresentationMode)plantPresentationMode.SelectedIndex,NorthDegrees=layer==null?ToolControls.Number(north):0,TemplatePath=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),"office-title-block.dwg")};
 // The request travels through a static slot because the command runs later in the document's own
 // context. The trailing space in the command string submits it like Enter, and Completed writes
 // the command's result back into this panel's status text.
 OfficeSheetCommands.Pending=new OfficeSheetRequest{Document=doc,Layer=layer,Kinds=kinds,Options=options,ReviewPresentation=presentation,ManagePresentation=managePresentation,Completed=text=>status.Text=text};doc.SendStringToExecute("MOTOFFICESHEET ",true,false,false);}
 /// <summary>
 /// Shows the layer rows of one existing viewport sheet for editing; on apply it queues a layer
 /// request (LayerSheet and LayerChoices) the same way Queue does. Closing the window sends nothing.
 /// </summary>
 void EditLayers(){AcademyAccess.Require();var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;if(doc==null||doc!=bound)throw new ArgumentException("افتح قسم اللوحات من الرسم الحالي.");var sheets=OfficeSheetCad.ExistingViewportSheets(doc.Database);if(sheets.Count==0)throw new ArgumentException("أنشئ لوحة فنية أولًا.");
 var sheet=new System.Windows.Controls.ComboBox();foreach(var kind in sheets)sheet.Items.Add(OfficeSheetCad.Name(kind));var grid=new System.Windows.Controls.DataGrid{AutoGenerateColumns=false,CanUserAddRows=false,Height=360};
 grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn{Header="اللاير",Binding=new System.Windows.Data.Binding("Name"),IsReadOnly=true});grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn{Header="الافتراضي",Binding=new System.Windows.Data.Binding("DefaultState"),IsReadOnly=true});grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn{Header="في الرسم",Binding=new System.Windows.Data.Binding("DrawingState"),IsReadOnly=true});grid.Columns.Add(new System.Windows.Controls.DataGridComboBoxColumn{Header="في اللوحة",ItemsSource=OfficeSheetLayer.Options,SelectedItemBinding=new System.Windows.Data.Binding("DisplayChoice")});
 sheet.SelectionChanged+=(_,_)=>grid.ItemsSource=OfficeSheetCad.ReadLayerChoices(doc.Database,sheets[sheet.SelectedIndex]);sheet.SelectedIndex=0;
 var p=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(8)};var window=new System.Windows.Window{Title="إظهار أو إخفاء اللايرات في لوحة",Content=p,Width=560,SizeToContent=System.Windows.SizeToContent.Height,FlowDirection=System.Windows.FlowDirection.RightToLeft,WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner};
 ToolControls.Field(p,"اللوحة",sheet);p.Children.Add(grid);ToolControls.Button(p,"تطبيق على اللوحة",()=>window.DialogResult=true);if(Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window)!=true)return;
 AcademyAccess.Require();OfficeSheetCommands.Pending=new OfficeSheetRequest{Document=doc,LayerSheet=sheets[sheet.SelectedIndex],LayerChoices=(System.Collections.Generic.List<OfficeSheetLayer>)grid.ItemsSource,Completed=text=>status.Text=text};doc.SendStringToExecute("MOTOFFICESHEET ",true,false,false);}
}
