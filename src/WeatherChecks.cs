/*
 * Exercises the weather renderer with pass/fail checks and then writes preview images and timings
 * to disk. Run builds simulations for three profiles and uses their drop counts and lightning
 * curves. It then samples pixels of rendered snapshots for fog, cloud drift and lightning. Each
 * outcome goes through Tests.Check with a message and the shared results list. Preview times the
 * atmosphere and rain passes, then composites four weather kinds over the wallpaper art into
 * separate files and a labelled 2×2 grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RenvoNex.MyCocoaTree
{
    internal static class WeatherChecks
    {
        /// <summary>
        /// The directory is used only by Preview, which Run calls last, so the pixel checks finish
        /// before any files are written.
        /// </summary>
        internal static void Run(List<string> results, string directory)
        {
            WeatherSimulation rain = new WeatherSimulation(1);
            rain.Configure(2, 180);
            WeatherSimulation downpour = new WeatherSimulation(1);
            downpour.Configure(3, 180);
            WeatherSimulation storm = new WeatherSimulation(1);
            storm.Configure(6, 180);
            // Both counts use the same 1366×768 area, so only the profile can change the result.
            int rainDrops = WeatherLayer.DropCount(new Size(1366, 768), rain.Profile);
            int downpourDrops = WeatherLayer.DropCount(new Size(1366, 768), downpour.Profile);
            Tests.Check(downpourDrops >= rainDrops * 3,
                "Downpour has at least three times the heavy-rain drop count (" + downpourDrops +
                " vs " + rainDrops + ")", results);
            // Storm strength at 4.325 must exceed 0.90 and fall back to exactly zero by 5.0, while
            // rain gives zero at that same moment.
            Tests.Check(WeatherLayer.LightningStrength(storm.Profile, 4.325) > 0.90 &&
                WeatherLayer.LightningStrength(storm.Profile, 5.0) == 0 &&
                WeatherLayer.LightningStrength(rain.Profile, 4.325) == 0,
                "Lightning occurs in Storm and fades; ordinary rain has no lightning", results);
            // Counts rising edges rather than bright samples: a flash that lasts several steps of
            // 0.1 counts once, so 4 to 7 strikes over 0 to 119.9 rejects both constant flicker and
            // a single long glow.
            int strikes = 0;
            bool inside = false;
            for (int tenth = 0; tenth < 1200; tenth++)
            {
                bool strike = WeatherLayer.LightningStrength(storm.Profile, tenth * 0.1) > 0.01;
                if (strike && !inside) strikes++;
                inside = strike;
            }
            Tests.Check(strikes >= 4 && strikes <= 7,
                "Storm flashes are occasional, not rapid or continuous", results);
            // The same kinds are rendered at time 0 and time 12, so any differing pixel comes from
            // motion over time.
            using (Bitmap snapshotStart = WeatherLayer.Snapshot(320, 180, 5, 0, 75))
            using (Bitmap snapshotLater = WeatherLayer.Snapshot(320, 180, 5, 12, 75))
            using (Bitmap stormStart = WeatherLayer.Snapshot(320, 180, 6, 0, 75))
            using (Bitmap stormLater = WeatherLayer.Snapshot(320, 180, 6, 12, 75))
            {
                // 57600 is 320×180, every pixel; 14400 is 320×45, the top quarter of rows.
                int changed = 0, baseChanged = 0, maximumAlpha = 0;
                double meanAlpha = 0, topAlpha = 0;
                for (int y = 0; y < 180; y++)
                for (int x = 0; x < 320; x++)
                {
                    Color c = snapshotStart.GetPixel(x, y);
                    meanAlpha += c.A;
                    maximumAlpha = Math.Max(maximumAlpha, c.A);
                    if (c != snapshotLater.GetPixel(x, y)) changed++;
                    if (stormStart.GetPixel(x, y) != stormLater.GetPixel(x, y)) baseChanged++;
                    // The top-quarter alpha is read from the storm frame at time 0, not from the
                    // fog frame.
                    if (y < 45) topAlpha += stormStart.GetPixel(x, y).A;
                }
                // Fog must average more than 40 alpha yet never reach 190 on any pixel, so the
                // scenery still shows through everywhere.
                Tests.Check(meanAlpha / 57600.0 > 40 && maximumAlpha < 190,
                    "Fog is visibly translucent and keeps scenery visible", results);
                // At least 30% of pixels, more than 17280, must change between the two times for
                // both fog and storm.
                Tests.Check(changed > 57600 * 0.30 && baseChanged > 57600 * 0.30,
                    "Fog and cloud fields visibly drift over time", results);
                Tests.Check(topAlpha / 14400.0 > 120, "Storm creates a substantial cloud bank across the sky", results);
            }
            // 4.325 is the moment the earlier check requires to be above 0.90 lightning strength,
            // so a bolt should be drawn in this frame.
            using (Bitmap flash = WeatherLayer.Snapshot(640, 360, 6, 4.325, 75))
            {
                int bright = 0;
                for (int y = 0; y < 360; y++) for (int x = 0; x < 640; x++)
                {
                    Color c = flash.GetPixel(x, y);
                    // Only bright, bluish-white, mostly opaque pixels count, and more than 15 are
                    // needed.
                    if (c.R > 210 && c.B > 220 && c.A > 170) bright++;
                }
                Tests.Check(bright > 15, "Rendered storm contains a visible branching lightning bolt", results);
            }
            Preview(directory);
        }

        internal static void Preview(string directory)
        {
            Directory.CreateDirectory(directory);
            WeatherSimulation weather = new WeatherSimulation(42);
            weather.Configure(6, 180);
            using (Bitmap art = new Bitmap(1366, 768))
            using (Graphics artGraphics = Graphics.FromImage(art))
            {
                // One buffer of 4 bytes per pixel is reused for all twelve atmosphere frames.
                byte[] atmosphere = new byte[1366 * 768 * 4];
                var timer = System.Diagnostics.Stopwatch.StartNew();
                for (int frame = 0; frame < 12; frame++)
                    WeatherLayer.BuildAtmosphere(art.Size, weather.Profile, frame * 0.25, atmosphere);
                // Each timing is the mean over 12 frames; the stopwatch is restarted so the rain
                // figure leaves out the atmosphere time.
                double fogMilliseconds = timer.Elapsed.TotalMilliseconds / 12.0;
                timer.Restart();
                for (int frame = 0; frame < 12; frame++)
                    WeatherLayer.RenderRain(artGraphics, art.Size, weather.Profile, frame * 0.08, true, 75);
                File.WriteAllText(Path.Combine(directory, "weather-timings.txt"),
                    "Atmosphere: " + fogMilliseconds.ToString("0.00") +
                    " ms; rain: " + (timer.Elapsed.TotalMilliseconds / 12.0).ToString("0.00") + " ms");
            }
            int[] sample = { 2, 3, 5, 6 };
            using (Bitmap comparison = new Bitmap(1366, 820))
            using (Graphics graphics = Graphics.FromImage(comparison))
            using (Font label = new Font("Segoe UI", 15, FontStyle.Bold))
            {
                graphics.Clear(Color.FromArgb(37, 24, 18));
                // The art is loaded again for each sample, so every composite starts from the
                // untouched wallpaper.
                for (int n = 0; n < sample.Length; n++)
                using (Bitmap art = WallpaperAsset.Load(0))
                using (Bitmap combined = new Bitmap(1366, 768))
                using (Graphics combinedGraphics = Graphics.FromImage(combined))
                using (Bitmap overlay = WeatherLayer.Snapshot(1366, 768, sample[n], 4.325, 75))
                {
                    combinedGraphics.DrawImage(art, new Rectangle(0, 0, 1366, 768));
                    combinedGraphics.DrawImageUnscaled(overlay, 0, 0);
                    combined.Save(Path.Combine(directory, "weather-scene-" + sample[n] + ".png"), ImageFormat.Png);
                    // Places the tiles two per row: n=3 gives x=683, y=410. The 384-pixel tile
                    // leaves a 26-pixel band below it for the label, and 2×410 fills the 820-pixel
                    // height.
                    int x = n % 2 * 683, y = n / 2 * 410;
                    graphics.DrawImage(combined, new Rectangle(x, y, 683, 384));
                    graphics.DrawString(WeatherSimulation.Names[sample[n]], label, Brushes.Wheat, x + 12, y + 383);
                }
                comparison.Save(Path.Combine(directory, "weather-comparison.png"), ImageFormat.Png);
            }
        }
    }
}
