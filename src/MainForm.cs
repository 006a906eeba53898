/*
 * Runs the desktop window and tray icon of a print connector. It builds a header, six tab pages
 * and a sidebar of buttons that selects them, then starts a Worker. The Worker reports back
 * through Notice and Changed, which Ui posts onto the UI thread. All pages edit the shared
 * LocalStore settings in place and call SaveSettings after each change. RefreshShops and
 * RefreshHistory re-read the store to repaint lists and metric numbers. Layout starts from fixed
 * coordinates, and resize handlers then recompute widths. Closing normally only hides the window;
 * quitting or installing an update disposes the worker and the tray icon.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Melsavan.Connector {
    public sealed class MainForm : Form {
        /// <summary>
        /// Shared with the worker. Pages read and write store.Settings directly and persist each
        /// edit with SaveSettings.
        /// </summary>
        private readonly LocalStore store;
        /// <summary>
        /// Created after every page exists, because its Notice and Changed handlers write into the
        /// status line, the log and the history list.
        /// </summary>
        private readonly Worker worker;
        private readonly NotifyIcon tray;
        /// <summary>
        /// Tab headers are hidden, so pages are switched only by code and by the sidebar buttons.
        /// Page indexes follow build order: 1 is stations and 2 is printers.
        /// </summary>
        private readonly TabControl tabs;
        private readonly Color navy = Color.FromArgb(15, 35, 80);
        private readonly Color blue = Color.FromArgb(21, 102, 235);
        private readonly Color lime = Color.FromArgb(181, 250, 34);
        private readonly ListBox shops = new ListBox();
        private readonly ListBox log = new ListBox();
        private readonly ListView history = new ListView();
        private readonly FlowLayoutPanel printers = new FlowLayoutPanel();
        private readonly Label status = new Label();
        private readonly TextBox pairing = new TextBox();
        /// <summary>
        /// Set only on a real exit; while false, FormClosing turns a close into a hide.
        /// </summary>
        private bool quitting;
        private readonly bool startHidden;
        /// <summary>
        /// Null until BuildOverview fills them, which is why the refresh methods check them before
        /// writing.
        /// </summary>
        private Label metricShops, metricPrinters, metricJobs;
        private Label updateStatus;
        /// <summary>
        /// Holds the last release found newer than the running version; it is never cleared, and
        /// the install button reuses it.
        /// </summary>
        private ReleaseInfo availableRelease;
        /// <summary>
        /// The index in this list matches the tab page index, so the selection highlight can pair
        /// each button with its page by position.
        /// </summary>
        private readonly List<Button> navButtons = new List<Button>();
        public MainForm(LocalStore data, bool minimized) {
            store = data;
            // The window starts hidden if either the command-line flag or the stored preference
            // asks for it.
            startHidden = minimized || store.Settings.StartMinimized;
            Text = "QuataTec";
            MinimumSize = new Size(760, 560);
            var screen = Screen.PrimaryScreen.WorkingArea;
            // The window is capped to the working area minus 30 px. For example, a 1280×720 work
            // area gives 1250×690, still no smaller than MinimumSize.
            Size = new Size(Math.Min(1360, screen.Width - 30), Math.Min(890, screen.Height - 30));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(241, 245, 251);
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            var assets = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            var iconPath = System.IO.Path.Combine(assets, "melsavan-connettore.ico");
            // If the icon file is absent, the form keeps its default icon, which the tray icon
            // below also reuses.
            if (System.IO.File.Exists(iconPath)) Icon = new Icon(iconPath);
            var header = new Panel { Dock = DockStyle.Top, Height = 122, BackColor = navy, Padding = new Padding(22) };
            Controls.Add(header);
            var logoPath = System.IO.Path.Combine(assets, "logo-quatatec.png");
            if (System.IO.File.Exists(logoPath)) {
                var logo = new PictureBox { Image = Image.FromFile(logoPath), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(90, 90), Location = new Point(18, 15) };
                header.Controls.Add(logo);
            }
            // Kept near the top (Top 18), because BuildNavigation later colors header labels above
            // 30 px differently from the title.
            header.Controls.Add(new Label { Text = "MELSAVAN3000 · STAMPA CONDIVISA", ForeColor = lime, Font = new Font(Font, FontStyle.Bold), Location = new Point(125, 18), AutoSize = true });
            // The Resize handler in EnableResponsive finds this label by its exact text to scale
            // its font, so changing the text here stops that scaling.
            header.Controls.Add(new Label { Text = "QuataTec", ForeColor = Color.White, Font = new Font("Segoe UI", 23, FontStyle.Bold), Location = new Point(122, 40), AutoSize = true });
            status.Text = "Collega il negozio e scegli le stampanti da condividere.";
            status.ForeColor = Color.FromArgb(176, 218, 255);
            status.Location = new Point(126, 88);
            status.AutoSize = true;
            // The status line is shared: worker notices, pairing, pausing and resizing all write
            // to it.
            header.Controls.Add(status);
            // FormClosing can be cancelled when the connector should keep serving printers.
            var footer = new LinkLabel { Text = "Mario Rossi by Melsavan3000 2026 · www.connettore-vendor.example", Dock = DockStyle.Bottom, Height = 35, TextAlign = ContentAlignment.MiddleCenter, LinkColor = navy };
            // Open shows any launch failure in a warning box instead of throwing.
            footer.LinkClicked += (s, e) => Open("https://www.connettore-vendor.example");
            Controls.Add(footer);
            // A fixed 1×1 item size with flat buttons reduces the tab strip to nothing, leaving
            // the sidebar as the way to change pages.
            tabs = new CleanTabs { Dock = DockStyle.Fill, Appearance = TabAppearance.FlatButtons, ItemSize = new Size(1, 1), SizeMode = TabSizeMode.Fixed };
            Controls.Add(tabs);
            // Docking is laid out from the back of the z-order, so bringing the Fill control to
            // the front lets the header and footer take their edges first.
            tabs.BringToFront();
            // The order is load-bearing. Page indexes come from build order. BuildNavigation needs
            // every page to exist, and EnableResponsive needs the sidebar BuildNavigation creates.
            BuildOverview(); BuildStation(); BuildPrinters(); BuildHistory(); BuildSettings(); BuildAbout(logoPath);
            BuildNavigation(header, footer, logoPath);
            EnableResponsive();

            tray = new NotifyIcon { Icon = Icon, Text = "QuataTec", Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Apri Melsavan", null, (s, e) => ShowWindow());
            menu.Items.Add("Sospendi / riprendi", null, (s, e) => TogglePause());
            // quitting is set before Close, so the closing handler lets this close go through
            // instead of cancelling it.
            menu.Items.Add("Esci", null, (s, e) => { quitting = true; Close(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => ShowWindow();
            worker = new Worker(store, null);
            // Each notice also becomes the status text. The log keeps the newest entry first and
            // drops the oldest past 150, so a 151st message removes the bottom row.
            worker.Notice += message => Ui(() => { status.Text = message; log.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " · " + message); while (log.Items.Count > 150) log.Items.RemoveAt(log.Items.Count-1); });
            // Changed repaints the job list and the printer and job metrics on the UI thread.
            worker.Changed += () => Ui(RefreshHistory);
            // Notices raised before the window handle exists are dropped by Ui, not queued.
            worker.Start();
            // The first paint of the shop list and the history happens before the window is shown.
            RefreshShops(); RefreshHistory();
            // The update check runs after the window is shown or hidden. Passing false suppresses
            // the "up to date" message box, so a silent start stays silent.
            Shown += async (s,e) => { if (startHidden) { Hide(); tray.ShowBalloonTip(3500, "Melsavan è attivo", "Il connettore resta vicino all’orologio Windows.", ToolTipIcon.Info); } else ShowWindow(); await CheckUpdates(false);};
            // Closing is cancelled unless quitting was set by the tray "Esci" item or the
            // installer path, or Windows is logging off or shutting down, so the window only hides
            // and printing keeps running. On a real quit the worker is disposed and the tray icon
            // is hidden before disposal, so no dead icon stays in the notification area.
            FormClosing += (s,e) => { if (!quitting && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; Hide(); tray.ShowBalloonTip(2500, "Melsavan resta attivo", "Le stampanti condivise restano disponibili. Per chiudere usa Esci.", ToolTipIcon.Info); } else { worker.Dispose(); tray.Visible = false; tray.Dispose(); } };
        }
        /// <summary>
        /// Posts the action asynchronously to the UI thread. The exception is swallowed for the
        /// case where the handle is destroyed between the check and BeginInvoke.
        /// </summary>
        private void Ui(Action action) { if (!IsDisposed && IsHandleCreated) try { BeginInvoke(action); } catch (InvalidOperationException) { } }
        /// <summary>
        /// Showing alone would leave a minimized window minimized, so the state is reset before
        /// activating.
        /// </summary>
        private void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        /// <summary>
        /// Pages are appended in call order, which fixes the indexes used by the overview buttons
        /// and the pairing flow.
        /// </summary>
        private TabPage Page(string title) { var page = new TabPage(title) { BackColor = Color.FromArgb(243, 246, 250), Padding = new Padding(24), AutoScroll = true }; tabs.TabPages.Add(page); return page; }
        /// <summary>
        /// Wraps the header, footer and tabs in one Fill panel and adds a left sidebar with a logo,
        /// titles and one button per existing page. It then restyles the header to a light theme.
        /// </summary>
        private void BuildNavigation(Panel header, LinkLabel footer, string logo) {
            var complete = new Panel { Dock = DockStyle.Fill };
            // The three controls are moved into the wrapper in the same order, and tabs are
            // brought to front again so they keep filling the space left between header and
            // footer.
            Controls.Remove(header); Controls.Remove(footer); Controls.Remove(tabs);
            complete.Controls.Add(header); complete.Controls.Add(footer); complete.Controls.Add(tabs);
            tabs.BringToFront(); Controls.Add(complete);
            var side = new Panel { Dock = DockStyle.Left, Width = 235, BackColor = Color.FromArgb(15, 44, 50) };
            Controls.Add(side);
            // The sidebar is added behind the wrapper, so it docks left first and the wrapper
            // fills the rest.
            complete.BringToFront();
            // LayoutSidebar looks this panel up by its Name, so the name must not change.
            var body = new Panel { Name = "NavigationBody", Dock = DockStyle.Fill, AutoScroll = true };
            side.Controls.Add(body);
            if (System.IO.File.Exists(logo)) body.Controls.Add(new PictureBox { Image = Image.FromFile(logo), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(110, 110) });
            // This label and the next are found by Name in LayoutSidebar, which sizes their fonts
            // to fit.
            body.Controls.Add(new Label { Name = "MelsavanBrand", Text = "Melsavan", ForeColor = Color.White, Font = new Font("Segoe UI", 32, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter });
            // UseMnemonic is false, so an ampersand in the text is drawn instead of marking an
            // access key.
            body.Controls.Add(new Label { Name = "ConnectorName", Text = "Connettore\nEtichettatrice", ForeColor = Color.FromArgb(67,224,205), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 14, FontStyle.Bold), UseMnemonic = false });
            for (int index = 0; index < tabs.TabPages.Count; index++) {
                var button = new Button { Text = tabs.TabPages[index].Text, Size = new Size(191, 43), FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = side.BackColor, Cursor = Cursors.Hand };
                button.FlatAppearance.BorderColor = Color.FromArgb(35, 78, 83);
                // The loop variable of a for loop is one shared variable, so a per-iteration copy
                // gives each click handler its own page index.
                int page = index;
                button.Click += (s,e) => tabs.SelectedIndex = page;
                navButtons.Add(button); body.Controls.Add(button);
            }
            // The first Label directly inside the sidebar, which LayoutSidebar relies on to
            // measure the machine-name block.
            side.Controls.Add(new Label { Text = "IL TUO PC, NELLA RETE MELSAVAN\n\n" + Environment.MachineName + "\nVersione " + Brand.Version, ForeColor = Color.FromArgb(126, 201, 205), Dock = DockStyle.Bottom, Height = 105, Padding = new Padding(22, 8, 8, 8), Font = new Font("Segoe UI", 9) });
            // The scrolling body is brought to front, so it fills the height left above the
            // bottom-docked description.
            body.BringToFront();
            // Highlights only the button whose position equals the selected tab index.
            tabs.SelectedIndexChanged += (s,e) => { for (int index = 0; index < navButtons.Count; index++) navButtons[index].BackColor = index == tabs.SelectedIndex ? Color.FromArgb(26, 81, 82) : side.BackColor; };
            // No selection event fires for the initial page, so the first button is highlighted by
            // hand.
            navButtons[0].BackColor = Color.FromArgb(26, 81, 82);
            header.BackColor = Color.FromArgb(243, 246, 250); header.Height = 126;
            // The header picture is hidden because the sidebar now shows the logo. The caption at
            // Top 18 turns green and the title at Top 40 turns navy; status is skipped and styled
            // on the next line.
            foreach (Control c in header.Controls) { if (c is PictureBox) { c.Visible = false; continue; } c.Left = 30; if (c != status) c.ForeColor = c.Top < 30 ? Color.FromArgb(22,139,118) : navy; }
            status.ForeColor = Color.FromArgb(19,128,103); status.Top = 93;
        }
        /// <summary>
        /// Called on every form resize. Below 1050 px of client width, it switches to a compact
        /// sidebar with smaller logo, fonts, margins and buttons.
        /// </summary>
        private void LayoutSidebar(Panel side) {
            bool compact = ClientSize.Width < 1050;
            side.Width = compact ? 180 : 235;
            var body = side.Controls.OfType<Panel>().First(p => p.Name == "NavigationBody");
            var description = side.Controls.OfType<Label>().First();
            int horizontal = compact ? 14 : 18;
            // Text width allowed inside the sidebar: the panel width minus both margins and a
            // scroll bar, so labels still fit when the body scrolls.
            int available = side.ClientSize.Width - horizontal*2 - SystemInformation.VerticalScrollBarWidth;
            // Wraps the description at the sidebar width minus 44 and adds 22 px, so the bottom
            // block grows with long machine names.
            description.Height = TextRenderer.MeasureText(description.Text, description.Font, new Size(side.Width - 44, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height + 22;
            // Applies the new width and description height before the body's children are
            // positioned against them.
            side.PerformLayout();
            body.SuspendLayout();
            try {
                int y = compact ? 16 : 24;
                var logo = body.Controls.OfType<PictureBox>().FirstOrDefault();
                // The logo is centered: in compact mode (180 − 78) / 2 places it at x = 51. The
                // next item starts 12 px below it.
                if (logo != null) { int size = compact ? 78 : 110; logo.SetBounds((side.Width - size)/2, y, size, size); y = logo.Bottom + 12; }
                foreach (string name in new[] { "MelsavanBrand", "ConnectorName" }) {
                    var label = body.Controls.OfType<Label>().First(l => l.Name == name);
                    float size = name == "MelsavanBrand" ? (compact ? 27 : 32) : (compact ? 13 : 14);
                    var flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
                    var font = new Font("Segoe UI", size, FontStyle.Bold);
                    // Shrinks the font in 0.5 pt steps until every line fits the available width,
                    // stopping at 10 pt. Each rejected font is disposed before the next is made.
                    while (size > 10 && label.Text.Split('\n').Any(line => TextRenderer.MeasureText(line, font, Size.Empty, flags).Width > available)) { font.Dispose(); size -= .5f; font = new Font("Segoe UI", size, FontStyle.Bold); }
                    // The label's previous font is disposed only after the new one is assigned,
                    // since the label still uses it until then.
                    var oldFont = label.Font; label.Font = font; oldFont.Dispose();
                    int height = TextRenderer.MeasureText(label.Text, font, Size.Empty, flags).Height + 8;
                    label.AutoSize = false;
                    label.SetBounds(horizontal, y, side.Width - horizontal*2, height);
                    // The brand name is followed by a 6 px gap, and the connector name by 22 px
                    // before the buttons.
                    y = label.Bottom + (name == "MelsavanBrand" ? 6 : 22);
                }
                foreach (var button in navButtons) { button.SetBounds(horizontal, y, side.Width - horizontal*2, compact ? 36 : 43); y = button.Bottom + (compact ? 8 : 11); }
                // Lets the body scroll when the buttons run past the sidebar height.
                body.AutoScrollMinSize = new Size(0, y + 8);
            } finally { body.ResumeLayout(); }
        }
        /// <summary>
        /// Builds the landing page: a banner, three metric cards whose number labels feed the
        /// metric fields, an action card with shortcuts and a notes card, stacked top to bottom.
        /// </summary>
        private void BuildOverview() {
            var page = Page("Panoramica");
            var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            page.Controls.Add(stack);
            var banner = new RoundCard { Size = new Size(970, 97), BackColor = Color.FromArgb(225, 244, 237) };
            banner.Controls.Add(new Label { Text = "Le tue stampanti, disponibili alla tua squadra.", AutoSize = true, Font = new Font("Segoe UI", 17, FontStyle.Bold), ForeColor = Color.FromArgb(0, 115, 93), Location = new Point(24, 20) });
            banner.Controls.Add(new Label { Text = "Collega il negozio. Scegli le stampanti. Ricevi le etichette anche da altre postazioni.", AutoSize = true, Location = new Point(25, 59), ForeColor = Color.FromArgb(48, 117, 126) });
            stack.Controls.Add(banner);
            // Initial size only; Reflow later sets the card widths and this panel's height from
            // the number of columns.
            var metrics = new FlowLayoutPanel { Size = new Size(990, 150), Margin = new Padding(0) };
            metricShops = Metric(metrics, "NEGOZI ABBINATI", "Nessun collegamento necessario su chi invia");
            metricPrinters = Metric(metrics, "STAMPANTI CONDIVISE", "Solo le stampanti scelte su questo PC");
            metricJobs = Metric(metrics, "CONSEGNATE OGGI A WINDOWS", "L’uscita fisica va verificata sulla stampante");
            stack.Controls.Add(metrics);
            var action = new RoundCard { Size = new Size(970, 175) };
            action.Controls.Add(new Label { Text = "Come vuoi usare questa postazione?", AutoSize = true, Font = new Font(Font.FontFamily, 15, FontStyle.Bold), ForeColor = navy, Location = new Point(24, 20) });
            var actions = new FlowLayoutPanel { Location = new Point(20, 53), Size = new Size(925, 65) };
            // Index 1 is the stations page and index 2 the printers page, given the build order in
            // the constructor.
            actions.Controls.Add(Button("Collega un negozio", (s,e) => tabs.SelectedIndex = 1, true));
            actions.Controls.Add(Button("Scegli stampanti", (s,e) => tabs.SelectedIndex = 2));
            actions.Controls.Add(Button("Sospendi / riprendi", (s,e) => TogglePause()));
            action.Controls.Add(actions);
            action.Controls.Add(new Label { Text = "La stampa locale resta disponibile. Le giacenze e la stampante predefinita Windows restano invariate.", AutoSize = true, Location = new Point(25, 130), ForeColor = Color.FromArgb(98, 124, 149) });
            stack.Controls.Add(action);
            var safety = new RoundCard { Size = new Size(970, 160) };
            safety.Controls.Add(new Label { Text = "Stampare insieme, con il controllo delle destinazioni", AutoSize = true, Font = new Font(Font.FontFamily, 15, FontStyle.Bold), ForeColor = navy, Location = new Point(24, 20) });
            safety.Controls.Add(new Label { Text = "• L’amministratore autorizza le postazioni e gli account.\n• Ogni utente sceglie la propria stampante, anche da telefono.\n• I lavori con esito incerto richiedono un controllo prima di ristampare.\n• Il PC deve essere acceso con il connettore attivo.", AutoSize = true, Location = new Point(25, 57), ForeColor = Color.FromArgb(65, 95, 121) });
            stack.Controls.Add(safety);
        }
        /// <summary>
        /// Builds one metric card and returns its number label so refresh methods can update it.
        /// The help label sits at Top 99, which is how Reflow tells it apart from the title and
        /// number.
        /// </summary>
        private Label Metric(FlowLayoutPanel parent, string title, string help) {
            var card = new RoundCard { Size = new Size(312, 133) };
            card.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Color.FromArgb(105,127,150), Location = new Point(20, 18), Font = new Font("Segoe UI", 9) });
            var value = new Label { Text = "0", AutoSize = true, Location = new Point(20, 42), Font = new Font("Segoe UI", 27, FontStyle.Bold), ForeColor = navy };
            card.Controls.Add(value);
            card.Controls.Add(new Label { Text = help, Location = new Point(20, 99), Size = new Size(285, 25), ForeColor = Color.FromArgb(105,127,150), Font = new Font("Segoe UI", 8) });
            parent.Controls.Add(card); return value;
        }
        private void EnableResponsive() {
            // Hooks every FlowLayoutPanel placed directly on a tab page so it reflows on resize,
            // and reflows each one once now.
            foreach (TabPage page in tabs.TabPages) foreach (var flow in page.Controls.OfType<FlowLayoutPanel>()) { flow.SizeChanged += (s,e) => Reflow(flow); Reflow(flow); }
            Resize += (s,e) => {
                // The sidebar is found as the form's left-docked panel.
                var side = Controls.OfType<Panel>().FirstOrDefault(v => v.Dock == DockStyle.Left); if (side != null) LayoutSidebar(side);
                var parent = status.Parent;
                // Widens every header label to the header width minus 60, never below 250 px.
                if (parent != null) foreach (var label in parent.Controls.OfType<Label>()) {
                    label.AutoSize = false; label.Width = Math.Max(250, parent.Width-60);
                    // The title font drops from 23 to 16 pt below 950 px; the replaced font is
                    // disposed.
                    if (label.Text == "QuataTec") { var oldFont = label.Font; label.Font = new Font("Segoe UI", ClientSize.Width < 950 ? 16 : 23, FontStyle.Bold); oldFont.Dispose(); label.Height = 42; }
                    if (label == status) label.Height = 32;
                }
            };
            // Raises Resize once, so the sidebar and header are laid out before the first show.
            OnResize(EventArgs.Empty);
        }
        /// <summary>
        /// Resizes every child of a page flow to the flow's width (at least 290 px) and rearranges
        /// metric cards, round cards and printer cards for that width.
        /// </summary>
        private void Reflow(FlowLayoutPanel flow) {
            int width = Math.Max(290, flow.ClientSize.Width - 24);
            // The overview page is recognized by its tab title, so renaming that page changes
            // which branch runs.
            bool overview = flow.Parent is TabPage && ((TabPage)flow.Parent).Text == "Panoramica";
            foreach (Control c in flow.Controls) {
                c.Width = width;
                // Labels wrap at the flow width instead of growing past it.
                if (c is Label) { var l = (Label)c; l.MaximumSize = new Size(width, 0); l.AutoSize = true; }
                if (c is FlowLayoutPanel) {
                    var metricFlow = (FlowLayoutPanel)c;
                    if (overview) {
                        // Sets the column count, then the card width. At width 700 this gives 2
                        // columns and cards (700 − 36) / 2 = 332 px wide. Three cards then need 2
                        // rows, so the panel is 302 px high.
                        int columns = width >= 840 ? 3 : (width >= 560 ? 2 : 1);
                        foreach (Control card in metricFlow.Controls) {
                            card.Width = (width - 18 * columns) / columns;
                            // Only the help label (below Top 85) is widened and given a fresh 8 pt
                            // font; the replaced font is disposed.
                            foreach (Label label in card.Controls.OfType<Label>()) { if (label.Top > 85) { label.Width = card.Width - 36; label.Height = 36; var oldFont = label.Font; label.Font = new Font("Segoe UI", 8); oldFont.Dispose(); } }
                        }
                        metricFlow.Height = ((metricFlow.Controls.Count + columns - 1) / columns) * 151;
                    } else {
                        // Other nested flows, such as the pairing buttons, size to their content
                        // and wrap.
                        metricFlow.AutoSize = true;
                        metricFlow.WrapContents = true;
                    }
                }
                if (c is RoundCard) {
                    // A round card's children are restacked from Top 20 with 12 px gaps, and the
                    // card's height ends 8 px below the last one.
                    int y = 20;
                    foreach (Control inner in c.Controls) {
                        inner.Top = y;
                        if (inner is Label) { var l=(Label)inner; l.MaximumSize = new Size(width - 50, 0); if (l.AutoSize) l.AutoSize = true; }
                        if (inner is FlowLayoutPanel) { inner.Width = width - 40; var actions = (FlowLayoutPanel)inner; actions.WrapContents = true; actions.AutoSize = true; inner.PerformLayout(); }
                        y = inner.Bottom + 12;
                    }
                    c.Height = y + 8;
                }
                // Printer cards place their four numeric fields on a grid, with each caption 23 px
                // above its field. With 2 columns at width 600, field 2 lands at row 1, column 0:
                // left 14, top 130.
                if (flow == printers && c is Panel) {
                    var card = (Panel)c;
                    var numbers = card.Controls.OfType<NumericUpDown>().ToArray();
                    // The card's only labels are the four field captions, added just before each
                    // field in order, so labels[index] pairs with numbers[index].
                    var labels = card.Controls.OfType<Label>().ToArray();
                    int columns = width >= 720 ? 4 : 2;
                    for (int index = 0; index < numbers.Length; index++) {
                        int column = index % columns, row = index / columns;
                        int left = 14 + column * ((width - 28) / columns);
                        int top = 68 + row * 62;
                        numbers[index].Left = left; numbers[index].Top = top; numbers[index].Width = Math.Min(145, (width - 40) / columns);
                        labels[index].Left = left; labels[index].Top = top - 23;
                    }
                    var paper = card.Controls.OfType<ComboBox>().FirstOrDefault();
                    // The paper list and the fit checkbox move below one grid row (4 columns) or
                    // two grid rows (2 columns).
                    if (paper != null) { paper.Top = columns == 4 ? 113 : 175; paper.Width = width - 28; }
                    // The fit checkbox is picked as the last CheckBox that carries a Tag; the
                    // printer-name checkbox has none.
                    var fit = card.Controls.OfType<CheckBox>().LastOrDefault();
                    if (fit != null && fit.Tag != null) { fit.Top = columns == 4 ? 150 : 213; fit.MaximumSize = new Size(width - 28, 0); fit.AutoSize = true; }
                    card.Height = columns == 4 ? 187 : 251;
                }
            }
        }
        /// <summary>
        /// A top-docked, fixed-height text label.
        /// </summary>
        private Label TextBlock(string text, int height=58) { return new Label { Text=text, Dock=DockStyle.Top, Height=height, ForeColor=navy, Padding=new Padding(0,7,0,3) }; }
        private Button Button(string text, EventHandler action, bool primary=false) {
            // Primary buttons are filled blue with white text; others are white with navy text.
            // All grow with their text but keep at least 130×38.
            var b=new Button { Text=text, AutoSize=true, MinimumSize=new Size(130,38), FlatStyle=FlatStyle.Flat, BackColor=primary?blue:Color.White, ForeColor=primary?Color.White:navy, Margin=new Padding(4,8,8,8), Padding=new Padding(10,3,10,3) };
            b.FlatAppearance.BorderColor=Color.FromArgb(201,218,244); b.Click+=action; return b;
        }
        private void BuildStation() {
            // The stations page: pairing-code entry, action buttons, the list of paired shops, an
            // unlink button and the notice log, stacked top to bottom.
            var p=Page("Postazioni"); var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true}; p.Controls.Add(flow);
            flow.Controls.Add(new Label{Text="Porta le etichette alla stampante giusta",AutoSize=true,Font=new Font(Font.FontFamily,18,FontStyle.Bold),ForeColor=navy});
            flow.Controls.Add(new Label{Text="Nel modulo apri Stampa condivisa, crea una postazione e incolla qui il codice completo.\nIl codice scade dopo 10 minuti. Non occorre aprire porte sul router.",AutoSize=true,Margin=new Padding(0,12,0,16)});
            pairing.Width=850; pairing.Height=72; pairing.Multiline=true; pairing.ScrollBars=ScrollBars.Vertical; flow.Controls.Add(pairing);
            var actions=new FlowLayoutPanel{Width=870,Height=65};
            // The code is decoded and its endpoint validated before the confirmation box, so a
            // malformed code fails without any network call. Pairing runs off the UI thread, and
            // the new connection is added and saved while holding a lock on store.Settings. The
            // finally block re-enables the button even when the user cancels.
            actions.Controls.Add(Button("Abbina postazione",async (s,e)=>{var b=(Button)s;b.Enabled=false;try{var setup=pairing.Text.Trim(); var endpoint=PairEndpoint(setup); if(MessageBox.Show("Vuoi collegare questo PC al negozio:\n"+endpoint.Host+"\n\nCondividerai soltanto le stampanti che selezioni nella scheda Stampanti.","Abbina negozio",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;var connection=await Task.Run(()=>ShopClient.Pair(setup));lock(store.Settings){store.Settings.Shops.Add(connection);store.SaveSettings();}pairing.Clear();RefreshShops();status.Text="Postazione abbinata. Seleziona le stampanti da condividere.";tabs.SelectedIndex=2;}catch(Exception ex){Error(ex);}finally{b.Enabled=true;}},true));
            actions.Controls.Add(Button("Sospendi / riprendi",(s,e)=>TogglePause()));
            flow.Controls.Add(actions);
            // DisplayMember makes each list row show the connection's Name.
            shops.Size=new Size(850,135); shops.DisplayMember="Name"; flow.Controls.Add(shops);
            // Unlinking removes the selected connection object from the settings and saves them.
            // Nothing happens with no selection or without a Yes.
            flow.Controls.Add(Button("Scollega dal PC",(s,e)=>{var selected=shops.SelectedItem as ShopConnection;if(selected==null)return;if(MessageBox.Show("Scollegare "+selected.Name+" da questo PC?\nI lavori già inviati a Windows non vengono annullati. L’amministratore può revocare anche l’abbinamento dal modulo.","Scollega",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;store.Settings.Shops.Remove(selected);store.SaveSettings();RefreshShops();}));
            log.Size=new Size(850,145); flow.Controls.Add(log);
        }
        /// <summary>
        /// Reads a pairing code: a fixed 9-character prefix followed by URL-safe Base64 of a JSON
        /// object whose "url" is checked by ShopClient.ValidateEndpoint. A missing prefix throws
        /// ArgumentException, and bad Base64 or JSON throws from the decoders; callers show either
        /// through Error.
        /// </summary>
        static Uri PairEndpoint(string setup) {
            if(!setup.StartsWith("DGPRINT1."))throw new ArgumentException("Incolla il codice completo DGPRINT1 creato dal modulo.");
            // Switches the URL-safe alphabet back to standard Base64 and pads to a multiple of 4:
            // 10 characters become 12 with two '=', and 8 stay 8.
            string encoded=setup.Substring(9).Replace('-','+').Replace('_','/'); encoded=encoded.PadRight((encoded.Length+3)/4*4,'=');
            var data=Json.Read(Encoding.UTF8.GetString(Convert.FromBase64String(encoded))); return ShopClient.ValidateEndpoint(Json.Text(data,"url",""));
        }
        /// <summary>
        /// Pausing only flips the worker flag and updates the status text.
        /// </summary>
        private void TogglePause() { worker.Paused = !worker.Paused; status.Text = worker.Paused ? "Ricezione sospesa. I lavori restano in coda nel negozio." : "Ricezione attiva. Controllo delle code in corso."; }
        private void RefreshShops() {
            // Rebuilds the list from store.Connections(), so it reflects the store, not earlier
            // list contents.
            shops.Items.Clear(); foreach(var shop in store.Connections())shops.Items.Add(shop);
            if(metricShops!=null)metricShops.Text=store.Connections().Count.ToString();
        }
        /// <summary>
        /// The list is added before the top-docked intro panel, so the panel docks first and the
        /// list fills the space below it. The detect button rebuilds the printer cards.
        /// </summary>
        private void BuildPrinters() { var page=Page("Stampanti");printers.Dock=DockStyle.Fill;printers.FlowDirection=FlowDirection.TopDown;printers.WrapContents=false;printers.AutoScroll=true;page.Controls.Add(printers);var top=new Panel{Dock=DockStyle.Top,Height=100};top.Controls.Add(TextBlock("Condividi soltanto le stampanti da rendere disponibili. Imposta il formato realmente caricato.\nLa stampante predefinita di Windows resta invariata.",52)); var refresh=Button("Rileva stampanti",(s,e)=>RefreshPrinters());refresh.Location=new Point(0,52);top.Controls.Add(refresh);page.Controls.Add(top);RefreshPrinters(); }
        /// <summary>
        /// Rebuilds one card per installed Windows printer. A printer not yet in the settings is
        /// added disabled, keyed by a hash of its name, and saved at the end. Entries for printers
        /// no longer installed are kept.
        /// </summary>
        private void RefreshPrinters() {
            printers.Controls.Clear();
            foreach (string name in PrinterSettings.InstalledPrinters) {
                // Settings are matched to installed printers by exact name.
                var model = store.Settings.Printers.FirstOrDefault(v=>v.Name==name);
                if(model==null){model=new SharedPrinter{Name=name,Key=Json.Hash(name),Enabled=false};store.Settings.Printers.Add(model);} 
                var panel=new Panel{Width=885,Height=155,BackColor=Color.FromArgb(243,247,255),Margin=new Padding(0,4,0,12)};
                var enabled=new CheckBox{Text=name,Checked=model.Enabled,Location=new Point(14,13),AutoSize=true,Font=new Font(Font,FontStyle.Bold)}; panel.Controls.Add(enabled);
                // Label width and height can range from 10 to 1000 mm, and offsets from −20 to 20
                // mm.
                NumericUpDown w=Numeric(model.Width,10,1000,14,68,panel,"Larghezza mm"), h=Numeric(model.Height,10,1000,185,68,panel,"Altezza mm"), ox=Numeric(model.OffsetX,-20,20,355,68,panel,"Offset X mm"), oy=Numeric(model.OffsetY,-20,20,525,68,panel,"Offset Y mm");
                // The first entry means automatic sizing. If reading the driver's paper sizes
                // throws, only that entry is offered. A stored paper name is reselected only if
                // the driver still lists it.
                var papers=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(14,113),Width=650}; papers.Items.Add("Automatico in base alle misure"); try{foreach(PaperSize paper in new PrinterSettings{PrinterName=name}.PaperSizes)papers.Items.Add(paper.PaperName);}catch{} papers.SelectedIndex=0; if(!string.IsNullOrEmpty(model.PaperName)&&papers.Items.Contains(model.PaperName))papers.SelectedItem=model.PaperName; panel.Controls.Add(papers);
                // The fit option saves on its own as soon as it changes.
                var fit = new CheckBox{Text="Adatta all’area stampabile del driver (consigliato per etichette a rotolo)",Checked=model.FitToPrintable,Location=new Point(14,150),AutoSize=true,Tag="fit"}; fit.CheckedChanged+=(s,e)=>{model.FitToPrintable=fit.Checked;store.SaveSettings();}; panel.Controls.Add(fit);
                panel.Height=187;
                // One handler copies every field of the card into the model and saves. Index 0
                // stores an empty paper name, meaning automatic. It is subscribed after the
                // initial values are set, so building a card triggers no saves.
                EventHandler change=(s,e)=>{model.Enabled=enabled.Checked;model.Width=(double)w.Value;model.Height=(double)h.Value;model.OffsetX=(double)ox.Value;model.OffsetY=(double)oy.Value;model.PaperName=papers.SelectedIndex>0?Convert.ToString(papers.SelectedItem):"";store.SaveSettings();}; enabled.CheckedChanged+=change;w.ValueChanged+=change;h.ValueChanged+=change;ox.ValueChanged+=change;oy.ValueChanged+=change;papers.SelectedIndexChanged+=change; printers.Controls.Add(panel);
            }
            store.SaveSettings();
        }
        /// <summary>
        /// Adds a caption 22 px above a two-decimal numeric box. The stored value is clamped into
        /// range first, since Value rejects anything outside Minimum and Maximum; a stored width of
        /// 1500 shows as 1000.
        /// </summary>
        private NumericUpDown Numeric(double value,decimal min,decimal max,int x,int y,Panel p,string label){p.Controls.Add(new Label{Text=label,Location=new Point(x,y-22),AutoSize=true,ForeColor=navy});var n=new NumericUpDown{Location=new Point(x,y),Width=145,Minimum=min,Maximum=max,DecimalPlaces=2,Increment=.1m,Value=Math.Max(min,Math.Min(max,(decimal)value))};p.Controls.Add(n);return n;}
        /// <summary>
        /// Columns come from "title|width" pairs split on ';' and '|'. The note is added after the
        /// Fill list, so it docks at the top first.
        /// </summary>
        private void BuildHistory() { var p=Page("Lavori");p.Controls.Add(history);history.Dock=DockStyle.Fill;history.View=View.Details;history.FullRowSelect=true;history.GridLines=true;foreach(var c in"Data e ora|155;Etichetta|260;Stato|155;Informazioni|440".Split(';')){var x=c.Split('|');history.Columns.Add(x[0],int.Parse(x[1]));}p.Controls.Add(TextBlock("Consegnata a Windows significa accettata dal driver. Controlla la stampante per l’uscita fisica.\nDopo un’interruzione dubbia il connettore non ristampa automaticamente.",65)); }
        /// <summary>
        /// Counts enabled printers and today's submitted jobs, by local date. It then rebuilds the
        /// job rows: uncertain jobs are tinted, and jobs not yet acknowledged to the shop get a
        /// note. BeginUpdate and EndUpdate avoid repainting row by row.
        /// </summary>
        private void RefreshHistory() { if(metricPrinters!=null)metricPrinters.Text=store.Printers().Count.ToString();if(metricJobs!=null)metricJobs.Text=store.History().Count(e=>e.Status=="submitted"&&e.Created.ToLocalTime().Date==DateTime.Today).ToString();history.BeginUpdate();history.Items.Clear();foreach(var entry in store.History()){var item=new ListViewItem(entry.Created.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));item.SubItems.Add(entry.Title);item.SubItems.Add(Status(entry.Status));item.SubItems.Add(entry.Message+(entry.Acked?"":" · Riscontro al negozio in attesa"));if(entry.Status=="uncertain")item.BackColor=Color.FromArgb(255,240,210);history.Items.Add(item);}history.EndUpdate(); }
        /// <summary>
        /// Maps stored job states to display text; any other state shows as preparing.
        /// </summary>
        private static string Status(string status) { switch(status){case "submitted":return "Consegnata a Windows";case "failed":return "Non inviata";case "uncertain":return "Da verificare";case "submitting":return "Invio in corso";}return "Preparazione"; }
        /// <summary>
        /// The settings page: start-hidden preference, start-with-Windows switch, notes, data
        /// folder shortcut and update controls.
        /// </summary>
        private void BuildSettings() { var p=Page("Impostazioni");var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};p.Controls.Add(flow);var minimized=new CheckBox{Text="Apri ridotto vicino all’orologio Windows",AutoSize=true,Checked=store.Settings.StartMinimized};minimized.CheckedChanged+=(s,e)=>{store.Settings.StartMinimized=minimized.Checked;store.SaveSettings();};flow.Controls.Add(minimized);
            // The Run entry counts as enabled only if it equals this exact quoted path plus flag,
            // so an entry written from another path shows unchecked.
            var command="\""+Application.ExecutablePath+"\" --minimized";
            // The key is opened read-only here and disposed after reading. Checked is set before
            // the handler is attached, so loading writes nothing.
            var startup=new CheckBox{Text="Avvia il connettore quando accedo a Windows",AutoSize=true,Margin=new Padding(0,16,0,16)}; RegistryKey run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); try{startup.Checked=run!=null&&Convert.ToString(run.GetValue("QuataTec"))==command;}finally{if(run!=null)run.Dispose();}
            // CreateSubKey opens or creates the key for writing. DeleteValue with false does not
            // throw when the entry is missing.
            startup.CheckedChanged+=(s,e)=>{try{using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){if(startup.Checked)key.SetValue("QuataTec",command);else key.DeleteValue("QuataTec",false);}}catch(Exception ex){Error(ex);}};flow.Controls.Add(startup);
            flow.Controls.Add(new Label{Text="Collegamenti protetti HTTPS in uscita al negozio abbinato.\nCredenziali protette per questo account Windows.\nLascia acceso il PC, con Windows avviato e il connettore aperto.\nIl programma non modifica le giacenze né la stampante predefinita.",AutoSize=true,Margin=new Padding(0,16,0,16)});flow.Controls.Add(Button("Apri cartella dati",(s,e)=>Process.Start("explorer.exe",store.DirectoryPath)));
            // CheckUpdates writes into this label, and its first call comes from Shown, after the
            // label exists.
            updateStatus=new Label{Text="Aggiornamenti · Versione installata "+Brand.Version,AutoSize=true,MaximumSize=new Size(780,0),Margin=new Padding(0,24,0,6)};flow.Controls.Add(updateStatus);
            flow.Controls.Add(Button("Verifica aggiornamenti",async (s,e)=>await CheckUpdates(true)));
            // Installing pauses the worker and polls Busy every 250 ms until running jobs finish.
            // Only then is the installer started, and once it has started the worker is disposed.
            // quitting is set before Close so the close is not turned into a hide. If anything
            // throws, the button is enabled again and reception resumes.
            flow.Controls.Add(Button("Installa aggiornamento",async (s,e)=>{var button=(Button)s;if(availableRelease==null){await CheckUpdates(true);if(availableRelease==null)return;}var release=availableRelease;if(MessageBox.Show("Installare la versione "+release.Version+"?\n\n"+release.Notes+"\n\nAbbinamenti e preferenze saranno conservati.","Aggiornamento Melsavan",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return;button.Enabled=false;try{string installer=await Task.Run(()=>Updates.Download(release,percent=>Ui(()=>updateStatus.Text="Scaricamento aggiornamento: "+percent+"%")));worker.Paused=true;updateStatus.Text="Attendo la fine delle operazioni di stampa in corso…";while(worker.Busy)await Task.Delay(250);var info=new ProcessStartInfo(installer,"--update");info.UseShellExecute=true;Process.Start(info);worker.Dispose();quitting=true;Close();}catch(Exception ex){Error(ex);button.Enabled=true;worker.Paused=false;}},true));
        }
        /// <summary>
        /// Versions are compared as System.Version, so "1.10.0" ranks above "1.9.2", unlike string
        /// order. Any failure, including an unparsable version string, leaves a fallback message.
        /// Only a manual check shows the "up to date" box.
        /// </summary>
        private async Task CheckUpdates(bool manual){try{var release=await Task.Run(()=>Updates.Check());if(new Version(release.Version)>new Version(Brand.Version)){availableRelease=release;updateStatus.Text="Disponibile la versione "+release.Version+". "+release.Notes;tray.ShowBalloonTip(5000,"Aggiornamento Melsavan disponibile","Versione "+release.Version+". Apri Impostazioni per installarla.",ToolTipIcon.Info);}else{updateStatus.Text="Il programma è aggiornato · "+Brand.Version;if(manual)MessageBox.Show(updateStatus.Text,"Melsavan");}}catch(Exception){updateStatus.Text="Verifica aggiornamenti non disponibile. Puoi riprovare oppure consultare www.connettore-vendor.example.";}}
        /// <summary>
        /// Builds the about page with an optional logo, version, description and link labels. Each
        /// foreach iteration gets its own link variable, so every label opens its own target.
        /// </summary>
        private void BuildAbout(string logo) { var p=Page("Informazioni");var flow=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};p.Controls.Add(flow);if(System.IO.File.Exists(logo))flow.Controls.Add(new PictureBox{Image=Image.FromFile(logo),SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(180,180)});flow.Controls.Add(new Label{Text="QuataTec "+Brand.Version,AutoSize=true,Font=new Font(Font.FontFamily,19,FontStyle.Bold),ForeColor=navy});flow.Controls.Add(new Label{Text="Progettato e realizzato da Mario Rossi\nMelsavan3000 · Soluzioni per commercio e magazzino\n\nCollega le postazioni a Melsavan Etichette Barcode e Magazzino Elettronico.\nGli account autorizzati possono inviare le etichette anche da smartphone o altri PC.\n\n© 2026 Mario Rossi by Melsavan3000 — www.connettore-vendor.example",AutoSize=true,Margin=new Padding(0,16,0,16)});foreach(var link in new[]{new[]{"www.connettore-vendor.example","https://www.connettore-vendor.example"},new[]{"supporto@connettore-vendor.example","mailto:supporto@connettore-vendor.example"},new[]{"PEC: pec@connettore-vendor.example","mailto:pec@connettore-vendor.example"}}){var l=new LinkLabel{Text=link[0],AutoSize=true,Margin=new Padding(0,6,0,6)};l.LinkClicked+=(s,e)=>Open(link[1]);flow.Controls.Add(l);} }
        /// <summary>
        /// Shell execution lets the system's default handler open web and mail links; failures go
        /// to Error.
        /// </summary>
        private static void Open(string uri) { try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute=true }); } catch(Exception e) { Error(e); } }
        /// <summary>
        /// Shows only the exception's message in a warning box.
        /// </summary>
        private static void Error(Exception ex) { MessageBox.Show(ex.Message,"Melsavan · Controlla l’operazione",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
    }
}
