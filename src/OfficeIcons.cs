/*
 * Slices an embedded 3×3 image atlas into cells and renders each cell as a 16- or 32-pixel icon,
 * caching the atlas and every rendered icon. Navigation pairs the icon chosen by Index with the
 * text from Label for a page key.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Valbeno.OfficeTools;internal static class OfficeIcons{
/// <summary>
/// The first index is the atlas cell (0–8); the second is 0 for 16 px and 1 for 32 px.
/// </summary>
static readonly BitmapSource[,] icons=new BitmapSource[9,2];
static BitmapSource atlas;
/// <summary>
/// The atlas loads once, with OnLoad so the stream can be disposed. Integer cell bounds absorb
/// rounding: a 100-pixel width splits into 0–33, 33–66 and 66–100. An index outside 0–8 throws from
/// the array.
/// </summary>
internal static BitmapSource Get(int index,int pixels=32){if(pixels is not 16 and not 32)throw new ArgumentOutOfRangeException(nameof(pixels));int size=pixels==16?0:1;if(icons[index,size]!=null)return icons[index,size];if(atlas==null){using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Valbeno.OfficeTools.StudioIcons.png");var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();atlas=image;}int column=index%3,row=index/3,x=column*atlas.PixelWidth/3,y=row*atlas.PixelHeight/3;var crop=new CroppedBitmap(atlas,new Int32Rect(x,y,(column+1)*atlas.PixelWidth/3-x,(row+1)*atlas.PixelHeight/3-y));crop.Freeze();var visual=new DrawingVisual();RenderOptions.SetBitmapScalingMode(visual,BitmapScalingMode.HighQuality);using(var dc=visual.RenderOpen())dc.DrawImage(crop,new(0,0,pixels,pixels));var bitmap=new RenderTargetBitmap(pixels,pixels,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return icons[index,size]=bitmap;}
/// <summary>
/// Unknown pages fall back to cell 0, and all sheet and presentation pages share cell 2.
/// </summary>
internal static int Index(string page)=>page switch{"Design" or"MOTDESIGN"=>1,"Tables" or"Sheets" or"MOTTABLES" or"MOTSHEETS" or"Presentation" or"MOTPRESENT"=>2,"Shop" or"MOTSHOP"=>3,"MOT2DTO3D" or"2D to 3D"=>4,"Survey" or"MOTSURVEY"=>5,"Irrigation" or"MOTIRRIGATION"=>6,_=>0};
/// <summary>
/// Unlisted keys are shown as given.
/// </summary>
internal static string Label(string page)=>page switch{"AI"=>"مساعد الري","Home"=>"الرئيسية","Design"=>"التصميم","Shop"=>"الرسومات التنفيذية","Sheets"=>"اللوحات","Presentation"=>"إظهار اللوحات","2D to 3D"=>"ثنائي إلى ثلاثي الأبعاد","Survey"=>"توقيع مساحي","Irrigation"=>"الري",_=>page};
internal static object Navigation(string page){var row=new StackPanel{Orientation=Orientation.Horizontal};row.Children.Add(new Image{Source=Get(Index(page)),Width=28,Height=28,Margin=new(0,0,6,0)});row.Children.Add(new TextBlock{Text=Label(page),VerticalAlignment=VerticalAlignment.Center});return row;}
}
