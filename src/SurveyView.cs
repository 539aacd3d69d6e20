/*
 * Builds the input panel for a numbering batch and starts it. The constructor lays out the fields
 * and remembers the drawing that was active. The button parses the fields, validates the options
 * and asks for an export path before anything is drawn. It then stores a request in
 * SurveyCommands.Pending and queues the command, which later reports its outcome back through
 * Completed into the status text.
 */
using System; using System.Globalization; using System.Windows; using System.Windows.Controls; using Microsoft.Win32; using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace Valbeno.OfficeTools {
    internal sealed class SurveyView : UserControl {
        private readonly TextBox height,start,decimals,prefix,title; private readonly ComboBox mode,export; private readonly TextBlock status;
        private readonly Document? bound;
        private static TextBox Input(string value) => new() { Text=value, Padding=new Thickness(5), Margin=new Thickness(0,3,0,9), FlowDirection=FlowDirection.LeftToRight };
        private static void Field(StackPanel panel,string label,UIElement input) { panel.Children.Add(new TextBlock { Text=label, TextWrapping=TextWrapping.Wrap }); panel.Children.Add(input); }
        public SurveyView() {
            bound=Application.DocumentManager.MdiActiveDocument;
            height=Input("0.2"); start=Input("1"); decimals=Input("4"); prefix=Input(""); title=Input("COORDINATES"); mode=new ComboBox(); export=new ComboBox();
            status=new TextBlock { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,12,0,5) };
            var panel=new StackPanel { Margin=new Thickness(14) };
            panel.Children.Add(new TextBlock { Text="التوقيع المساحي", FontSize=23, FontWeight=FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text="حدد النقاط تباعًا فتظهر أرقامها، ثم Enter واختر موضع جدول الإحداثيات. Esc أثناء الإدخال أو اختيار الجدول يلغي الدفعة كلها.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,12) });
            Field(panel,"ارتفاع نص الأرقام والجدول بوحدة الرسم",height); Field(panel,"رقم أول نقطة",start); Field(panel,"بادئة الرقم — اختيارية",prefix); Field(panel,"منازل عشرية للعرض والتصدير (0–12)",decimals); Field(panel,"عنوان الجدول",title);
            mode.Items.Add("نقر نقاط متتابع"); mode.Items.Add("اختيار نقاط أو بلوكات موجودة"); mode.SelectedIndex=0; Field(panel,"طريقة إدخال النقاط",mode);
            export.Items.Add("TXT مفصول بعلامات Tab"); export.Items.Add("CSV"); export.Items.Add("بدون ملف — الرسم والجدول فقط"); export.SelectedIndex=0; Field(panel,"ملف الإحداثيات — يُختار مكانه قبل بدء الرسم",export);
            var button=new Button { Content="بدء ترقيم النقاط وإدراج الجدول", Padding=new Thickness(9), Margin=new Thickness(0,8,0,10) };
            // Parse and validation errors from Start appear in the status line instead of escaping
            // the click handler.
            button.Click += (_,_) => { try { Start(); } catch (Exception ex) { status.Text=ex.Message; } };
            panel.Children.Add(button); panel.Children.Add(new TextBlock { Text="الناتج WCS العالمي فقط، بوحدات الرسم الحالية؛ لا تحويل إلى أمتار أو نظام جغرافي. اختيار البلوكات يأخذ نقطة إدراجها، وترتيب الصفوف هو ترتيب مجموعة الاختيار دون ترتيب X/Y. استخدم النقر المتتابع إذا أردت تسلسلًا محددًا. النقاط المتطابقة تُبلغ صراحة. الجدول لا يتحدث تلقائيًا عند تحريك النقاط.", TextWrapping=TextWrapping.Wrap }); panel.Children.Add(status);
            Content=new ScrollViewer { Content=panel, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        }
        /// <summary>
        /// Current culture is tried first, then invariant; in a culture with comma decimals and dot
        /// grouping, "0,2" parses directly, while "0.2" fails there and parses as 0.2 through the
        /// invariant fallback.
        /// </summary>
        private static double Number(TextBox field) { if(!double.TryParse(field.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var v) && !double.TryParse(field.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out v)) throw new ArgumentException("أدخل قيمة عددية صالحة."); return v; }
        /// <summary>
        /// Values go through Number, so "2.5" is rejected as not whole, and NaN, infinity or values
        /// outside int's range are refused before the cast.
        /// </summary>
        private static int Integer(TextBox field) { var v=Number(field); if(double.IsNaN(v) || double.IsInfinity(v) || v!=Math.Truncate(v) || v<int.MinValue || v>int.MaxValue) throw new ArgumentException("أدخل عددًا صحيحًا صالحًا."); return (int)v; }
        private void Start() {
            var doc=Application.DocumentManager.MdiActiveDocument;
            // An automatic tab change can make a newly opened drawing active after the panel was built.
            // Connecting the panel to that drawing would make the delayed command run in the wrong Editor.
            if(doc == null || doc != bound) throw new ArgumentException("أعد فتح لوحة التوقيع في الرسم الحالي.");
            var options=new SurveyOptions { TextHeight=Number(height), StartNumber=Integer(start), Decimals=Integer(decimals), Prefix=prefix.Text, TableTitle=title.Text };
            options.Validate(); string? path=null;
            // Index 0 is TXT, 1 is CSV and 2 is no file; the path is picked before the command
            // runs, so cancelling the dialog leaves the drawing untouched.
            if(export.SelectedIndex<2) {
                var dialog=new SaveFileDialog { Filter = export.SelectedIndex==1 ? "CSV (*.csv)|*.csv" : "Text (*.txt)|*.txt", DefaultExt=export.SelectedIndex==1 ? ".csv" : ".txt", AddExtension=true, OverwritePrompt=true, FileName="Coordinates" };
                if(dialog.ShowDialog()!=true) { status.Text="أُلغي اختيار الملف؛ لم يبدأ الرسم."; return; }
                path=dialog.FileName;
            }
            // The command takes no arguments, so the request travels through this static field,
            // which the command clears on read; Completed writes the command's result into this
            // panel's status line.
            SurveyCommands.Pending=new SurveyRequest { Document=doc, Options=options.Copy(), SelectExisting=mode.SelectedIndex==1, Csv=export.SelectedIndex==1, ExportPath=path, Completed = text => status.Text=text };
            // The trailing space submits the command, which runs after this handler returns, in
            // the editor of the bound drawing.
            doc.SendStringToExecute("MOTSURVEYPOINTS ",true,false,false);
        }
    }
}
