using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BriviNix {
/// <summary>An error whose Message is shown to the user as it is.</summary>
internal sealed class ClientError:Exception{public ClientError(string message):base(message){}}
/// <summary>
/// Talks to the account server at ApiUrl and drives WireGuard for Windows through wireguard.exe and
/// wg.exe on PATH. The token and username live in memory only.
/// </summary>
internal sealed class Backend{
 const string Tunnel="BriviNix";
 readonly string api=ConfigurationManager.AppSettings["ApiUrl"];
 // The tunnel's config is named after the tunnel; it stays while this client's tunnel is installed,
 // across runs, which is how a tunnel left by an earlier run is found.
 readonly string conf=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Tunnel,Tunnel+".conf");
 string token;
 public string Username{get;private set;}
 public bool SignedIn{get{return token!=null;}}
 public bool OwnTunnel{get{return File.Exists(conf);}}
 public void Init(){
  string o;
  try{Run("wg.exe","--version",out o);}catch{throw new ClientError("WireGuard for Windows must be installed to use BriviNix.");}
 }
 public string Login(string u,string p){
  var d=Post("login",new{username=u,password=p},"Wrong username or password.");
  token=(string)d["token"];Username=u;
  return d["plan"]+"\nExpires: "+d["expires"]+"\nDevices: "+d["used"]+" of "+d["limit"];
 }
 public string Connect(){
  var d=Post("connect",new{device=Environment.MachineName},null);
  Directory.CreateDirectory(Path.GetDirectoryName(conf));File.WriteAllText(conf,(string)d["config"]);
  string o;if(Run("wireguard.exe","/installtunnelservice \""+conf+"\"",out o)!=0){File.Delete(conf);throw new ClientError("WireGuard could not start the tunnel. "+o.Trim());}
  return "VPN address: "+d["address"]+" | "+d["used"]+" of "+d["limit"]+" devices";
 }
 public void Disconnect(){
  if(!OwnTunnel)return;
  // The file goes only once the engine no longer has the tunnel, so OwnTunnel stays true after a
  // refused uninstall.
  string o,shown;if(Run("wireguard.exe","/uninstalltunnelservice "+Tunnel,out o)!=0&&Run("wg.exe","show "+Tunnel+" latest-handshakes",out shown)==0)throw new ClientError("WireGuard could not remove the tunnel. "+o.Trim());
  File.Delete(conf);
 }
 public string Status(){
  // wg prints "<peer key>\t<unix time of the latest handshake>", 0 when there has been none.
  string o;if(Run("wg.exe","show "+Tunnel+" latest-handshakes",out o)!=0)return "TUNNEL STOPPED";
  var f=o.Trim().Split('\t');long t;
  if(f.Length!=2||!long.TryParse(f[1],out t))return "TUNNEL STATUS UNKNOWN";
  return t>0&&DateTimeOffset.UtcNow.ToUnixTimeSeconds()-t<180?"CONNECTED - recent handshake":"TUNNEL STARTED - no recent handshake";
 }
 public void Logout(){try{Post("logout",new{},null);}finally{token=null;Username=null;}}
 /// <summary>Posts JSON; an {"error"} answer becomes a ClientError, with on401 in its place for a 401 when given.</summary>
 Dictionary<string,object> Post(string path,object body,string on401){
  var js=new JavaScriptSerializer();var q=(HttpWebRequest)WebRequest.Create(api+path);q.Method="POST";q.ContentType="application/json";
  if(token!=null)q.Headers["Authorization"]="Bearer "+token;
  byte[] data=Encoding.UTF8.GetBytes(js.Serialize(body));using(var s=q.GetRequestStream())s.Write(data,0,data.Length);
  HttpWebResponse r;try{r=(HttpWebResponse)q.GetResponse();}catch(WebException ex){if(ex.Response==null)throw;r=(HttpWebResponse)ex.Response;}
  using(r)using(var rd=new StreamReader(r.GetResponseStream())){
   var d=js.Deserialize<Dictionary<string,object>>(rd.ReadToEnd());object e;
   if(r.StatusCode==HttpStatusCode.Unauthorized&&on401!=null)throw new ClientError(on401);
   if(d.TryGetValue("error",out e))throw new ClientError((string)e);
   return d;
  }
 }
 static int Run(string exe,string args,out string output){
  using(var p=Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){
   output=p.StandardOutput.ReadToEnd()+p.StandardError.ReadToEnd();p.WaitForExit();return p.ExitCode;
  }
 }
}
}
