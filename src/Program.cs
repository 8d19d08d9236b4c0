/*
 * Dispatches on the command-line arguments before any window opens. "--quit" looks up a running
 * window by title and posts it the registered quit message. "--self-test" and the "--render-…"
 * switches run tests or write an image to the given path, then exit. With no switch, a named mutex
 * allows one interactive instance per session: a later launch posts the show message to the
 * existing window and exits, while the first runs the Companion form and releases the mutex when
 * it ends.
 */
using System;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace RenvoNex.MyCocoaTree {
internal static class Program {
    /// <summary>
    /// RegisterWindowMessage returns the same id for the same string in every process of the
    /// session, so a second process can post these ids to the running window; the two strings
    /// differ, so show and quit get distinct ids.
    /// </summary>
    public static readonly int ShowMessage = Native.RegisterWindowMessage("RenvoNex.MyCocoaTree.Show.v0.1");
    public static readonly int QuitMessage = Native.RegisterWindowMessage("RenvoNex.MyCocoaTree.Quit.v0.2");
    [STAThread]
    static void Main(string[] args) {
        // With ThrowException, exceptions on the UI thread leave Application.Run and reach the
        // catch below instead of the default exception dialog; this must be set before any form is
        // created.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        if (args.Length == 1 && args[0] == "--quit") {
            // FindWindow with a null class matches the exact caption; titles are tried in order
            // and the first non-zero handle stops the chain.
            IntPtr old = Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.10");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.9");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.8");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.7");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.6");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.5");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.4");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.3");
            if(old==IntPtr.Zero) old=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.2");
            // PostMessage does not wait for the window to act, so this process exits at once; a
            // window found only by the last title gets no message and the user is asked to close
            // it by hand.
            if(old!=IntPtr.Zero) Native.PostMessage(old,QuitMessage,IntPtr.Zero,IntPtr.Zero);
            else if(Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.1")!=IntPtr.Zero) MessageBox.Show("The old v0.1 is still running. Right-click the cocoa tray icon and choose Quit & save, or end MyCocoaTree in Task Manager.","Stop My Cocoa Tree");
            return;
        }
        if (args.Length == 2 && args[0] == "--self-test") { Tests.Run(System.IO.Path.GetFullPath(args[1])); return; }
        if (args.Length == 2 && args[0] == "--render-icon") {
            // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
            // ownership of, so the finally block destroys it even when creating or writing the
            // file throws.
            using (Bitmap b = new Bitmap(48,48)) { using (Graphics g = Graphics.FromImage(b)) { g.Clear(Color.Transparent); g.SmoothingMode = SmoothingMode.AntiAlias; Art.Pod(g,0,new RectangleF(12,3,27,44)); }
                IntPtr h=b.GetHicon(); try { using (Icon icon=Icon.FromHandle(h)) using (System.IO.FileStream f=System.IO.File.Create(args[1])) icon.Save(f); } finally { Native.DestroyIcon(h); } }
            return;
        }
        if (args.Length == 2 && args[0] == "--render-preview") { ScenePreview.Save(args[1],false,false); return; }
        if (args.Length == 2 && args[0] == "--render-preview-right") { ScenePreview.Save(args[1],true,false); return; }
        if (args.Length == 2 && args[0] == "--render-rain-preview") { ScenePreview.Save(args[1],true,true); return; }
        if (args.Length == 2 && args[0] == "--render-stages") { StagePreview.Save(args[1]); return; }
        if (args.Length == 2 && args[0] == "--render-backgrounds") { BackgroundPreview.Save(args[1]); return; }
        if (args.Length == 2 && args[0] == "--render-weather") { WeatherChecks.Preview(System.IO.Path.GetFullPath(args[1])); return; }
        // The mutex is requested as initially owned and created reports whether this call made it.
        // When the first title is not found, the remaining titles are searched and the dialog is
        // shown; any window that was found still receives the show message.
        bool created; using (Mutex mutex=new Mutex(true,@"Local\RenvoNex.MyCocoaTree.v0.1",out created)) { if (!created) { IntPtr existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.10"); if(existing==IntPtr.Zero) { existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.9"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.8"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.7"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.6"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.5"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.4"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.3"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.2"); if(existing==IntPtr.Zero) existing=Native.FindWindow(null,"RenvoNex · My Cocoa Tree v0.1"); MessageBox.Show("Please quit the older version before starting v0.10. Open its cocoa tray icon and choose Quit & save.","My Cocoa Tree update"); } if (existing!=IntPtr.Zero) Native.PostMessage(existing,ShowMessage,IntPtr.Zero,IntPtr.Zero); return; }
            // ReleaseMutex runs on the same thread that acquired the mutex, which Mutex requires;
            // any startup or render failure ends in an error dialog with the exception message.
            try { Application.Run(new Companion(null)); } catch (Exception ex) { MessageBox.Show("My Cocoa Tree could not start or render.\r\n\r\n" + ex.Message, "My Cocoa Tree", MessageBoxButtons.OK, MessageBoxIcon.Error); } finally { mutex.ReleaseMutex(); }
        }
    }
}
}
