// Stand-in for the BriviNix account server, which can't be had here: a small HttpListener server at
// the ApiUrl of src/App.config with the sample accounts of accounts.json beside it. It answers login,
// connect and logout in JSON, an error as {"error": text}, and keeps tokens and devices in memory.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BriviNix.Stubs {
internal sealed class AccountServer{
 readonly JavaScriptSerializer js=new JavaScriptSerializer();
 readonly Dictionary<string,object>[] accounts;
 readonly Dictionary<string,Dictionary<string,object>> tokens=new Dictionary<string,Dictionary<string,object>>();
 readonly string host,serverKey=Key();
 int next=2;
 static void Main(){Start(ConfigurationManager.AppSettings["ApiUrl"]);Thread.Sleep(Timeout.Infinite);}
 /// <summary>Serves at the prefix on a background thread until the returned listener is closed.</summary>
 public static HttpListener Start(string prefix){
  var s=new AccountServer(prefix);var http=new HttpListener();http.Prefixes.Add(prefix);http.Start();
  new Thread(delegate(){try{while(true)s.Handle(http.GetContext());}catch{}}){IsBackground=true}.Start();
  return http;
 }
 AccountServer(string prefix){
  host=new Uri(prefix).Host;
  accounts=js.Deserialize<Dictionary<string,object>[]>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"accounts.json")));
  foreach(var a in accounts)a["devices"]=new Dictionary<string,string>();
 }
 static string Key(){var k=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(k);return Convert.ToBase64String(k);}
 void Handle(HttpListenerContext c){
  object res;
  try{
   string auth=c.Request.Headers["Authorization"]??"";
   res=Answer(c.Request.Url.AbsolutePath.Trim('/'),js.Deserialize<Dictionary<string,object>>(new StreamReader(c.Request.InputStream).ReadToEnd()),auth.StartsWith("Bearer ")?auth.Substring(7):"");
  }catch(Exception ex){c.Response.StatusCode=ex is HttpException?((HttpException)ex).GetHttpCode():400;res=new{error=ex.Message};}
  byte[] b=Encoding.UTF8.GetBytes(js.Serialize(res));c.Response.ContentType="application/json";c.Response.OutputStream.Write(b,0,b.Length);c.Response.Close();
 }
 object Answer(string path,Dictionary<string,object> q,string token){
  if(path=="login"){
   var a=accounts.FirstOrDefault(x=>x["username"].Equals(q["username"])&&x["password"].Equals(q["password"]));
   if(a==null)throw new HttpException(401,"Wrong username or password.");
   // An expired account can sign in, so it sees its expiry.
   string t=Key();tokens[t]=a;
   return new{token=t,plan=a["plan"],expires=a["expires"],used=((Dictionary<string,string>)a["devices"]).Count,limit=a["limit"]};
  }
  Dictionary<string,object> acc;
  if(!tokens.TryGetValue(token,out acc))throw new HttpException(401,"Your session has ended. Sign in again.");
  if(path=="logout"){tokens.Remove(token);return new{};}
  if(path!="connect")throw new HttpException(404,"Unknown call: "+path);
  if(DateTimeOffset.Parse((string)acc["expires"])<DateTimeOffset.UtcNow)throw new HttpException(403,"Your subscription expired on "+acc["expires"]+". Renew it to connect.");
  // A device is registered once and keeps its address; addresses go out in order.
  var d=(Dictionary<string,string>)acc["devices"];string dev=(string)q["device"],addr;
  if(!d.TryGetValue(dev,out addr)){
   if(d.Count>=(int)acc["limit"])throw new HttpException(403,"Your plan allows "+acc["limit"]+" devices and all are in use.");
   d[dev]=addr="10.66.0."+next++ +"/32";
  }
  string config="[Interface]\nPrivateKey = "+Key()+"\nAddress = "+addr+"\nDNS = 10.66.0.1\n\n[Peer]\nPublicKey = "+serverKey+"\nAllowedIPs = 0.0.0.0/0\nEndpoint = "+host+":51820\n";
  return new{address=addr,used=d.Count,limit=acc["limit"],config=config};
 }
}
}
