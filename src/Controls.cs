using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BriviNix {
/// <summary>
/// The round connect button: a ring with a power sign and the button's Text. The ring is amber while
/// an action runs, muted when disabled, green with a recent handshake, amber while the tunnel waits
/// for one, and cyan when it can connect.
/// </summary>
internal sealed class PowerButton:Button{
 static readonly Color bg=Color.FromArgb(8,19,33),ink=Color.FromArgb(235,245,255),muted=Color.FromArgb(151,173,196),cyan=Color.FromArgb(34,211,238),green=Color.FromArgb(52,211,153),amber=Color.FromArgb(251,191,36);
 public bool TunnelPresent{get;set;}
 public bool HandshakeRecent{get;set;}
 public bool Pending{get;set;}
 public PowerButton(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;}
 protected override void OnPaint(PaintEventArgs e){
  Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);
  Color c=Pending?amber:!Enabled?muted:HandshakeRecent?green:TunnelPresent?amber:cyan;
  int w=Width,h=Height,x=w/2,y=h/2-14;
  using(Brush fill=new SolidBrush(bg))g.FillEllipse(fill,8,8,w-17,h-17);
  using(Pen ring=new Pen(c,6),sign=new Pen(c,5){StartCap=LineCap.Round,EndCap=LineCap.Round}){
   g.DrawEllipse(ring,8,8,w-17,h-17);
   g.DrawArc(sign,x-20,y-20,40,40,300,300);g.DrawLine(sign,x,y-26,x,y-4);
  }
  TextRenderer.DrawText(g,Text,Font,new Rectangle(0,h/2+16,w,24),Enabled?ink:muted,TextFormatFlags.HorizontalCenter);
 }
}
/// <summary>
/// The location row. In the main window (inPicker false) it shows a LOCATION caption, the name and a
/// chevron; in the picker, the name checked as the current one. The beta serves one location.
/// </summary>
internal sealed class LocationButton:Button{
 const string Current="Germany - Frankfurt";
 static readonly Color panel=Color.FromArgb(16,31,49),line=Color.FromArgb(36,55,77),ink=Color.FromArgb(235,245,255),muted=Color.FromArgb(151,173,196),cyan=Color.FromArgb(34,211,238);
 readonly bool inPicker;
 public LocationButton(bool inPicker){this.inPicker=inPicker;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;Text=Current;AccessibleName="Location: "+Current;}
 protected override void OnPaint(PaintEventArgs e){
  Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(panel);
  int w=Width,h=Height;
  using(Pen border=new Pen(line))g.DrawRectangle(border,0,0,w-1,h-1);
  using(Font small=new Font("Segoe UI",8F,FontStyle.Bold),name=new Font("Segoe UI",10F,FontStyle.Bold))
  using(Pen mark=new Pen(inPicker?cyan:muted,2)){
   if(inPicker){TextRenderer.DrawText(g,Current,name,new Rectangle(16,0,w-60,h),ink,TextFormatFlags.VerticalCenter);g.DrawLines(mark,new[]{new Point(w-34,h/2),new Point(w-28,h/2+6),new Point(w-18,h/2-6)});}
   else{TextRenderer.DrawText(g,"LOCATION",small,new Point(16,7),muted);TextRenderer.DrawText(g,Current,name,new Point(16,24),ink);g.DrawLines(mark,new[]{new Point(w-26,h/2-6),new Point(w-20,h/2),new Point(w-26,h/2+6)});}
  }
 }
}
/// <summary>The location dialog; it lists the one location, and clicking its row closes it.</summary>
internal sealed class LocationPicker:Form{
 public LocationPicker(){
  Text="Location";ClientSize=new Size(336,112);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;
  BackColor=Color.FromArgb(8,19,33);Font=new Font("Segoe UI",10F);
  Controls.Add(new Label{Text="CHOOSE A LOCATION",ForeColor=Color.FromArgb(151,173,196),Font=new Font("Segoe UI",8F,FontStyle.Bold),Bounds=new Rectangle(16,14,304,20)});
  var row=new LocationButton(true){Bounds=new Rectangle(16,42,304,52)};row.Click+=delegate{Close();};Controls.Add(row);
 }
}
}
