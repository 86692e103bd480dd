/*
 * Holds the shared WPF building blocks and the program's STA entry point. Ui gives brushes, paths
 * to the asset folder, bitmap loading, a button template parsed once, vector symbols, placeholder
 * artwork, cards, text, buttons and error-message mapping. Main handles the self-test switch and
 * checks that the runtime files are present before it creates any Application. It then loads the
 * main window from an embedded resource and hands it to MainController, with an optional loopback
 * test panel, and runs the message loop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Resources;

namespace LanleTra {
public static class Ui {
public static readonly Brush Cyan = new SolidColorBrush(Color.FromRgb(91,217,255));
public static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(255,210,85));
/// <summary>
/// Resolves against the executable's base directory, not the current working directory, so it works
/// no matter where the process was started from.
/// </summary>
public static string Asset(string name){ return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Assets",name); }

/// <summary>
/// OnLoad makes EndInit read the whole file, so the file is not held open afterwards. A width above
/// zero sets only the decode width, so height scales to keep the aspect ratio. Zero keeps full
/// resolution.
/// </summary>
public static BitmapImage Bitmap(string path,int width=0){ var img=new BitmapImage(); img.BeginInit(); img.UriSource=new Uri(path,UriKind.Absolute); if(width>0)img.DecodePixelWidth=width; img.CacheOption=BitmapCacheOption.OnLoad; img.EndInit();return img; }
public static System.Windows.Controls.Image Image(string name,double width,double height){ return new System.Windows.Controls.Image{Source=Bitmap(Asset(name)),Width=width,Height=height,Stretch=Stretch.Uniform}; }

static ControlTemplate featureTemplate;
/// <summary>
/// Parsed on the first read and cached for every later call. Hover sets a 2-pixel highlight border
/// and keyboard focus a 3-pixel one, so focus stays visible apart from hover.
/// </summary>
public static ControlTemplate FeatureTemplate{get{if(featureTemplate==null)featureTemplate=(ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='Frame' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='18' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Frame' Property='BorderThickness' Value='2'/><Setter TargetName='Frame' Property='BorderBrush' Value='#FFF2B9'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Frame' Property='BorderThickness' Value='3'/><Setter TargetName='Frame' Property='BorderBrush' Value='#FFF2B9'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");return featureTemplate;}}
/// <summary>
/// Each case returns WPF path-markup for one content kind. Any kind without a case, including null,
/// gets the default outline.
/// </summary>
static Geometry SymbolGeometry(string kind){ string data;
switch(kind){case "live":data="M8,12 L56,12 Q60,12 60,16 L60,44 Q60,48 56,48 L8,48 Q4,48 4,44 L4,16 Q4,12 8,12 Z M20,58 L44,58 M32,48 L32,58 M25,23 L43,30 L25,38 Z";break;
case "vod":data="M6,22 L58,22 L58,55 L6,55 Z M6,22 L3,10 L54,1 L58,13 Z M14,8 L24,19 M29,5 L39,16 M44,3 L53,14 M27,31 L42,39 L27,48 Z";break;
case "series":data="M12,4 L52,4 M7,11 L57,11 M6,19 L58,19 Q61,19 61,23 L61,53 Q61,57 57,57 L7,57 Q3,57 3,53 L3,23 Q3,19 6,19 Z M25,29 L43,38 L25,47 Z";break;
case "sports":data="M20,6 L44,6 L44,26 Q44,40 32,43 Q20,40 20,26 Z M20,13 L9,13 L9,22 Q9,32 21,32 M44,13 L55,13 L55,22 Q55,32 43,32 M32,43 L32,55 M21,58 L43,58";break;
case "documentary":data="M54,5 C28,5 8,12 8,31 C8,47 27,53 42,37 C51,27 54,14 54,5 Z M9,57 C15,36 29,23 43,15";break;
default:data="M32,5 L40,23 L60,25 L45,39 L49,59 L32,49 L15,59 L19,39 L4,25 L24,23 Z";break;}
return Geometry.Parse(data); }
/// <summary>
/// Stretch.Uniform scales the path to fit the size-by-size box whatever its source coordinates, and
/// the round joins and caps keep the thick strokes smooth.
/// </summary>
public static FrameworkElement Symbol(string kind,Brush color,double size){ return new System.Windows.Shapes.Path{Data=SymbolGeometry(kind),Stroke=color,StrokeThickness=3,StrokeLineJoin=PenLineJoin.Round,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,Stretch=Stretch.Uniform,Width=size,Height=size}; }
/// <summary>
/// Live tiles are 112 by 112 and every other kind is 112 by 154. The symbol is scaled to 0.8 and
/// moved down by height/2-25, for example 31 for live and 52 otherwise. Freezing makes the drawing
/// immutable so the image can be shared and rendered cheaply.
/// </summary>
public static ImageSource Placeholder(string kind){ double height=kind=="live"?112:154; var tint=kind=="live"?Color.FromRgb(58,220,245):kind=="vod"?Color.FromRgb(248,93,166):Color.FromRgb(245,199,95); var group=new DrawingGroup(); group.Children.Add(new GeometryDrawing(new LinearGradientBrush(Color.FromRgb(18,36,59),Color.FromRgb(5,15,30),45),null,new RectangleGeometry(new Rect(0,0,112,height),8,8))); var icon=new DrawingGroup{Transform=new MatrixTransform(0.8,0,0,0.8,30,height/2-25)}; icon.Children.Add(new GeometryDrawing(null,new Pen(new SolidColorBrush(tint),3){LineJoin=PenLineJoin.Round,StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},SymbolGeometry(kind))); group.Children.Add(icon); group.Freeze(); return new DrawingImage(group); }
public static TextBlock Text(string text,double size=16,Brush color=null){return new TextBlock{Text=text,FontSize=size,Foreground=color??Brushes.White,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,8)};}
/// <summary>
/// The sender and event args are discarded, and the action runs on every click.
/// </summary>
public static Button Button(string title,Action action){var b=new Button{Content=title};b.Click+=(s,e)=>action();return b;}
public static Border Card(UIElement child){return new Border{Background=new SolidColorBrush(Color.FromArgb(240,8,25,44)),BorderBrush=Cyan,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(16),Padding=new Thickness(26),Child=child};}
public static void Error(Window owner,string message){MessageBox.Show(owner,message,"LANLETRA",MessageBoxButton.OK,MessageBoxImage.Asterisk);}
/// <summary>
/// Timeouts get their own message. InvalidOperationException and InvalidDataException pass their
/// own text through. Every other exception gets the generic connection message.
/// </summary>
public static string ErrorMessage(Exception e)
{
if(e is TaskCanceledException)return L.T("Sunucu yanıtı gecikti. Bağlantınızı kontrol edip yeniden deneyin.");
if(e is InvalidOperationException || e is InvalidDataException)return e.Message;
return L.T("Bağlantı kurulamadı. İnternetinizi ve sunucu bilgilerini kontrol edin.");
}
}

public static class Program {
[STAThread]
public static int Main(string[] args){
try {
// Checked before the file check and before any window exists, so self-tests run headless.
if (args.Length > 0 && args[0] == "--self-test") return Tests.Run(args);
var missing = RuntimeFiles.Missing(AppDomain.CurrentDomain.BaseDirectory);
if (missing.Count > 0) {
MessageBox.Show("LANLETRA dosyaları eksik:\n\n" + string.Join("\n", missing) + "\n\nMeMo-TV-Kurulum.exe dosyasını çalıştırın. Kurulum bütün dosyaları yerleştirir ve masaüstü kısayolu oluşturur.\n\nLanleTra.exe dosyasını tek başına taşımayın; masaüstü kısayolunu kullanın.", "LANLETRA • Kurulum gerekli", MessageBoxButton.OK, MessageBoxImage.Asterisk);
return 1;
}
// Closing the loaded main window ends Run, and with it Main.
var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
// Marking the exception handled keeps the application running after an error on the UI thread.
app.DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e){ MessageBox.Show(L.T("İşlem tamamlanamadı. Uygulamayı yeniden açıp tekrar deneyin."),"LANLETRA"); e.Handled=true; };
Window window;
using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml")) window = (Window)XamlReader.Load(stream);
string testPanel=null;
// Only a loopback URI is accepted. A malformed one makes the Uri constructor throw, which the
// outer catch turns into exit code 1.
if(args.Length>1&&args[0]=="--test-panel"&&new Uri(args[1]).IsLoopback)testPanel=args[1];
var controller = new MainController(window,testPanel);
app.Run(window);
// The controller is held only by this local, so this keeps it reachable until Run returns.
GC.KeepAlive(controller);
return 0;
}
catch(Exception e){ MessageBox.Show(L.T("LANLETRA başlatılamadı. Dosyaları tekrar çıkarıp deneyin.\n")+e.GetType().Name,"LANLETRA"); return 1; }
}
}
}
