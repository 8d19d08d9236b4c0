// Stand-in for Explorer's desktop (see README): a window the size of the screen of class "Progman"
// holding a "SHELLDLL_DefView" child, kept at the bottom of the stacking order, painting the
// wallpaper that SystemParametersInfo sets (stretched) or a plain colour. It makes the
// HKCU\Control Panel\Desktop key that Windows always has. Run it as `mono WindowsStandIn.exe`.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WindowsStandIn
{
    static class Desktop
    {
        static IntPtr display, root, progman, wallpaper;
        static int width, height;

        static void Main()
        {
            // The image is always stretched to the whole screen; the WallpaperStyle and
            // TileWallpaper values under this key, which Windows reads to fill, fit, centre or
            // tile the wallpaper, are never read here.
            Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop").Close();
            display = X.XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) { Console.Error.WriteLine("No X display."); Environment.Exit(1); }
            root = X.XDefaultRootWindow(display); width = D.XDisplayWidth(display, 0); height = D.XDisplayHeight(display, 0);
            wallpaper = X.XInternAtom(display, Win32.WallpaperProperty, false);
            // Override-redirect (0x200), so that a window manager leaves it at the top level, unframed;
            // the background pixel (2) is the plain colour.
            IntPtr attributes = Marshal.AllocHGlobal(112);
            for (int i = 0; i < 112; i += 8) Marshal.WriteInt64(attributes, i, 0);
            Marshal.WriteInt64(attributes, 8, Win32.DesktopColour); Marshal.WriteInt32(attributes, 88, 1);
            progman = D.XCreateWindow(display, root, 0, 0, (uint)width, (uint)height, 0, 0, 1, IntPtr.Zero, (IntPtr)0x202, attributes);
            Marshal.FreeHGlobal(attributes);
            Name(progman, "Progman");
            // The view is an empty window with no children, so no desktop icons appear, unlike
            // Explorer, whose SHELLDLL_DefView holds the list view of icons.
            IntPtr view = D.XCreateWindow(display, progman, 0, 0, (uint)width, (uint)height, 0, 0, 2, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            Name(view, "SHELLDLL_DefView");
            D.XSelectInput(display, root, (IntPtr)(1 << 22));
            D.XSelectInput(display, progman, (IntPtr)(1 << 16));
            Paint();
            D.XMapWindow(display, view); D.XMapWindow(display, progman); D.XLowerWindow(display, progman); X.XFlush(display);
            IntPtr e = Marshal.AllocHGlobal(192);
            while (true)
            {
                X.XNextEvent(display, e);
                int type = Marshal.ReadInt32(e);
                if (type == 28 && Marshal.ReadIntPtr(e, 40) == wallpaper) Paint();
                if (type == 15) { D.XLowerWindow(display, progman); X.XFlush(display); }
            }
        }
        static void Name(IntPtr window, string type)
        {
            IntPtr hint = Marshal.AllocHGlobal(2 * IntPtr.Size), name = Marshal.StringToHGlobalAnsi("desktop"), kind = Marshal.StringToHGlobalAnsi(type);
            Marshal.WriteIntPtr(hint, name); Marshal.WriteIntPtr(hint, IntPtr.Size, kind);
            X.XSetClassHint(display, window, hint);
            Marshal.FreeHGlobal(hint); Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(kind);
        }
        /// <summary>
        /// The wallpaper becomes the window's background, which X repaints by itself.
        /// </summary>
        static void Paint()
        {
            string path = Win32.Text(display, root, Win32.WallpaperProperty);
            Bitmap image = null;
            try { if (!string.IsNullOrEmpty(path)) using (Image file = Image.FromFile(path)) image = new Bitmap(file, width, height); } catch (Exception) { image = null; }
            if (image == null) { D.XSetWindowBackground(display, progman, (IntPtr)Win32.DesktopColour); D.XClearWindow(display, progman); X.XFlush(display); return; }
            using (image)
            {
                BitmapData bits = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                IntPtr pixmap = D.XCreatePixmap(display, root, (uint)width, (uint)height, (uint)D.XDefaultDepth(display, 0));
                IntPtr picture = D.XCreateImage(display, D.XDefaultVisual(display, 0), (uint)D.XDefaultDepth(display, 0), 2, 0, bits.Scan0, (uint)width, (uint)height, 32, bits.Stride);
                D.XPutImage(display, pixmap, D.XDefaultGC(display, 0), picture, 0, 0, 0, 0, (uint)width, (uint)height);
                X.XFree(picture); image.UnlockBits(bits);
                D.XSetWindowBackgroundPixmap(display, progman, pixmap); X.XFreePixmap(display, pixmap);
                D.XClearWindow(display, progman); X.XFlush(display);
            }
        }
    }

    static class D
    {
        const string Lib = "libX11.so.6";
        [DllImport(Lib)] public static extern int XDisplayWidth(IntPtr display, int screen);
        [DllImport(Lib)] public static extern int XDisplayHeight(IntPtr display, int screen);
        [DllImport(Lib)] public static extern int XDefaultDepth(IntPtr display, int screen);
        [DllImport(Lib)] public static extern IntPtr XDefaultVisual(IntPtr display, int screen);
        [DllImport(Lib)] public static extern IntPtr XDefaultGC(IntPtr display, int screen);
        [DllImport(Lib)] public static extern IntPtr XCreateWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, int depth, uint kind, IntPtr visual, IntPtr mask, IntPtr attributes);
        [DllImport(Lib)] public static extern int XSelectInput(IntPtr display, IntPtr window, IntPtr mask);
        [DllImport(Lib)] public static extern int XMapWindow(IntPtr display, IntPtr window);
        [DllImport(Lib)] public static extern int XLowerWindow(IntPtr display, IntPtr window);
        [DllImport(Lib)] public static extern int XClearWindow(IntPtr display, IntPtr window);
        [DllImport(Lib)] public static extern int XSetWindowBackground(IntPtr display, IntPtr window, IntPtr pixel);
        [DllImport(Lib)] public static extern int XSetWindowBackgroundPixmap(IntPtr display, IntPtr window, IntPtr pixmap);
        [DllImport(Lib)] public static extern IntPtr XCreatePixmap(IntPtr display, IntPtr drawable, uint width, uint height, uint depth);
        [DllImport(Lib)] public static extern IntPtr XCreateImage(IntPtr display, IntPtr visual, uint depth, int format, int offset, IntPtr data, uint width, uint height, int pad, int bytesPerLine);
        [DllImport(Lib)] public static extern int XPutImage(IntPtr display, IntPtr drawable, IntPtr gc, IntPtr image, int sourceX, int sourceY, int x, int y, uint width, uint height);
    }
}
