/*
 * Keeps an animated cocoa tree, its clickable pods, a growth readout, a stage badge, weather and
 * particles parented to a desktop host window, while a tray icon and a controls panel drive its
 * settings. The constructor loads saved state, builds every window, the tray menu and two Ctrl+Alt
 * hotkeys, places the tree, and starts a timer at 80 ms, or 1000 ms when paused or in reduced
 * motion. Each tick advances growth and weather, rechecks the host every 3 seconds, redraws when
 * the renderer reports a change and saves every 15 seconds. Setting changes go through Changed,
 * which repositions, reattaches or redraws and then saves. Quit tears everything down once,
 * guarded by closing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
namespace RenvoNex.MyCocoaTree {
 /// <summary>
 /// The double fields are seconds on the clock stopwatch; desktop is IntPtr.Zero whenever no host
 /// is attached, which HostValid and ConnectDesktop rely on.
 /// </summary>
 public sealed class Companion : ApplicationContext { string savePath; TreeState state; Overlay overlay=new Overlay(); ControlsPanel panel; NotifyIcon tray; Timer timer; GrowthHud hud=new GrowthHud(); StageInfoWindow stageInfo; FrameRenderer renderer=new FrameRenderer(); ParticleField particles=new ParticleField(); PodWindow[] pods=new PodWindow[3]; WallpaperService wallpaper; WeatherLayer weatherLayer=new WeatherLayer(); WeatherSimulation weather=new WeatherSimulation(Environment.TickCount); Stopwatch clock=Stopwatch.StartNew(); double previous,animation,lastSave,lastHostCheck; string notice,desktopNotice=""; bool closing,quitHotkey; IntPtr desktop; Screen screen; Rectangle treeBounds; float factor; InfoPanel info; Icon trayIcon; IntPtr iconHandle;
 /// <summary>
 /// Position must run before ConnectDesktop because attaching moves the overlay to treeBounds on
 /// the chosen screen. Modifier 0x4003 is MOD_ALT, MOD_CONTROL and MOD_NOREPEAT. Only the Q
 /// registration result is kept, and it only changes the desktop notice text. GetHicon creates an
 /// unmanaged icon handle, kept in iconHandle so Quit can destroy it. The two inserted menu items
 /// land directly after "Open controls".
 /// </summary>
 public Companion(string isolatedSavePath=null){savePath=isolatedSavePath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenvoNex","MyCocoaTree","state.json");state=SaveStore.Load(savePath,out notice); weather.Configure(state.Weather,state.WeatherPeriod);wallpaper=new WallpaperService(Path.GetDirectoryName(savePath),new WindowsWallpaperBackend());for(int i=0;i<3;i++)pods[i]=new PodWindow(i,OpenInfo);stageInfo=new StageInfoWindow(delegate{OpenStageInfo(Art.StageIndex(state.Growth));});panel=new ControlsPanel(state,Changed,Quit,HandleWallpaper,OpenStageInfo);panel.Reopen=ShowControls;panel.QuitRequested=Quit;using(Bitmap icon=new Bitmap(32,32)){using(Graphics graphics=Graphics.FromImage(icon))Art.Pod(graphics,0,new RectangleF(6,0,20,32));iconHandle=icon.GetHicon();trayIcon=Icon.FromHandle(iconHandle);}tray=new NotifyIcon{Icon=trayIcon,Text="My Cocoa Tree · right-click to quit",Visible=true};ContextMenuStrip menu=new ContextMenuStrip();menu.Items.Add("Open controls",null,delegate{ShowControls();});menu.Items.Add("Learn about this growth stage",null,delegate{OpenStageInfo(Art.StageIndex(state.Growth));});menu.Items.Add("Learn about cacao",null,delegate{OpenInfo(0);});menu.Items.Add("QUIT MY COCOA TREE",null,delegate{Quit();});menu.Items.Insert(1,new ToolStripMenuItem("Downloads & updates",null,delegate{Updates.Open();}));menu.Items.Insert(2,new ToolStripMenuItem("RenvoNex Learning",null,delegate{Updates.OpenLearning();}));tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{ShowControls();};timer=new Timer{Interval=80};timer.Tick+=Tick;MainForm=panel;quitHotkey=Native.RegisterHotKey(panel.Handle,101,0x4003,(int)Keys.Q);Native.RegisterHotKey(panel.Handle,102,0x4003,(int)Keys.C);SystemEvents.DisplaySettingsChanged+=DisplayChanged;Position();ConnectDesktop();panel.Show();UpdateStatus();timer.Interval=state.Paused||state.ReducedMotion?1000:80;timer.Start();}
 void ShowControls(){panel.Show();if(panel.WindowState==FormWindowState.Minimized)panel.WindowState=FormWindowState.Normal;panel.Activate();}
 /// <summary>
 /// Closing the previous panel first keeps at most one education window open; index picks the topic
 /// and -1 means no stage.
 /// </summary>
 void OpenInfo(int index){if(info!=null&&!info.IsDisposed)info.Close();info=new InfoPanel(index,-1);info.Show();info.Activate();}
 void OpenStageInfo(int stage){if(info!=null&&!info.IsDisposed)info.Close();info=new InfoPanel(0,stage);info.Show();info.Activate();}
 /// <summary>
 /// choice is captured now, so a preview applies the background chosen when it opened even if the
 /// setting later changes. Any action other than Preview or Apply restores the old wallpaper.
 /// </summary>
 void HandleWallpaper(string action){try{int choice=state.BackgroundChoice;if(action=="Preview")new WallpaperPreview(delegate{ApplyWallpaper(choice);},choice).Show();else if(action=="Apply")ApplyWallpaper(choice);else{wallpaper.Restore();notice="Previous still wallpaper restored.";UpdateStatus();}}catch(Exception error){MessageBox.Show(panel,error.Message,"My Cocoa Tree · Wallpaper",MessageBoxButtons.OK,MessageBoxIcon.Information);}}
 void ApplyWallpaper(int choice){try{wallpaper.Apply(choice);notice=WallpaperAsset.Names[choice]+" applied. Restore is available.";UpdateStatus();}catch(Exception error){MessageBox.Show(panel,error.Message,"My Cocoa Tree · Wallpaper");}}
 /// <summary>
 /// SystemEvents can fire on another thread, so the work is marshalled onto the panel's UI thread,
 /// and skipped while quitting or before the panel has a handle.
 /// </summary>
 void DisplayChanged(object sender,EventArgs e){if(!closing&&panel.IsHandleCreated)panel.BeginInvoke((Action)delegate{Changed();});}
 /// <summary>
 /// Inset is clamped to at most (width-1)/2 so both edge gaps fit. The scale is the smallest of the
 /// user size and the fits by width and height. Example: a 1000×500 work area, inset 20, size 150
 /// and 400×800 art give min(1.5, 960/400=2.4, 500/800=0.625) = 0.625, so the tree is 500 px tall
 /// and sits on the bottom edge.
 /// </summary>
 public static Rectangle Placement(Rectangle work,TreeState state,out float factor){int width=Art.DisplayWidth(state);int inset=Math.Min(state.Inset,Math.Max(0,(work.Width-1)/2));factor=Math.Min(state.Size/100f,Math.Min((work.Width-inset*2)/(float)Art.Width,work.Height/(float)Art.Height));int w=Math.Max(1,(int)(width*factor)),h=Math.Max(1,(int)(Art.Height*factor));return new Rectangle(state.Right?work.Right-inset-w:work.Left+inset,work.Bottom-h,w,h);}
 /// <summary>
 /// Falls back to the primary screen; if several screens share the saved device name, the last one
 /// wins.
 /// </summary>
 void Position(){screen=Screen.PrimaryScreen;foreach(Screen candidate in Screen.AllScreens)if(candidate.DeviceName==state.Monitor)screen=candidate;treeBounds=Placement(screen.WorkingArea,state,out factor);}
 /// <summary>
 /// Checking the overlay's parent catches a host window that was recreated or that the overlay was
 /// detached from.
 /// </summary>
 bool HostValid(){return desktop!=IntPtr.Zero&&Native.IsWindow(desktop)&&Native.GetParent(overlay.Handle)==desktop;}
 /// <summary>
 /// Everything is hidden and the particles disposed first, so a failed attach leaves no artwork
 /// showing. Any failure resets desktop to zero, which makes HostValid false, so Tick retries every
 /// 3 seconds.
 /// </summary>
 void ConnectDesktop(){overlay.Hide();hud.Hide();stageInfo.Hide();weatherLayer.Configure(IntPtr.Zero,Rectangle.Empty,true);foreach(PodWindow pod in pods)pod.Hide();particles.Dispose();desktop=DesktopHost.Find();if(desktop==IntPtr.Zero||!DesktopHost.Attach(overlay,desktop)){desktop=IntPtr.Zero;desktopNotice="DESKTOP UNAVAILABLE — artwork hidden. Open Explorer or sign in to a normal desktop.";UpdateStatus();return;}foreach(PodWindow pod in pods)if(!DesktopHost.Attach(pod,desktop)){desktop=IntPtr.Zero;desktopNotice="DESKTOP ATTACH FAILED — artwork hidden.";UpdateStatus();return;}if(!DesktopHost.Attach(hud,desktop)){desktop=IntPtr.Zero;desktopNotice="DESKTOP ATTACH FAILED — artwork hidden.";UpdateStatus();return;}if(!DesktopHost.Attach(stageInfo,desktop)){desktop=IntPtr.Zero;desktopNotice="DESKTOP ATTACH FAILED — artwork hidden.";UpdateStatus();return;}hud.Reset();stageInfo.Reset();desktopNotice="Background only · Ctrl+Alt+Q quits"+(quitHotkey?"":" (shortcut unavailable; use Quit)");DesktopHost.Move(overlay,desktop,treeBounds);Draw();overlay.Show();ConfigureWeather();particles.Configure(desktop,screen.WorkingArea,state);particles.Move(animation);PositionPods();UpdateHud();UpdateStatus();}
 /// <summary>
 /// A pod window appears only if its index is below the current pod count, clicking is enabled, it
 /// lies wholly inside the tree bounds and it is at least 10×15 px; otherwise it is hidden.
 /// </summary>
 void PositionPods(){UpdateStageInfo();if(!HostValid()){foreach(PodWindow pod in pods)pod.Hide();return;}for(int index=0;index<3;index++){RectangleF worldRect=Art.PodRectangle(index,state,factor);Rectangle bounds=new Rectangle(treeBounds.Left+(int)worldRect.X,treeBounds.Top+(int)worldRect.Y,Math.Max(1,(int)worldRect.Width),Math.Max(1,(int)worldRect.Height));Rectangle visible=Rectangle.Intersect(bounds,treeBounds);if(index<Art.PodCount(state)&&state.ClickablePods&&visible==bounds&&visible.Width>=10&&visible.Height>=15){DesktopHost.Move(pods[index],desktop,bounds);pods[index].UpdateHitMask(bounds.Width,bounds.Height);pods[index].Show();}else pods[index].Hide();}}
 /// <summary>
 /// The 54 px badge sits 8 px right of and below the tree top's corner, clamped to keep a 4 px
 /// margin inside the work area (58 = 54 + 4).
 /// </summary>
 void UpdateStageInfo(){if(!HostValid()||!state.ShowStageInfo){stageInfo.Hide();return;}RectangleF top=Art.TreeRectangle(state);int x=treeBounds.Left+(int)(top.Right*factor)+8,y=treeBounds.Top+(int)(top.Top*factor)+8;Rectangle w=screen.WorkingArea;x=Math.Max(w.Left+4,Math.Min(w.Right-58,x));y=Math.Max(w.Top+4,Math.Min(w.Bottom-58,y));DesktopHost.Move(stageInfo,desktop,new Rectangle(x,y,54,54));stageInfo.RefreshStage(state);if(!stageInfo.Visible)stageInfo.Show();}
 /// <summary>
 /// Resetting previous drops the time since the last tick from the next growth step. The overlay is
 /// moved and the cache invalidated only when the bounds really changed.
 /// </summary>
 void Changed(){weather.Configure(state.Weather,state.WeatherPeriod);previous=clock.Elapsed.TotalSeconds;Rectangle oldBounds=treeBounds;Position();if(!HostValid())ConnectDesktop();else{if(oldBounds!=treeBounds){DesktopHost.Move(overlay,desktop,treeBounds);renderer.Invalidate();}if(renderer.NeedsUpdate(state))Draw();ConfigureWeather();particles.Configure(desktop,screen.WorkingArea,state);particles.Move(animation);PositionPods();UpdateHud();}Persist();timer.Interval=state.Paused||state.ReducedMotion?1000:80;}
 /// <summary>
 /// The 220×62 readout is pinned 12 px in from the work area's top-right corner.
 /// </summary>
 void UpdateHud(){if(!HostValid()||!state.ShowProgress){hud.Hide();return;}Rectangle w=screen.WorkingArea;DesktopHost.Move(hud,desktop,new Rectangle(w.Right-232,w.Top+12,220,62));hud.RefreshProgress(state);if(!hud.Visible)hud.Show();}
 /// <summary>
 /// A failed save is reported in the status text instead of being thrown.
 /// </summary>
 void Persist(){try{SaveStore.Save(savePath,state);notice="Saved on this device.";}catch(Exception error){notice="SAVE FAILED: "+error.Message;}UpdateStatus();}
 void ConfigureWeather(){weather.Configure(state.Weather,state.WeatherPeriod);weatherLayer.Configure(desktop,screen.WorkingArea,state.ReducedMotion);weatherLayer.Draw(weather.Profile,animation,state.Rain,state.RainOpacity);}
 /// <summary>
 /// When paused, the status shows "Paused" in place of the latest notice.
 /// </summary>
 void UpdateStatus(){panel.WeatherStatus.Text=weather.Status+(state.Paused?" · Paused":"");panel.GrowthBar.Value=(int)(state.Growth*100);panel.Status.Text=Art.StageName(state)+" · "+(state.Growth*100).ToString("0.0")+"% · "+(state.Paused?"Paused":notice)+"\r\n"+desktopNotice+"\r\n"+(screen==null?"":"Detected desktop: "+screen.WorkingArea.Width+" × "+screen.WorkingArea.Height+" · edge gap "+state.Inset+" px");}
 /// <summary>
 /// delta is never negative; growth receives the full gap while weather is capped at 5 s per step.
 /// Animation time moves at most 0.25 s per tick and only while unpaused and hosted.
 /// </summary>
 void Tick(object sender,EventArgs eventArgs){double now=clock.Elapsed.TotalSeconds;double delta=Math.Max(0,now-previous);previous=now;state.Advance(delta,true);weather.Advance(Math.Min(delta,5),state.Paused);if(now-lastHostCheck>3){lastHostCheck=now;if(!HostValid()){overlay.Hide();hud.Hide();stageInfo.Hide();weatherLayer.Hide();particles.Hide();foreach(PodWindow pod in pods)pod.Hide();ConnectDesktop();}}if(!state.Paused&&HostValid()){animation+=Math.Min(.25,delta);particles.Move(animation);weatherLayer.Draw(weather.Profile,animation,state.Rain,state.RainOpacity);if(renderer.NeedsUpdate(state)){Draw();PositionPods();UpdateHud();}}
  // A save tick refreshes the status through Persist; other ticks refresh it only while the panel
  // is visible.
  if(now-lastSave>=15){Persist();lastSave=now;}else if(panel.Visible)UpdateStatus();}
 /// <summary>
 /// The rendered bitmap is disposed right after the overlay presents it.
 /// </summary>
 void Draw(){if(!HostValid())return;using(var image=renderer.Render(treeBounds.Width,treeBounds.Height,factor,state,animation))overlay.Present(image);}
 /// <summary>
 /// The closing guard makes repeat calls harmless, as the verify methods call Quit again in
 /// finally. The timer stops first so no tick runs during teardown, and hotkeys are unregistered
 /// while the panel handle still exists.
 /// </summary>
 void Quit(){if(closing)return;closing=true;timer.Stop();Persist();SystemEvents.DisplaySettingsChanged-=DisplayChanged;Native.UnregisterHotKey(panel.Handle,101);Native.UnregisterHotKey(panel.Handle,102);tray.Visible=false;tray.ContextMenuStrip.Dispose();tray.Dispose();timer.Dispose();if(info!=null)info.Dispose();particles.Dispose();weatherLayer.Dispose();foreach(PodWindow pod in pods)pod.Dispose();overlay.Dispose();hud.Dispose();stageInfo.Dispose();renderer.Dispose();panel.Dispose();trayIcon.Dispose();Native.DestroyIcon(iconHandle);ExitThread();}
 /// <summary>
 /// Runs the companion through startup, reopening via Program.ShowMessage, pause, reduced motion,
 /// and a separate "--quit" process that must exit with code 0 within 5 seconds and set closing
 /// here; Quit always runs before the final save check.
 /// </summary>
 internal void VerifyLifecycle(System.Collections.Generic.List<string> results){try{Application.DoEvents();Tests.Check(tray.Visible&&panel.Visible,"Companion startup controls and tray",results);Tests.Check(!overlay.TopMost&&(Native.GetWindowLong(overlay.Handle,-20)&0x8)==0,"Artwork is never topmost",results);if(desktop==IntPtr.Zero)Tests.Check(!overlay.Visible&&particles.Count==0,"No Explorer desktop: artwork stays hidden",results);else Tests.Check(HostValid(),"Artwork parent is Explorer desktop host",results);panel.Hide();Native.PostMessage(panel.Handle,Program.ShowMessage,IntPtr.Zero,IntPtr.Zero);Application.DoEvents();Tests.Check(panel.Visible,"Reopen hidden controls",results);Tests.Check(Native.FindWindow(null,panel.Text)==panel.Handle,"Single-instance control lookup",results);OpenInfo(0);Tests.Check(info.Visible,"Education opens",results);info.Close();state.Paused=true;Changed();double before=state.GrowthSeconds;Tick(null,EventArgs.Empty);Tests.Check(state.GrowthSeconds==before&&timer.Interval==1000,"Pause freezes growth and particles",results);state.Paused=false;state.ReducedMotion=true;state.ClickablePods=false;Changed();Tests.Check(particles.Count==0&&!pods[0].Visible,"Reduced motion and pod toggle",results);Process child=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--quit"){UseShellExecute=false,CreateNoWindow=true});try{Tests.Check(child.WaitForExit(5000)&&child.ExitCode==0,"Separate stop process exits successfully",results);}finally{child.Dispose();}Application.DoEvents();Tests.Check(closing,"Separate stop command quits running companion",results);}finally{Quit();}Tests.Check(File.Exists(savePath)&&!tray.Visible,"Quit saves and removes tray",results);}
 /// <summary>
 /// Closing the panel must by itself set closing and leave a saved file; Quit in finally covers the
 /// case where it did not.
 /// </summary>
 internal void VerifyCloseControl(System.Collections.Generic.List<string> results){try{panel.Close();Application.DoEvents();Tests.Check(closing&&File.Exists(savePath),"Control window X quits and saves",results);}finally{Quit();}}
 /// <summary>
 /// WM_HOTKEY (0x0312) as the registered shortcuts send it: id 102 is Ctrl+Alt+C, id 101 Ctrl+Alt+Q.
 /// </summary>
 internal void VerifyHotkeys(System.Collections.Generic.List<string> results){try{panel.Hide();Native.PostMessage(panel.Handle,0x0312,(IntPtr)102,IntPtr.Zero);Application.DoEvents();Tests.Check(panel.Visible,"Ctrl+Alt+C hotkey reopens hidden controls",results);Native.PostMessage(panel.Handle,0x0312,(IntPtr)101,IntPtr.Zero);Application.DoEvents();Tests.Check(closing&&File.Exists(savePath),"Ctrl+Alt+Q hotkey quits and saves",results);}finally{Quit();}}
}}
