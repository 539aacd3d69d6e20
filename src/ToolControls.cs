/*
 * WPF helpers for tool panels: labelled inputs, number parsing and formatting, and buttons that
 * show an action's exception in a message box rather than let it escape the click handler.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Valbeno.OfficeTools;
internal static class ToolControls{public static TextBox Input(string value)=>new(){Text=value,Margin=new(0,3,0,8),Padding=new(5),FlowDirection=FlowDirection.LeftToRight};
public static void Field(StackPanel p,string label,UIElement input){p.Children.Add(new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap});p.Children.Add(input);}
/// <summary>
/// Parsing tries the current culture, then the invariant culture, before throwing.
/// </summary>
public static double Number(TextBox input){if(!double.TryParse(input.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out double v)&&!double.TryParse(input.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out v))throw new ArgumentException("أدخل رقمًا صالحًا: "+input.Text);if(double.IsNaN(v)||double.IsInfinity(v))throw new ArgumentException("القيمة العددية غير محدودة.");return v;}
public static string F(double n)=>n.ToString("0.###",CultureInfo.CurrentCulture);
public static Button Button(StackPanel p,string label,Action action){var b=new Button{Content=label,Padding=new(7),Margin=new(0,4,0,6)};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"مكتبة الأدوات");}};p.Children.Add(b);return b;}
}
