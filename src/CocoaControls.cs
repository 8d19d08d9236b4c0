using System; using System.Drawing; using System.Drawing.Drawing2D; using System.Windows.Forms;
namespace RenvoNex.MyCocoaTree
{
 /// <summary>
 /// The growth bar of the controls window: a gold fill over the input colour.
 /// </summary>
 public sealed class CocoaProgress:Control{
  public int Minimum,Maximum=100;int value;
  public CocoaProgress(){DoubleBuffered=true;}
  public int Value{get{return value;}set{this.value=value;Invalidate();}}
  protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(CocoaTheme.Input);using(SolidBrush fill=new SolidBrush(CocoaTheme.Gold))if(Maximum>Minimum)e.Graphics.FillRectangle(fill,0,0,Width*(value-Minimum)/(Maximum-Minimum),Height);}
 }
 /// <summary>
 /// The header strip behind the transparent title labels: a dark cocoa gradient with a gold rule.
 /// </summary>
 internal sealed class CocoaHeader:Panel{
  public CocoaHeader(){DoubleBuffered=true;}
  protected override void OnPaintBackground(PaintEventArgs e){if(Width<1||Height<1)return;using(LinearGradientBrush fill=new LinearGradientBrush(ClientRectangle,CocoaTheme.Input,CocoaTheme.Background,90f))using(Pen rule=new Pen(CocoaTheme.Gold,2)){e.Graphics.FillRectangle(fill,ClientRectangle);e.Graphics.DrawLine(rule,22,Height-2,Width-22,Height-2);}}
 }
 /// <summary>
 /// A row of buttons, one per name, wrapping within the 490 px column; the selected one is gold.
 /// A click selects it and calls chosen with its index.
 /// </summary>
 internal sealed class ChoiceStrip:FlowLayoutPanel{
  readonly Button[] buttons;
  public ChoiceStrip(string[] names,int selected,Action<int> chosen){int width=names.Length>3?118:158,perRow=490/(width+4);buttons=new Button[names.Length];
   for(int i=0;i<names.Length;i++){int index=i;Button button=new Button{Text=names[i],Width=width,Height=32,Margin=new Padding(0,0,4,4)};CocoaTheme.Style(button);button.Click+=delegate{Mark(index);chosen(index);};buttons[i]=button;Controls.Add(button);}
   Height=(names.Length+perRow-1)/perRow*36;Mark(selected);}
  void Mark(int index){for(int i=0;i<buttons.Length;i++){buttons[i].BackColor=i==index?CocoaTheme.Gold:CocoaTheme.Input;buttons[i].ForeColor=i==index?CocoaTheme.Background:CocoaTheme.Cream;}}
 }
 /// <summary>
 /// A clickable thumbnail of one wallpaper with its name; a gold frame marks the selected card.
 /// </summary>
 internal sealed class BackgroundCard:Button{
  public readonly int Choice;public bool Selected;
  public BackgroundCard(int choice){Choice=choice;Text=WallpaperAsset.Names[choice];Size=new Size(148,112);Margin=new Padding(0,0,6,6);TextImageRelation=TextImageRelation.ImageAboveText;using(Bitmap full=WallpaperAsset.Load(choice))Image=new Bitmap(full,136,77);}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(Selected)using(Pen frame=new Pen(CocoaTheme.Gold,3))e.Graphics.DrawRectangle(frame,1,1,Width-3,Height-3);}
  protected override void Dispose(bool disposing){if(disposing&&Image!=null){Image.Dispose();Image=null;}base.Dispose(disposing);}
 }
}
