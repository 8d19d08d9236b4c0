/*
 * Builds the settings window for the desktop cacao tree: a header with a status label, a strip of
 * five navigation buttons that switch between five stacked, scrolling sections, and a bottom bar
 * of links and action buttons. Each control is seeded from the TreeState passed to the
 * constructor, and each edit writes straight back to that state and then calls the changed
 * callback. The wallpaper and stage-info buttons are enabled only when their optional callbacks
 * are supplied. Window messages reach WndProc, which turns them into calls to the Reopen and
 * QuitRequested delegates; these must be assigned after construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenvoNex.MyCocoaTree
{
    public sealed class ControlsPanel : Form
    {
        /// <summary>
        /// Public so code holding the form can rewrite the header text, the weather label and the
        /// progress bar after the form is built.
        /// </summary>
        public Label Status;
        public Label WeatherStatus;
        public CocoaProgress GrowthBar;
        /// <summary>
        /// Index-paired with navigation: entry i of each array belongs to the same tab, and both
        /// are filled in the constructor's label loop.
        /// </summary>
        private readonly FlowLayoutPanel[] sections = new FlowLayoutPanel[5];
        private readonly Button[] navigation = new Button[5];
        /// <summary>
        /// Left null by the constructor. WndProc checks both delegates for null, so a message that
        /// arrives before they are assigned is ignored.
        /// </summary>
        public Action Reopen;
        public Action QuitRequested;

        /// <summary>
        /// Expects index 0 to 4. The loop shows only the matching section and paints its button
        /// gold. Any other index hides every section and then throws at the final lookup.
        /// </summary>
        public void ShowSection(int index)
        {
            for (int i = 0; i < sections.Length; i++)
            {
                sections[i].Visible = i == index;
                navigation[i].BackColor = i == index ? CocoaTheme.Gold : CocoaTheme.Input;
                navigation[i].ForeColor = i == index ? CocoaTheme.Background : CocoaTheme.Cream;
            }
            // All sections fill the same parent, so the visible one is also raised to the top of
            // the stacking order.
            sections[index].BringToFront();
        }

        public ControlsPanel(TreeState s, Action changed, Action quit, Action<string> wallpaperAction = null, Action<int> learnStage = null)
        {
            Text = "RenvoNex · My Cocoa Tree v0.10";
            // The height is the primary screen's working height minus 65, capped at 820. On a
            // 1040-pixel work area that is 820; on 700 it is 635.
            ClientSize = new Size(560, Math.Min(820, Screen.PrimaryScreen.WorkingArea.Height - 65));
            MinimumSize = new Size(576, 570); MaximizeBox = false;
            BackColor = CocoaTheme.Background; ForeColor = CocoaTheme.Cream; Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = CocoaTheme.Background };
            var navigationStrip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(22, 8, 0, 0), BackColor = CocoaTheme.Background };
            var labels = new[] { "Growth", "Placement", "Backgrounds", "Weather", "Effects" };
            for (int i = 0; i < labels.Length; i++)
            {
                // The for loop shares one variable i across iterations. Copying it gives each
                // click handler its own index, so every button does not open the last section.
                int section = i;
                sections[i] = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                    WrapContents = false, AutoScroll = true, Padding = new Padding(22, 12, 22, 12), BackColor = CocoaTheme.Background };
                content.Controls.Add(sections[i]);
                var nav = new Button { Text = labels[i], Width = 98, Height = 34, Margin = new Padding(0, 0, 5, 0),
                    AccessibleName = labels[i] + " settings" };
                CocoaTheme.Style(nav);
                nav.Click += delegate { ShowSection(section); };
                navigation[i] = nav;
                navigationStrip.Controls.Add(nav);
            }

            var header = new CocoaHeader { Dock = DockStyle.Top, Height = 148 };
            header.Controls.Add(new Label { Text = "RENVONEX  /  DESKTOP COMPANION", Location = new Point(24, 19),
                Size = new Size(500, 20), BackColor = Color.Transparent, ForeColor = CocoaTheme.Gold,
                Font = new Font("Segoe UI", 9, FontStyle.Bold) });
            header.Controls.Add(new Label { Text = "My Cocoa Tree", Location = new Point(22, 42), Size = new Size(505, 47),
                BackColor = Color.Transparent, ForeColor = CocoaTheme.Cream, Font = new Font("Georgia", 25, FontStyle.Bold) });
            Status = new Label { Location = new Point(24, 94), Size = new Size(505, 50), Font = new Font("Segoe UI", 9),
                ForeColor = CocoaTheme.Cream, BackColor = Color.Transparent };
            header.Controls.Add(Status);

            var flow = sections[0];
            // flow is captured by reference, so each later reassignment of flow sends the
            // following add calls into the next section. add also forces a 490 width and 6-pixel
            // bottom margin and applies the theme.
            Action<Control> add = delegate(Control c) { c.Width = 490; c.Margin = new Padding(0, 0, 0, 6); CocoaTheme.Style(c); flow.Controls.Add(c); };
            add(CocoaTheme.Heading("Grow at your own pace", "Choose a starting point and watch your cacao story unfold."));
            // Growth is a 0 to 1 fraction scaled to an int percent, truncated. For example, 0.375
            // gives a bar value of 37, while the spinner below shows 37.5.
            GrowthBar = new CocoaProgress { Height = 10, Minimum = 0, Maximum = 100, Value = (int)(s.Growth * 100) };
            add(GrowthBar);
            add(new Label { Text = "Growth speed · time from 0% to full growth", Height = 22 });
            var speed = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            speed.Items.AddRange(new object[] { "Slow · 12 days", "Normal · 3 days", "Fast · 6 hours", "Demo · 36 minutes" });
            // Rates multiply the Normal speed, which takes 3 days: 3 days / 0.25 = 12 days, / 12 =
            // 6 hours, / 120 = 36 minutes. A stored rate that matches none of them within 0.001
            // shows as Normal but is not rewritten until the user picks one.
            var rates = new[] { .25, 1, 12, 120 }; int selected = 1;
            for (int i = 0; i < rates.Length; i++) if (Math.Abs(rates[i] - s.GrowthRate) < .001) selected = i;
            speed.SelectedIndex = selected;
            speed.SelectedIndexChanged += delegate { s.GrowthRate = rates[speed.SelectedIndex]; changed(); };
            add(speed);
            var start = new FlowLayoutPanel { Height = 34 };
            start.Controls.Add(new Label { Text = "Start at %", Width = 85 });
            var startPercent = new NumericUpDown { Minimum = 0, Maximum = 100, Value = (decimal)(s.Growth * 100),
                DecimalPlaces = 1, Width = 85 };
            start.Controls.Add(startPercent);
            var apply = new Button { Text = "Set starting point", Width = 190, Height = 32 };
            // SetStartingGrowth receives a percent from 0 to 100, not the 0 to 1 fraction the bar
            // reads.
            apply.Click += delegate { s.SetStartingGrowth((double)startPercent.Value); changed(); };
            start.Controls.Add(apply);
            add(start);
            AddCheck(add, "Grow while the app is closed", s.OfflineGrowth, delegate(bool value) { s.OfflineGrowth = value; changed(); });
            AddCheck(add, "Show progress on desktop · top right", s.ShowProgress, delegate(bool value) { s.ShowProgress = value; changed(); });
            AddCheck(add, "Show current-stage info icon by the plant", s.ShowStageInfo, delegate(bool value) { s.ShowStageInfo = value; changed(); });
            var learn = new FlowLayoutPanel { Height = 80 };
            for (int i = 0; i < 6; i++)
            {
                int stage = i;
                // Art.StageNames must have at least six entries. Without a learnStage callback the
                // buttons stay disabled, and the click handler still checks for null.
                var button = new Button { Text = "ⓘ " + Art.StageNames[i], Width = 155, Height = 34, Enabled = learnStage != null };
                button.Click += delegate { if (learnStage != null) learnStage(stage); };
                learn.Controls.Add(button);
            }
            add(learn);
            // Set after add, because add overwrites the margin with a 6-pixel gap.
            learn.Margin = new Padding(0);

            flow = sections[1];
            add(CocoaTheme.Heading("Find your tree's home", "Your tree stays on the desktop, behind open windows."));
            add(new Label { Text = "Background only · grows from the screen edge", Height = 24 });
            var monitors = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 28 };
            foreach (var screen in Screen.AllScreens) monitors.Items.Add(screen.DeviceName);
            // IndexOf gives -1 when the saved device name is no longer present. The selection then
            // falls back to the first screen, and the state changes only when the user picks one.
            int monitorIndex = monitors.Items.IndexOf(s.Monitor);
            monitors.SelectedIndex = monitorIndex < 0 ? 0 : monitorIndex;
            monitors.SelectedIndexChanged += delegate { s.Monitor = (string)monitors.SelectedItem; changed(); };
            add(monitors);
            var edge = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 28 };
            edge.Items.AddRange(new object[] { "Bottom left", "Bottom right" });
            edge.SelectedIndex = s.Right ? 1 : 0;
            edge.SelectedIndexChanged += delegate { s.Right = edge.SelectedIndex == 1; changed(); };
            add(edge);
            var level = new FlowLayoutPanel { Height = 32 };
            level.Controls.Add(new Label { Text = "Size %", Width = 60 });
            // Minimum and Maximum are set before Value in the initializer, so the stored Size must
            // already lie in 55 to 110. A Value outside the range makes NumericUpDown throw. The
            // same holds for the gap, leaf and rain spinners below.
            var size = new NumericUpDown { Minimum = 55, Maximum = 110, Value = s.Size, Width = 75 };
            size.ValueChanged += delegate { s.Size = (int)size.Value; changed(); };
            level.Controls.Add(size);
            level.Controls.Add(new Label { Text = "Edge gap px", Width = 90, Margin = new Padding(24, 3, 0, 0) });
            var inset = new NumericUpDown { Minimum = 0, Maximum = 80, Value = s.Inset, Width = 75 };
            inset.ValueChanged += delegate { s.Inset = (int)inset.Value; changed(); };
            level.Controls.Add(inset);
            add(level);

            flow = sections[2];
            add(CocoaTheme.Heading("A world of cacao", "Choose a background to complement your desktop tree."));
            add(new Label { Text = "Optional wallpaper · Apply changes all monitors", Height = 24 });
            // BackgroundChoice must be a valid index into WallpaperAsset.Names.
            var selectedBackground = new Label { Text = "Selected: " + WallpaperAsset.Names[s.BackgroundChoice], Height = 24 };
            add(selectedBackground);
            var backgroundRow = new FlowLayoutPanel { Height = 182, AutoScroll = true, WrapContents = true };
            var cards = new BackgroundCard[WallpaperAsset.Names.Length];
            for (int i = 0; i < cards.Length; i++)
            {
                int choice = i;
                var card = new BackgroundCard(i) { Selected = i == s.BackgroundChoice };
                cards[i] = card;
                // A click stores the choice, updates the label, and repaints every card so that
                // only the card whose Choice matches is drawn as selected.
                card.Click += delegate
                {
                    s.BackgroundChoice = choice;
                    selectedBackground.Text = "Selected: " + WallpaperAsset.Names[choice];
                    foreach (var item in cards) { item.Selected = item.Choice == choice; item.Invalidate(); }
                    changed();
                };
                backgroundRow.Controls.Add(card);
            }
            add(backgroundRow);
            var wallpaperButtons = new FlowLayoutPanel { Height = 38 };
            foreach (string action in new[] { "Preview", "Apply", "Restore previous" })
            {
                string chosen = action;
                // The button's text itself is what is passed to wallpaperAction, so the callback
                // must recognise these three exact strings.
                var button = new Button { Text = action, Width = action == "Restore previous" ? 170 : 147, Height = 32, Enabled = wallpaperAction != null };
                button.Click += delegate { if (wallpaperAction != null) wallpaperAction(chosen); };
                wallpaperButtons.Controls.Add(button);
            }
            add(wallpaperButtons);
            add(new Label { Text = "Preview first, then Apply. Restore previous brings back your saved wallpaper.", Height = 48 });

            flow = sections[3];
            add(CocoaTheme.Heading("A little tropical atmosphere", "Simulated weather · an atmosphere, not a forecast."));
            WeatherStatus = new Label { Text = "SIMULATED · " + WeatherSimulation.Names[s.Weather], Height = 28 };
            add(WeatherStatus);
            add(new ChoiceStrip(WeatherSimulation.Names, s.Weather, delegate(int mode) { s.Weather = mode; changed(); }));
            add(new Label { Text = "Variable weather · typical time between changes", Height = 24 });
            var periods = new[] { 600, 180, 45 };
            // Only 600 and 45 are recognised. Any other stored period, 180 included, shows as
            // Normal, and the state is written only when a strip choice is made.
            int periodChoice = s.WeatherPeriod == 600 ? 0 : s.WeatherPeriod == 45 ? 2 : 1;
            add(new ChoiceStrip(new[] { "Slow · 10 minutes", "Normal · 3 minutes", "Quick · 45 seconds" }, periodChoice,
                delegate(int index) { s.WeatherPeriod = periods[index]; changed(); }));
            add(new Label { Text = "Storm includes rolling clouds and occasional lightning. Fog drifts in visible layers; downpour adds dense, fast rain. Pause freezes all weather. Reduced motion hides it.", Height = 64 });

            flow = sections[4];
            add(CocoaTheme.Heading("Make yourself comfortable", "Small drops and drifting leaves, behind your open windows."));
            AddCheck(add, "Subtle falling leaves across the desktop", s.Leaves, delegate(bool value) { s.Leaves = value; changed(); });
            var leafOpacity = new FlowLayoutPanel { Height = 32 };
            leafOpacity.Controls.Add(new Label { Text = "Leaf visibility %", Width = 150 });
            var opacity = new NumericUpDown { Minimum = 30, Maximum = 90, Value = s.LeafOpacity, Width = 85 };
            opacity.ValueChanged += delegate { s.LeafOpacity = (int)opacity.Value; changed(); };
            leafOpacity.Controls.Add(opacity);
            add(leafOpacity);
            AddCheck(add, "Show simulated rain", s.Rain, delegate(bool value) { s.Rain = value; changed(); });
            var rainVisibility = new FlowLayoutPanel { Height = 32 };
            rainVisibility.Controls.Add(new Label { Text = "Rain visibility %", Width = 150 });
            var rainOpacity = new NumericUpDown { Minimum = 30, Maximum = 100, Value = s.RainOpacity, Width = 85 };
            rainOpacity.ValueChanged += delegate { s.RainOpacity = (int)rainOpacity.Value; changed(); };
            rainVisibility.Controls.Add(rainOpacity);
            add(rainVisibility);
            AddCheck(add, "Reduced motion / hide weather and falling effects", s.ReducedMotion,
                delegate(bool value) { s.ReducedMotion = value; changed(); });
            AddCheck(add, "Clickable educational pods", s.ClickablePods,
                delegate(bool value) { s.ClickablePods = value; changed(); });

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 96,
                Padding = new Padding(22, 6, 0, 0), BackColor = CocoaTheme.Background };
            var versionLink = new LinkLabel { Text = "v0.10 · Downloads & updates", Width = 240, Height = 24,
                LinkColor = CocoaTheme.Gold, ActiveLinkColor = CocoaTheme.Cream, VisitedLinkColor = CocoaTheme.Gold,
                BackColor = CocoaTheme.Background };
            versionLink.LinkClicked += delegate { Updates.Open(); };
            buttons.Controls.Add(versionLink);
            var learnLink = new LinkLabel { Text = "Explore RenvoNex Learning →", Width = 240, Height = 24,
                LinkColor = CocoaTheme.Gold, VisitedLinkColor = CocoaTheme.Gold, ActiveLinkColor = CocoaTheme.Cream };
            learnLink.LinkClicked += delegate { Updates.OpenLearning(); };
            buttons.Controls.Add(learnLink);
            var pause = new Button { Text = s.Paused ? "Resume" : "Pause", Width = 155, Height = 36,
                AccessibleName = "Pause or resume growth and effects" };
            // The same click flips the state and the caption, so the text always names the action
            // the next click will take.
            pause.Click += delegate { s.Paused = !s.Paused; pause.Text = s.Paused ? "Resume" : "Pause"; changed(); };
            CocoaTheme.Style(pause);
            buttons.Controls.Add(pause);
            var hide = new Button { Text = "Hide controls", Width = 155, Height = 36 };
            // Hides the window without closing it, so the form and its state stay alive for a
            // later Reopen.
            hide.Click += delegate { Hide(); };
            CocoaTheme.Style(hide);
            buttons.Controls.Add(hide);
            var exit = new Button { Text = "Quit & save", Width = 155, Height = 36 };
            exit.Click += delegate { quit(); };
            CocoaTheme.Style(exit);
            buttons.Controls.Add(exit);
            buttons.Controls.Add(new Label { Text = "Ctrl+Alt+C opens controls  ·  Ctrl+Alt+Q quits",
                Width = 490, Height = 18, Font = new Font("Segoe UI", 8), ForeColor = CocoaTheme.Gold });
            // WinForms docks controls in reverse order of addition. Buttons claims the bottom
            // first, the header then takes the top, the navigation strip sits below it, and
            // content, added first, fills what remains.
            Controls.Add(content);
            Controls.Add(navigationStrip);
            Controls.Add(header);
            Controls.Add(buttons);
            // Sections start hidden, so one must be shown explicitly before the form appears.
            ShowSection(0);
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // A user close, such as the title-bar button, is cancelled and routed to quit
                // instead, so it follows the same save path as the Quit button. Other close
                // reasons go through unchanged.
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; quit(); }
            };
        }

        /// <summary>
        /// Wraps a checkbox whose toggle passes the new checked value to change, then places it
        /// through the same add delegate so it gets the section's width and style.
        /// </summary>
        private static void AddCheck(Action<Control> add, string text, bool value, Action<bool> change)
        {
            var box = new CheckBox { Text = text, Checked = value, Height = 23 };
            box.CheckedChanged += delegate { change(box.Checked); };
            add(box);
        }

        /// <summary>
        /// Messages equal to Program.ShowMessage or Program.QuitMessage invoke the matching
        /// delegate. Every message, handled or not, is still passed to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Program.ShowMessage && Reopen != null) Reopen();
            if (m.Msg == Program.QuitMessage && QuitRequested != null) QuitRequested();
            // 0x0312 is the Win32 WM_HOTKEY message, whose WParam carries the id the hotkey was
            // registered with. Id 101 asks to quit and 102 reopens the window; other ids only
            // reach the base handler.
            if (m.Msg == 0x0312)
            {
                int id = m.WParam.ToInt32();
                if (id == 101 && QuitRequested != null) QuitRequested();
                if (id == 102 && Reopen != null) Reopen();
            }
            base.WndProc(ref m);
        }
    }
}
