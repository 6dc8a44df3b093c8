/*
 * A Windows Forms window that signs into a VPN account, toggles a tunnel and keeps running in the
 * notification area. Program.Main starts MainWindow, which builds a sign-in panel and a dashboard
 * panel in the same spot and shows one at a time. Every backend action goes through Work or
 * RefreshStatusAsync, which run the call on a pool thread and use the busy flag so only one runs
 * at a time. After each one, RefreshView rebuilds all labels, enabled states and the tray menu
 * from the shared flags and the state string. Closing the window only hides it; only the tray Exit
 * path closes it for real, and only after the tunnel has been disconnected.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly:InternalsVisibleTo("BriviNix.Tests")]
namespace BriviNix {
internal static class Program{
 /// <summary>
 /// Windows Forms needs a single-threaded apartment, and Main stays inside Application.Run until
 /// the window really closes.
 /// </summary>
 [STAThread]
 static void Main(){Application.EnableVisualStyles();Application.Run(new MainWindow());}
}
internal sealed class MainWindow:Form{
 /// <summary>
 /// One backend shared by every handler; Init, Login, Connect, Disconnect, Logout and Status run
 /// through Task.Run, while SignedIn, Username and OwnTunnel are read on the UI thread.
 /// </summary>
 readonly Backend b=new Backend();
 readonly Color bg=Color.FromArgb(8,19,33),panel=Color.FromArgb(16,31,49),field=Color.FromArgb(10,24,40),line=Color.FromArgb(36,55,77),ink=Color.FromArgb(235,245,255),muted=Color.FromArgb(151,173,196),cyan=Color.FromArgb(34,211,238),green=Color.FromArgb(52,211,153),amber=Color.FromArgb(251,191,36);
 TextBox user=new TextBox(),pass=new TextBox();
 Label status=new Label(),subline=new Label(),account=new Label(),plan=new Label(),expiry=new Label(),devices=new Label(),address=new Label(),loginNote=new Label();
 Button login=new Button(),logout=new Button();
 CheckBox reveal=new CheckBox();
 PowerButton power=new PowerButton();
 Panel signIn=new Panel(),dashboard=new Panel();
 Timer timer=new Timer();
 NotifyIcon tray=new NotifyIcon();
 ContextMenuStrip trayMenu=new ContextMenuStrip();
 ToolStripMenuItem trayStatus=new ToolStripMenuItem(),trayOpen=new ToolStripMenuItem("Open BriviNix"),trayDisconnect=new ToolStripMenuItem("Disconnect"),trayExit=new ToolStripMenuItem("Exit BriviNix");
 /// <summary>
 /// exiting marks a tray Exit in progress; trayHintShown limits the balloon tip to the first hide.
 /// </summary>
 bool exiting,trayHintShown;
 /// <summary>
 /// ready means Init succeeded; busy guards against overlapping backend calls; closing is the only
 /// thing that lets FormClosing through; own is the last OwnTunnel value; known is whether that
 /// read worked; handshake is recomputed in RefreshView.
 /// </summary>
 bool busy,ready,closing,own,known,initializing=true,handshake;
 /// <summary>
 /// RefreshView compares state against exact strings such as "CONNECTED - recent handshake" and
 /// "TUNNEL STOPPED", so these values must match what Status returns.
 /// </summary>
 string state="INITIALIZING",lastAddress="";
 public MainWindow(){
  Text="BriviNix";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);AutoScaleDimensions=new SizeF(96F,96F);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(432,624);FormBorderStyle=FormBorderStyle.FixedSingle;
  MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=bg;ForeColor=ink;Font=new Font("Segoe UI",10F);
  PictureBox logo=new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,BackColor=bg};Place(this,logo,24,20,45,45);
  FlowLayoutPanel title=new FlowLayoutPanel{BackColor=bg,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=Padding.Empty,Padding=Padding.Empty};Place(this,title,80,18,250,35);
  title.Controls.Add(new Label{Text="ELSAVIA",AutoSize=true,Margin=Padding.Empty,Font=new Font("Segoe UI",19F,FontStyle.Bold),ForeColor=ink});
  title.Controls.Add(new Label{Text="VPN",AutoSize=true,Margin=Padding.Empty,Font=new Font("Segoe UI",19F,FontStyle.Bold),ForeColor=cyan});
  TextAt(this,"PRIVATE VPN",82,49,260,20,8F,muted);TextAt(this,"BETA 0.7",338,30,70,20,8F,muted,true);
  Panel divider=new Panel{BackColor=line};Place(this,divider,24,80,384,1);
  LocationRow(this,24,91,384,52);
  // Both panels have identical bounds, and RefreshView flips their Visible flags so exactly one
  // shows.
  signIn.BackColor=bg;dashboard.BackColor=bg;Place(this,signIn,0,153,432,433);Place(this,dashboard,0,153,432,433);
  BuildLogin();BuildDashboard();BuildTray();
  Panel bottom=new Panel{BackColor=line};Place(this,bottom,24,590,384,1);TextAt(this,"BRIVINIX",24,599,300,18,8F,muted);
  login.Click+=async(s,e)=>await SignInAsync();
  // Disconnect returns null, so Work skips ApplyDetails and keeps the subscription labels;
  // Connect's result is parsed into the details.
  power.Click+=async(s,e)=>{if(own)await Work(delegate{b.Disconnect();return null;},"DISCONNECTED",false);else await Work(delegate{return b.Connect();},"TUNNEL STARTED - checking",true);};
  // Returning "" with update set makes ApplyDetails reset the subscription labels.
  logout.Click+=async(s,e)=>await Work(delegate{b.Logout();return "";},"SIGNED OUT",true);
  reveal.CheckedChanged+=delegate{pass.UseSystemPasswordChar=!reveal.Checked;};
  // Polling starts only in InitializeAsync after a successful Init.
  timer.Interval=5000;timer.Tick+=async(s,e)=>await RefreshStatusAsync();
  Shown+=async(s,e)=>await InitializeAsync();
  // A user close (title bar X, Alt+F4) is cancelled and the window hidden unless an exit is
  // running; other close reasons, such as system shutdown, are not cancelled.
  FormClosing+=(s,e)=>{if(closing)return;if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;if(!exiting)HideToTray();}};
  FormClosed+=delegate{timer.Stop();timer.Dispose();tray.Visible=false;tray.Dispose();trayMenu.Dispose();};
  // initializing is still true here, so sign-in is disabled and the note reads "Checking VPN
  // engine...".
  RefreshView();
 }
 void BuildTray(){
  tray.Icon=Icon;tray.Text="BriviNix - Starting";
  trayStatus.Text="Starting";trayStatus.Enabled=false;
  trayOpen.Font=new Font(trayMenu.Font,FontStyle.Bold);
  trayMenu.Items.AddRange(new ToolStripItem[]{trayStatus,new ToolStripSeparator(),trayOpen,trayDisconnect,new ToolStripSeparator(),trayExit});
  tray.ContextMenuStrip=trayMenu;
  trayOpen.Click+=delegate{RestoreWindow();};
  tray.MouseClick+=delegate(object s,MouseEventArgs e){if(e.Button==MouseButtons.Left)RestoreWindow();};
  // The guard repeats RefreshTray's enable rule because the state may have changed since the menu
  // was last refreshed.
  trayDisconnect.Click+=async(s,e)=>{if(exiting||!known||busy||!own)return;await Work(delegate{b.Disconnect();return null;},"DISCONNECTED",false);};
  trayExit.Click+=async(s,e)=>await ExitFromTray();
  tray.Visible=true;
 }
 void HideToTray(){
  // Don't leave a typed password sitting in the form while hidden
  pass.Clear();reveal.Checked=false;
  Hide();
  if(!trayHintShown){
   trayHintShown=true;
   tray.ShowBalloonTip(3000,"BriviNix","Still running in the notification area. Open it or choose Exit from the tray menu.",ToolTipIcon.Info);
  }
 }
 void RestoreWindow(){
  if(closing||exiting)return;
  Show();WindowState=FormWindowState.Normal;Activate();
 }
 async Task ExitFromTray(){
  if(busy||initializing||closing||exiting)return;
  // Setting exiting first disables every control through RefreshTray and RefreshView and makes
  // RestoreWindow ignore tray clicks.
  exiting=true;timer.Stop();RefreshTray();
  try{
   if(ready){
    // Work catches its own exceptions, so a failed disconnect is detected by reading OwnTunnel
    // again afterwards.
    await Work(delegate{b.Disconnect();return null;},"DISCONNECTED",false);
    if(b.OwnTunnel)throw new ClientError("The VPN could not be disconnected. BriviNix will stay open so you can retry.");
   }
   // closing lets FormClosing pass, and FormClosed then disposes the timer, tray icon and menu.
   closing=true;Close();
  }catch(Exception ex){
   exiting=false;
   RestoreWindow();
   MessageBox.Show(this,ex is ClientError?ex.Message:"Could not verify VPN disconnection. BriviNix will stay open.","BriviNix",MessageBoxButtons.OK,MessageBoxIcon.Warning);
  }finally{
   // closing is still false on every failure path, so polling resumes and the view is redrawn.
   if(!closing){exiting=false;if(ready)timer.Start();RefreshView();}
  }
 }
 void RefreshTray(){
  // The tray mirrors the status label except while starting or exiting.
  string statusText=exiting?"Exiting":initializing?"Starting":status.Text;
  trayStatus.Text=statusText;
  tray.Text="BriviNix - "+statusText;
  trayOpen.Enabled=!exiting;
  trayDisconnect.Enabled=known&&!busy&&!exiting&&own;
  trayExit.Enabled=!busy&&!initializing&&!exiting;
 }
 void BuildLogin(){
  TextAt(signIn,"Welcome back",24,10,384,43,25F,ink,true);
  TextAt(signIn,"Sign in with your BriviNix account.",25,57,384,26,10F,muted);
  Panel card=Card(signIn,24,99,384,278);
  TextAt(card,"USERNAME",18,15,348,20,9F,muted,true);
  Input(card,user,18,40,348);user.MaxLength=150;user.AccessibleName="Username";
  TextAt(card,"PASSWORD",18,91,348,20,9F,muted,true);
  Input(card,pass,18,116,348);pass.UseSystemPasswordChar=true;pass.MaxLength=1024;pass.AccessibleName="Password";
  reveal.Text="Show password";reveal.ForeColor=muted;reveal.BackColor=panel;reveal.Font=new Font("Segoe UI",9F);Place(card,reveal,18,163,180,25);
  ButtonAt(card,login,"Sign in",18,207,348,48,cyan,bg);
  loginNote.ForeColor=muted;loginNote.Font=new Font("Segoe UI",9F);
  Place(signIn,loginNote,25,386,382,43);
 }
 void BuildDashboard(){
  TextAt(dashboard,"Connection",24,0,240,30,16F,ink,true);
  Panel tunnel=Card(dashboard,24,38,384,236);
  status.TextAlign=ContentAlignment.MiddleCenter;status.Font=new Font("Segoe UI",14F,FontStyle.Bold);
  Place(tunnel,status,12,8,360,29);
  power.BackColor=panel;Place(tunnel,power,112,37,160,160);
  subline.TextAlign=ContentAlignment.MiddleCenter;subline.ForeColor=muted;subline.Font=new Font("Segoe UI",9F);
  Place(tunnel,subline,12,201,360,27);
  Panel service=Card(dashboard,24,284,384,104);
  account.Font=new Font("Segoe UI",10F,FontStyle.Bold);account.ForeColor=ink;account.AutoEllipsis=true;Place(service,account,14,9,213,22);
  devices.Font=new Font("Segoe UI",9F,FontStyle.Bold);devices.ForeColor=cyan;devices.TextAlign=ContentAlignment.MiddleRight;Place(service,devices,230,9,140,22);
  plan.ForeColor=muted;plan.Font=new Font("Segoe UI",9F);plan.AutoEllipsis=true;Place(service,plan,14,34,356,19);
  expiry.ForeColor=muted;expiry.Font=new Font("Segoe UI",9F);Place(service,expiry,14,57,356,19);
  address.ForeColor=muted;address.Font=new Font("Segoe UI",8F);Place(service,address,14,80,356,18);
  ButtonAt(dashboard,logout,"Sign out",24,399,384,30,panel,ink);
 }
 void LocationRow(Control parent,int x,int y,int w,int h){
  var row=new LocationButton(false);Place(parent,row,x,y,w,h);
  // The picker is modal, owned by this window, and disposed once it closes.
  row.Click+=delegate{using(LocationPicker picker=new LocationPicker())picker.ShowDialog(this);};
 }
 Panel Card(Control parent,int x,int y,int w,int h){
  Panel p=new Panel{BackColor=panel};Place(parent,p,x,y,w,h);
  // DrawRectangle includes the right and bottom pixel, so the size is reduced by one to keep the
  // border inside the panel.
  p.Paint+=delegate(object s,PaintEventArgs e){using(Pen border=new Pen(line))e.Graphics.DrawRectangle(border,0,0,p.Width-1,p.Height-1);};
  return p;
 }
 static void Place(Control parent,Control c,int x,int y,int w,int h){c.SetBounds(x,y,w,h);parent.Controls.Add(c);}
 void TextAt(Control parent,string text,int x,int y,int w,int h,float size,Color color,bool bold=false){
  Label l=new Label{Text=text,ForeColor=color,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),AutoEllipsis=true};Place(parent,l,x,y,w,h);
 }
 void Input(Control parent,TextBox t,int x,int y,int w){
  // A one-pixel border panel wraps a padded field panel; the border turns cyan while the text box
  // has focus, and clicks on the padding move focus to the box.
  Panel border=new Panel{BackColor=line};Place(parent,border,x,y,w,42);
  Panel padded=new Panel{BackColor=field};Place(border,padded,1,1,w-2,40);
  t.BackColor=field;t.ForeColor=ink;t.BorderStyle=BorderStyle.None;t.Font=new Font("Segoe UI",12F);Place(padded,t,11,10,w-24,24);
  border.Click+=delegate{t.Focus();};padded.Click+=delegate{t.Focus();};
  t.Enter+=delegate{border.BackColor=cyan;};t.Leave+=delegate{border.BackColor=line;};
 }
 void ButtonAt(Control parent,Button btn,string text,int x,int y,int w,int h,Color color,Color fore){
  // Only panel-coloured buttons such as Sign out get a border, so they stay visible against the
  // card background.
  btn.Text=text;btn.BackColor=color;btn.ForeColor=fore;btn.FlatStyle=FlatStyle.Flat;btn.FlatAppearance.BorderSize=color==panel?1:0;btn.FlatAppearance.BorderColor=line;btn.Font=new Font("Segoe UI",10F,FontStyle.Bold);btn.Cursor=Cursors.Hand;Place(parent,btn,x,y,w,h);
 }
 async Task SignInAsync(){
  // The password is taken out of the box before validation, so even a rejected attempt clears it.
  string u=user.Text.Trim(),p=pass.Text;pass.Clear();
  if(u.Length==0||p.Length==0){loginNote.Text="Enter your username and password.";return;}
  // Old subscription details are cleared before a new account's details arrive.
  ApplyDetails("");reveal.Checked=false;
  await Work(delegate{return b.Login(u,p);},"SIGNED IN",true);
 }
 void ApplyDetails(string result){
  if(string.IsNullOrEmpty(result)){plan.Text="Subscription not loaded";expiry.Text="";devices.Text="";lastAddress="";return;}
  // Each line is matched by prefix, and any other line overwrites the plan label, so the last such
  // line wins; for example, "VPN address: A | B" sets lastAddress to "VPN address: A" and devices
  // to "B".
  foreach(var raw in result.Split('\n')){
   var line=raw.Trim();
   if(line.StartsWith("VPN address:")){
    var pair=line.Split('|');
    lastAddress=pair[0].Trim();
    if(pair.Length>1)devices.Text=pair[1].Trim();
   }
   else if(line.StartsWith("Expires:")){
    string expires=line.Substring("Expires:".Length).Trim();
    // If parsing fails, the raw text after the prefix is shown unchanged; otherwise it is
    // reformatted in local time.
    DateTimeOffset exp;if(DateTimeOffset.TryParse(expires,out exp))expires=exp.ToLocalTime().ToString("dd MMM yyyy, HH:mm");
    expiry.Text="Expires: "+expires;
   }
   else if(line.StartsWith("Devices:")){devices.Text=line;}
   else plan.Text=line;
  }
 }
 void RefreshView(){
  // known starts as ready; if reading OwnTunnel throws, known becomes false and own keeps its
  // previous value.
  known=ready;
  try{if(ready)own=b.OwnTunnel;}catch{known=false;}
  // The dashboard also shows when a tunnel exists without a sign-in; the account label then reads
  // "Recovered tunnel".
  bool signed=b.SignedIn;bool ui=own||signed;signIn.Visible=!ui;dashboard.Visible=ui;
  // Enter submits the login only while the sign-in panel is showing.
  AcceptButton=ui?null:login;
  login.Enabled=known&&!busy&&!exiting&&!own&&!signed;user.Enabled=pass.Enabled=reveal.Enabled=login.Enabled;login.Text=busy?"Signing in...":"Sign in";
  if(initializing)loginNote.Text="Checking VPN engine...";
  else if(ready&&loginNote.Text=="Checking VPN engine...")loginNote.Text="Your password is not saved on this computer.";
  power.Enabled=known&&!busy&&!exiting&&(own||signed);power.TunnelPresent=own;
  handshake=own&&state=="CONNECTED - recent handshake";power.HandshakeRecent=handshake;power.Pending=busy;
  power.Text=own?"Disconnect":"Connect";power.AccessibleName=power.Text;power.Invalidate();
  logout.Enabled=known&&!busy&&!exiting&&signed;
  // Priority order: busy, then unreadable state, then handshake, then tunnel sub-states, otherwise
  // Disconnected.
  status.Text=busy?"Please wait":!known?"Status unavailable":handshake?"Connected":own?(state=="TUNNEL STOPPED"?"Tunnel stopped":state=="TUNNEL STATUS UNKNOWN"?"Status unknown":"Connecting..."):"Disconnected";
  status.ForeColor=busy?amber:(own&&!handshake)?amber:(handshake?green:ink);
  subline.Text=busy?"Applying changes":handshake?"Recent secure handshake":own?"Waiting for a fresh handshake":"VPN tunnel is not active";
  account.Text=signed?b.Username:"Recovered tunnel";address.Text=own?lastAddress:"";
  // Signed out, the details are cleared so a recovered-tunnel dashboard does not show the previous
  // account's data.
  if(!signed){plan.Text="Sign in to view your subscription";expiry.Text="";devices.Text="";lastAddress="";}
  RefreshTray();
 }
 async Task Work(Func<string> action,string next,bool update){
  // The check and set happen on the UI thread before any await, so a second click returns at once.
  if(busy)return;busy=true;RefreshView();
  // state becomes next only on success; the next timer tick replaces it with the result of Status.
  try{string r=await Task.Run(action);if(update&&r!=null)ApplyDetails(r);state=next;loginNote.Text="Your password is not saved on this computer.";}
  catch(Exception ex){state="ACTION FAILED";string msg=ex is ClientError?ex.Message:"Operation failed. Check the VPN engine and service status.";loginNote.Text=msg;MessageBox.Show(msg,"BriviNix",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  finally{busy=false;RefreshView();}
 }
 async Task RefreshStatusAsync(){
  // Sharing busy with Work keeps a poll and an action from overlapping, and a tick that arrives
  // during an action is skipped.
  if(busy||!ready||closing)return;busy=true;
  // Any exception from Status becomes "TUNNEL STATUS UNKNOWN", which shows as "Status unknown"
  // while a tunnel is owned.
  try{state=await Task.Run(delegate{return b.Status();});}catch{state="TUNNEL STATUS UNKNOWN";}finally{busy=false;RefreshView();}
 }
 async Task InitializeAsync(){
  // If Init fails, ready stays false, so known is false and every action control stays disabled.
  try{await Task.Run(delegate{b.Init();});ready=true;state=b.OwnTunnel?"EXISTING BETA TUNNEL":"SIGNED OUT";timer.Start();}
  catch(Exception ex){state="INITIALIZATION FAILED";loginNote.Text=ex is ClientError?ex.Message:"Initialization failed. Check the VPN engine installation.";}
  finally{initializing=false;RefreshView();}
 }
}
}
