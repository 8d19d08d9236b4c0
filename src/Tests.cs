/*
 * Runs the app's self-test: one method walks growth and save logic, placement, artwork, wallpaper
 * handling, native windows, settings panels and render commands in a set order, and writes each
 * result line to the report file. The same TreeState instance is mutated and reused across
 * sections, so later expectations depend on the values that earlier steps left in it. Each Check
 * either appends a PASS line or throws, so the first failure ends the run and lands in the catch
 * block with exit code 1. Preview images go beside the report, while temporary saves live in a
 * per-run temp directory that is deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace RenvoNex.MyCocoaTree
{
    internal static class Tests
    {
        /// <summary>
        /// Yields every nested control depth-first: each child comes before its own descendants,
        /// and recursion reaches controls inside panels and sections that Controls alone would
        /// miss.
        /// </summary>
        static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in Descendants(c)) yield return d;
            }
        }
        /// <summary>
        /// Throwing instead of recording a FAIL line means a single false condition aborts the rest
        /// of Run; the message doubles as the PASS text, so it should describe the expectation.
        /// </summary>
        internal static void Check(bool condition, string message, List<string> results)
        {
            if (!condition) throw new Exception(message);
            results.Add("PASS: " + message);
        }
        public static void Run(string report)
        {
            List<string> results = new List<string>();
            // A fresh GUID-named folder per run keeps save files from earlier or parallel runs out
            // of these checks.
            string dir = Path.Combine(Path.GetTempPath(), "MyCocoaTree-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                TreeState state = new TreeState();
                double initial = state.GrowthSeconds;
                // The second argument true is the normal online step; false, as used below, is the
                // offline catch-up path that OfflineGrowth gates.
                state.Advance(30, true);
                Check(state.GrowthSeconds == initial + 30, "Normal growth", results);
                state.Paused = true; state.Advance(500, true);
                Check(state.GrowthSeconds == initial + 30, "Pause freezes growth", results);
                state.Paused = false; state.GrowthRate = 120; state.Advance(2, true);
                // Rate 120 for 2 seconds adds 240 seconds, so the total is the earlier 30 plus
                // 240, giving initial + 270.
                Check(state.GrowthSeconds == initial + 270, "Selected growth speed 120x", results);
                state.OfflineGrowth = false; state.Advance(10, false);
                Check(state.GrowthSeconds == initial + 270, "Offline growth can be disabled", results);
                state.OfflineGrowth = true; state.GrowthRate = 1; state.Advance(10, false);
                // With the rate back to 1, the 10 offline seconds add exactly 10, so 270 becomes
                // 280.
                Check(state.GrowthSeconds == initial + 280, "Offline growth uses selected rate", results);
                // Advancing by a whole Duration on top of existing progress would pass 100%, so
                // Growth equal to exactly 1 shows the cap.
                state.Advance(TreeState.Duration, true); Check(state.Growth == 1, "Growth caps at maturity", results);
                state.GrowthSeconds = double.NaN; state.Size = 999; state.Normalize();
                // NaN growth and an out-of-range Size of 999 must come back as .25 growth and a
                // size of 110 after Normalize.
                Check(state.Growth == .25 && state.Size == 110, "Invalid state normalized", results);

                // Paused, Right and Inset are set to values different from the defaults, so the
                // round trip proves that they are actually stored.
                string path = Path.Combine(dir, "state.json"); state.Paused = true; state.Right = true; state.Inset = 39;
                SaveStore.Save(path, state); TreeState loaded = SaveStore.Load(path, out _);
                Check(loaded.Growth == state.Growth && loaded.Paused && loaded.Right && loaded.Inset == 39, "Save/load round trip", results);
                string migratedPath = Path.Combine(dir, "v01.json");
                // Builds an old-format file by saving a TreeState with a low Version; the same
                // object is then re-saved with versions 2 to 5 to test each migration path.
                TreeState v01 = new TreeState { Version = 1, EdgeCrop = 0, GrowthSeconds = 123456, Paused = true, Right = true };
                SaveStore.Save(migratedPath, v01);
                TreeState migrated = SaveStore.Load(migratedPath, out _);
                // Whatever the stored version, Load is expected to report Version 7, with EdgeCrop
                // cleared, Inset set to 12, and growth seconds unchanged.
                Check(migrated.Version == 7 && migrated.EdgeCrop == 0 && migrated.Inset == 12 && migrated.GrowthSeconds == 123456 && migrated.Right,
                      "v0.1 save migrates without off-screen cropping", results);
                v01.Version = 2; v01.EdgeCrop = 38;
                SaveStore.Save(migratedPath, v01);
                TreeState v02 = SaveStore.Load(migratedPath, out _);
                Check(v02.Version == 7 && v02.EdgeCrop == 0 && v02.Inset == 12 && v02.GrowthSeconds == 123456,
                      "v0.2 crop removed while preserving growth", results);
                // Demo is only set from version 3 on; the loaded state must have rate 120, offline
                // growth off and leaf opacity 65.
                v01.Version = 3; v01.Demo = true;
                SaveStore.Save(migratedPath, v01);
                TreeState v03 = SaveStore.Load(migratedPath, out _);
                Check(v03.GrowthRate == 120 && !v03.OfflineGrowth && v03.LeafOpacity == 65,
                      "v0.3 demo migrates safely with visible leaves", results);
                // Roughly 5961.6 seconds is early progress; the check expects version-4 saves to
                // show it as the Bean stage and to default rain opacity to 75.
                v01.Version = 4; v01.GrowthSeconds = 5961.599999999999; v01.Paused = true;
                SaveStore.Save(migratedPath, v01);
                TreeState v04 = SaveStore.Load(migratedPath, out _);
                Check(v04.Version == 7 && v04.RainOpacity == 75 && Art.StageName(v04) == "Bean",
                      "v0.4 early progress becomes a bean, with visible-rain default", results);
                v01.Version = 5;
                SaveStore.Save(migratedPath, v01);
                TreeState v05 = SaveStore.Load(migratedPath, out _);
                // The expected .023 is the same stored seconds expressed as a fraction of
                // Duration, so growth survives the version-5 migration.
                Check(v05.ShowStageInfo && v05.BackgroundChoice == 0 && v05.Growth == .023,
                      "v0.5 progress preserved with stage icon enabled", results);
                v05.BackgroundChoice = 2; v05.ShowStageInfo = false;
                SaveStore.Save(migratedPath, v05);
                TreeState preferences = SaveStore.Load(migratedPath, out _);
                Check(preferences.BackgroundChoice == 2 && !preferences.ShowStageInfo,
                      "Background selection and icon preference persist", results);

                TreeState demoPreferences = new TreeState { GrowthRate = 12, OfflineGrowth = false, ShowProgress = true, LeafOpacity = 80 };
                // The argument is a percentage: 60 becomes Growth .6, as the check after reload
                // confirms.
                demoPreferences.SetStartingGrowth(60);
                SaveStore.Save(migratedPath, demoPreferences);
                demoPreferences = SaveStore.Load(migratedPath, out _);
                Check(demoPreferences.Growth == .6 && demoPreferences.GrowthRate == 12 && !demoPreferences.OfflineGrowth &&
                      demoPreferences.ShowProgress && demoPreferences.LeafOpacity == 80,
                      "Starting growth, speed and progress settings persist", results);
                // 9, 7 and 45 are used as values near the top of each range: the last background,
                // the variable weather mode and the shortest variable period.
                demoPreferences.BackgroundChoice = 9; demoPreferences.Weather = 7; demoPreferences.WeatherPeriod = 45;
                SaveStore.Save(migratedPath, demoPreferences);
                demoPreferences = SaveStore.Load(migratedPath, out _);
                Check(demoPreferences.BackgroundChoice == 9 && demoPreferences.Weather == 7 && demoPreferences.WeatherPeriod == 45,
                      "New wallpaper and variable weather preferences persist", results);
                // A fixed seed makes the weather sequence repeatable, so this count does not
                // change between runs.
                WeatherSimulation variableWeather = new WeatherSimulation(42);
                variableWeather.Configure(7, 45);
                HashSet<int> seenWeather = new HashSet<int>();
                // Ten thousand one-second steps with the 45-second period must visit all seven
                // Current values at least once.
                for (int index = 0; index < 10000; index++) { variableWeather.Advance(1, false); seenWeather.Add(variableWeather.Current); }
                Check(seenWeather.Count == 7, "Variable weather reaches sunny, rain, downpour, mist, fog and storm", results);
                // WeatherChecks appends its own result lines to the same list and writes its files
                // beside the report.
                WeatherChecks.Run(results, Path.GetDirectoryName(report));
                string frozenWeatherStatus = variableWeather.Status;
                double frozenWeatherRain = variableWeather.Profile.Rain;
                // Here true as the second argument means paused; status text and rain level must
                // be identical after 500 seconds.
                variableWeather.Advance(500, true);
                Check(variableWeather.Status == frozenWeatherStatus && variableWeather.Profile.Rain == frozenWeatherRain, "Pause freezes variable weather", results);
                // Writes one preview image for each weather mode from 0 to 6, for visual
                // inspection rather than for an assertion.
                for (int fixedWeather = 0; fixedWeather < 7; fixedWeather++)
                {
                    using (Bitmap weather = WeatherLayer.Snapshot(1366, 768, fixedWeather, 3, 75))
                        weather.Save(Path.Combine(Path.GetDirectoryName(report), "weather-" + fixedWeather + ".png"), ImageFormat.Png);
                }

                // Values outside 0 to 100 percent clamp to the ends rather than throwing.
                demoPreferences.SetStartingGrowth(-5); Check(demoPreferences.Growth == 0, "Starting growth clamps at zero", results);
                demoPreferences.SetStartingGrowth(150); Check(demoPreferences.Growth == 1, "Starting growth clamps at maturity", results);

                // Back-dating SavedUtc by two hours makes Load treat the gap as time spent closed.
                loaded.SavedUtc = DateTime.UtcNow.AddHours(-2);
                // Written directly with the serializer rather than through SaveStore.Save, so the
                // file holds exactly the back-dated SavedUtc set above.
                using (FileStream stream = File.Create(path)) new DataContractJsonSerializer(typeof(TreeState)).WriteObject(stream, loaded);
                // loaded is still paused at this point, so two hours offline must add nothing.
                Check(SaveStore.Load(path, out _).GrowthSeconds == loaded.GrowthSeconds, "Offline paused growth", results);
                loaded.Paused = false; loaded.Demo = true;
                loaded.SavedUtc = DateTime.UtcNow.AddHours(-2);
                using (FileStream stream = File.Create(path)) new DataContractJsonSerializer(typeof(TreeState)).WriteObject(stream, loaded);
                // Unpaused, two hours equals 7200 seconds of extra growth; the 5-second tolerance
                // absorbs the time between setting SavedUtc and Load reading the clock.
                Check(Math.Abs(SaveStore.Load(path, out _).GrowthSeconds - loaded.GrowthSeconds - 7200) < 5, "Offline elapsed growth", results);
                // A valid save comes first, then the file is overwritten with non-JSON text; Load
                // must still return a state and report "Recovered" in its message.
                SaveStore.Save(path, state); File.WriteAllText(path, "corrupted");
                loaded = SaveStore.Load(path, out var message); Check(message.Contains("Recovered"), "Corrupt save backup recovery", results);

                // Placement and right-aligned flush.
                Rectangle screen = new Rectangle(-1920, 0, 1920, 1040);
                state.Inset = 0; state.Right = false;
                // With Inset 0 the window must sit flush on the left and bottom edges and stay
                // within the screen.
                Rectangle left = Companion.Placement(screen, state, out float _);
                Check(left.Left == screen.Left && left.Bottom == screen.Bottom && screen.Contains(left), "Negative-coordinate monitor placement", results);
                state.Right = true; Rectangle right = Companion.Placement(screen, state, out _);
                Check(right.Right == screen.Right, "Right edge placement", results);
                // A 320x240 area is smaller than the tree art, so Placement has to shrink or clamp
                // its result to fit.
                Rectangle small = new Rectangle(0, 0, 320, 240);
                Rectangle clamped = Companion.Placement(small, state, out _);
                Check(small.Contains(clamped), "Small display size clamps", results);
                foreach (double growth in new[] { .25, .5, 1 })
                    foreach (bool rightSide in new[] { false, true })
                    {
                        // Covers three growth levels on both sides; the gap between the window and
                        // the chosen edge must equal the 12-pixel Inset.
                        TreeState c = new TreeState { GrowthSeconds = TreeState.Duration * growth, Inset = 12, Right = rightSide };
                        Rectangle p = Companion.Placement(screen, c, out float scale);
                        RectangleF art = Art.TreeRectangle(c);
                        // The art rectangle scaled by the returned factor may exceed the window
                        // width by at most one pixel, which allows for float-to-int rounding.
                        Check((rightSide ? screen.Right - p.Right : p.Left - screen.Left) == 12 && art.Left >= 0 && art.Right * scale <= p.Width + 1,
                              "Full tree inside detected " + (rightSide ? "right" : "left") + " edge at growth " + growth, results);
                    }
                foreach (bool rightSide in new[] { false, true })
                {
                    TreeState stationary = new TreeState { Right = rightSide };
                    // The window rectangle at zero growth must equal the one at 100%, so the tree
                    // grows within a fixed window rather than resizing it.
                    Rectangle before = Companion.Placement(screen, stationary, out float _);
                    stationary.SetStartingGrowth(100);
                    Check(before == Companion.Placement(screen, stationary, out float _),
                          "Tree window remains stationary as growth changes on " + (rightSide ? "right" : "left"), results);
                }
                Check(new TreeState().Growth == 0, "New trees begin as a bean at zero percent", results);

                for (int stage = 0; stage < 6; stage++)
                {
                    // Adding .005 to each stage's start puts growth just past that boundary, so
                    // StageIndex must return exactly that stage; pods appear only at stage 5.
                    TreeState staged = new TreeState { GrowthSeconds = TreeState.Duration * (Art.StageStarts[stage] + .005) };
                    Check(Art.StageIndex(staged.Growth) == stage && Art.PodCount(staged) == (stage == 5 ? 3 : 0),
                          "Distinct stage " + Art.StageNames[stage] + "; pods only at maturity", results);
                    using (Bitmap stageImage = new Bitmap(Art.Width, Art.Height))
                    using (Graphics stageGraphics = Graphics.FromImage(stageImage))
                    {
                        stageGraphics.Clear(Color.Transparent);
                        // The canvas is cleared to transparent first, so a zero alpha at the
                        // corner shows that Draw left the background untouched.
                        Art.Draw(stageGraphics, staged, 0, true, true);
                        Check(stageImage.GetPixel(0, 0).A == 0, "Stage " + stage + " renders on transparent background", results);
                    }
                }
                // Offsets from -.019 to +.001 sample growth just before and at each stage start;
                // these draws only have to complete without throwing.
                for (int stage = 1; stage < 6; stage++)
                    foreach (double offset in new[] { -.019, -.009, 0, .001 })
                    {
                        TreeState transition = new TreeState { GrowthSeconds = TreeState.Duration * (Art.StageStarts[stage] + offset) };
                        using (Bitmap transitionImage = new Bitmap(Art.Width, Art.Height))
                        using (Graphics transitionGraphics = Graphics.FromImage(transitionImage)) Art.Draw(transitionGraphics, transition, 0, true, true);
                    }
                // Reaching this line means all twenty transition draws finished, so the PASS line
                // is added directly without a Check.
                results.Add("PASS: All five stage transition bands render successfully.");
                // Every wallpaper must be at least 1366x768, the desktop size used by the previews
                // and render commands below.
                using (Bitmap wallpaper = WallpaperAsset.Load(0))
                    Check(wallpaper.Width >= 1366 && wallpaper.Height >= 768, "Matching wallpaper asset decodes at desktop resolution", results);
                for (int background = 0; background < WallpaperAsset.Names.Length; background++)
                    using (Bitmap wallpaper = WallpaperAsset.Load(background))
                        Check(wallpaper.Width >= 1366 && wallpaper.Height >= 768, "Background choice " + WallpaperAsset.Names[background] + " loads", results);
                // A strip of three 52-pixel cells, one per leaf sprite, saved as a combined
                // preview.
                using (Bitmap leafBoard = new Bitmap(52 * 3, 64))
                using (Graphics leafGraphics = Graphics.FromImage(leafBoard))
                {
                    for (int leaf = 0; leaf < 3; leaf++)
                        using (Bitmap sprite = Art.LeafSprite(leaf, 65))
                        {
                            // The source leaf image must be larger than 50x100, while its sprite
                            // at opacity 65 keeps a fully transparent corner pixel.
                            Check(Art.Leaves[leaf].Width > 50 && Art.Leaves[leaf].Height > 100 && sprite.GetPixel(0, 0).A == 0,
                                  "Whole leaf " + leaf + " loads and keeps transparent corners", results);
                            leafGraphics.DrawImageUnscaled(sprite, leaf * 52, 0);
                        }
                    leafBoard.Save(Path.Combine(Path.GetDirectoryName(report), "whole-leaves-preview.png"), ImageFormat.Png);
                }
                string savedTest = Path.Combine(dir, "original.png");
                // An 8x8 PNG stands in as the user's current wallpaper so that its bytes can be
                // compared after restore.
                using (Bitmap original = new Bitmap(8, 8)) original.Save(savedTest, ImageFormat.Png);
                FakeWallpaperBackend backend = new FakeWallpaperBackend
                {
                    Current = new WallpaperSetting { Path = savedTest, Style = "6", Tile = "0" }
                };
                WallpaperService service = new WallpaperService(dir, backend);
                // Constructing the service must not call the backend; only Apply and Restore
                // change the wallpaper.
                Check(backend.SetCount == 0, "Wallpaper service does not apply anything automatically", results);
                service.Apply(0); service.Apply(0);
                // Two applies give one capture and two sets: the first apply saves the original
                // setting and the second reuses that backup instead of overwriting it with the
                // app's wallpaper.
                Check(backend.CaptureCount == 1 && backend.SetCount == 2, "Repeated apply retains the original wallpaper backup", results);
                service.Restore();
                // After restore the path must differ from the original file but point to an
                // existing copy, with the saved Style of "6" reapplied.
                Check(backend.Current.Style == "6" && backend.Current.Path != savedTest && File.Exists(backend.Current.Path),
                      "Restore uses copied original image and previous sizing", results);
                // Comparing Base64 of both files is a byte-for-byte equality test of the copied
                // image.
                Check(Convert.ToBase64String(File.ReadAllBytes(savedTest)) == Convert.ToBase64String(File.ReadAllBytes(backend.Current.Path)),
                      "Original wallpaper backup bytes retained", results);
                backend.Fail = true;
                // Only IOException is swallowed, so the backend's failure must surface as that
                // type; any other exception fails the run.
                try { service.Apply(0); } catch (IOException) { }
                backend.Fail = false; service.Restore();
                // The expected 4 matches two successful applies plus two restores.
                Check(backend.SetCount == 4, "Failed apply retains a usable restore record", results);
                int capturesBefore = backend.CaptureCount;
                service.Apply(1);
                string grovePath = backend.Current.Path;
                service.Apply(2);
                // Two background changes add only one capture, and the second image path differs
                // from the first one.
                Check(backend.CaptureCount == capturesBefore + 1 && grovePath != backend.Current.Path,
                      "Changing background uses the selected image and one original backup", results);
                service.Restore();

                // A mature tree with weather 2 gives the frame loop a complete subject for its
                // transparency and height checks.
                state = new TreeState { Weather = 2, EdgeCrop = 0, GrowthSeconds = TreeState.Duration };
                int baseline = 0;
                Stopwatch timer = Stopwatch.StartNew();
                using (Overlay overlay = new Overlay())
                using (FrameRenderer renderer = new FrameRenderer())
                {
                    overlay.Bounds = new Rectangle(0, 0, Art.Width, Art.Height);
                    // Index -20 reads the extended window style; the mask combines the layered,
                    // click-through and no-activate bits named in the check message.
                    int extended = Native.GetWindowLong(overlay.Handle, -20);
                    Check((extended & 0x08080020) == 0x08080020, "Native layered/click-through/no-activate styles", results);
                    // 170 frames: the first 20 warm caches up, and the timer and GDI baseline
                    // reset at frame 19, so exactly 150 frames are measured.
                    for (int frame = 0; frame < 170; frame++)
                    {
                        using (Bitmap bitmap = renderer.Render(Art.Width, Art.Height, 1, state, frame * .05))
                        {
                            overlay.Present(bitmap);
                            if (frame == 0)
                            {
                                // Frame 0 is checked for a transparent corner and a visible
                                // subject more than 500 pixels tall.
                                Check(bitmap.GetPixel(0, 0).A == 0 && Art.SubjectBounds(bitmap).Height > 500,
                                      "Photographic artwork transparency and complete mature subject", results);
                            }
                            // GetGuiResources with flag 0 counts the process's GDI objects; this
                            // baseline is compared after the loop.
                            if (frame == 19) { baseline = (int)Native.GetGuiResources(Process.GetCurrentProcess().Handle, 0); timer.Restart(); }
                        }
                    }
                }
                timer.Stop();
                int final = (int)Native.GetGuiResources(Process.GetCurrentProcess().Handle, 0);
                // A growth of at most two handles over 150 frames is tolerated; anything more
                // counts as a per-frame leak.
                Check(final - baseline <= 2, "150 post-warmup frames without accumulating GDI handles (delta " + (final - baseline) + ")", results);
                results.Add("Native photographic tree render + layered update: " + (timer.Elapsed.TotalMilliseconds / 150).ToString("0.00") +
                            " ms/frame at " + Art.Width + "x620. Tree is only uploaded after growth/settings changes.");

                using (PodWindow pod = new PodWindow(0, stage => { }))
                {
                    // The mask is 38x68; (19, 34) is its center, which must carry alpha 1, while
                    // the corner stays at 0.
                    using (Bitmap mask = PodWindow.HitMask(38, 68))
                    {
                        pod.UpdateHitMask(38, 68);
                        Check(mask.GetPixel(19, 34).A == 1 && mask.GetPixel(0, 0).A == 0, "Almost invisible pod hit mask excludes corners", results);
                        // The pod window must not have the transparent style bit, so it receives
                        // clicks wherever its mask alpha is non-zero.
                        Check((Native.GetWindowLong(pod.Handle, -20) & Native.Transparent) == 0, "Pod accepts clicks only within its alpha mask", results);
                    }
                }

                using (Form parent = new Form())
                using (Overlay child = new Overlay())
                using (ParticleField particles = new ParticleField())
                {
                    // An ordinary form placed at an offset of 120, 75 stands in for the desktop
                    // window, testing attachment with non-zero host coordinates.
                    parent.Bounds = new Rectangle(120, 75, 1366, 768);
                    Check(DesktopHost.Attach(child, parent.Handle), "Native child attachment to a synthetic desktop host", results);
                    // Style index -16 must include the child bit, and the extended style must not
                    // include the topmost bit 8.
                    Check(Native.GetParent(child.Handle) == parent.Handle && (Native.GetWindowLong(child.Handle, -16) & 0x40000000) != 0 &&
                          (Native.GetWindowLong(child.Handle, -20) & 8) == 0, "Background child style and no topmost flag", results);
                    DesktopHost.Move(child, parent.Handle, new Rectangle(0, 0, 200, 300));
                    using (Bitmap first = new Bitmap(200, 300)) child.Present(first);
                    // The rectangle is recorded after the first upload and compared after 30 more,
                    // and later after particle and weather animation.
                    Native.GetWindowRect(child.Handle, out Native.Rect beforeFrames);
                    for (int i = 0; i < 30; i++) using (Bitmap next = new Bitmap(200, 300)) child.Present(next);
                    Native.GetWindowRect(child.Handle, out Native.Rect afterFrames);
                    Check(beforeFrames.Left == afterFrames.Left && beforeFrames.Top == afterFrames.Top, "Content uploads do not move child artwork in offset hosts", results);
                    particles.Configure(parent.Handle, new Rectangle(0, 0, 1366, 768), state);
                    Check(particles.Count >= 12 && particles.Count <= 24, "Screen-wide effects have bounded sprite count", results);
                    // The handle of the first particle window is kept to detect whether
                    // reconfiguring recreates the windows.
                    IntPtr firstParticle = particles.FirstHandle;
                    state.ShowProgress = true; state.GrowthRate = 12;
                    particles.Configure(parent.Handle, new Rectangle(0, 0, 1366, 768), state);
                    Check(firstParticle == particles.FirstHandle, "Growth/progress controls do not restart particle windows", results);
                    Check(particles.SpansWidth(), "Particles span left and right sides of the desktop", results);
                    int maxAlpha = particles.MaximumOpacity();
                    Check(maxAlpha > 100 && maxAlpha <= 255, "Leaf sprites keep visible contrast (max alpha " + maxAlpha + ")", results);
                    using (Bitmap rain = WeatherLayer.Snapshot(1366, 768, 2, 3, 75)) rain.Save(Path.Combine(Path.GetDirectoryName(report), "rain-preview.png"), ImageFormat.Png);
                    using (Bitmap leaf = Art.LeafSprite(0, 65)) leaf.Save(Path.Combine(Path.GetDirectoryName(report), "leaf-preview.png"), ImageFormat.Png);
                    Stopwatch moveTimer = Stopwatch.StartNew();
                    // Each Move receives a time 0.08 seconds later than the previous one; the
                    // elapsed time is divided by 150 for a per-frame figure.
                    for (int i = 0; i < 150; i++) particles.Move(i * .08);
                    moveTimer.Stop();
                    Native.GetWindowRect(child.Handle, out Native.Rect afterParticleFrames);
                    Check(beforeFrames.Left == afterParticleFrames.Left && beforeFrames.Top == afterParticleFrames.Top, "Particle animation leaves tree position unchanged", results);
                    results.Add("Screen-wide particle native moves: " + (moveTimer.Elapsed.TotalMilliseconds / 150).ToString("0.00") +
                                " ms/frame for " + particles.Count + " sprites.");
                    using (WeatherLayer weather = new WeatherLayer())
                    {
                        weather.Configure(parent.Handle, new Rectangle(0, 0, 1366, 768), false);
                        WeatherSimulation weatherSimulation = new WeatherSimulation(1);
                        // Mode 6 with a 45-second period feeds the 150-frame storm timing loop
                        // below.
                        weatherSimulation.Configure(6, 45);
                        int weatherStyles = Native.GetWindowLong(weather.Handle, -20);
                        Check(Native.GetParent(weather.Handle) == parent.Handle && (weatherStyles & Native.Transparent) != 0 && (weatherStyles & 0x00000008) == 0,
                              "Weather is a click-through desktop child, never topmost", results);
                        // One draw before the baseline lets first-use allocations settle before
                        // GDI handles are counted.
                        weather.Draw(weatherSimulation.Profile, 0, true, 75);
                        int weatherBaseline = (int)Native.GetGuiResources(Process.GetCurrentProcess().Handle, 0);
                        Stopwatch weatherTimer = Stopwatch.StartNew();
                        for (int i = 0; i < 150; i++) weather.Draw(weatherSimulation.Profile, i * .08, true, 75);
                        weatherTimer.Stop();
                        Check((int)Native.GetGuiResources(Process.GetCurrentProcess().Handle, 0) - weatherBaseline <= 2, "Weather frames do not accumulate GDI handles", results);
                        Native.GetWindowRect(child.Handle, out Native.Rect afterWeatherFrames);
                        Check(beforeFrames.Left == afterWeatherFrames.Left && beforeFrames.Top == afterWeatherFrames.Top, "Weather animation leaves tree position unchanged", results);
                        results.Add("Full-screen storm render + upload: " + (weatherTimer.Elapsed.TotalMilliseconds / 150).ToString("0.00") + " ms/frame at 1366x768.");
                    }
                    // Reduced motion is turned back off afterwards because state is reused by the
                    // controls panel below.
                    state.ReducedMotion = true;
                    particles.Configure(parent.Handle, new Rectangle(0, 0, 1366, 768), state);
                    Check(particles.Count == 0, "Reduced motion removes all particle windows", results);
                    state.ReducedMotion = false;
                }
                int wallpaperActions = 0, stageActions = 0;
                // The last two callbacks count wallpaper-preview and stage-info actions, so the
                // checks below can confirm that each button triggers exactly its own action.
                using (ControlsPanel panel = new ControlsPanel(state, () => { }, () => { }, action => wallpaperActions++, stage => stageActions++))
                {
                    panel.Status.Text = "Growing · 25.0% · Saved on this device.\r\nBackground only · Ctrl+Alt+Q quits";
                    // Reading Handle forces creation of the window and its child controls before
                    // they are counted.
                    IntPtr handle = panel.Handle;
                    Check(panel.Controls.Count > 0, "Control panel creates successfully", results);
                    panel.Show();
                    Application.DoEvents();
                    panel.ShowSection(2);
                    Application.DoEvents();
                    int backgroundCards = 0;
                    foreach (Control control in Descendants(panel))
                        if (control is BackgroundCard card)
                        {
                            // Clicking each card in turn must leave BackgroundChoice equal to that
                            // card's Choice; ten cards are expected.
                            card.PerformClick();
                            Check(state.BackgroundChoice == card.Choice, "Background card selects " + card.Text, results);
                            backgroundCards++;
                        }
                    Check(backgroundCards == 10, "All ten background thumbnails are selectable", results);
                    foreach (Control control in Descendants(panel))
                        if (control is Button button && button.Text == "Preview") button.PerformClick();
                    Check(wallpaperActions == 1, "Wallpaper preview control routes to its action", results);
                    panel.ShowSection(3);
                    Application.DoEvents();
                    foreach (Control control in Descendants(panel))
                        if (control is Button button && button.Text == "Variable") button.PerformClick();
                    Check(state.Weather == 7, "Variable weather button selects its saved mode", results);
                    foreach (Control control in Descendants(panel))
                        if (control is Button button && button.Text == "Quick · 45 seconds") button.PerformClick();
                    Check(state.WeatherPeriod == 45, "Variable weather pace button selects its saved duration", results);
                    panel.ShowSection(0);
                    Application.DoEvents();
                    foreach (Control control in Descendants(panel))
                        if (control is Button button && button.Text.StartsWith("ⓘ")) button.PerformClick();
                    Check(stageActions == 6, "All six stage info controls route to their topics", results);
                    foreach (Control control in Descendants(panel))
                        if (control is ComboBox combo)
                        {
                            // Every combo box must show a selected item, so none starts blank.
                            Check(combo.SelectedIndex >= 0 && combo.Text.Length > 0, "Dropdown selected value: " + combo.Text, results);
                        }
                    panel.Show();
                    Application.DoEvents();
                    using (Bitmap controls = new Bitmap(panel.Width, panel.Height))
                    {
                        panel.DrawToBitmap(controls, new Rectangle(0, 0, panel.Width, panel.Height));
                        controls.Save(Path.Combine(Path.GetDirectoryName(report), "controls-preview.png"), ImageFormat.Png);
                    }
                    // Sections 1 to 4 are each rendered to their own preview image; section 0 was
                    // saved above as controls-preview.
                    for (int mode = 1; mode < 5; mode++)
                    {
                        panel.ShowSection(mode);
                        Application.DoEvents();
                        using (Bitmap section = new Bitmap(panel.Width, panel.Height))
                        {
                            panel.DrawToBitmap(section, new Rectangle(0, 0, panel.Width, panel.Height));
                            section.Save(Path.Combine(Path.GetDirectoryName(report), "controls-section-" + mode + ".png"), ImageFormat.Png);
                        }
                    }
                    panel.Hide();
                }
                // Each control of the growth, placement and effects sections writes the setting it
                // names and reports the change once.
                TreeState chosen = new TreeState();
                int changes = 0;
                // This overload takes no wallpaper or stage callbacks; the first callback counts
                // every reported setting change.
                using (ControlsPanel settings = new ControlsPanel(chosen, () => changes++, () => { }))
                {
                    settings.Show();
                    Application.DoEvents();
                    foreach (Control control in Descendants(settings))
                    {
                        // The speed combo is found by its Demo item; index 3 is expected to map to
                        // a GrowthRate of 120.
                        if (control is ComboBox speed && speed.Items.Contains("Demo · 36 minutes")) speed.SelectedIndex = 3;
                        // The only numeric input with one decimal place is the starting point; 40
                        // becomes Growth .4 once the button below is pressed.
                        if (control is NumericUpDown start && start.DecimalPlaces == 1) start.Value = 40;
                        if (control is CheckBox box && (box.Text.StartsWith("Grow while") || box.Text.StartsWith("Show progress") || box.Text.StartsWith("Show current-stage"))) box.Checked = !box.Checked;
                    }
                    foreach (Control control in Descendants(settings))
                        if (control is Button button && button.Text == "Set starting point") button.PerformClick();
                    // Five changes come from the speed, the three toggled boxes and the button;
                    // setting the numeric value alone must not report a change.
                    Check(chosen.GrowthRate == 120 && chosen.Growth == .4 && !chosen.OfflineGrowth && chosen.ShowProgress && !chosen.ShowStageInfo && changes == 5,
                          "Growth controls set speed, starting point, offline growth, progress and stage icon", results);
                    changes = 0;
                    foreach (Control control in Descendants(settings))
                    {
                        if (control is ComboBox edge && edge.Items.Contains("Bottom right")) edge.SelectedIndex = 1;
                        // Size and edge-gap inputs are found by their Minimum of 55 and Maximum of
                        // 80; three edits give three changes.
                        if (control is NumericUpDown size && size.Minimum == 55) size.Value = 70;
                        if (control is NumericUpDown inset && inset.Maximum == 80) inset.Value = 30;
                    }
                    Check(chosen.Right && chosen.Size == 70 && chosen.Inset == 30 && changes == 3, "Placement controls set edge, size and edge gap", results);
                    changes = 0;
                    foreach (Control control in Descendants(settings))
                    {
                        if (control is CheckBox box && (box.Text.StartsWith("Subtle falling") || box.Text.StartsWith("Show simulated rain") || box.Text.StartsWith("Reduced motion") || box.Text.StartsWith("Clickable"))) box.Checked = !box.Checked;
                        // Two inputs have Minimum 30, leaf and rain visibility, so four boxes plus
                        // two values give the expected six changes.
                        if (control is NumericUpDown visibility && visibility.Minimum == 30) visibility.Value = 50;
                    }
                    Check(!chosen.Leaves && !chosen.Rain && chosen.ReducedMotion && !chosen.ClickablePods && chosen.LeafOpacity == 50 && chosen.RainOpacity == 50 && changes == 6,
                          "Effects controls set leaves, rain, their visibility, reduced motion and pods", results);
                    settings.Hide();
                }
                for (int topic = 0; topic < 3; topic++)
                    using (InfoPanel info = new InfoPanel(topic, -1))
                    {
                        // Accessing Handle creates the panel so its controls and background image
                        // exist without showing it.
                        _ = info.Handle;
                        Check(info.Controls.Count > 0 && info.BackgroundImage != null, "Education panel " + (topic + 1) + " uses cocoa photograph", results);
                        if (topic == 0)
                        {
                            info.Show(); Application.DoEvents();
                            using (Bitmap preview = new Bitmap(info.Width, info.Height))
                            {
                                info.DrawToBitmap(preview, new Rectangle(0, 0, info.Width, info.Height));
                                preview.Save(Path.Combine(Path.GetDirectoryName(report), "info-preview.png"), ImageFormat.Png);
                            }
                            info.Hide();
                        }
                    }
                // Panel topic 0 with a stage index opens stage-specific content; each stage needs
                // a title and more than 60 characters of text.
                for (int stage = 0; stage < 6; stage++)
                    using (InfoPanel info = new InfoPanel(0, stage))
                    using (StageInfoWindow popup = new StageInfoWindow(() => { }))
                    using (Bitmap artwork = StageInfoWindow.Artwork(stage))
                    {
                        Check(StageEducation.Text[stage].Length > 60 && StageEducation.Titles[stage].Length > 0,
                              "Stage-specific information for " + Art.StageNames[stage], results);
                        popup.Bounds = new Rectangle(0, 0, 54, 54);
                        popup.Present(artwork);
                        // The icon window must accept clicks while its artwork corner is
                        // transparent, so only the drawn circle responds.
                        Check((Native.GetWindowLong(popup.Handle, -20) & Native.Transparent) == 0 && artwork.GetPixel(0, 0).A == 0,
                              "Stage icon captures its visible circle, not transparent corners", results);
                        if (stage == 2)
                        {
                            info.Show(); Application.DoEvents();
                            using (Bitmap preview = new Bitmap(info.Width, info.Height))
                            {
                                info.DrawToBitmap(preview, new Rectangle(0, 0, info.Width, info.Height));
                                preview.Save(Path.Combine(Path.GetDirectoryName(report), "stage-info-preview.png"), ImageFormat.Png);
                            }
                            info.Hide();
                        }
                    }
                using (GrowthHud hud = new GrowthHud())
                using (Bitmap image = GrowthHud.Artwork(new TreeState { GrowthSeconds = 155520 }))
                {
                    hud.Bounds = new Rectangle(0, 0, 220, 62); hud.Present(image);
                    image.Save(Path.Combine(Path.GetDirectoryName(report), "progress-preview.png"), ImageFormat.Png);
                    Check((Native.GetWindowLong(hud.Handle, -20) & Native.Transparent) != 0 && !hud.TopMost, "Desktop progress is click-through and never topmost", results);
                }
                using (WallpaperPreview wallpaperPreview = new WallpaperPreview(() => { }, 0))
                {
                    _ = wallpaperPreview.Handle;
                    // Exactly two child controls are expected in the preview window.
                    Check(wallpaperPreview.Controls.Count == 2, "Optional wallpaper preview window creates successfully", results);
                }
                // Each render command runs as its own process, as from the command line, and its file
                // must decode at the size that its code draws.
                foreach (object[] render in new[] { new object[] { "--render-icon", ".ico", 48, 48 }, new object[] { "--render-preview", ".png", 1366, 768 },
                    new object[] { "--render-preview-right", ".png", 1366, 768 }, new object[] { "--render-rain-preview", ".png", 1366, 768 },
                    new object[] { "--render-stages", ".png", 1500, 660 }, new object[] { "--render-backgrounds", ".png", 1500, 440 } })
                {
                    // The output name is the flag without its leading dashes plus the extension,
                    // for example render-icon.ico.
                    string file = Path.Combine(Path.GetDirectoryName(report), ((string)render[0]).Substring(2) + render[1]);
                    // Each flag runs the current executable as a separate windowless process and
                    // waits up to 60 seconds.
                    using (Process command = Process.Start(new ProcessStartInfo(Application.ExecutablePath, render[0] + " \"" + file + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                        command.WaitForExit(60000);
                    // If no file appears, decoded stays Size.Empty, so the size check fails
                    // instead of throwing on a missing file.
                    Size decoded = Size.Empty;
                    if (File.Exists(file) && file.EndsWith(".ico")) { using (Icon icon = new Icon(file)) decoded = icon.Size; }
                    else if (File.Exists(file)) { using (Bitmap image = new Bitmap(file)) decoded = image.Size; }
                    Check(decoded == new Size((int)render[2], (int)render[3]), "Render command " + render[0] + " writes its " + render[2] + "x" + render[3] + " image", results);
                }
                // Each Companion gets its own save file in the temp folder and appends its
                // lifecycle, close-control and hotkey results.
                using (Companion lifecycle = new Companion(Path.Combine(dir, "lifecycle.json"))) lifecycle.VerifyLifecycle(results);
                using (Companion closeButton = new Companion(Path.Combine(dir, "close-button.json"))) closeButton.VerifyCloseControl(results);
                using (Companion hotkeys = new Companion(Path.Combine(dir, "hotkeys.json"))) hotkeys.VerifyHotkeys(results);

                results.Add("OVERALL: PASS");
                // Reached only when every earlier Check passed; exit code 0 signals success to
                // whatever launched the test run.
                File.WriteAllLines(report, results); Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                // The full exception text, including its message, names the first failed check in
                // the report.
                results.Add("FAIL: " + ex);
                File.WriteAllLines(report, results); Environment.ExitCode = 1;
            }
            finally
            {
                // Directory.Delete without the recursive flag needs the folder empty, so each file
                // is deleted first.
                foreach (string item in Directory.GetFiles(dir)) File.Delete(item);
                Directory.Delete(dir);
            }
        }
    }
}
