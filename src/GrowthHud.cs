/*
 * Renders a 220×62 growth badge for the tree and repaints its overlay only when the shown text
 * would change. RefreshProgress builds a key from percent, stage name and pause state, skips
 * identical keys, and otherwise draws through Artwork and hands the bitmap to Present. Reset
 * clears the key so the next refresh always repaints.
 */
using System; using System.Drawing;
namespace RenvoNex.MyCocoaTree
{
 internal sealed class GrowthHud:Overlay
 {
  public void RefreshProgress(TreeState state){string next=(state.Growth*100).ToString("0.0")+"%"+Art.StageName(state)+(state.Paused?" · Paused":" · Growing");if(last==next)return;last=next;using(Bitmap bitmap=Artwork(state))Present(bitmap);}
  /// <summary>
  /// Growth is used as a 0–1 fraction: 0.425 prints "42.5%" and fills 196×0.425 ≈ 83 pixels of the
  /// 196-pixel track.
  /// </summary>
  internal static Bitmap Artwork(TreeState state){Bitmap bitmap=new Bitmap(220,62);using(Graphics g=Graphics.FromImage(bitmap))using(SolidBrush backing=new SolidBrush(Color.FromArgb(225,38,47,33)))using(SolidBrush text=new SolidBrush(Color.FromArgb(250,241,219)))using(SolidBrush track=new SolidBrush(Color.FromArgb(110,255,255,255)))using(SolidBrush fill=new SolidBrush(Color.FromArgb(225,185,205,110)))using(Font titleFont=new Font("Segoe UI",10,FontStyle.Bold))using(Font small=new Font("Segoe UI",7)){g.FillRectangle(backing,0,0,220,62);g.DrawString("My Cocoa Tree · "+(state.Growth*100).ToString("0.0")+"%",titleFont,text,11,7);g.FillRectangle(track,12,35,196,10);g.FillRectangle(fill,12,35,(float)(196*state.Growth),10);g.DrawString(Art.StageName(state)+(state.Paused?" · PAUSED":""),small,text,12,49);}return bitmap;}
  public void Reset(){last=null;}string last;
 }
}
