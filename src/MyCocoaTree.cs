/*
 * Runs a desktop cocoa tree that grows over real time and is drawn behind the desktop icons.
 * TreeState holds growth and settings, and SaveStore keeps it as JSON with a backup copy; loading
 * also credits the time that passed while the program was closed. Art loads the stage images and
 * maps growth to a stage, a size and a crossfade. FrameRenderer caches the drawn tree. Overlay
 * pushes a bitmap to a layered window through the Win32 calls in Native, and DesktopHost reparents
 * such windows under the desktop icon host. PodWindow adds clickable pod areas over the mature
 * tree.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace RenvoNex.MyCocoaTree
{
    /// <summary>
    /// Opens the two fixed web addresses in the default browser through the shell.
    /// </summary>
    public static class Updates
    {
        public const string Page = "https://www.leafworks.example/tree";
        public const string Learning = "https://www.leafworks.example/learn";
        public static void Open() { OpenPage(Page); }
        public static void OpenLearning() { OpenPage(Learning); }
        /// <summary>
        /// If the shell cannot start the browser, the address is shown in a message box instead, so
        /// the user can still copy it.
        /// </summary>
        static void OpenPage(string page)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true }); }
            catch (Exception) { MessageBox.Show("Open this address in your browser:\r\n" + page, "My Cocoa Tree"); }
        }
    }

    /// <summary>
    /// Saved tree state and user settings, serialized as JSON through its DataMember fields. Field
    /// initializers give the defaults for a new tree.
    /// </summary>
    [DataContract]
    public sealed class TreeState
    {
        /// <summary>
        /// Full growth time in seconds: 259200 s is 72 hours, or three days at a GrowthRate of 1.
        /// </summary>
        public const double Duration = 259200;
        /// <summary>
        /// Save format version; Normalize upgrades older values step by step up to 7, and
        /// SaveStore.Load rejects anything outside 1 to 7.
        /// </summary>
        [DataMember] public int Version = 7;
        [DataMember] public double GrowthSeconds;
        [DataMember] public bool Paused;
        [DataMember] public int WeatherPeriod = 180;
        [DataMember] public bool ShowStageInfo = true;
        [DataMember] public int RainOpacity = 75;
        [DataMember] public double GrowthRate = 1;
        [DataMember] public bool OfflineGrowth = true;
        [DataMember] public int LeafOpacity = 65;
        [DataMember] public DateTime SavedUtc = DateTime.UtcNow;
        [DataMember] public bool Leaves = true;
        [DataMember] public bool ShowProgress;
        [DataMember] public bool Rain = true;
        [DataMember] public bool ReducedMotion;
        [DataMember] public bool ClickablePods = true;
        [DataMember] public int Size = 85;
        [DataMember] public int Inset = 12;
        [DataMember] public int EdgeCrop;
        [DataMember] public string Monitor = "";
        [DataMember] public bool Demo;
        [DataMember] public bool Right;
        [DataMember] public int Weather;
        [DataMember] public int BackgroundChoice;
        /// <summary>
        /// Fraction grown, clamped to 0..1; for example 64800 seconds gives 0.25.
        /// </summary>
        public double Growth { get { return Math.Max(0, Math.Min(1, GrowthSeconds / Duration)); } }
        /// <summary>
        /// Adds elapsed seconds scaled by GrowthRate, capped at Duration. Nothing is added while
        /// paused, for zero, negative or NaN input, or when not running and OfflineGrowth is off.
        /// For example, 60 seconds at rate 120 adds 7200 seconds, about 2.8% of full growth.
        /// </summary>
        public void Advance(double seconds, bool running)
        {
            if (!Paused && (running || OfflineGrowth) && seconds > 0 && !double.IsNaN(seconds)) GrowthSeconds = Math.Min(Duration, GrowthSeconds + seconds * GrowthRate);
        }
        /// <summary>
        /// Takes a percentage, clamps it to 0..100 and converts it to seconds; 50 gives 129600.
        /// </summary>
        public void SetStartingGrowth(double percent)
        {
            GrowthSeconds = Duration * Math.Max(0, Math.Min(100, percent)) / 100.0;
        }
        /// <summary>
        /// Repairs and upgrades loaded values so every setting lies in range before use. A NaN or
        /// infinite growth resets to a quarter grown.
        /// </summary>
        public void Normalize()
        {
            if (double.IsNaN(GrowthSeconds) || double.IsInfinity(GrowthSeconds)) GrowthSeconds = Duration * 0.25;
            GrowthSeconds = Math.Max(0, Math.Min(Duration, GrowthSeconds));
            // Each step runs only for saves older than its version and then raises Version, so a
            // version 3 save passes through the 4, 5, 6 and 7 steps in order. The version 4 step
            // turns an old Demo flag into a fast growth rate of 120 with offline growth off.
            if (Version < 3) { EdgeCrop = 0; Inset = 12; Version = 3; }
            if (Version < 4) { GrowthRate = Demo ? 120 : 1; OfflineGrowth = !Demo; LeafOpacity = 65; ShowProgress = false; Demo = false; Version = 4; }
            if (Version < 5) { RainOpacity = 75; Version = 5; }
            if (Version < 6) { ShowStageInfo = true; BackgroundChoice = 0; Version = 6; }
            if (Version < 7) { WeatherPeriod = 180; Version = 7; }
            // Clamps the background index to the valid entries of WallpaperAsset.Names.
            BackgroundChoice = Math.Max(0, Math.Min(WallpaperAsset.Names.Length - 1, BackgroundChoice));
            WeatherPeriod = Math.Max(30, Math.Min(900, WeatherPeriod));
            RainOpacity = Math.Max(30, Math.Min(100, RainOpacity));
            if (double.IsNaN(GrowthRate) || double.IsInfinity(GrowthRate) || GrowthRate <= 0) GrowthRate = 1;
            // GrowthRate is bounded to 0.1..3600 after non-positive and non-finite values are
            // reset to 1.
            GrowthRate = Math.Max(0.1, Math.Min(3600, GrowthRate));
            LeafOpacity = Math.Max(30, Math.Min(90, LeafOpacity));
            // EdgeCrop is forced to 0 whatever was saved.
            EdgeCrop = 0;
            Size = Math.Max(55, Math.Min(110, Size));
            Inset = Math.Max(0, Math.Min(80, Inset));
            Weather = Math.Max(0, Math.Min(7, Weather));
        }
    }

    /// <summary>
    /// Reads and writes TreeState as JSON, keeping the previous save as a ".bak" file.
    /// </summary>
    public static class SaveStore
    {
        public static TreeState Load(string path, out string notice)
        {
            notice = "";
            // Tries the main file first and the backup second; the first one that parses with a
            // supported version is returned.
            foreach (string name in new[] { path, path + ".bak" })
            {
                if (!File.Exists(name)) continue;
                try
                {
                    TreeState state;
                    using (FileStream file = File.OpenRead(name))
                        state = (TreeState)new DataContractJsonSerializer(typeof(TreeState)).ReadObject(file);
                    // Throwing here sends an unsupported or empty save into the same catch as a
                    // parse failure, so the backup is tried next.
                    if (state == null || state.Version < 1 || state.Version > 7) throw new InvalidDataException("Unsupported save version");
                    state.Normalize();
                    // Credits the time since the last save as offline growth, with running false,
                    // so it only applies when OfflineGrowth is on. A clock that went backwards
                    // gives a negative span, which is clamped to zero.
                    state.Advance(Math.Max(0, (DateTime.UtcNow - state.SavedUtc).TotalSeconds), false);
                    state.SavedUtc = DateTime.UtcNow;
                    if (name != path) notice = "Recovered your tree from the previous save.";
                    return state;
                }
                catch (Exception) { notice = "Save could not be read; trying the backup."; }
            }
            // A notice is still set here only if some file existed but none could be read; if
            // neither file exists the new tree starts silently.
            if (notice != "") notice = "Saves could not be read. Started a new tree; original files remain until the next save.";
            return new TreeState();
        }
        /// <summary>
        /// Writes to a ".tmp" file first and then swaps it in, so a failed write leaves the last
        /// good save in place. The path must include a directory, which is created if missing.
        /// </summary>
        public static void Save(string path, TreeState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            state.SavedUtc = DateTime.UtcNow;
            string temp = path + ".tmp";
            using (FileStream file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new DataContractJsonSerializer(typeof(TreeState)).WriteObject(file, state);
                // Flush(true) forces the data to disk before the file is swapped in.
                file.Flush(true);
            }
            // File.Replace installs the new file and moves the previous save to ".bak" in a single
            // call; on the first save there is nothing to replace, so the temp file is just
            // renamed.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
            else File.Move(temp, path);
        }
    }

    /// <summary>
    /// Win32 user32 and gdi32 imports plus the structs they marshal.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// Extended window styles: layered, click-through, tool window (kept off the taskbar and
        /// Alt+Tab) and no activation on click.
        /// </summary>
        public const int Layered = 0x00080000, Transparent = 0x20, ToolWindow = 0x80, NoActivate = 0x08000000;
        [DllImport("user32.dll", SetLastError = true)] public static extern bool UpdateLayeredWindow(IntPtr window, IntPtr dest, ref Point pos, ref Size size, IntPtr source, ref Point origin, int key, ref Blend blend, int flags);
        /// <summary>
        /// Second import of UpdateLayeredWindow that takes the position as a pointer, so
        /// IntPtr.Zero can be passed to keep the window where it is.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)] public static extern bool UpdateLayeredWindowContent(IntPtr window, IntPtr dest, IntPtr position, ref Size size, IntPtr source, ref Point origin, int key, ref Blend blend, int flags);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll", SetLastError = true)] public static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);
        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetParent(IntPtr window, IntPtr parent);
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out Rect rectangle);
        [DllImport("user32.dll")] public static extern bool ScreenToClient(IntPtr window, ref Point position);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, int flags);
        [DllImport("user32.dll")] public static extern IntPtr BeginDeferWindowPos(int count);
        [DllImport("user32.dll")] public static extern IntPtr DeferWindowPos(IntPtr batch, IntPtr window, IntPtr after, int x, int y, int width, int height, int flags);
        [DllImport("user32.dll")] public static extern bool EndDeferWindowPos(IntPtr batch);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);
        [DllImport("user32.dll")] public static extern uint GetGuiResources(IntPtr process, uint flags);
        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, int msg, IntPtr a, IntPtr b);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string className, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int RegisterWindowMessage(string name);
        public struct Point { public int X, Y; public Point(int x, int y) { X = x; Y = y; } }
        public struct Size { public int X, Y; public Size(int x, int y) { X = x; Y = y; } }
        /// <summary>
        /// Four-byte blend descriptor; Pack = 1 keeps the layout that UpdateLayeredWindow expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct Blend { public byte Op, Flags, Alpha, Format; }
        public delegate bool EnumWindowProc(IntPtr window, IntPtr parameter);
        public struct Rect { public int Left, Top, Right, Bottom; }
    }

    /// <summary>
    /// Borderless, non-activating, click-through layered window whose whole content is set by
    /// Present instead of by painting.
    /// </summary>
    public class Overlay : Form
    {
        public Overlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = false;
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        /// <summary>
        /// Adds the layered, transparent, tool-window and no-activate extended styles at creation
        /// time.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= Native.Layered | Native.Transparent | Native.ToolWindow | Native.NoActivate; return cp; } }
        /// <summary>
        /// Copies a 32-bit ARGB bitmap into the layered window using per-pixel alpha; position and
        /// size of the window on screen are left to other calls.
        /// </summary>
        public void Present(Bitmap bitmap)
        {
            IntPtr screen = Native.GetDC(IntPtr.Zero), dc = IntPtr.Zero, bmp = IntPtr.Zero, old = IntPtr.Zero;
            // The finally block selects the original object back into the memory DC before
            // deleting the bitmap and the DC, then releases the screen DC, so no GDI handle is
            // left behind even when the update fails.
            try
            {
                // GetHbitmap keeps the alpha channel, so transparent pixels stay transparent on
                // the desktop.
                dc = Native.CreateCompatibleDC(screen); bmp = bitmap.GetHbitmap(Color.FromArgb(0)); old = Native.SelectObject(dc, bmp);
                Native.Size size = new Native.Size(bitmap.Width, bitmap.Height); Native.Point origin = new Native.Point(0, 0);
                // Alpha 255 with Format 1 (source alpha) makes each pixel's own alpha decide its
                // opacity.
                Native.Blend blend = new Native.Blend { Alpha = 255, Format = 1 };
                // Flag 2 selects per-pixel alpha blending; a failure is raised with the Win32
                // error code.
                if (!Native.UpdateLayeredWindowContent(Handle, screen, IntPtr.Zero, ref size, dc, ref origin, 0, ref blend, 2))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { if (old != IntPtr.Zero) Native.SelectObject(dc, old); if (bmp != IntPtr.Zero) Native.DeleteObject(bmp); if (dc != IntPtr.Zero) Native.DeleteDC(dc); Native.ReleaseDC(IntPtr.Zero, screen); }
        }
    }

    /// <summary>
    /// Finds the desktop window that holds the icon view and places forms inside it as child
    /// windows.
    /// </summary>
    internal static class DesktopHost
    {
        /// <summary>
        /// Walks the top-level windows and returns the first Progman or WorkerW window that
        /// contains a SHELLDLL_DefView child, or IntPtr.Zero if none does.
        /// </summary>
        public static IntPtr Find()
        {
            IntPtr host = IntPtr.Zero;
            Native.EnumWindows((window, parameter) =>
            {
                StringBuilder name = new StringBuilder(128);
                Native.GetClassName(window, name, name.Capacity);
                if (name.ToString() == "Progman" || name.ToString() == "WorkerW")
                {
                    IntPtr icons = Native.FindWindowEx(window, IntPtr.Zero, "SHELLDLL_DefView", null);
                    // Returning false stops the enumeration once a host is found.
                    if (icons != IntPtr.Zero) { host = window; return false; }
                }
                return true;
            }, IntPtr.Zero);
            return host;
        }
        /// <summary>
        /// Turns the form into a child of the host; the result tells whether the parent really
        /// changed. The form is hidden first and stays hidden if the host is missing or no longer
        /// exists.
        /// </summary>
        public static bool Attach(Form window, IntPtr host)
        {
            window.Hide();
            window.TopMost = false;
            if (host == IntPtr.Zero || !Native.IsWindow(host)) return false;
            int style = Native.GetWindowLong(window.Handle, -16);
            // In the style index -16, clears the popup bit and sets the child bit, as a window
            // must have before it is parented.
            Native.SetWindowLong(window.Handle, -16, (style & ~unchecked((int)0x80000000)) | 0x40000000);
            Native.SetParent(window.Handle, host);
            // Refreshes the frame after the style change without moving, resizing or activating
            // the window.
            Native.SetWindowPos(window.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010 | 0x0020);
            return Native.GetParent(window.Handle) == host;
        }
        /// <summary>
        /// Places an attached window at a rectangle given in screen coordinates.
        /// </summary>
        public static void Move(Form window, IntPtr host, Rectangle screenBounds)
        {
            Native.Point origin = new Native.Point(screenBounds.Left, screenBounds.Top);
            // A child window is positioned relative to its parent, so the screen corner is
            // converted into host client coordinates first.
            Native.ScreenToClient(host, ref origin);
            Native.SetWindowPos(window.Handle, IntPtr.Zero, origin.X, origin.Y, screenBounds.Width, screenBounds.Height, 0x0004 | 0x0010);
        }
    }
    /// <summary>
    /// Loads the growth images from embedded resources and computes where and how each stage is
    /// drawn in a canvas Height pixels tall.
    /// </summary>
    public static class Art
    {
        public const int Height = 620;
        public static readonly Bitmap Photo; public static readonly Rectangle SourceBounds;
        /// <summary>
        /// Growth fraction at which each of the six stages begins.
        /// </summary>
        public static readonly double[] StageStarts = { 0, 0.08, 0.20, 0.40, 0.65, 0.88 };
        public static readonly string[] StageNames = { "Bean", "Germination", "Seedling", "Sapling", "Young tree", "Mature tree" };
        /// <summary>
        /// Base drawn height per stage; the mature tree fills the full canvas height.
        /// </summary>
        public static readonly int[] StageHeights = { 42, 82, 170, 310, 480, Height };
        public static readonly Bitmap[] Stages = new Bitmap[6], Leaves = new Bitmap[3];
        /// <summary>
        /// Pod areas in the coordinates of the uncropped photo; SourceBounds is subtracted later to
        /// match the cropped Photo.
        /// </summary>
        public static readonly RectangleF[] PodSources = { new RectangleF(456, 1005, 91, 154), new RectangleF(416, 860, 78, 133), new RectangleF(551, 903, 77, 126) };
        /// <summary>
        /// Crops every image to its visible pixels. Stages 0 to 4 come from separate resources, and
        /// stage 5 reuses the cropped photo.
        /// </summary>
        static Art()
        {
            using (Stream stream = typeof(Art).Assembly.GetManifestResourceStream("CocoaTree.Photo"))
            using (Bitmap source = new Bitmap(stream))
            { SourceBounds = SubjectBounds(source); Photo = source.Clone(SourceBounds, PixelFormat.Format32bppArgb); }
            string[] names = { "bean", "sprout", "seedling", "sapling", "young-tree" };
            for (int i = 0; i < names.Length; i++) using (Stream stream = typeof(Art).Assembly.GetManifestResourceStream("CocoaTree.Stage." + names[i])) using (Bitmap image = new Bitmap(stream)) Stages[i] = Trim(image);
            Stages[5] = Photo;
            // The leaf sheet is split into three equal-width columns, each trimmed to its own
            // leaf.
            using (Stream stream = typeof(Art).Assembly.GetManifestResourceStream("CocoaTree.Leaves")) using (Bitmap set = new Bitmap(stream)) for (int i = 0; i < 3; i++) using (Bitmap cell = set.Clone(new Rectangle(i * set.Width / 3, 0, set.Width / 3, set.Height), PixelFormat.Format32bppArgb)) Leaves[i] = Trim(cell);
        }
        static Bitmap Trim(Bitmap image) { return image.Clone(SubjectBounds(image), PixelFormat.Format32bppArgb); }
        /// <summary>
        /// Returns the smallest rectangle holding every pixel whose alpha is above 16, so faint
        /// edge noise is ignored. A 32-bit copy is scanned so that every source format gives four
        /// bytes per pixel with alpha at offset 3.
        /// </summary>
        internal static Rectangle SubjectBounds(Bitmap image)
        {
            int left = image.Width, top = image.Height, right = -1, bottom = -1;
            using (Bitmap copy = image.Clone(new Rectangle(0, 0, image.Width, image.Height), PixelFormat.Format32bppArgb))
            {
                BitmapData data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try {
                    byte[] row = new byte[Math.Abs(data.Stride)];
                    for (int y = 0; y < copy.Height; y++)
                    {
                        // Rows are read at y times Stride from Scan0, which also holds for
                        // bottom-up bitmaps with a negative stride.
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < copy.Width; x++) if (row[x * 4 + 3] > 16) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
                    }
                } finally { copy.UnlockBits(data); }
            }
            // An image with no pixel above the threshold leaves right and bottom at -1, which is
            // rejected here.
            if (right < left || bottom < top) throw new InvalidDataException("Growth image has no visible subject.");
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
        /// <summary>
        /// Returns the last stage whose start is at or below growth; for example 0.5 gives 3,
        /// "Sapling".
        /// </summary>
        public static int StageIndex(double growth) { int index = 0; for (int i = 1; i < StageStarts.Length; i++) if (growth >= StageStarts[i]) index = i; return index; }
        public static string StageName(TreeState state) { return StageNames[StageIndex(state.Growth)]; }
        /// <summary>
        /// Canvas width keeps the photo's aspect ratio at the fixed Height, rounded up.
        /// </summary>
        public static int Width { get { return (int)Math.Ceiling(Height * Photo.Width / (double)Photo.Height); } }
        public static int DisplayWidth(TreeState state) { return Width; }
        /// <summary>
        /// Scale from 0.58 with no growth up to 1.0 when fully grown.
        /// </summary>
        public static float TreeScale(TreeState state) { return (float)(0.58 + 0.42 * state.Growth); }
        /// <summary>
        /// Pods exist only at the mature stage.
        /// </summary>
        public static int PodCount(TreeState state) { return StageIndex(state.Growth) == 5 ? 3 : 0; }
        public static RectangleF TreeRectangle(TreeState state) { return StageRectangle(StageIndex(state.Growth), state.Growth); }
        /// <summary>
        /// Height grows from 88% to 100% of the stage's base height across the stage, and the
        /// rectangle is centred horizontally on the bottom edge. For example, stage 3 at growth 0.5
        /// gives p = 0.1 / 0.25 = 0.4 and height 310 × 0.928 ≈ 287.7.
        /// </summary>
        public static RectangleF StageRectangle(int stage, double growth)
        {
            double end = stage == 5 ? 1 : StageStarts[stage + 1];
            double p = Math.Max(0, Math.Min(1, (growth - StageStarts[stage]) / (end - StageStarts[stage])));
            float h = (float)(StageHeights[stage] * (0.88 + 0.12 * p)), w = h * Stages[stage].Width / Stages[stage].Height;
            // An image wider than the canvas is scaled down to fit, keeping its aspect ratio.
            if (w > Width) { h *= Width / w; w = Width; }
            return new RectangleF((Width - w) / 2f, Height - h, w, h);
        }
        /// <summary>
        /// Maps a pod from photo coordinates into the drawn tree rectangle and then multiplies by
        /// factor for the device scale. The mapping matches the image only at stage 5, where the
        /// tree rectangle shows Photo.
        /// </summary>
        public static RectangleF PodRectangle(int index, TreeState state, float factor)
        {
            RectangleF tree = TreeRectangle(state), r = PodSources[index];
            return new RectangleF((tree.Left + (r.X - SourceBounds.Left) / Photo.Width * tree.Width) * factor, (tree.Top + (r.Y - SourceBounds.Top) / Photo.Height * tree.Height) * factor, r.Width / Photo.Width * tree.Width * factor, r.Height / Photo.Height * tree.Height * factor);
        }
        /// <summary>
        /// Draws the current stage and, within 0.018 growth before the next stage starts,
        /// crossfades into the next one.
        /// </summary>
        public static void Draw(Graphics g, TreeState state, double time, bool showPods, bool includeEffects = true)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // For example, stage 2 at growth 0.391: fade = (0.391 − 0.382) / 0.018 = 0.5, so both
            // stages are drawn at half alpha. The last stage never fades.
            int stage = StageIndex(state.Growth); double fade = stage == 5 ? 0 : Math.Max(0, Math.Min(1, (state.Growth - (StageStarts[stage + 1] - 0.018)) / 0.018));
            DrawStage(g, stage, state.Growth, (float)(1 - fade));
            if (fade > 0) DrawStage(g, stage + 1, StageStarts[stage + 1], (float)fade);
        }
        /// <summary>
        /// Draws one stage at the given opacity by setting the alpha entry of a colour matrix; zero
        /// or less draws nothing.
        /// </summary>
        static void DrawStage(Graphics g, int stage, double growth, float alpha)
        {
            if (alpha <= 0) return;
            using (ImageAttributes attrs = new ImageAttributes())
            { ColorMatrix matrix = new ColorMatrix(); matrix.Matrix33 = alpha; attrs.SetColorMatrix(matrix); RectangleF area = StageRectangle(stage, growth); PointF[] corners = { new PointF(area.Left, area.Top), new PointF(area.Right, area.Top), new PointF(area.Left, area.Bottom) }; DrawPoints(g, Stages[stage], corners, new RectangleF(0, 0, Stages[stage].Width, Stages[stage].Height), attrs); }
        }
        /// <summary>
        /// Applies the world transform to the destination points itself, since libgdiplus (Mono)
        /// leaves it out of DrawImage with points.
        /// </summary>
        static void DrawPoints(Graphics g, Image image, PointF[] corners, RectangleF source, ImageAttributes attrs)
        {
            // The saved transform is put back after drawing so the caller's scale or rotation
            // still applies to later drawing.
            using (Matrix world = g.Transform) { world.TransformPoints(corners); g.ResetTransform(); g.DrawImage(image, corners, source, GraphicsUnit.Pixel, attrs); g.Transform = world; }
        }
        /// <summary>
        /// Builds a 52×64 leaf sprite: the leaf is fitted inside 30×44 keeping its aspect, centred,
        /// and rotated variant × 23 − 30 degrees, so variants 0, 1 and 2 turn by −30, −7 and 16
        /// degrees. Opacity is a percentage applied as alpha.
        /// </summary>
        public static Bitmap LeafSprite(int variant, int opacity = 65)
        {
            Bitmap bitmap = new Bitmap(52, 64, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap)) using (ImageAttributes attrs = new ImageAttributes())
            { g.Clear(Color.Transparent); g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.TranslateTransform(26, 32); g.RotateTransform(variant * 23 - 30); ColorMatrix matrix = new ColorMatrix(); matrix.Matrix33 = opacity / 100f; attrs.SetColorMatrix(matrix);
                // Variants beyond 2 reuse the three leaf images in turn, though the rotation keeps
                // growing with the variant.
                Bitmap source = Leaves[variant % 3]; float scale = Math.Min(30f / source.Width, 44f / source.Height), w = source.Width * scale, h = source.Height * scale;
                DrawPoints(g, source, new[] { new PointF(-w / 2, -h / 2), new PointF(w / 2, -h / 2), new PointF(-w / 2, h / 2) }, new RectangleF(0, 0, source.Width, source.Height), attrs); }
            return bitmap;
        }
        /// <summary>
        /// Draws one pod from the cropped photo into area after moving its source rectangle into
        /// cropped coordinates.
        /// </summary>
        public static void Pod(Graphics g, int index, RectangleF area) { RectangleF source = PodSources[index]; source.Offset(-SourceBounds.Left, -SourceBounds.Top); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(Photo, area, source, GraphicsUnit.Pixel); }
    }
    /// <summary>
    /// Caches the drawn tree bitmap and redraws it only when the size changes or growth has moved
    /// enough to be seen.
    /// </summary>
    public sealed class FrameRenderer : IDisposable
    {
        private Bitmap tree; private double growth = -1;
        public void Invalidate() { if (tree != null) { tree.Dispose(); tree = null; } }
        /// <summary>
        /// A threshold of 0.0005 is about 130 seconds of growth, so small advances reuse the cached
        /// frame; the initial growth of -1 forces the first render.
        /// </summary>
        public bool NeedsUpdate(TreeState state) { return tree == null || Math.Abs(growth - state.Growth) > 0.0005; }
        public Bitmap Render(int width, int height, float factor, TreeState state, double time)
        {
            if (tree == null || tree.Width != width || tree.Height != height || NeedsUpdate(state))
            {
                Invalidate(); tree = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(tree)) { g.Clear(Color.Transparent); g.ScaleTransform(factor, factor); Art.Draw(g, state, time, true, false); }
                growth = state.Growth;
            }
            // A copy is returned, so the caller owns and may dispose it while the cache stays
            // valid.
            return (Bitmap)tree.Clone();
        }
        public void Dispose() { Invalidate(); }
    }
    /// <summary>
    /// Layered window placed over one pod that calls open with its index on a left click.
    /// </summary>
    public sealed class PodWindow : Overlay
    {
        public PodWindow(int index, Action<int> open) { Cursor = Cursors.Hand; AccessibleName = "Cacao pod " + (index + 1) + ": open educational information"; MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) open(index); }; }
        /// <summary>
        /// Removes the click-through style inherited from Overlay so this window receives mouse
        /// input.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle &= ~Native.Transparent; return cp; } }
        public void UpdateHitMask(int width, int height) { using (Bitmap mask = HitMask(width, height)) Present(mask); }
        /// <summary>
        /// Ellipse mask with alpha 1: nearly invisible, yet non-zero alpha makes a layered window
        /// take clicks there, while the fully transparent corners stay click-through. Sizes below 1
        /// are raised to 1.
        /// </summary>
        public static Bitmap HitMask(int width, int height)
        {
            Bitmap bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap)) using (SolidBrush brush = new SolidBrush(Color.FromArgb(1, 0, 0, 0))) { g.Clear(Color.Transparent); g.FillEllipse(brush, 1, 1, Math.Max(1, width - 2), Math.Max(1, height - 2)); }
            return bitmap;
        }
    }
}
