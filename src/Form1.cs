/*
 * A borderless WinForms launcher window lets the user pick one of two game clients ("860" or
 * "otc"), brings that client's files in line with a server manifest on a background worker, and
 * then starts the client's executable. Clicking a card calls SelectCard, which records
 * selectedClient, repaints both cards, and either warns that the client is already running or
 * calls StartUpdateProcess. The worker downloads version.json and parses it with ParseVersionJson.
 * For each entry it compares the local file's size and SHA-256, re-downloading with retries, and
 * reports progress strings to the status label and bar. Any failure is written to
 * launcher_error.txt, which RunWorkerCompleted reads to choose the final status and BtnPlay_Click
 * deletes before launching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace WelriRia
{
    public class Form1 : Form
    {
        /// <summary>
        /// Read once, when the type is first used, from the LAUNCHER_BASE_URL environment variable,
        /// with a fixed fallback. Every manifest and file URL is built by appending
        /// "updater/&lt;client&gt;/..." directly, so the value needs a trailing slash or the host
        /// and path run together.
        /// </summary>
        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("LAUNCHER_BASE_URL") ?? "https://game-portal.example/";
        /// <summary>
        /// These links are opened by OnMouseClick from fixed hit rectangles, not by the drawn
        /// social buttons themselves.
        /// </summary>
        private const string LINK_DISCORD = "https://discord.gg/invite-code";
        private const string LINK_WHATSAPP = "https://web.whatsapp.com/";
        private const string LINK_INSTAGRAM = "https://www.instagram.com/game.portal/";
        private const string LINK_WEBSITE = "https://game-portal.example/";

        // Arrastar Janela
        private Point dragCursorPoint;
        /// <summary>
        /// Screen position of the form at the moment the drag started; MouseMove offsets it by how
        /// far the cursor has moved since then.
        /// </summary>
        private Point dragFormPoint;
        /// <summary>
        /// True only between MouseDown and MouseUp on the form's own background, because child
        /// controls receive their own mouse events.
        /// </summary>
        private bool dragging = false;

        private Label lblStatus;
        private Label lblPercentage;
        private ProgressBar prgBar;
        private Button btnPlay;
        private Button btnClose;
        private Button btnMinimize;
        
        private Panel card860;
        private Panel cardOTC;
        private Label lbl860Title;
        private Label lbl860Sub;
        private Label lbl860Bullets;
        private Label lblOTCTitle;
        private Label lblOTCSub;
        private Label lblOTCBullets;
        
        /// <summary>
        /// Empty until a card is clicked, and StartUpdateProcess returns early while it is empty.
        /// The ternaries below test only for "860", so any other value is treated as the otc
        /// client.
        /// </summary>
        private string selectedClient = "";
        private Panel footerFeatures;
        private Panel panelSocial;

        // Downloader Assíncrono para não travar a Interface
        private BackgroundWorker updateWorker;

        public Form1()
        {
            // Turns on TLS 1.0, 1.1 and 1.2 for the WebClient requests the update worker makes
            // later. The empty catch leaves the default protocols in place if the assignment
            // throws.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            // All controls are created in code; there is no designer file behind this form.
            InitializeComponentCustom();
        }

        private void InitializeComponentCustom()
        {
            // With no border, the form has to provide its own minimize and close buttons and its
            // own drag handling. DoubleBuffered reduces flicker from the custom OnPaint.
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            // The fixed 1024x660 size matters because the button positions (952, 984) and the
            // click rectangles in OnMouseClick are absolute form coordinates.
            this.Size = new Size(1024, 660);
            this.BackColor = Color.FromArgb(6, 7, 10);
            this.DoubleBuffered = true;

            // Minimizar e Fechar
            btnMinimize = new Button() { Text = "—", ForeColor = Color.FromArgb(180, 180, 180), BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, Size = new Size(30, 26), Location = new Point(952, 10), Cursor = Cursors.Hand };
            btnMinimize.FlatAppearance.BorderSize = 0;
            btnMinimize.Click += (s, e) => this.WindowState = FormWindowState.Minimized;
            this.Controls.Add(btnMinimize);

            btnClose = new Button() { Text = "✕", ForeColor = Color.FromArgb(220, 80, 80), BackColor = Color.Transparent, FlatStyle = FlatStyle.Flat, Size = new Size(30, 26), Location = new Point(984, 10), Cursor = Cursors.Hand };
            btnClose.FlatAppearance.BorderSize = 0;
            // Exits the whole application right away, without waiting for a running update worker.
            btnClose.Click += (s, e) => Application.Exit();
            this.Controls.Add(btnClose);

            // Eventos de Mover Janela
            this.MouseDown += (s, e) => { dragging = true; dragCursorPoint = Cursor.Position; dragFormPoint = this.Location; };
            // Uses screen coordinates from Cursor.Position rather than e.Location, so moving the
            // form does not skew the delta. For example, pressing at (500,300) with the form at
            // (100,100) and moving the cursor to (520,310) gives diff (20,10) and moves the form
            // to (120,110).
            this.MouseMove += (s, e) => {
                if (dragging) {
                    Point diff = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                    this.Location = Point.Add(dragFormPoint, new Size(diff));
                }
            };
            this.MouseUp += (s, e) => dragging = false;

            // Cards de Seleção
            int cardW = 440;
            // Both cards share this size. card860 sits at x=50 and cardOTC at x=534, which leaves
            // a 44px gap and a 50px margin on each side of the 1024px form.
            int cardH = 180;
            int cardY = 250;

            card860 = new Panel() { Size = new Size(cardW, cardH), Location = new Point(50, cardY), BackColor = Color.FromArgb(10, 11, 16), Cursor = Cursors.Hand };
            // Each child of a card wires the same SelectCard call, because a click on a child
            // control does not bubble up to its panel.
            card860.Click += (s, e) => SelectCard("860");
            this.Controls.Add(card860);

            PictureBox pic860 = new PictureBox() { Image = LauncherAssets.GetKnightBadge(), Size = new Size(120, 120), Location = new Point(18, 30), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
            pic860.Click += (s, e) => SelectCard("860");
            card860.Controls.Add(pic860);

            // In each card, the badge occupies x 18–138 and the text column starts at x=155, with
            // the title at y=30, the subtitle at y=62 and the bullets at y=105.
            lbl860Title = new Label() { Text = "CLIENTE 8.60 DORVALOR", ForeColor = Color.FromArgb(212, 175, 55), Font = new Font("Segoe UI", 13, FontStyle.Bold), Location = new Point(155, 30), AutoSize = true, Cursor = Cursors.Hand };
            lbl860Title.Click += (s, e) => SelectCard("860");
            card860.Controls.Add(lbl860Title);

            lbl860Sub = new Label() { Text = "Cliente Clássico 8.60", ForeColor = Color.FromArgb(180, 185, 200), Font = new Font("Segoe UI", 9.5f, FontStyle.Regular), Location = new Point(155, 62), AutoSize = true, Cursor = Cursors.Hand };
            lbl860Sub.Click += (s, e) => SelectCard("860");
            card860.Controls.Add(lbl860Sub);

            lbl860Bullets = new Label() { Text = "ElfBot  •  MageBot  •  DirectX", ForeColor = Color.FromArgb(130, 135, 150), Font = new Font("Segoe UI", 9, FontStyle.Italic), Location = new Point(155, 105), AutoSize = true, Cursor = Cursors.Hand };
            lbl860Bullets.Click += (s, e) => SelectCard("860");
            card860.Controls.Add(lbl860Bullets);

            cardOTC = new Panel() { Size = new Size(cardW, cardH), Location = new Point(534, cardY), BackColor = Color.FromArgb(10, 11, 16), Cursor = Cursors.Hand };
            cardOTC.Click += (s, e) => SelectCard("otc");
            this.Controls.Add(cardOTC);

            PictureBox picOTC = new PictureBox() { Image = LauncherAssets.GetMageBadge(), Size = new Size(120, 120), Location = new Point(18, 30), SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand };
            picOTC.Click += (s, e) => SelectCard("otc");
            cardOTC.Controls.Add(picOTC);

            lblOTCTitle = new Label() { Text = "OTC DORVALOR", ForeColor = Color.FromArgb(130, 190, 240), Font = new Font("Segoe UI", 13, FontStyle.Bold), Location = new Point(155, 30), AutoSize = true, Cursor = Cursors.Hand };
            lblOTCTitle.Click += (s, e) => SelectCard("otc");
            cardOTC.Controls.Add(lblOTCTitle);

            lblOTCSub = new Label() { Text = "OTClient V8 Moderno", ForeColor = Color.FromArgb(180, 185, 200), Font = new Font("Segoe UI", 9.5f, FontStyle.Regular), Location = new Point(155, 62), AutoSize = true, Cursor = Cursors.Hand };
            lblOTCSub.Click += (s, e) => SelectCard("otc");
            cardOTC.Controls.Add(lblOTCSub);

            lblOTCBullets = new Label() { Text = "Bot Integrado  •  HD  •  Shaders", ForeColor = Color.FromArgb(130, 135, 150), Font = new Font("Segoe UI", 9, FontStyle.Italic), Location = new Point(155, 105), AutoSize = true, Cursor = Cursors.Hand };
            lblOTCBullets.Click += (s, e) => SelectCard("otc");
            cardOTC.Controls.Add(lblOTCBullets);

            // Pintura dos Cards com borda neon
            card860.Paint += (s, pe) => PaintCard(card860, pe.Graphics, selectedClient == "860");
            cardOTC.Paint += (s, pe) => PaintCard(cardOTC, pe.Graphics, selectedClient == "otc");

            // Status e Porcentagem
            int progY = 460;
            // UseMnemonic is false so that an '&' in a status message is shown literally instead
            // of underlining the next character.
            lblStatus = new Label() { Text = "SELECIONE O SEU CLIENTE ACIMA PARA JOGAR", ForeColor = Color.FromArgb(212, 175, 55), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(50, progY), Width = 550, Height = 22, UseMnemonic = false };
            this.Controls.Add(lblStatus);

            lblPercentage = new Label() { Text = "0%", ForeColor = Color.FromArgb(212, 175, 55), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(610, progY), Width = 50, Height = 22, TextAlign = ContentAlignment.MiddleRight };
            this.Controls.Add(lblPercentage);

            // The bar runs from x=50 to x=660, ending at the same right edge as lblPercentage (610
            // + 50).
            prgBar = new ProgressBar() { Location = new Point(50, progY + 26), Size = new Size(610, 16), Style = ProgressBarStyle.Continuous, Value = 0 };
            this.Controls.Add(prgBar);

            // Botão JOGAR
            btnPlay = new Button() { Text = "JOGAR  >", Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.FromArgb(255, 220, 120), BackColor = Color.FromArgb(25, 20, 12), FlatStyle = FlatStyle.Flat, Location = new Point(700, progY), Size = new Size(274, 44), Cursor = Cursors.Hand, Enabled = false };
            btnPlay.FlatAppearance.BorderColor = Color.FromArgb(212, 175, 55);
            btnPlay.FlatAppearance.BorderSize = 2;
            btnPlay.Click += new EventHandler(BtnPlay_Click);
            this.Controls.Add(btnPlay);

            // Painel Inferior de Funcionalidades
            footerFeatures = new Panel() { Location = new Point(50, 520), Size = new Size(610, 110), BackColor = Color.Transparent };
            footerFeatures.Paint += PaintFooterFeatures;
            this.Controls.Add(footerFeatures);

            // Painel Inferior de Redes Sociais
            panelSocial = new Panel() { Location = new Point(700, 520), Size = new Size(274, 110), BackColor = Color.Transparent };
            panelSocial.Paint += PaintSocialPanel;
            // Panel clicks arrive in panel coordinates, so the panel's offset (700,520) is added
            // before calling the form's OnMouseClick, which tests form-relative rectangles. For
            // example, the first button drawn at panel (15,42) is tested as form (715,562).
            panelSocial.MouseClick += (s, e) => OnMouseClick(new MouseEventArgs(e.Button, e.Clicks, e.X + panelSocial.Left, e.Y + panelSocial.Top, e.Delta));
            this.Controls.Add(panelSocial);
        }

        /// <summary>
        /// Draws a gold 2px border plus a check badge when the card is selected, and a dim 1px
        /// border otherwise; it is called from each card's Paint handler.
        /// </summary>
        private void PaintCard(Panel pnl, Graphics g, bool isSelected)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color borderColor = isSelected ? Color.FromArgb(212, 175, 55) : Color.FromArgb(35, 38, 50);
            int borderSize = isSelected ? 2 : 1;

            using (Pen p = new Pen(borderColor, borderSize))
            {
                // One pixel is subtracted because DrawRectangle includes the right and bottom
                // edges, so a 440-wide panel draws x 0..439 and stays inside the client area.
                Rectangle rect = new Rectangle(0, 0, pnl.Width - 1, pnl.Height - 1);
                g.DrawRectangle(p, rect);
            }

            // Desenhar checkmark visual se selecionado
            if (isSelected)
            {
                int pad = 24;
                // For a 440px card, cx = 440 − 24 − 10 = 406, so the 24px circle spans 406–430 and
                // sits 10px from the right edge and 10px from the top.
                int cx = pnl.Width - pad - 10;
                int cy = 10;
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(212, 175, 55)))
                {
                    g.FillEllipse(sb, cx, cy, pad, pad);
                }
                using (Pen blackPen = new Pen(Color.Black, 2))
                {
                    // The check is two strokes inside the circle: down from (6,12) to (10,16),
                    // then up to (18,8), relative to its top-left corner.
                    g.DrawLines(blackPen, new Point[] { new Point(cx + 6, cy + 12), new Point(cx + 10, cy + 16), new Point(cx + 18, cy + 8) });
                }
            }
        }

        /// <summary>
        /// Draws static feature text in two columns at x=15 and x=320, with headings at y=15/60 and
        /// descriptions 18px below each. Fonts and brushes are created and disposed on every paint.
        /// </summary>
        private void PaintFooterFeatures(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Color.FromArgb(30, 35, 48), 1)) { g.DrawRectangle(p, 0, 0, footerFeatures.Width - 1, footerFeatures.Height - 1); }
            
            using (Font f = new Font("Segoe UI", 9, FontStyle.Bold))
            using (Font f2 = new Font("Segoe UI", 8f, FontStyle.Regular))
            using (Brush b = new SolidBrush(Color.FromArgb(212, 175, 55)))
            using (Brush textBrush = new SolidBrush(Color.FromArgb(160, 165, 180)))
            {
                // Linha 1
                g.DrawString("⚡ SISTEMA AUTO-UPDATER", f, b, 15, 15);
                g.DrawString("Arquivos sincronizados em tempo real via SHA256 com a VPS.", f2, textBrush, 15, 33);
                
                g.DrawString("🛡️ PROTEÇÃO ANTI-DDoS", f, b, 15, 60);
                g.DrawString("Conexão direta e segura com os servidores Dorvalor Global.", f2, textBrush, 15, 78);

                // Linha 2
                g.DrawString("🎮 CLIENTES DUAIS", f, b, 320, 15);
                g.DrawString("Suporte nativo ao Tibia 8.60 Clássico e OTClient V8.", f2, textBrush, 320, 33);
                
                g.DrawString("🚀 OTIMIZAÇÃO", f, b, 320, 60);
                g.DrawString("Configurado para alta performance e suporte a Shaders.", f2, textBrush, 320, 78);
            }
        }

        /// <summary>
        /// Only draws the social buttons and the website text; the clicks themselves are resolved
        /// by OnMouseClick using coordinates that must match the positions used here.
        /// </summary>
        private void PaintSocialPanel(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Color.FromArgb(30, 35, 48), 1)) { g.DrawRectangle(p, 0, 0, panelSocial.Width - 1, panelSocial.Height - 1); }

            using (Font fTitle = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (Brush goldBrush = new SolidBrush(Color.FromArgb(212, 175, 55)))
            using (Brush textBrush = new SolidBrush(Color.FromArgb(180, 185, 200)))
            {
                g.DrawString("COMUNIDADE & SUPORTE", fTitle, goldBrush, 15, 12);

                // btnY is relative to the panel. 520 + 42 = 562 and 562 + 28 = 590 are the
                // vertical bounds that OnMouseClick tests.
                int btnY = 42;
                // Buttons are 75px wide at x=15, 100 and 185, which become form x ranges 715–790,
                // 800–875 and 885–960 once the panel's 700 offset is added.
                DrawSocialButton(g, "Discord", 15, btnY, Color.FromArgb(114, 137, 218), LINK_DISCORD);
                DrawSocialButton(g, "WhatsApp", 100, btnY, Color.FromArgb(37, 211, 102), LINK_WHATSAPP);
                DrawSocialButton(g, "Instagram", 185, btnY, Color.FromArgb(225, 48, 108), LINK_INSTAGRAM);
                
                using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Underline))
                {
                    // Drawn at panel y=80, which is form y=600; OnMouseClick treats y 600–615 and
                    // x 715–875 as the website link.
                    g.DrawString("game-portal.example", f, textBrush, 15, 80);
                }
            }
        }

        /// <summary>
        /// Fills a dark 75x28 rectangle, outlines it in the brand colour, and centres the label
        /// text inside it with a StringFormat.
        /// </summary>
        private void DrawSocialButton(Graphics g, string text, int x, int y, Color color, string url)
        {
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(20, 22, 30)))
            using (Pen p = new Pen(color, 1))
            using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(color))
            {
                Rectangle r = new Rectangle(x, y, 75, 28);
                g.FillRectangle(sb, r);
                g.DrawRectangle(p, r);
                using (StringFormat sf = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(text, f, tb, r, sf);
                }
            }
        }

        /// <summary>
        /// Hit-tests fixed form-relative rectangles that mirror the layout drawn by
        /// PaintSocialPanel and DrawSocialButton. Changing the panel position, button spacing or
        /// text position requires updating these numbers to match.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Verifica se o clique ocorreu nos botões de redes sociais (Y entre 562 e 590)
            if (e.Y >= 562 && e.Y <= 590)
            {
                if (e.X >= 715 && e.X <= 790) Process.Start(LINK_DISCORD);
                else if (e.X >= 800 && e.X <= 875) Process.Start(LINK_WHATSAPP);
                else if (e.X >= 885 && e.X <= 960) Process.Start(LINK_INSTAGRAM);
            }
            else if (e.X >= 715 && e.X <= 875 && e.Y >= 600 && e.Y <= 615) Process.Start(LINK_WEBSITE);
        }

        /// <summary>
        /// The header image is requested on every repaint, stretched into the top 1024x240 band,
        /// and disposed right after drawing; a null result skips the header. A 1px gold frame is
        /// then drawn around the whole form.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Moldurar Cabeçalho
            Image headerBg = LauncherAssets.GetHeaderBg();
            if (headerBg != null)
            {
                g.DrawImage(headerBg, 0, 0, 1024, 240);
                headerBg.Dispose();
            }

            // Borda Dourada do Launcher Inteiro
            using (Pen p = new Pen(Color.FromArgb(212, 175, 55), 1))
            {
                g.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
            }
        }

        /// <summary>
        /// Also called from RunWorkerCompleted when the user switched cards during an update, so
        /// the newly chosen client gets checked.
        /// </summary>
        private void SelectCard(string clientType)
        {
            selectedClient = clientType;
            card860.BackColor = clientType == "860" ? Color.FromArgb(18, 20, 28) : Color.FromArgb(10, 11, 16);
            cardOTC.BackColor = clientType == "otc" ? Color.FromArgb(18, 20, 28) : Color.FromArgb(10, 11, 16);

            card860.Invalidate();
            cardOTC.Invalidate();

            // Updating files while the client is running is avoided. In that case no update is
            // started and the status turns red instead.
            if (IsGameRunning(selectedClient))
            {
                string type = selectedClient == "860" ? "Client 8.60" : "OTC";
                MessageBox.Show("O " + type + " já está aberto!\nPor favor, feche o jogo para que o Launcher possa atualizar os arquivos com segurança.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lblStatus.Text = "FECHE O " + type.ToUpper() + " PARA ATUALIZAR";
                lblStatus.ForeColor = Color.FromArgb(220, 80, 80);
                // Play is enabled without any file check here; clicking it still goes through
                // BtnPlay_Click's executable lookup.
                btnPlay.Enabled = true;
            }
            else
            {
                StartUpdateProcess();
            }
        }

        /// <summary>
        /// Checks two process names per client, the branded one first and then the base one.
        /// GetProcessesByName matches names without ".exe". Any exception counts as "not running",
        /// which lets the update go ahead.
        /// </summary>
        private bool IsGameRunning(string clientType)
        {
            try
            {
                string procName = clientType == "860" ? "Dorvalor-Global" : "Dorvalor Otc";
                Process[] procs = Process.GetProcessesByName(procName);
                if (procs.Length > 0) return true;

                string originalProcName = clientType == "860" ? "Tibia" : "otclient_gl_x64";
                Process[] originalProcs = Process.GetProcessesByName(originalProcName);
                return originalProcs.Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the launcher's own folder when any marker file for that client sits beside it.
        /// Otherwise it returns a per-user folder under ApplicationData that ends in clientType,
        /// creating it if needed. It is called from the worker thread as well as the UI thread, and
        /// repeated calls return the same path.
        /// </summary>
        private string GetClientDirectory(string clientType)
        {
            string launcherDir = AppDomain.CurrentDomain.BaseDirectory;
            if (clientType == "860" && (File.Exists(Path.Combine(launcherDir, "Dorvalor-Global.exe")) || File.Exists(Path.Combine(launcherDir, "Tibia.dat")) || File.Exists(Path.Combine(launcherDir, "Tibia.exe"))))
            {
                return launcherDir;
            }
            else if (clientType == "otc" && (File.Exists(Path.Combine(launcherDir, "Dorvalor Otc.exe")) || File.Exists(Path.Combine(launcherDir, "otclient_gl_x64.exe")) || File.Exists(Path.Combine(launcherDir, "init.lua"))))
            {
                return launcherDir;
            }
            else
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string targetDir = Path.Combine(appData, "Dorvalor", clientType);
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                return targetDir;
            }
        }

        /// <summary>
        /// The UI is reset before the busy check. If a previous run is still going, the status
        /// already names the new client, and RunWorkerCompleted later notices that selectedClient
        /// has changed and starts a check for it.
        /// </summary>
        private void StartUpdateProcess()
        {
            if (string.IsNullOrEmpty(selectedClient)) return;
            btnPlay.Enabled = false;
            prgBar.Value = 0;
            lblPercentage.Text = "0%";
            
            string clientName = selectedClient == "860" ? "CLIENTE 8.60 DORVALOR" : "OTC DORVALOR";
            lblStatus.Text = "VERIFICANDO " + clientName + "...";
            lblStatus.ForeColor = Color.FromArgb(212, 175, 55);

            if (updateWorker != null && updateWorker.IsBusy) return;

            // A new worker is created for each run. selectedClient is passed as the argument, so
            // DoWork uses the value from start time even if the user switches cards afterwards.
            updateWorker = new BackgroundWorker() { WorkerReportsProgress = true };
            updateWorker.DoWork += new DoWorkEventHandler(UpdateWorker_DoWork);
            updateWorker.ProgressChanged += new ProgressChangedEventHandler(UpdateWorker_ProgressChanged);
            updateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateWorker_RunWorkerCompleted);
            updateWorker.RunWorkerAsync(selectedClient);
        }

        // Manual JSON parser
        private class ManifestFile
        {
            /// <summary>
            /// One manifest entry. Path is relative, with "\/" unescaped to "/". Size is 0 when
            /// missing or unparsable, which disables the size shortcut in DoWork. SHA256 is hex
            /// text that is compared case-insensitively.
            /// </summary>
            public string Path;
            public long Size;
            public string SHA256;
        }

        /// <summary>
        /// Scans text instead of doing full JSON parsing. It finds the "files" key and takes
        /// everything between the next '[' and the last ']' in the whole text. It then splits that
        /// on "}," (with nothing in between) into one chunk per object and pulls each field by
        /// finding its key, the following colon and the value after it.
        /// </summary>
        private List<ManifestFile> ParseVersionJson(string jsonText)
        {
            List<ManifestFile> list = new List<ManifestFile>();
            try
            {
                int filesIdx = jsonText.IndexOf("\"files\"");
                if (filesIdx < 0) return list;

                int openBracket = jsonText.IndexOf('[', filesIdx);
                // Uses the last ']' in the whole text, so the files array must be the last
                // bracketed content in the manifest.
                int closeBracket = jsonText.LastIndexOf(']');
                if (openBracket < 0 || closeBracket <= openBracket) return list;

                string arrayContent = jsonText.Substring(openBracket + 1, closeBracket - openBracket - 1);
                // For [{"path":"a/b.dat","size":12,"sha256":"ff"},{...}], the first chunk is
                // {"path":"a/b.dat","size":12,"sha256":"ff" — its closing brace is consumed by the
                // split, which is why the size scan below also stops at a comma or newline.
                string[] chunks = arrayContent.Split(new string[] { "}," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var chunk in chunks)
                {
                    ManifestFile mf = new ManifestFile();
                    // path
                    int pIdx = chunk.IndexOf("\"path\"");
                    if (pIdx >= 0)
                    {
                        int colon = chunk.IndexOf(':', pIdx);
                        int q1 = chunk.IndexOf('"', colon + 1);
                        int q2 = chunk.IndexOf('"', q1 + 1);
                        if (q1 >= 0 && q2 > q1) mf.Path = chunk.Substring(q1 + 1, q2 - q1 - 1).Replace("\\/", "/");
                    }
                    // size
                    int sIdx = chunk.IndexOf("\"size\"");
                    if (sIdx >= 0)
                    {
                        int colon = chunk.IndexOf(':', sIdx);
                        // The number ends at the next comma, '}' or newline; for "size": 2048, the
                        // trimmed text is "2048".
                        int commaOrEnd = chunk.IndexOfAny(new char[] { ',', '}', '\n' }, colon + 1);
                        if (colon >= 0 && commaOrEnd > colon)
                        {
                            string sVal = chunk.Substring(colon + 1, commaOrEnd - colon - 1).Trim();
                            // If parsing fails, TryParse sets Size to 0, so that entry falls back
                            // to a hash check alone.
                            long.TryParse(sVal, out mf.Size);
                        }
                    }
                    // sha256
                    int hIdx = chunk.IndexOf("\"sha256\"");
                    if (hIdx >= 0)
                    {
                        int colon = chunk.IndexOf(':', hIdx);
                        int q1 = chunk.IndexOf('"', colon + 1);
                        int q2 = chunk.IndexOf('"', q1 + 1);
                        if (q1 >= 0 && q2 > q1) mf.SHA256 = chunk.Substring(q1 + 1, q2 - q1 - 1);
                    }

                    // Entries without a path or hash are dropped. Because of the outer catch, an
                    // exception midway returns the entries collected so far.
                    if (!string.IsNullOrEmpty(mf.Path) && !string.IsNullOrEmpty(mf.SHA256))
                    {
                        list.Add(mf);
                    }
                }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>
        /// Runs on a pool thread. e.Result is set first, so RunWorkerCompleted can tell which
        /// client this run served even when the work ends in the catch below.
        /// </summary>
        private void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string clientType = (string)e.Argument;
            e.Result = clientType;
            string targetDir = GetClientDirectory(clientType);

            // Buscar version.json no servidor
            string versionUrl = BASE_URL + "updater/" + clientType + "/version.json?t=" + DateTime.Now.Ticks;

            try
            {
                // Removes the previous log first, so a log found at completion belongs to this
                // run. File.Delete does not throw when the file is missing.
                File.Delete(Path.Combine(targetDir, "launcher_error.txt"));
                using (WebClient wc = new WebClient())
                {
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    // The manifest URL carries the current tick count as a query value and uses a
                    // no-cache policy, so an intermediate cache cannot return an old copy.
                    string jsonText = wc.DownloadString(versionUrl);
                    List<ManifestFile> files = ParseVersionJson(jsonText);

                    // With an empty manifest the loop never runs, so the division below is never
                    // reached with total 0.
                    int total = files.Count;
                    int done = 0;

                    foreach (var item in files)
                    {
                        done++;
                        string rel = item.Path;
                        string hash = item.SHA256;
                        long size = item.Size;

                        // GetFullPath resolves any ".." in the manifest path, and
                        // IsInsideDirectory skips entries that land outside targetDir. For
                        // example, "../x.dll" under the otc folder resolves to its parent and is
                        // ignored.
                        string localPath = Path.GetFullPath(Path.Combine(targetDir, rel));
                        if (!IsInsideDirectory(targetDir, localPath)) continue;
                        string parentDir = Path.GetDirectoryName(localPath);
                        if (!Directory.Exists(parentDir)) Directory.CreateDirectory(parentDir);

                        // A missing file is downloaded. A size mismatch (when the manifest gives a
                        // size) forces a download without hashing. Otherwise the file is hashed
                        // and compared with the manifest.
                        bool mustDownload = false;
                        if (!File.Exists(localPath))
                        {
                            mustDownload = true;
                        }
                        else
                        {
                            FileInfo info = new FileInfo(localPath);
                            if (size > 0 && info.Length != size)
                            {
                                mustDownload = true;
                            }
                            else
                            {
                                string localHash = GetFileSHA256(localPath);
                                if (!localHash.Equals(hash, StringComparison.OrdinalIgnoreCase))
                                {
                                    mustDownload = true;
                                }
                            }
                        }

                        // Progress counts processed entries, not bytes; the 3rd of 12 entries
                        // gives 25. The value is captured by the handler below, so every byte
                        // report for this file carries the same bar position.
                        int currentPct = (int)(((double)done / total) * 100);
                        if (mustDownload)
                        {
                            // Download the actual file
                            string fileDownloadUrl = BASE_URL + "updater/" + clientType + "/" + rel + "?h=" + hash;
                            // The file URL appends the relative path and "?h=" plus the hash, so
                            // each content version has its own URL.
                            string nameOnly = Path.GetFileName(rel);

                            // Download with retry (up to 3 attempts)
                            for (int attempt = 1; attempt <= 3; attempt++)
                            {
                                try
                                {
                                    // The stopwatch restarts on each attempt. The speed shown is
                                    // bytes received divided by elapsed seconds, only after 0.1 s;
                                    // 5,242,880 bytes after 2 s gives 2.5 MB/s.
                                    Stopwatch sw = Stopwatch.StartNew();
                                    DownloadProgressChangedEventHandler handler = new DownloadProgressChangedEventHandler(
                                        delegate(object s, DownloadProgressChangedEventArgs ev)
                                        {
                                            double elapsed = sw.Elapsed.TotalSeconds;
                                            string speed = "";
                                            if (elapsed > 0.1)
                                            {
                                                double mbPerSec = ev.BytesReceived / 1024d / 1024d / elapsed;
                                                speed = " - " + mbPerSec.ToString("0.0") + " MB/s";
                                            }
                                            // Called from WebClient's progress event rather than
                                            // the worker thread. It works because
                                            // WorkerReportsProgress was set when the worker was
                                            // created.
                                            updateWorker.ReportProgress(currentPct, "BAIXANDO " + nameOnly.ToUpper() + "... (" + ev.ProgressPercentage + "%)" + speed);
                                        }
                                    );

                                    using (WebClient fwc = new WebClient())
                                    {
                                        fwc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                                        fwc.DownloadProgressChanged += handler;
                                        // Wait blocks the worker until the file is written to
                                        // localPath. A failure surfaces as an exception caught by
                                        // the retry catch below.
                                        fwc.DownloadFileTaskAsync(new Uri(fileDownloadUrl), localPath).Wait();
                                    }

                                    break;
                                }
                                catch
                                {
                                    // The third failure is rethrown to the outer catch, which
                                    // stops processing the remaining entries. Earlier failures
                                    // wait 500 ms before the next attempt.
                                    if (attempt == 3) throw;
                                    System.Threading.Thread.Sleep(500);
                                }
                            }
                        }
                        else
                        {
                            // Files that already match report "verifying" with the entry-based
                            // percentage.
                            updateWorker.ReportProgress(currentPct, "VERIFICANDO " + Path.GetFileName(rel).ToUpper() + "... (" + currentPct + "%)");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Silently write log without showing error dialogs
                try
                {
                    // The log holds the time and the full exception text. It is written into
                    // targetDir, where RunWorkerCompleted and BtnPlay_Click look for it.
                    string diagFile = Path.Combine(targetDir, "launcher_error.txt");
                    File.WriteAllText(diagFile, "[Error Time: " + DateTime.Now + "]\n" + ex.ToString());
                }
                catch { }
                // Moves the bar to 100 with an offline message; RunWorkerCompleted then sets the
                // final wording.
                updateWorker.ReportProgress(100, "MODO OFFLINE / PRONTO PARA JOGAR.");
            }
        }

        /// <summary>
        /// Runs on the UI thread. The percentage is clamped to 0..100 because ProgressBar.Value
        /// rejects values outside its range.
        /// </summary>
        private void UpdateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // O progresso do download chega por outra thread e pode vir depois do fim: não sobrescrever o status final
            if (!updateWorker.IsBusy) return;
            int pct = Math.Min(100, Math.Max(0, e.ProgressPercentage));
            prgBar.Value = pct;
            lblPercentage.Text = pct.ToString() + "%";
            if (e.UserState != null)
            {
                lblStatus.Text = e.UserState.ToString().ToUpper();
            }
        }

        /// <summary>
        /// e.Result holds the client this run served. If the user picked another card meanwhile,
        /// SelectCard runs the check for the current choice instead of showing a finish for the
        /// wrong client.
        /// </summary>
        private void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Outro card foi escolhido durante a atualização: verificar agora o cliente escolhido
            if ((string)e.Result != selectedClient) { SelectCard(selectedClient); return; }
            prgBar.Value = 100;
            lblPercentage.Text = "100%";
            string clientName = selectedClient == "860" ? "CLIENTE 8.60 DORVALOR" : "OTC DORVALOR";
            
            // Checar se houve erro de conexão silencioso
            string targetDir = GetClientDirectory(selectedClient);
            string diagFile = Path.Combine(targetDir, "launcher_error.txt");
            // Because DoWork deletes the log at the start of each run, its presence means this run
            // failed somewhere, and the client is offered in offline mode.
            if (File.Exists(diagFile))
            {
                lblStatus.Text = "VERIFICAÇÃO CONCLUÍDA COM AVISO. ABRINDO OFFLINE...";
                lblStatus.ForeColor = Color.FromArgb(255, 165, 0);
            }
            else
            {
                lblStatus.Text = clientName + " ATUALIZADO E PRONTO PARA JOGAR!";
                lblStatus.ForeColor = Color.FromArgb(80, 220, 120);
            }
            // Play is enabled in both outcomes, so a failed update still allows launching.
            btnPlay.Enabled = true;
        }

        /// <summary>
        /// Looks for the branded executable first, then the base client executable, then a "Jogar_"
        /// wrapper in that order. For "860" that is Dorvalor-Global.exe, then Tibia.exe, then
        /// Jogar_Dorvalor_8.60.exe.
        /// </summary>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            string targetDir = GetClientDirectory(selectedClient);
            string exeName = selectedClient == "860" ? "Dorvalor-Global.exe" : "Dorvalor Otc.exe";
            string exePath = Path.Combine(targetDir, exeName);

            if (!File.Exists(exePath))
            {
                if (selectedClient == "860")
                {
                    if (File.Exists(Path.Combine(targetDir, "Tibia.exe"))) exePath = Path.Combine(targetDir, "Tibia.exe");
                    else if (File.Exists(Path.Combine(targetDir, "Jogar_Dorvalor_8.60.exe"))) exePath = Path.Combine(targetDir, "Jogar_Dorvalor_8.60.exe");
                }
                else
                {
                    if (File.Exists(Path.Combine(targetDir, "otclient_gl_x64.exe"))) exePath = Path.Combine(targetDir, "otclient_gl_x64.exe");
                    else if (File.Exists(Path.Combine(targetDir, "Jogar_Dorvalor_OTC.exe"))) exePath = Path.Combine(targetDir, "Jogar_Dorvalor_OTC.exe");
                }
            }

            // If no alternative was found, exePath still holds the branded path, which is what the
            // warning shows.
            if (File.Exists(exePath))
            {
                try
                {
                    // Clears the error log before launching, so the next update run starts without
                    // a stale warning.
                    string diagFile = Path.Combine(targetDir, "launcher_error.txt");
                    if (File.Exists(diagFile)) File.Delete(diagFile);
                }
                catch { }

                // Starts the client with its folder as the working directory, then closes the
                // launcher.
                Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = targetDir, UseShellExecute = true });
                Application.Exit();
            }
            else
            {
                MessageBox.Show("Executável do cliente não encontrado em:\n" + exePath, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Adds a trailing separator before the prefix test, so a root like "…\otc" does not match
        /// a sibling folder like "…\otc2\x". The comparison ignores case, and fullPath must already
        /// be a full path.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string fullPath)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters. Errors such as
        /// a locked file propagate to DoWork's outer catch, which switches to offline mode.
        /// </summary>
        private string GetFileSHA256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    byte[] hashBytes = sha256.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hashBytes) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
        }
    }
}
