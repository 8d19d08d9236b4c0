/*
 * Animates leaf sprites as separate overlay windows attached to a desktop host window, and defines
 * an information dialog. Configure rebuilds the windows only when its settings key changes,
 * creating one sprite and one Overlay per particle. Move then places every window as a function of
 * time, batching the moves when it can. The windows and sprites lists stay index-aligned, and
 * Dispose clears both along with the key.
 */
using System; using System.Diagnostics; using System.Drawing; using System.Windows.Forms;
namespace RenvoNex.MyCocoaTree
{
 /// <summary>
 /// The key joins every input that affects the particles, so a repeated call returns early and any
 /// change disposes the old windows first. With no host or with ReducedMotion the key is still
 /// stored but nothing is built. Leaves number one per 70,000 square pixels, clamped to 12–24:
 /// 1920×1040 gives 28, capped at 24. If any attach fails, everything is disposed and the key
 /// cleared, so the next call retries.
 /// </summary>
 internal sealed class ParticleField:IDisposable{readonly System.Collections.Generic.List<Overlay> windows=new System.Collections.Generic.List<Overlay>();readonly System.Collections.Generic.List<Bitmap> sprites=new System.Collections.Generic.List<Bitmap>();public int Count{get{return windows.Count;}}public void Configure(IntPtr desktop,Rectangle work,TreeState state){string key=desktop+"/"+work+"/"+state.ReducedMotion+"/"+state.Leaves+"/"+state.Rain+"/"+state.Weather+"/"+state.LeafOpacity+"/"+state.RainOpacity;if(configuration==key)return;Dispose();configuration=key;host=desktop;bounds=work;if(host==IntPtr.Zero||state.ReducedMotion)return;origin=new Native.Point(work.Left,work.Top);Native.ScreenToClient(host,ref origin);leafCount=state.Leaves?Math.Min(24,Math.Max(12,(int)(work.Width*work.Height/70000.0))):0;int rainCount=0;for(int i=0;i<leafCount+rainCount;i++){Bitmap sprite=i<leafCount?Art.LeafSprite(i%5,state.LeafOpacity):RainSprite(state.RainOpacity);Overlay o=new Overlay();if(!DesktopHost.Attach(o,host)){o.Dispose();sprite.Dispose();Dispose();return;}DesktopHost.Move(o,host,new Rectangle(work.Location,sprite.Size));o.Present(sprite);o.Show();windows.Add(o);sprites.Add(sprite);}Move(0);}
 /// <summary>
 /// Position depends only on time and index. The fractional part of index×0.618 spreads particles
 /// across the width, leaves sway up to 20 pixels by sine, and x is wrapped back into bounds. y
 /// advances at 16–25 units per time step for leaves or 215–265 otherwise, wraps over height+64 and
 /// starts 60 above the top. Batched positions are offset by origin into host client coordinates;
 /// once batching fails, remaining windows use DesktopHost.Move.
 /// </summary>
 public void Move(double time){if(host==IntPtr.Zero||!Native.IsWindow(host))return;IntPtr batch=Native.BeginDeferWindowPos(windows.Count);for(int index=0;index<windows.Count;index++){bool leaf=index<leafCount;double speed=leaf?16+index%4*3:215+index%3*25;int x=bounds.Left+(int)(((index*0.61803398875)%1.0)*bounds.Width+(leaf?Math.Sin(time*0.35+index)*20:0));x=bounds.Left+((x-bounds.Left)%bounds.Width+bounds.Width)%bounds.Width;int y=bounds.Top+(int)(((time*speed+index*137)%(bounds.Height+64)))-60;if(batch!=IntPtr.Zero)batch=Native.DeferWindowPos(batch,windows[index].Handle,IntPtr.Zero,origin.X+x-bounds.Left,origin.Y+y-bounds.Top,0,0,1045);else DesktopHost.Move(windows[index],host,new Rectangle(x,y,sprites[index].Width,sprites[index].Height));}if(batch!=IntPtr.Zero)Native.EndDeferWindowPos(batch);}
 public void Hide(){foreach(Overlay window in windows)window.Hide();}
 /// <summary>
 /// A fixed dark translucent stroke lies under a light line whose alpha scales the opacity percent
 /// to 0–255, so 40 gives 102.
 /// </summary>
 internal static Bitmap RainSprite(int opacity){Bitmap bitmap=new Bitmap(9,44);using(Graphics g=Graphics.FromImage(bitmap))using(Pen blur=new Pen(Color.FromArgb(100,20,37,43),3.5f))using(Pen line=new Pen(Color.FromArgb((int)(255*opacity/100.0),236,246,255),2)){g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.DrawLine(blur,6,2,1,40);g.DrawLine(line,6,2,1,40);}return bitmap;}
 /// <summary>
 /// True only when the windows together reach left of the first quarter and right of the last
 /// quarter of the bounds; with no windows left stays int.MaxValue, giving false.
 /// </summary>
 internal bool SpansWidth(){int left=int.MaxValue,right=int.MinValue;foreach(Overlay window in windows){Native.Rect rect;Native.GetWindowRect(window.Handle,out rect);left=Math.Min(left,rect.Left);right=Math.Max(right,rect.Right);}return left<bounds.Left+bounds.Width*0.25&&right>bounds.Left+bounds.Width*0.75;}
 /// <summary>
 /// Returns the highest alpha over every sprite pixel, or 0 with no sprites.
 /// </summary>
 internal int MaximumOpacity(){int found=0;foreach(Bitmap sprite in sprites)for(int y=0;y<sprite.Height;y++)for(int x=0;x<sprite.Width;x++)found=Math.Max(found,sprite.GetPixel(x,y).A);return found;}
 /// <summary>
 /// Clearing the key makes the next Configure rebuild even with unchanged settings.
 /// </summary>
 public void Dispose(){foreach(Overlay window in windows)window.Dispose();foreach(Bitmap sprite in sprites)sprite.Dispose();windows.Clear();sprites.Clear();configuration=null;}
 IntPtr host;Rectangle bounds;Native.Point origin;int leafCount;string configuration;
 internal IntPtr FirstHandle{get{return windows.Count==0?IntPtr.Zero:windows[0].Handle;}}
}
 /// <summary>
 /// headings and copy are parallel arrays chosen by the same index.
 /// </summary>
 public sealed class InfoPanel:Form{static readonly string[] headings={"A pod on the trunk","A rainforest tree","From bean to cocoa"};static readonly string[] copy={"Cacao pods grow on the tree's trunk and branches. Inside a pod are the seeds we call cocoa beans.\r\n\r\nHarvesters remove ripe pods carefully, preserving the places where future flowers and pods can grow.\r\n\r\nExplore the other pods as your desktop tree grows.","Cacao naturally grows beneath a tropical rainforest canopy. Shade, warmth and rainfall influence how it grows.\r\n\r\nYour desktop rain is a visual simulation. It is not a forecast and does not represent farm conditions.\r\n\r\nThis tree's growth is an illustrative timeline, not a biological prediction.","After pods are opened, the beans are fermented and dried before further processing.\r\n\r\nThese steps help prepare cocoa for the many foods and drinks it becomes part of.\r\n\r\nA ripe pod is the beginning of a much longer journey."};
  /// <summary>
  /// A negative stage selects headings and copy by index; otherwise the StageEducation arrays by
  /// stage. Height is the smaller of 660 and the primary working area minus 45. The resource image
  /// is copied into a new Bitmap so the background outlives the closed stream; the Dispose override
  /// releases that copy.
  /// </summary>
  public InfoPanel(int index,int stage=-1){Text="My Cocoa Tree · Discover cacao";Size=new Size(600,Math.Min(660,Screen.PrimaryScreen.WorkingArea.Height-45));MinimumSize=new Size(570,560);StartPosition=FormStartPosition.CenterScreen;using(var stream=typeof(Art).Assembly.GetManifestResourceStream("CocoaTree.Info"))using(Bitmap pageSource=new Bitmap(stream))BackgroundImage=new Bitmap(pageSource);BackgroundImageLayout=ImageLayout.Stretch;BackColor=Color.FromArgb(52,31,20);Font=new Font("Segoe UI",10);ShowInTaskbar=true;DoubleBuffered=true;TableLayoutPanel layout=new TableLayoutPanel();layout.Dock=DockStyle.Fill;layout.Padding=new Padding(20);layout.ColumnCount=2;layout.RowCount=2;layout.BackColor=Color.Transparent;layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,108));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.Controls.Add(new Label{Text="RENVONEX  /  FIELD NOTES\r\n\r\nDiscover cacao",ForeColor=Color.FromArgb(253,239,210),Font=new Font("Segoe UI",13,FontStyle.Bold),Dock=DockStyle.Fill,BackColor=Color.Transparent},0,0);layout.SetColumnSpan(layout.GetControlFromPosition(0,0),2);PhotoCard card=new PhotoCard{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=5};card.RowStyles.Add(new RowStyle(SizeType.Absolute,82));card.RowStyles.Add(new RowStyle(SizeType.Percent,100));card.RowStyles.Add(new RowStyle(SizeType.Absolute,56));card.RowStyles.Add(new RowStyle(SizeType.Absolute,40));card.RowStyles.Add(new RowStyle(SizeType.Absolute,26));card.Controls.Add(new Label{Text=stage<0?headings[index]:StageEducation.Titles[stage],Font=new Font("Segoe UI",18,FontStyle.Bold),Dock=DockStyle.Fill,BackColor=Color.Transparent,ForeColor=Color.FromArgb(255,236,198)},0,0);card.Controls.Add(new Label{Text=stage<0?copy[index]:StageEducation.Text[stage],Dock=DockStyle.Fill,BackColor=Color.Transparent,ForeColor=Color.FromArgb(255,247,230)},0,1);card.Controls.Add(new Label{Text="References: ICCO · Growing Cocoa / Harvesting\r\n"+(stage<0?"icco.org":StageEducation.Sources[stage]),Font=new Font("Segoe UI",8),Dock=DockStyle.Fill,BackColor=Color.Transparent,ForeColor=Color.FromArgb(239,219,188)},0,2);Button close=new Button{Text="Back to my tree",Dock=DockStyle.Fill,BackColor=Color.FromArgb(71,39,21),ForeColor=Color.FromArgb(255,237,206),FlatStyle=FlatStyle.Flat};close.Click+=delegate{Close();};card.Controls.Add(close,0,3);layout.Controls.Add(card,0,1);Controls.Add(layout);LinkLabel learn=new LinkLabel{Text="Explore RenvoNex Learning →",Dock=DockStyle.Fill,BackColor=Color.Transparent,LinkColor=CocoaTheme.Gold,VisitedLinkColor=CocoaTheme.Gold,ActiveLinkColor=CocoaTheme.Cream,TextAlign=ContentAlignment.MiddleLeft};learn.LinkClicked+=delegate{Updates.OpenLearning();};card.Controls.Add(learn,0,4);}protected override void Dispose(bool disposing){if(disposing&&BackgroundImage!=null){BackgroundImage.Dispose();BackgroundImage=null;}base.Dispose(disposing);}
 }
 /// <summary>
 /// Transparent, double-buffered table panel that holds the dialog's title, text, references,
 /// button and link rows.
 /// </summary>
 internal sealed class PhotoCard:TableLayoutPanel{public PhotoCard(){BackColor=Color.Transparent;DoubleBuffered=true;}}
}
