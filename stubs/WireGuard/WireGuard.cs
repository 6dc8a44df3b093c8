// Stand-in for WireGuard for Windows, a host program that is not rebuilt here. Built as wireguard.exe
// and copied to wg.exe, it answers only what the Backend runs, keeping each installed tunnel as a copy
// of its config in tunnels/ beside itself. No network interface is made.
using System;
using System.IO;
using System.Linq;

namespace BriviNix.Stubs {
internal static class WireGuard{
 static int Main(string[] args){
  string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"tunnels"),cmd=args.Length>0?args[0]:"",arg=args.Length>1?args[1]:"";
  Directory.CreateDirectory(dir);
  // A tunnel is named after its config file.
  string f=Path.Combine(dir,Path.GetFileNameWithoutExtension(arg)+".conf");
  if(cmd=="--version"){Console.WriteLine("wireguard-tools v"+typeof(WireGuard).Assembly.GetName().Version+" (BriviNix engine stand-in)");return 0;}
  if(cmd=="/installtunnelservice"&&File.Exists(arg)){File.Copy(arg,f,true);return 0;}
  if(cmd=="/uninstalltunnelservice"&&File.Exists(f)){File.Delete(f);return 0;}
  // A running tunnel that has just shaken hands with its peer.
  if(cmd=="show"&&File.Exists(f)){Console.WriteLine(File.ReadAllLines(f).First(l=>l.StartsWith("PublicKey")).Split(new[]{'='},2)[1].Trim()+"\t"+DateTimeOffset.UtcNow.ToUnixTimeSeconds());return 0;}
  Console.Error.WriteLine(cmd=="show"||cmd=="/uninstalltunnelservice"?"Unable to access tunnel "+arg+": no such tunnel":"Invalid command: "+string.Join(" ",args));
  return 1;
 }
}
}
