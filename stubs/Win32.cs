// Stand-in for Windows' user32.dll and gdi32.dll under Mono and X (see README). win32.c forwards
// each export of those DLLs that My Cocoa Tree imports to the method of the same name here. An
// HWND is an X window: a Mono control's Handle is its client window, and the X parent of that
// handle is its whole window, which moves, resizes and reparents. DCs and bitmaps live in a table;
// a bitmap is the GDI+ image that Mono's GetHbitmap returns.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WindowsStandIn
{
    public static class Win32
    {
        internal const string WallpaperProperty = "_WINDOWS_STANDIN_WALLPAPER";
        internal const int DesktopColour = 0x2f4f3a;
        static readonly IntPtr True = (IntPtr)1, False = IntPtr.Zero, Stock = (IntPtr)1;
        static IntPtr display;
        static readonly Dictionary<IntPtr, IntPtr> dcs = new Dictionary<IntPtr, IntPtr>();
        static readonly HashSet<IntPtr> bitmaps = new HashSet<IntPtr>();
        static readonly Dictionary<string, int> styles = new Dictionary<string, int>();
        static readonly Dictionary<IntPtr, IntPtr> parents = new Dictionary<IntPtr, IntPtr>();
        static readonly Dictionary<IntPtr, List<int[]>> batches = new Dictionary<IntPtr, List<int[]>>();
        static readonly Dictionary<string, Hotkey> hotkeys = new Dictionary<string, Hotkey>();
        static readonly Dictionary<IntPtr, Bitmap> layers = new Dictionary<IntPtr, Bitmap>();
        static Bitmap wallpaper;
        static string wallpaperPath;
        static long next = 0x10000;
        static bool failed;
        static readonly X.ErrorHandler quiet = delegate { failed = true; return 0; };
        delegate bool EnumProc(IntPtr window, IntPtr parameter);
        sealed class Hotkey { public volatile bool Stop; }

        /// <summary>
        /// The X connection of Mono's Windows Forms driver, so requests stay in order with its own.
        /// </summary>
        static IntPtr Display
        {
            get
            {
                if (display != IntPtr.Zero) return display;
                Assembly forms = typeof(Form).Assembly;
                RuntimeHelpers.RunClassConstructor(forms.GetType("System.Windows.Forms.XplatUI").TypeHandle);
                FieldInfo handle = forms.GetType("System.Windows.Forms.XplatUIX11").GetField("DisplayHandle", BindingFlags.Static | BindingFlags.NonPublic);
                display = (IntPtr)handle.GetValue(null);
                return display;
            }
        }
        static IntPtr Root { get { return X.XDefaultRootWindow(Display); } }
        static IntPtr Bool(bool value) { return value ? True : False; }
        static IntPtr NewHandle() { return (IntPtr)(++next); }

        /// <summary>
        /// Runs an X request with errors caught instead of reported; false when X refused it.
        /// </summary>
        static bool Quietly(IntPtr connection, Action request)
        {
            X.XSync(connection, false); failed = false;
            IntPtr previous = X.XSetErrorHandler(quiet);
            try { request(); X.XSync(connection, false); } finally { X.XSetErrorHandler(previous); }
            return !failed;
        }
        static IntPtr[] Children(IntPtr window)
        {
            IntPtr root, parent, list; int count;
            if (X.XQueryTree(Display, window, out root, out parent, out list, out count) == 0) return new IntPtr[0];
            IntPtr[] children = new IntPtr[count];
            if (count > 0) { Marshal.Copy(list, children, 0, count); X.XFree(list); }
            return children;
        }
        /// <summary>
        /// The window that moves: a control's whole window, or the window itself for other processes.
        /// </summary>
        static IntPtr Whole(IntPtr window)
        {
            if (Control.FromHandle(window) == null) return window;
            IntPtr root, parent, list; int count;
            if (X.XQueryTree(Display, window, out root, out parent, out list, out count) == 0) return window;
            if (list != IntPtr.Zero) X.XFree(list);
            return parent;
        }
        static string Text(IntPtr window, string property) { return Text(Display, window, property); }
        /// <summary>
        /// A UTF-8 text property of the window, or null when it has none.
        /// </summary>
        internal static string Text(IntPtr connection, IntPtr window, string property)
        {
            IntPtr type, count, after, data; int format;
            if (X.XGetWindowProperty(connection, window, X.XInternAtom(connection, property, false), IntPtr.Zero, (IntPtr)65536, false, IntPtr.Zero, out type, out format, out count, out after, out data) != 0 || data == IntPtr.Zero) return null;
            byte[] bytes = new byte[(int)count];
            Marshal.Copy(data, bytes, 0, bytes.Length); X.XFree(data);
            return Encoding.UTF8.GetString(bytes);
        }
        static string ClassOf(IntPtr window)
        {
            IntPtr hint = Marshal.AllocHGlobal(2 * IntPtr.Size);
            try
            {
                if (X.XGetClassHint(Display, window, hint) == 0) return null;
                IntPtr name = Marshal.ReadIntPtr(hint), type = Marshal.ReadIntPtr(hint, IntPtr.Size);
                string result = Marshal.PtrToStringAnsi(type);
                X.XFree(name); X.XFree(type);
                return result;
            }
            finally { Marshal.FreeHGlobal(hint); }
        }
        /// <summary>
        /// x, y, width and height of the whole window in its parent, and its map state (2: viewable).
        /// </summary>
        static int[] Geometry(IntPtr window)
        {
            IntPtr attributes = Marshal.AllocHGlobal(256);
            try
            {
                if (X.XGetWindowAttributes(Display, Whole(window), attributes) == 0) return null;
                return new[] { Marshal.ReadInt32(attributes), Marshal.ReadInt32(attributes, 4), Marshal.ReadInt32(attributes, 8), Marshal.ReadInt32(attributes, 12), Marshal.ReadInt32(attributes, 92) };
            }
            finally { Marshal.FreeHGlobal(attributes); }
        }
        /// <summary>
        /// Mono's own SetWindowPos moves a control's window, so Mono does not take the move for a
        /// drag by the user (which closes open menus).
        /// </summary>
        static void Place(IntPtr window, int x, int y, int width, int height)
        {
            if (Control.FromHandle(window) == null) X.XMoveResizeWindow(Display, window, x, y, (uint)Math.Max(1, width), (uint)Math.Max(1, height));
            else typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethod("SetWindowPos", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new object[] { window, x, y, Math.Max(1, width), Math.Max(1, height) });
        }
        /// <summary>
        /// A click-through window (WS_EX_TRANSPARENT) takes no input; others take it where they show.
        /// </summary>
        static void InputShape(IntPtr window)
        {
            if (Control.FromHandle(window) == null) return;
            if ((GetWindowLong(window, -20).ToInt32() & 0x20) != 0) X.XShapeCombineRectangles(Display, Whole(window), 2, 0, 0, IntPtr.Zero, 0, 0, 0);
            else X.XShapeCombineMask(Display, Whole(window), 2, 0, 0, IntPtr.Zero, 0);
        }
        /// <summary>
        /// Delivers msg to the window's WndProc the way Mono posts messages between its windows.
        /// </summary>
        static void Post(IntPtr connection, IntPtr window, int msg, IntPtr a, IntPtr b)
        {
            IntPtr e = Marshal.AllocHGlobal(192);
            try
            {
                for (int i = 0; i < 192; i += 8) Marshal.WriteInt64(e, i, 0);
                Marshal.WriteInt32(e, 0, 33); Marshal.WriteIntPtr(e, 24, connection); Marshal.WriteIntPtr(e, 32, window);
                Marshal.WriteIntPtr(e, 40, X.XInternAtom(connection, "_SWF_PostMessageAtom", false)); Marshal.WriteInt32(e, 48, 32);
                Marshal.WriteIntPtr(e, 56, window); Marshal.WriteIntPtr(e, 64, (IntPtr)msg); Marshal.WriteIntPtr(e, 72, a); Marshal.WriteIntPtr(e, 80, b);
                X.XSendEvent(connection, window, false, IntPtr.Zero, e); X.XSync(connection, false);
            }
            finally { Marshal.FreeHGlobal(e); }
        }

        public static IntPtr RegisterWindowMessageW(IntPtr name)
        {
            // FNV-1a over the UTF-16 text, the same in every process.
            uint hash = 2166136261;
            foreach (char c in Marshal.PtrToStringUni(name)) hash = (hash ^ c) * 16777619;
            // Unlike Windows, which gives each registered name a number of its own, two different
            // names can get the same number here, because the hash is folded into the 0x4000
            // values from 0xC000.
            return (IntPtr)(0xC000 + hash % 0x4000);
        }
        /// <summary>
        /// This always reports success, even for a handle that is no window, where Windows returns
        /// zero for an invalid window.
        /// </summary>
        public static IntPtr PostMessage(IntPtr window, int msg, IntPtr a, IntPtr b) { Post(Display, window, msg, a, b); return True; }
        public static IntPtr FindWindowW(IntPtr className, IntPtr title)
        {
            string type = Marshal.PtrToStringUni(className), name = Marshal.PtrToStringUni(title);
            // A window manager's frame holds the application's top-level window one level down.
            List<IntPtr> windows = new List<IntPtr>();
            foreach (IntPtr window in Children(Root)) { windows.Add(window); if (Text(window, "_NET_WM_NAME") == null) windows.AddRange(Children(window)); }
            foreach (IntPtr window in windows)
            {
                if (name != null && Text(window, "_NET_WM_NAME") != name || type != null && ClassOf(window) != type) continue;
                IntPtr[] inner = Children(window);
                return inner.Length == 1 ? inner[0] : window;
            }
            return False;
        }
        public static IntPtr EnumWindows(IntPtr callback, IntPtr parameter)
        {
            // Mono hands back the caller's own delegate, whatever its type, so it is invoked by reflection.
            Delegate proc = Marshal.GetDelegateForFunctionPointer(callback, typeof(EnumProc));
            foreach (IntPtr window in Children(Root)) if (!(bool)proc.DynamicInvoke(window, parameter)) break;
            // This returns True even when the callback stopped the walk, where Windows returns
            // zero once the callback returns zero.
            return True;
        }
        public static IntPtr GetClassNameW(IntPtr window, IntPtr name, int count)
        {
            string type = ClassOf(window) ?? "";
            int length = Math.Max(0, Math.Min(type.Length, count - 1));
            if (count > 0) { Marshal.Copy(type.ToCharArray(), 0, name, length); Marshal.WriteInt16(name, length * 2, 0); }
            return (IntPtr)length;
        }
        public static IntPtr FindWindowExW(IntPtr parent, IntPtr after, IntPtr className, IntPtr title)
        {
            string type = Marshal.PtrToStringUni(className), name = Marshal.PtrToStringUni(title);
            bool started = after == IntPtr.Zero;
            foreach (IntPtr window in Children(parent == IntPtr.Zero ? Root : parent))
            {
                if (!started) { started = window == after; continue; }
                if ((type == null || ClassOf(window) == type) && (name == null || Text(window, "_NET_WM_NAME") == name)) return window;
            }
            return False;
        }
        public static IntPtr IsWindow(IntPtr window)
        {
            int[] g = null;
            return Bool(window != IntPtr.Zero && Quietly(Display, delegate { g = Geometry(window); }) && g != null);
        }
        /// <summary>
        /// GWL_STYLE (-16) and GWL_EXSTYLE (-20): the value last set, else the control's CreateParams.
        /// </summary>
        public static IntPtr GetWindowLong(IntPtr window, int index)
        {
            int value;
            if (styles.TryGetValue(window + "/" + index, out value)) return (IntPtr)value;
            Control control = Control.FromHandle(window);
            if (control == null) return False;
            CreateParams created = (CreateParams)typeof(Control).GetProperty("CreateParams", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control, null);
            return (IntPtr)(index == -16 ? created.Style : index == -20 ? created.ExStyle : 0);
        }
        /// <summary>
        /// Only the WS_EX_TRANSPARENT bit of GWL_EXSTYLE has an effect. Other values are only
        /// remembered for GetWindowLong, where Windows applies them to the window.
        /// </summary>
        public static IntPtr SetWindowLong(IntPtr window, int index, int value)
        {
            IntPtr old = GetWindowLong(window, index);
            styles[window + "/" + index] = value;
            if (index == -20) InputShape(window);
            return old;
        }
        public static IntPtr SetParent(IntPtr window, IntPtr parent)
        {
            IntPtr old;
            if (!parents.TryGetValue(window, out old)) old = False;
            X.XReparentWindow(Display, Whole(window), parent == IntPtr.Zero ? Root : parent, 0, 0);
            InputShape(window);
            parents[window] = parent;
            return old;
        }
        /// <summary>
        /// Only parents set through SetParent in this process are known. Any other window gives 0,
        /// where Windows reports its real parent or owner.
        /// </summary>
        public static IntPtr GetParent(IntPtr window) { IntPtr parent; return parents.TryGetValue(window, out parent) ? parent : False; }
        public static IntPtr GetWindowRect(IntPtr window, IntPtr rectangle)
        {
            int[] g = Geometry(window); int x, y; IntPtr child;
            if (g == null || !X.XTranslateCoordinates(Display, Whole(window), Root, 0, 0, out x, out y, out child)) return False;
            Marshal.WriteInt32(rectangle, x); Marshal.WriteInt32(rectangle, 4, y); Marshal.WriteInt32(rectangle, 8, x + g[2]); Marshal.WriteInt32(rectangle, 12, y + g[3]);
            return True;
        }
        public static IntPtr ScreenToClient(IntPtr window, IntPtr position)
        {
            int x, y; IntPtr child;
            if (!X.XTranslateCoordinates(Display, Root, window, Marshal.ReadInt32(position), Marshal.ReadInt32(position, 4), out x, out y, out child)) return False;
            Marshal.WriteInt32(position, x); Marshal.WriteInt32(position, 4, y);
            return True;
        }
        /// <summary>
        /// SWP_NOSIZE (1) keeps the size and SWP_NOMOVE (2) the position; x and y are in the
        /// parent's client coordinates.
        /// </summary>
        public static IntPtr SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, int flags)
        {
            if ((flags & 3) == 3) return True;
            int[] g = Geometry(window);
            if (g == null) return False;
            if ((flags & 1) != 0) { width = g[2]; height = g[3]; }
            if ((flags & 2) != 0) { x = g[0]; y = g[1]; }
            Place(window, x, y, width, height);
            return True;
        }
        public static IntPtr BeginDeferWindowPos(int count) { IntPtr batch = NewHandle(); batches[batch] = new List<int[]>(); return batch; }
        public static IntPtr DeferWindowPos(IntPtr batch, IntPtr window, IntPtr after, int x, int y, int width, int height, int flags)
        {
            List<int[]> moves;
            if (!batches.TryGetValue(batch, out moves)) return False;
            moves.Add(new[] { (int)window, x, y, width, height, flags });
            return batch;
        }
        public static IntPtr EndDeferWindowPos(IntPtr batch)
        {
            List<int[]> moves;
            if (!batches.TryGetValue(batch, out moves)) return False;
            batches.Remove(batch);
            foreach (int[] m in moves) SetWindowPos((IntPtr)m[0], IntPtr.Zero, m[1], m[2], m[3], m[4], m[5]);
            return True;
        }

        /// <summary>
        /// The handle is only an entry in the table, and window is ignored. Nothing can be drawn
        /// through it, unlike a Windows DC, which paints the window's client area.
        /// </summary>
        public static IntPtr GetDC(IntPtr window) { IntPtr dc = NewHandle(); dcs[dc] = Stock; return dc; }
        public static IntPtr ReleaseDC(IntPtr window, IntPtr dc) { return Bool(dcs.Remove(dc)); }
        public static IntPtr CreateCompatibleDC(IntPtr dc) { return GetDC(IntPtr.Zero); }
        public static IntPtr DeleteDC(IntPtr dc) { return Bool(dcs.Remove(dc)); }
        public static IntPtr SelectObject(IntPtr dc, IntPtr selected)
        {
            IntPtr old;
            if (!dcs.TryGetValue(dc, out old)) return False;
            dcs[dc] = selected;
            if (selected != Stock) bitmaps.Add(selected);
            return old;
        }
        /// <summary>
        /// Any handle but the stock one is taken as a GDI+ image and disposed. Pens, brushes, fonts
        /// and regions, which Windows also deletes here, are not handled.
        /// </summary>
        public static IntPtr DeleteObject(IntPtr selected)
        {
            if (selected == Stock) return True;
            bitmaps.Remove(selected);
            return Bool(X.GdipDisposeImage(selected) == 0);
        }
        public static IntPtr DestroyIcon(IntPtr icon) { return Bool(X.GdipDisposeImage(icon) == 0); }
        /// <summary>
        /// Both the process and the flags are ignored. The count covers only the DCs and bitmaps in
        /// this stub's tables, where Windows counts the GDI or USER objects of the given process.
        /// </summary>
        public static IntPtr GetGuiResources(IntPtr process, int flags) { return (IntPtr)(dcs.Count + bitmaps.Count); }

        /// <summary>
        /// Takes the bitmap selected into source, sizes the window to it (moving it when a screen
        /// position is given), shows its pixels, and shapes the window to the pixels whose alpha is
        /// above zero, so the rest shows what is beneath and lets clicks through.
        /// </summary>
        public static IntPtr UpdateLayeredWindow(IntPtr window, IntPtr dest, IntPtr position, IntPtr size, IntPtr source, IntPtr origin, int key, IntPtr blend, int flags)
        {
            IntPtr selected; Control control = Control.FromHandle(window);
            if (control == null || !dcs.TryGetValue(source, out selected) || selected == Stock || IsWindow(window) == False) return False;
            int width = Marshal.ReadInt32(size), height = Marshal.ReadInt32(size, 4), stride = (width + 7) / 8;
            if (width < 1 || height < 1) return False;
            Bitmap content;
            using (Bitmap all = Image.FromHbitmap(selected)) content = all.Clone(new Rectangle(Marshal.ReadInt32(origin), Marshal.ReadInt32(origin, 4), width, height), PixelFormat.Format32bppArgb);
            byte[] pixels = new byte[width * height * 4], mask = new byte[stride * height];
            BitmapData data = content.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { for (int y = 0; y < height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, y * width * 4, width * 4); }
            finally { content.UnlockBits(data); }
            for (int y = 0, i = 3; y < height; y++) for (int x = 0; x < width; x++, i += 4) if (pixels[i] > 0) mask[y * stride + x / 8] |= (byte)(1 << (x % 8));
            int[] g = Geometry(window);
            int left = g[0], top = g[1];
            IntPtr parent = GetParent(window), whole = Whole(window);
            if (parent == IntPtr.Zero) parent = Root;
            if (position != IntPtr.Zero)
            {
                int x, y; IntPtr child;
                X.XTranslateCoordinates(Display, Root, parent, Marshal.ReadInt32(position), Marshal.ReadInt32(position, 4), out x, out y, out child);
                left = x; top = y;
            }
            if (left != g[0] || top != g[1] || width != g[2] || height != g[3]) Place(window, left, top, width, height);
            IntPtr bits = X.XCreateBitmapFromData(Display, whole, mask, (uint)width, (uint)height);
            X.XShapeCombineMask(Display, whole, 0, 0, 0, bits, 0);
            X.XFreePixmap(Display, bits);
            InputShape(window);
            Bitmap previous;
            if (layers.TryGetValue(whole, out previous)) previous.Dispose();
            // The window's pixels and what it shows go with the window.
            else control.Disposed += delegate { layers[whole].Dispose(); layers.Remove(whole); if (control.BackgroundImage != null) control.BackgroundImage.Dispose(); };
            layers[whole] = content;
            Image old = control.BackgroundImage;
            control.BackgroundImageLayout = ImageLayout.None;
            control.BackgroundImage = Compose(parent, whole, left, top, content);
            if (old != null) old.Dispose();
            return True;
        }

        /// <summary>
        /// What the window shows: its pixels blended over what lies beneath them, the wallpaper (or
        /// the desktop's plain colour) and this process's layered windows below it, as Windows
        /// blends a layered window over the screen.
        /// </summary>
        static Bitmap Compose(IntPtr parent, IntPtr whole, int left, int top, Bitmap content)
        {
            Bitmap shown = new Bitmap(content.Width, content.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(shown))
            {
                string path = Text(Root, WallpaperProperty);
                int[] area = Geometry(parent);
                if (path != wallpaperPath || area != null && (wallpaper == null || wallpaper.Width != area[2] || wallpaper.Height != area[3]))
                {
                    if (wallpaper != null) wallpaper.Dispose();
                    wallpaper = null; wallpaperPath = path;
                    try { if (!string.IsNullOrEmpty(path) && area != null) using (Image file = Image.FromFile(path)) wallpaper = new Bitmap(file, area[2], area[3]); } catch (Exception) { wallpaper = null; }
                }
                g.Clear(Color.FromArgb(DesktopColour | unchecked((int)0xFF000000)));
                if (wallpaper != null) g.DrawImage(wallpaper, new Rectangle(0, 0, content.Width, content.Height), new Rectangle(left, top, content.Width, content.Height), GraphicsUnit.Pixel);
                foreach (IntPtr sibling in Children(parent))
                {
                    Bitmap below; int[] at;
                    if (sibling == whole) break;
                    if (layers.TryGetValue(sibling, out below) && (at = Geometry(sibling)) != null && at[4] == 2) g.DrawImageUnscaled(below, at[0] - left, at[1] - top);
                }
                g.DrawImageUnscaled(content, 0, 0);
            }
            return shown;
        }

        /// <summary>
        /// Grabs the key with its modifiers (and their NumLock and CapsLock variants) on a connection
        /// of its own, whose thread posts WM_HOTKEY (0x0312) with the id to the window.
        /// </summary>
        public static IntPtr RegisterHotKey(IntPtr window, int id, int modifiers, int key)
        {
            IntPtr connection = X.XOpenDisplay(IntPtr.Zero);
            if (connection == IntPtr.Zero) return False;
            int code = X.XKeysymToKeycode(connection, (IntPtr)char.ToLowerInvariant((char)key));
            uint mask = ((modifiers & 1) != 0 ? 8u : 0) | ((modifiers & 2) != 0 ? 4u : 0) | ((modifiers & 4) != 0 ? 1u : 0) | ((modifiers & 8) != 0 ? 0x40u : 0);
            IntPtr root = X.XDefaultRootWindow(connection);
            if (code == 0 || !Quietly(connection, delegate { foreach (uint locks in new uint[] { 0, 2, 0x10, 0x12 }) X.XGrabKey(connection, code, mask | locks, root, false, 1, 1); }))
            { X.XCloseDisplay(connection); return False; }
            Hotkey hotkey = new Hotkey();
            hotkeys[window + "/" + id] = hotkey;
            new Thread(delegate ()
            {
                IntPtr e = Marshal.AllocHGlobal(192);
                while (!hotkey.Stop)
                {
                    while (X.XPending(connection) > 0) { X.XNextEvent(connection, e); if (Marshal.ReadInt32(e) == 2) Post(connection, window, 0x0312, (IntPtr)id, IntPtr.Zero); }
                    Thread.Sleep(30);
                }
                Marshal.FreeHGlobal(e); X.XCloseDisplay(connection);
            }) { IsBackground = true }.Start();
            return True;
        }
        public static IntPtr UnregisterHotKey(IntPtr window, int id)
        {
            Hotkey hotkey;
            if (!hotkeys.TryGetValue(window + "/" + id, out hotkey)) return False;
            hotkey.Stop = true; hotkeys.Remove(window + "/" + id);
            return True;
        }

        /// <summary>
        /// SPI_GETDESKWALLPAPER (115) and SPI_SETDESKWALLPAPER (20), which fails for a file that
        /// does not load as an image. The wallpaper is a UTF-8
        /// property of the root window, which the desktop stand-in paints.
        /// </summary>
        public static IntPtr SystemParametersInfoW(int action, int length, IntPtr path, int flags)
        {
            if (action == 115)
            {
                string current = Text(Root, WallpaperProperty) ?? "";
                int count = Math.Max(0, Math.Min(current.Length, length - 1));
                Marshal.Copy(current.ToCharArray(), 0, path, count); Marshal.WriteInt16(path, count * 2, 0);
                return True;
            }
            // Every other action fails here, where Windows supports many more.
            if (action != 20) return False;
            string file = Marshal.PtrToStringUni(path);
            // An empty path takes the wallpaper away, as on Windows.
            if (file != "") try { using (Image.FromFile(file)) { } } catch (Exception) { return False; }
            byte[] bytes = Encoding.UTF8.GetBytes(file);
            X.XChangeProperty(Display, Root, X.XInternAtom(Display, WallpaperProperty, false), X.XInternAtom(Display, "UTF8_STRING", false), 8, 0, bytes, bytes.Length);
            X.XSync(Display, false);
            // SPIF_SENDCHANGE (2) is ignored, so no WM_SETTINGCHANGE is broadcast, unlike Windows.
            if ((flags & 1) != 0) using (RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop")) desktop.SetValue("Wallpaper", file);
            return True;
        }
    }

    /// <summary>
    /// The libX11, libXext (shape) and libgdiplus entry points the stand-ins use.
    /// </summary>
    internal static class X
    {
        const string Lib = "libX11.so.6", Ext = "libXext.so.6";
        public delegate int ErrorHandler(IntPtr display, IntPtr error);
        [DllImport(Lib)] public static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(Lib)] public static extern int XCloseDisplay(IntPtr display);
        [DllImport(Lib)] public static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(Lib)] public static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport(Lib)] public static extern int XFree(IntPtr data);
        [DllImport(Lib)] public static extern int XGetWindowAttributes(IntPtr display, IntPtr window, IntPtr attributes);
        [DllImport(Lib)] public static extern bool XTranslateCoordinates(IntPtr display, IntPtr source, IntPtr target, int x, int y, out int targetX, out int targetY, out IntPtr child);
        [DllImport(Lib)] public static extern int XMoveResizeWindow(IntPtr display, IntPtr window, int x, int y, uint width, uint height);
        [DllImport(Lib)] public static extern int XReparentWindow(IntPtr display, IntPtr window, IntPtr parent, int x, int y);
        [DllImport(Lib)] public static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport(Lib)] public static extern int XGetWindowProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr offset, IntPtr length, bool delete, IntPtr type, out IntPtr actualType, out int format, out IntPtr count, out IntPtr after, out IntPtr data);
        [DllImport(Lib)] public static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, byte[] data, int count);
        [DllImport(Lib)] public static extern int XGetClassHint(IntPtr display, IntPtr window, IntPtr hint);
        [DllImport(Lib)] public static extern int XSetClassHint(IntPtr display, IntPtr window, IntPtr hint);
        [DllImport(Lib)] public static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, IntPtr e);
        [DllImport(Lib)] public static extern int XSync(IntPtr display, bool discard);
        [DllImport(Lib)] public static extern int XFlush(IntPtr display);
        [DllImport(Lib)] public static extern int XPending(IntPtr display);
        [DllImport(Lib)] public static extern int XNextEvent(IntPtr display, IntPtr e);
        [DllImport(Lib)] public static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport(Lib)] public static extern int XGrabKey(IntPtr display, int code, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
        [DllImport(Lib)] public static extern IntPtr XSetErrorHandler(ErrorHandler handler);
        [DllImport(Lib)] public static extern IntPtr XSetErrorHandler(IntPtr handler);
        [DllImport(Lib)] public static extern IntPtr XCreateBitmapFromData(IntPtr display, IntPtr drawable, byte[] data, uint width, uint height);
        [DllImport(Lib)] public static extern int XFreePixmap(IntPtr display, IntPtr pixmap);
        [DllImport(Ext)] public static extern void XShapeCombineMask(IntPtr display, IntPtr window, int kind, int x, int y, IntPtr pixmap, int operation);
        [DllImport(Ext)] public static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int kind, int x, int y, IntPtr rectangles, int count, int operation, int ordering);
        [DllImport("gdiplus")] public static extern int GdipDisposeImage(IntPtr image);
    }
}
