/*
 * Handles the desktop wallpaper and several preview and styling helpers. Wallpaper images are
 * embedded resources loaded by index. WallpaperService exports one as a BMP, captures the current
 * wallpaper through an IWallpaperBackend, copies that image into a JSON-described backup the first
 * time, and then sets the new one; Restore hands the captured setting back to the backend.
 * WindowsWallpaperBackend works through SystemParametersInfo and the Control Panel\Desktop
 * registry values, while FakeWallpaperBackend keeps the setting in memory and counts calls. The
 * remaining classes render preview PNGs, hold the stage texts, draw the stage info button and
 * restyle control trees.
 */
using System;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace RenvoNex.MyCocoaTree {
/// <summary>
/// Style and Tile are strings because they are written back as registry string values; the defaults
/// match what Apply sets.
/// </summary>
[DataContract] public sealed class WallpaperSetting { [DataMember] public string Path=""; [DataMember] public string Style="10"; [DataMember] public string Tile="0"; }
/// <summary>
/// Active stays true from the first Apply until a successful Restore; while it is true, Apply does
/// not capture again, so Previous keeps the setting from before the first Apply.
/// </summary>
[DataContract] public sealed class WallpaperBackup { [DataMember] public bool Active; [DataMember] public WallpaperSetting Previous; }
public sealed class WindowsWallpaperBackend : IWallpaperBackend {
    /// <summary>
    /// Both imports bind the same function so the path can be marshalled as a writable buffer when
    /// reading and as a plain string when setting.
    /// </summary>
    [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="SystemParametersInfoW")] static extern bool ReadWallpaper(uint action,uint length,StringBuilder path,uint flags);
    [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="SystemParametersInfoW")] static extern bool SetWallpaper(uint action,uint length,string path,uint flags);
    /// <summary>
    /// The buffer holds up to 32768 characters and its capacity is passed as the length; a failed
    /// read throws with the last Win32 error, and missing registry values fall back to "10" and
    /// "0".
    /// </summary>
    public WallpaperSetting Capture(){ StringBuilder p=new StringBuilder(32768); if(!ReadWallpaper(115,(uint)p.Capacity,p,0)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); using(RegistryKey k=Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop")){ WallpaperSetting s=new WallpaperSetting(); s.Path=p.ToString(); s.Style=Convert.ToString(k.GetValue("WallpaperStyle","10")); s.Tile=Convert.ToString(k.GetValue("TileWallpaper","0")); return s; } }
    /// <summary>
    /// The registry style values are written first, so they are already in place when the path is
    /// set; a failed set throws with the last Win32 error.
    /// </summary>
    public void Set(WallpaperSetting setting){ using(RegistryKey k=Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop",true)){ k.SetValue("WallpaperStyle",setting.Style); k.SetValue("TileWallpaper",setting.Tile); } if(!SetWallpaper(20,0,setting.Path,1|2)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
}
public static class WallpaperAsset {
    /// <summary>
    /// Names is index-aligned with the resource ids in Load, and BackgroundPreview loops over
    /// Names.Length, so both lists must keep the same order and count.
    /// </summary>
    public static readonly string[] Names={"Rainforest vista","Cacao grove","Cocoa studio","Mountain summit","Cacao orchard","Mountain valley","Riverside cacao","Golden cacao grove","Forest waterfall","Chocolate atelier"};
    /// <summary>
    /// An index outside the ten ids throws. The image is copied because a Bitmap built from a
    /// stream needs that stream kept open; the copy lets both be disposed, and the caller owns the
    /// result.
    /// </summary>
    public static Bitmap Load(int choice=0){ string[] ids={"CocoaTree.Wallpaper","CocoaTree.Wallpaper.Grove","CocoaTree.Wallpaper.Cocoa","CocoaTree.Wallpaper.summit","CocoaTree.Wallpaper.orchard","CocoaTree.Wallpaper.valley","CocoaTree.Wallpaper.riverside","CocoaTree.Wallpaper.golden-grove","CocoaTree.Wallpaper.waterfall","CocoaTree.Wallpaper.atelier"}; using(var stream=typeof(WallpaperAsset).Assembly.GetManifestResourceStream(ids[choice])) using(var image=new Bitmap(stream)) return new Bitmap(image); }
    public static void Export(string path,bool bitmap,int choice=0){ using(Bitmap image=Load(choice)) image.Save(path,bitmap?System.Drawing.Imaging.ImageFormat.Bmp:System.Drawing.Imaging.ImageFormat.Png); }
}
public sealed class WallpaperService {
    readonly string directory, backupPath; readonly IWallpaperBackend backend;
    public WallpaperService(string directory,IWallpaperBackend backend){ this.directory=directory; this.backend=backend; backupPath=System.IO.Path.Combine(directory,"wallpaper-backup.json"); }
    /// <summary>
    /// Without a backup file this returns an inactive backup whose Previous is null.
    /// </summary>
    WallpaperBackup Read(){ if(!File.Exists(backupPath)) return new WallpaperBackup(); using(FileStream f=File.OpenRead(backupPath)) return (WallpaperBackup)new DataContractJsonSerializer(typeof(WallpaperBackup)).ReadObject(f); }
    /// <summary>
    /// Writing to a temporary file and then replacing or moving it means an interrupted write
    /// leaves the last complete backup in place; Flush(true) pushes the data to disk before the
    /// swap.
    /// </summary>
    void Write(WallpaperBackup backup){ Directory.CreateDirectory(directory); string temp=backupPath+".tmp"; using(FileStream f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){ new DataContractJsonSerializer(typeof(WallpaperBackup)).WriteObject(f,backup); f.Flush(true); } if(File.Exists(backupPath)) File.Replace(temp,backupPath,null); else File.Move(temp,backupPath); }
    public void Apply(int choice=0){
        Directory.CreateDirectory(directory);
        // Each choice is exported to its own file, overwritten on every call; this happens before
        // the backup is read, so a failed export changes nothing.
        string path=System.IO.Path.Combine(directory, "matching-cocoa-wallpaper-"+choice+".bmp"); WallpaperAsset.Export(path,true,choice);
        WallpaperBackup backup=Read();
        // The current image is copied into the directory under a random name with its extension
        // kept, so the backup does not depend on the original file. An empty path is stored as is,
        // a missing file aborts before any change, and the backup is written before the backend
        // call.
        if(!backup.Active){ WallpaperSetting previous=backend.Capture(); if(!string.IsNullOrEmpty(previous.Path)){ if(!File.Exists(previous.Path)) throw new IOException("Your current wallpaper could not be backed up. No wallpaper change was made."); string copy=System.IO.Path.Combine(directory,"previous-wallpaper-"+Guid.NewGuid().ToString("N")+System.IO.Path.GetExtension(previous.Path)); File.Copy(previous.Path,copy); previous.Path=copy; } backup=new WallpaperBackup(); backup.Active=true; backup.Previous=previous; Write(backup); }
        backend.Set(new WallpaperSetting{Path=path,Style="10",Tile="0"});
    }
    /// <summary>
    /// The backend call comes before Active is cleared, so if setting fails the backup stays active
    /// and Restore can be retried; Previous is left in the file.
    /// </summary>
    public void Restore(){ WallpaperBackup backup=Read(); if(!backup.Active||backup.Previous==null) throw new InvalidOperationException("No previous wallpaper is saved yet. Apply the matching wallpaper first."); if(!string.IsNullOrEmpty(backup.Previous.Path)&&!File.Exists(backup.Previous.Path)) throw new IOException("The saved previous wallpaper file is missing. Choose your previous wallpaper in Windows Settings."); backend.Set(backup.Previous); backup.Active=false; Write(backup); }
}
public sealed class WallpaperPreview : Form {
    readonly Bitmap image;
    /// <summary>
    /// The window is 960 by 640 at most and at least 60 px smaller than the primary working area in
    /// each direction. The button only invokes the callback and does not close the form.
    /// </summary>
    public WallpaperPreview(Action apply,int choice=0){ Text="My Cocoa Tree · "+WallpaperAsset.Names[choice]+" preview"; StartPosition=FormStartPosition.CenterScreen; Size=new Size(Math.Min(960,Screen.PrimaryScreen.WorkingArea.Width-60),Math.Min(640,Screen.PrimaryScreen.WorkingArea.Height-60)); image=WallpaperAsset.Load(choice); BackColor=Color.FromArgb(27,41,30); PictureBox pictureBox=new PictureBox{Dock=DockStyle.Fill,Image=image,SizeMode=PictureBoxSizeMode.Zoom}; FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,Padding=new Padding(12),BackColor=Color.FromArgb(248,244,233)}; bar.Controls.Add(new Label(){Text="Preview only. Apply changes the wallpaper on all monitors.\r\nYour previous still image will be saved for Restore.",Width=570,Height=42}); Button applyButton=new Button(){Text="Apply wallpaper",Width=150,Height=36}; applyButton.Click+=delegate{apply();}; bar.Controls.Add(applyButton); Controls.Add(pictureBox); Controls.Add(bar); FormClosed+=delegate{ image.Dispose(); };
    }
    protected override void Dispose(bool disposing){ if(disposing) image.Dispose(); base.Dispose(disposing); }
}
/// <summary>
/// Capture and Set copy settings field by field, so callers changing the objects they pass or
/// receive do not change Current; when Fail is set, Set throws before counting.
/// </summary>
internal sealed class FakeWallpaperBackend : IWallpaperBackend { public WallpaperSetting Current=new WallpaperSetting(); public int CaptureCount, SetCount; public bool Fail; public WallpaperSetting Capture(){ CaptureCount++; return new WallpaperSetting{ Path=Current.Path, Style=Current.Style, Tile=Current.Tile }; } public void Set(WallpaperSetting setting){ if(Fail) throw new IOException("Simulated wallpaper failure"); SetCount++; Current=new WallpaperSetting{ Path=setting.Path, Style=setting.Style, Tile=setting.Tile }; } }
internal static class ScenePreview {
    /// <summary>
    /// Draws on a 1366 by 768 canvas and places the tree within a 1366 by 730 area. The graphics
    /// state is saved around Art.Draw so the HUD and leaves that follow use plain pixel
    /// coordinates. Leaf i is drawn at x 150+132i and y 100+(77i mod 550); for i=8 that is x 1206
    /// and y 166.
    /// </summary>
    public static void Save(string path,bool right,bool rain=false){ using(Bitmap image=WallpaperAsset.Load()) using(Bitmap m=new Bitmap(1366,768)) using(Graphics g=Graphics.FromImage(m)){ g.DrawImage(image,new Rectangle(0,0,1366,768)); TreeState state=new TreeState(); state.GrowthSeconds=207360; state.Right=right; float scale; Rectangle target=Companion.Placement(new Rectangle(0,0,1366,730),state,out scale); GraphicsState saved=g.Save(); g.TranslateTransform(target.X,target.Y); g.ScaleTransform(scale,scale); Art.Draw(g,state,0,true,true); g.Restore(saved); using(Bitmap hud=GrowthHud.Artwork(state)) g.DrawImageUnscaled(hud,1134,12); for(int i=0;i<9;i++){ using(Bitmap leaf=Art.LeafSprite(i%5,65)) g.DrawImageUnscaled(leaf,150+i*132,100+(i*77)%550);} if(rain) using(Bitmap rainImage=WeatherLayer.Snapshot(1366,768,2,3,75)) g.DrawImageUnscaled(rainImage,0,0); m.Save(path,System.Drawing.Imaging.ImageFormat.Png); } }
}
internal static class StagePreview {
    /// <summary>
    /// Six columns 245 px apart. Each stage image is scaled to fit 220 by 510 with its aspect kept,
    /// centred in its column and bottom-aligned at y 590; a 440 by 1020 image gets ratio 0.5 and is
    /// drawn 220 by 510. A start fraction of 0.25 is printed as "25%+".
    /// </summary>
    public static void Save(string path){ using(Bitmap m=new Bitmap(1500,660)) using(Graphics g=Graphics.FromImage(m)) using(LinearGradientBrush lg=new LinearGradientBrush(new Rectangle(0,0,1500,660),Color.FromArgb(232,235,218),Color.FromArgb(212,223,191),90F)) using(Font title=new Font("Segoe UI",16,FontStyle.Bold)) using(Font small=new Font("Segoe UI",10)) using(SolidBrush ink=new SolidBrush(Color.FromArgb(40,65,35))){ g.FillRectangle(lg,0,0,1500,660); g.DrawString("My Cocoa Tree · distinct growth-stage artwork",title,ink,25,18); for(int i=0;i<6;i++){ Bitmap s=Art.Stages[i]; float ratio=Math.Min(220f/s.Width,510f/s.Height); float w=s.Width*ratio,h=s.Height*ratio; g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.DrawImage(s,25+i*245+(220-w)/2,590-h,w,h); g.DrawString(Art.StageNames[i],title,ink,25+i*245,605); g.DrawString((Art.StageStarts[i]*100).ToString("0")+"%+",small,ink,25+i*245,634);} m.Save(path,System.Drawing.Imaging.ImageFormat.Png); } }
}
internal static class BackgroundPreview {
    /// <summary>
    /// Five cells per row, each 300 by 220; index 7 lands at x 600, y 220, and the ten names fill
    /// the two rows of the 440 px canvas.
    /// </summary>
    public static void Save(string path){ using(Bitmap m=new Bitmap(1500,440)) using(Graphics g=Graphics.FromImage(m)) using(Font label=new Font("Segoe UI",11,FontStyle.Bold)) using(SolidBrush ink=new SolidBrush(Color.FromArgb(61,42,26))){ g.Clear(Color.FromArgb(245,238,221)); for(int i=0;i<WallpaperAsset.Names.Length;i++){ using(Bitmap image=WallpaperAsset.Load(i)){ int x=(i%5)*300, y=(i/5)*220; g.DrawImage(image,new Rectangle(x+10,y+10,280,158)); g.DrawString(WallpaperAsset.Names[i],label,ink,x+12,y+180); } } m.Save(path,System.Drawing.Imaging.ImageFormat.Png); } }
}
internal static class StageEducation {
 /// <summary>
 /// Titles, Text and Sources are indexed by stage, six entries each.
 /// </summary>
 public static readonly string[] Titles=new[]{"A fresh cacao bean","The first shoot","A seedling takes root","Branches and new leaves","Building a young canopy","Flowers, pods and harvest"};
 public static readonly string[] Text=new[]{
 "A cacao bean is a seed from a cacao pod. Fresh seeds can begin a new plant; fermented and dried chocolate-making beans are a different starting material.\r\n\r\nYour desktop plant begins with this fresh seed. Watch for its first shoot.",
 "Germination changes the seed into a growing plant. The emerging root and shoot are the visible beginning of this stage.\r\n\r\nThe companion blends between photographs to show that change. Its percentages are an illustrative timeline, not real days after planting.",
 "The small stem now carries its first leaves. Cacao is traditionally grown under shade, especially in its early years.\r\n\r\nAt this stage, your companion has tender leaves and no woody canopy or fruit.",
 "The sapling develops a taller stem and more branches and leaves. Cacao needs suitable soil, drainage and moisture as it develops.\r\n\r\nYour desktop sapling is still young. No pods appear yet.",
 "More branches and leaves form a young canopy. Cacao naturally grows beneath tropical forest cover.\r\n\r\nThis is the last fruit-free stage in the desktop sequence. It gradually transitions into the mature tree.",
 "Cacao pods grow on the trunk and branches. Their seeds are the cocoa beans used for chocolate. Harvesters remove ripe pods carefully.\r\n\r\nYour tree now has clickable pods. Learn more about harvest and the journey from beans to chocolate."};
 public static readonly string[] Sources=new[]{"doi.org/10.1155/2017/1938359","icco.org/growing-cocoa/","icco.org/growing-cocoa/","icco.org/growing-cocoa/","icco.org/growing-cocoa/","icco.org/harvesting-post-harvest-new/"};
}
internal sealed class StageInfoWindow : Overlay {
 readonly ToolTip tip=new ToolTip(); int lastStage=-1;
 public StageInfoWindow(Action open){ Cursor=Cursors.Hand; MouseClick+=delegate(object sender,MouseEventArgs e){ if(e.Button==MouseButtons.Left) open(); }; }
 /// <summary>
 /// Clears the Native.Transparent extended-style bit from Overlay's parameters so this window
 /// receives the clicks it handles.
 /// </summary>
 protected override CreateParams CreateParams { get { CreateParams p=base.CreateParams; p.ExStyle&=~Native.Transparent; return p; } }
 /// <summary>
 /// Redraws only when the stage index changes; the initial value of -1, which Reset restores,
 /// forces the next call to draw. The accessible name also serves as the tooltip.
 /// </summary>
 public void RefreshStage(TreeState state){ int stage=Art.StageIndex(state.Growth); if(stage==lastStage) return; lastStage=stage; AccessibleName="Learn about "+Art.StageNames[stage]; tip.SetToolTip(this,AccessibleName); using(Bitmap image=Artwork(stage)) Present(image); }
 internal static Bitmap Artwork(int stage) {
  Bitmap bitmap=new Bitmap(54,54,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
  using(Graphics g=Graphics.FromImage(bitmap))
  using(SolidBrush fill=new SolidBrush(Color.FromArgb(240,73,47,26)))
  using(Pen stroke=new Pen(Color.FromArgb(247,221,155),2))
  using(SolidBrush ink=new SolidBrush(Color.FromArgb(255,239,206)))
  using(Font label=new Font("Segoe UI",12,FontStyle.Bold)) {
   g.SmoothingMode=SmoothingMode.AntiAlias;
   g.FillEllipse(fill,1,1,51,51); g.DrawEllipse(stroke,2,2,49,49);
   // The stage image is scaled to fit a 28 by 36 box, centred horizontally from x 8 with its top
   // at y 8; a 100 by 200 image gets ratio 0.18, is drawn 18 by 36, and starts at x 13.
   Bitmap image=Art.Stages[stage]; float ratio=Math.Min(28f/image.Width,36f/image.Height);
   g.DrawImage(image,new RectangleF(8+(28-image.Width*ratio)/2,8,image.Width*ratio,image.Height*ratio));
   g.DrawString("i",label,ink,36,26);
  }
  return bitmap;
 }
 public void Reset(){ lastStage=-1; }
 protected override void Dispose(bool disposing){ if(disposing) tip.Dispose(); base.Dispose(disposing); }
}
internal static class CocoaTheme {
 internal static readonly Color Background=Color.FromArgb(37,24,18),Input=Color.FromArgb(64,43,31),Cream=Color.FromArgb(255,241,218),Gold=Color.FromArgb(226,183,112);
 internal static void Style(Control control){
  // A control whose text colour already equals Gold keeps it as emphasis; every other control gets
  // Cream.
  bool emphasised=control.ForeColor==Gold;
  control.BackColor=Background; control.ForeColor=emphasised?Gold:Cream;
  Button button=control as Button;
  // Buttons labelled "Apply" or "Set starting point" get the inverted gold look; each styled
  // button receives a new Font.
  if(button!=null){ button.FlatStyle=FlatStyle.Flat; button.UseVisualStyleBackColor=false; button.BackColor=Input; button.FlatAppearance.BorderColor=Color.FromArgb(116,83,54); button.FlatAppearance.MouseOverBackColor=Color.FromArgb(91,62,40); button.FlatAppearance.MouseDownBackColor=Color.FromArgb(105,74,47); button.Font=new Font("Segoe UI",9,FontStyle.Bold); button.Cursor=Cursors.Hand; if(button.Text=="Apply"||button.Text=="Set starting point"){ button.BackColor=Gold; button.ForeColor=Background; button.FlatAppearance.MouseOverBackColor=Color.FromArgb(242,208,151); } }
  CheckBox check=control as CheckBox;
  if(check!=null){ check.FlatStyle=FlatStyle.Flat; check.Height=24; check.Cursor=Cursors.Hand; }
  NumericUpDown number=control as NumericUpDown;
  if(number!=null){ number.BackColor=Input; number.ForeColor=Cream; number.BorderStyle=BorderStyle.FixedSingle; }
  ComboBox choice=control as ComboBox;
  if(choice!=null){ choice.BackColor=Input; choice.ForeColor=Cream; choice.FlatStyle=FlatStyle.Standard; choice.DrawMode=DrawMode.Normal; }
  // These two control types are styled themselves, but their children are left as they are.
  if(control is ChoiceStrip||control is BackgroundCard) return;
  foreach(Control child in control.Controls) Style(child);
 }
 /// <summary>
 /// Title and detail go on two lines of a 40 px bold gold label.
 /// </summary>
 internal static Label Heading(string title,string detail){ return new Label{Text=title+"\r\n"+detail,Height=40,Font=new Font("Segoe UI",11,FontStyle.Bold),ForeColor=Gold}; }
}
}
