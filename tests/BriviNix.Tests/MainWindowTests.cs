/*
 * Drives MainWindow end to end by reflecting on its private fields and methods. The account server
 * runs in process. The WireGuard engine built from stubs/WireGuard is found first on PATH and
 * keeps each installed tunnel as a file in its tunnels folder. xUnit makes a new instance for each
 * test, so the field initializers, the constructor and Dispose bracket exactly one test. Every
 * helper that clicks or opens a window pumps the message loop until the window reports idle, so a
 * test reads labels only after the background work has finished.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BriviNix.Stubs;
using Xunit;

namespace BriviNix {
// One job a test through MainWindow as the program joins it, against a fresh account stand-in and
// with the engine stand-in first on PATH; failure paths open a MessageBox, so they are tested on the
// Backend.
public sealed class MainWindowTests:IDisposable{
 /// <summary>
 /// Points at the engine's build output five folders above the test's base directory, and places
 /// that folder ahead of the existing PATH.
 /// </summary>
 static readonly string engine=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../../stubs/WireGuard/bin/Debug/net48")),path=engine+Path.PathSeparator+Environment.GetEnvironmentVariable("PATH");
 /// <summary>
 /// Each test starts a new listener, so tokens, devices and the address counter start empty.
 /// Dispose closes it so the next test can bind the same prefix.
 /// </summary>
 readonly HttpListener server=AccountServer.Start(ConfigurationManager.AppSettings["ApiUrl"]);
 public MainWindowTests(){
  // A folder of the test's own for this client's tunnel config.
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Path.GetRandomFileName())).FullName);
  // Makes wireguard.exe and wg.exe resolve to the built engine for Backend's Process.Start calls.
  Environment.SetEnvironmentVariable("PATH",path);
 }
 /// <summary>
 /// ToList copies OpenForms first, because closing a form removes it from that collection while the
 /// loop runs.
 /// </summary>
 public void Dispose(){server.Close();foreach(var f in Application.OpenForms.OfType<MainWindow>().ToList()){Set(f,"closing",true);f.Close();}}
 static object Get(object o,string name){return o.GetType().GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(o);}
 static void Set(object o,string name,object v){o.GetType().GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).SetValue(o,v);}
 static string Text(object o,string name){return ((Control)Get(o,name)).Text;}
 static object Call(object o,string name,params object[] a){
  // Unwraps the reflection wrapper so Assert.Throws<ClientError> sees the ClientError itself.
  try{return o.GetType().GetMethod(name,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(o,a);}catch(TargetInvocationException ex){throw ex.InnerException;}
 }
 /// <summary>
 /// Pumps events for at most 30 seconds, then asserts once more so that a timeout fails the test.
 /// </summary>
 static void Until(Func<bool> done){var end=DateTime.Now.AddSeconds(30);while(!done()&&DateTime.Now<end)Application.DoEvents();Assert.True(done());}
 static void Click(MainWindow w,string button){((Button)Get(w,button)).PerformClick();Until(()=>!(bool)Get(w,"busy"));}
 /// <summary>
 /// The engine keeps tunnels/BriviNix.conf exactly while the tunnel is installed.
 /// </summary>
 static bool Tunnel(){return File.Exists(Path.Combine(engine,"tunnels","BriviNix.conf"));}
 static MainWindow Open(){var w=new MainWindow();w.Show();Until(()=>!(bool)Get(w,"initializing"));return w;}
 static MainWindow SignedIn(){var w=Open();((TextBox)Get(w,"user")).Text="demo";((TextBox)Get(w,"pass")).Text="brivinix-demo";Click(w,"login");return w;}
 static void Connected(MainWindow w){Click(w,"power");Assert.True(Tunnel());}

 [Fact]
 public void SignInShowsTheSubscription(){
  var w=Open();((TextBox)Get(w,"user")).Text="demo";Click(w,"login");
  Assert.Equal("Enter your username and password.",Text(w,"loginNote"));Assert.False(((Backend)Get(w,"b")).SignedIn);
  w=SignedIn();
  Assert.Equal("demo",Text(w,"account"));Assert.Equal("Beta Plus - monthly",Text(w,"plan"));Assert.Equal("Devices: 0 of 2",Text(w,"devices"));
  Assert.Equal("Expires: "+new DateTimeOffset(2030,1,31,12,0,0,TimeSpan.Zero).ToLocalTime().ToString("dd MMM yyyy, HH:mm"),Text(w,"expiry"));
 }
 [Fact]
 public void ConnectPollAndDisconnect(){
  var w=SignedIn();Connected(w);
  // The server's address counter starts at 2, and this new server registers this machine first.
  Assert.Equal("VPN address: 10.66.0.2/32",Text(w,"address"));Assert.Equal("1 of 2 devices",Text(w,"devices"));
  var poll=(Task)Call(w,"RefreshStatusAsync");Until(()=>poll.IsCompleted);
  // The engine's show command prints the current time as the handshake, which stays under Status's
  // 180-second limit.
  Assert.Equal("Connected",Text(w,"status"));
  Click(w,"power");Assert.Equal("Disconnected",Text(w,"status"));Assert.False(Tunnel());
 }
 [Fact]
 public void ATunnelLeftUpIsRecovered(){
  // Closing the first window leaves the tunnel config in place, so the new window finds OwnTunnel
  // true.
  var first=SignedIn();Connected(first);Set(first,"closing",true);first.Close();
  var w=Open();
  Assert.True(((Panel)Get(w,"dashboard")).Visible);Assert.Equal("Recovered tunnel",Text(w,"account"));
  Click(w,"power");Assert.False(Tunnel());Assert.True(((Panel)Get(w,"signIn")).Visible);
 }
 [Fact]
 public void SignOutEndsTheSession(){
  var w=SignedIn();var b=(Backend)Get(w,"b");var token=Get(b,"token");
  Click(w,"logout");Assert.True(((Panel)Get(w,"signIn")).Visible);
  // The server dropped this token at logout. Connect passes no on401 text, so the server's session
  // error comes back as a ClientError.
  Set(b,"token",token);Assert.Throws<ClientError>(()=>b.Connect());
 }
 [Fact]
 public void ExitFromTheTrayRemovesTheTunnel(){
  var w=SignedIn();Connected(w);
  ((ToolStripMenuItem)Get(w,"trayExit")).PerformClick();Until(()=>w.IsDisposed);Assert.False(Tunnel());
 }
 [Fact]
 public void TheLocationRowOpensThePicker(){
  var w=Open();LocationPicker shown=null;
  // The handler runs on Application.Idle while PerformClick has not yet returned. It unhooks
  // itself once the picker appears and clicks the row, which closes the picker.
  EventHandler idle=null;idle=delegate{shown=Application.OpenForms.OfType<LocationPicker>().FirstOrDefault();if(shown!=null){Application.Idle-=idle;shown.Controls.OfType<LocationButton>().Single().PerformClick();}};
  Application.Idle+=idle;
  w.Controls.OfType<LocationButton>().Single().PerformClick();
  Assert.NotNull(shown);Assert.True(shown.IsDisposed);
 }
 [Fact]
 public void BackendRefusals(){
  var b=new Backend();
  Assert.Equal("Wrong username or password.",Assert.Throws<ClientError>(()=>b.Login("demo","nope")).Message);
  b.Login("lapsed","brivinix-lapsed");Assert.Contains("expired",Assert.Throws<ClientError>(()=>b.Connect()).Message);
  // Devices a and b fill the demo plan's limit of 2, so Connect for this machine is refused as a
  // third device.
  b=new Backend();b.Login("demo","brivinix-demo");Call(b,"Post","connect",new{device="a"},null);Call(b,"Post","connect",new{device="b"},null);
  Assert.Throws<ClientError>(()=>b.Connect());
  // With no tunnel file, the engine's show command exits with 1.
  Assert.Equal("TUNNEL STOPPED",b.Status());
  // With no engine on PATH, Init refuses and Disconnect without an own tunnel runs nothing.
  Environment.SetEnvironmentVariable("PATH","");
  Assert.Contains("WireGuard",Assert.Throws<ClientError>(()=>b.Init()).Message);b.Disconnect();
 }
 [Fact]
 public void ApplyDetailsSortsTheLines(){
  var w=new MainWindow();
  // The assertions expect the connect line to be split into address and devices, and the later
  // plan line to win.
  Call(w,"ApplyDetails","VPN address: 10.66.0.9/32 | 3 of 5 devices\nExpires: soon\nBasic\nPlus");
  Assert.Equal("VPN address: 10.66.0.9/32",Get(w,"lastAddress"));Assert.Equal("3 of 5 devices",Text(w,"devices"));Assert.Equal("Expires: soon",Text(w,"expiry"));Assert.Equal("Plus",Text(w,"plan"));
  w.Dispose();
 }
}
}
