/*
 * Runs a four-page install wizard in a borderless window: choose a folder, set preferences, watch
 * progress, then finish. The constructor builds the header, step bar, page host and footer, then
 * shows page 0. The step field and ShowPage keep the visible page, the step bar and the footer
 * buttons in line, and Next is the only way forward. Pressing Next on the options page copies the
 * switch states and hands them to InstallerEngine.Install on a background thread. That thread's
 * progress and its final result come back through BeginInvoke, and the installing flag blocks
 * navigation and closing until InstallDone or InstallFailed runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BMusicSetup
{
    /// <summary>
    /// The window has no system frame, so it draws its own header, moves itself through DragWindow
    /// and closes only through its own buttons, Escape or the system close, all of which respect
    /// installing.
    /// </summary>
    internal class SetupForm : Form
    {
        /// <summary>
        /// Client size in pixels; every layout rectangle below is computed from these constants
        /// rather than from the window's current size.
        /// </summary>
        private const int W = 860;
        private const int H = 600;
        private static readonly Color Bg = Color.White;          // 整体纯白底
        private static readonly Color Card = Color.White;        // 选项行也是纯白
        /// <summary>
        /// Shared palette for border lines, main and secondary text, the red accent with its soft
        /// tint, and the hover tint; being internal, other types in the assembly can read them.
        /// </summary>
        internal static readonly Color Line = Color.FromArgb(228, 207, 213);
        internal static readonly Color TextColor = Color.FromArgb(24, 19, 21);
        internal static readonly Color SubColor = Color.FromArgb(88, 77, 81);
        internal static readonly Color Accent = Color.FromArgb(225, 29, 46);      // 主红
        internal static readonly Color AccentSoft = Color.FromArgb(252, 227, 232);
        private static readonly Color SoftBg = Color.FromArgb(253, 232, 237);    // 提示卡片底色
        internal static readonly Color Hover = Color.FromArgb(252, 241, 243);

        /// <summary>
        /// Fonts are created once in the constructor and disposed in the FormClosed handler;
        /// controls borrow them, so they have to outlive every control that paints with them.
        /// </summary>
        private readonly Font fTitle, fSub, fBody, fBodyBold, fLabel;
        private readonly Font fHint, fBrand, fBrandSub, fSmall, fPercent;

        /// <summary>
        /// The four page panels share one host and one position; ShowPage makes exactly one of them
        /// visible for indexes 0 to 3.
        /// </summary>
        private Panel pagePath, pageOptions, pageProgress, pageFinish;
        private TextBox txtPath;
        private RoundedPanel pathCard;
        private RoundButton btnBrowse, btnBack, btnNext, btnCancel;
        private IconButton btnClose;
        /// <summary>
        /// StartInstall reads swAuto, swShortcut and swExit, and Next reads swRun on the finish
        /// page.
        /// </summary>
        private ToggleSwitch swAuto, swShortcut, swExit, swRun;
        private Label lblExitHint;
        private FlatProgress progress;
        private Label lblPercent, lblStatus, lblDetail, lblDoneDir;
        private Label lblOldInstall;
        private Label lblOldHint;
        private RoundButton btnDeleteOld;
        private Label lblDisk;
        private Bitmap logo;

        /// <summary>
        /// True only while the worker thread runs. It makes Escape, the close button, Cancel, Back
        /// and Next ignore input, and the form refuse to close.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Current wizard page, 0 to 3, matching the index last passed to ShowPage; every change to
        /// it is paired with a ShowPage call.
        /// </summary>
        private int step;
        /// <summary>
        /// Normalized target folder, set when page 0 passes validation and then used by the worker,
        /// the finish text and the launch step.
        /// </summary>
        private string installDir = "";
        /// <summary>
        /// Folder returned by FindOldInstall, or empty when none was found or the lookup threw; it
        /// is cleared again after the user deletes that folder.
        /// </summary>
        private string oldInstallDir = "";

        public SetupForm()
        {
            fTitle = new Font("Microsoft YaHei UI", 22f, FontStyle.Bold);
            fSub = new Font("Microsoft YaHei UI", 10.5f);
            fBody = new Font("Microsoft YaHei UI", 10f);
            fBodyBold = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            fLabel = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            fHint = new Font("Microsoft YaHei UI", 9.5f);
            fBrand = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            fBrandSub = new Font("Microsoft YaHei UI", 9f);
            fSmall = new Font("Microsoft YaHei UI", 9f);
            fPercent = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);

            Text = "B·Music 安装程序";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            BackColor = Bg;
            DoubleBuffered = true;
            KeyPreview = true;
            Font = fBody;

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            logo = Payload.LoadLogo();

            // Order matters here: the step bar and pages must exist before ShowPage runs, and the
            // footer buttons before AcceptButton and CancelButton are assigned.
            BuildHeader();
            BuildSteps();
            BuildContent();
            BuildFooter();

            // Enter clicks Next and Escape clicks Cancel; the KeyDown handler below also closes on
            // Escape, and both paths do nothing while installing.
            AcceptButton = btnNext;
            CancelButton = btnCancel;

            step = 0;
            ShowPage(0);

            // Setting the text raises TextChanged, which already refreshes the disk line; the
            // explicit UpdateDiskInfo call below covers the case where the text did not actually
            // change.
            txtPath.Text = InstallerEngine.DefaultDir;
            try
            {
                // A lookup that throws is treated as no old install, so the hint stays hidden.
                oldInstallDir = InstallerEngine.FindOldInstall(InstallerEngine.DefaultDir);
            }
            catch { }
            if (oldInstallDir != "" && lblOldHint != null)
            {
                lblOldHint.Text = "发现旧版 zip 目录：" + oldInstallDir + "（安装时自动迁移登录状态）";
                lblOldHint.Visible = true;
            }
            UpdateDiskInfo();

            // Frees the logo and the shared fonts only after the window is gone, when no control
            // will paint with them again.
            FormClosed += (s, e) =>
            {
                if (logo != null) { logo.Dispose(); logo = null; }
                fTitle.Dispose();
                fSub.Dispose();
                fBody.Dispose();
                fBodyBold.Dispose();
                fLabel.Dispose();
                fHint.Dispose();
                fBrand.Dispose();
                fBrandSub.Dispose();
                fSmall.Dispose();
                fPercent.Dispose();
            };
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape && !installing) Close();
            };
            // The system close (Alt+F4) bypasses the buttons, so closing is refused here too while
            // the worker still reports to the form.
            FormClosing += (s, e) =>
            {
                if (installing) e.Cancel = true;
            };
        }

        /// <summary>
        /// Runs once the window handle exists, which both the window attribute call and the focus
        /// changes need.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // The return value is ignored and any exception is swallowed, so a failing call
                // simply leaves the window corners as they were.
                int prefCorner = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(Handle, 33, ref prefCorner, sizeof(int));
            }
            catch { }
            try
            {
                ActiveControl = txtPath;
                txtPath.Focus();
                // Deferred until queued messages are processed, so the caret is placed at the end
                // of the path after any selection made by the focus change.
                BeginInvoke(new Action(() =>
                {
                    // The form may already be closed by the time the queued call runs.
                    if (!txtPath.IsDisposed)
                    {
                        txtPath.SelectionStart = txtPath.TextLength;
                        txtPath.SelectionLength = 0;
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// ReleaseCapture and SendMessage are used together by DragWindow to let Windows move the
        /// frameless form.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Sending a left-button press on the caption hit area makes Windows run its normal
        /// window-move loop.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        // ---------------- 顶部标志栏：logo + 名称 + 版本号 ----------------
        private const int HeaderH = 72;

        /// <summary>
        /// Header band 72 pixels high across the full width; pressing anywhere on its empty area
        /// drags the window.
        /// </summary>
        private void BuildHeader()
        {
            header = new Panel();
            header.Bounds = new Rectangle(0, 0, W, HeaderH);
            header.BackColor = Color.White;
            header.Paint += HeaderPaint;
            header.MouseDown += DragWindow;
            Controls.Add(header);

            btnClose = new IconButton();
            // The close button spans x 806 to 842, to the right of the version text drawn by
            // HeaderPaint.
            btnClose.Bounds = new Rectangle(W - 54, 18, 36, 36);
            btnClose.Click += (s, e) => { if (!installing) Close(); };
            header.Controls.Add(btnClose);
        }

        private Panel header;

        private void HeaderPaint(object s, PaintEventArgs e)
        {
            // Repainted on every header paint; the logo is skipped when Payload.LoadLogo returned
            // null.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // logo（白底自带圆角方块，直接画）
            if (logo != null) g.DrawImage(logo, 36, 17, 38, 38);
            TextRenderer.DrawText(g, "B·Music", fBrand, new Point(86, 15), TextColor);
            TextRenderer.DrawText(g, "桌面版安装程序", fBrandSub, new Point(88, 41), SubColor);
            string ver = "v" + InstallerEngine.AppVersion;
            Size vs = TextRenderer.MeasureText(ver, fSmall);
            // Right-aligns the version: x = 860 - 64 - text width, so a 40-pixel string starts at
            // 756 and ends at 796, ten pixels left of the close button.
            TextRenderer.DrawText(g, ver, fSmall, new Point(W - 64 - vs.Width, 28), SubColor);
            // The bottom border is drawn on the last pixel row, y 71, inside the panel.
            using (Pen pen = new Pen(Line)) g.DrawLine(pen, 0, HeaderH - 1, W, HeaderH - 1);
        }

        private void BuildSteps()
        {
            steps = new StepBar();
            // The step bar sits 20 pixels under the header, at y 92, above the content area that
            // starts at y 140.
            steps.Bounds = new Rectangle(ContentX, HeaderH + 20, ContentW, 30);
            steps.Step = 0;
            Controls.Add(steps);
        }

        private Panel host;
        private StepBar steps;

        // ---------------- 页面空间 ----------------
        private const int ContentX = 40;
        /// <summary>
        /// The content area is x 40, y 140, 780 wide and 360 high, so it ends at y 500, above the
        /// footer that starts at y 520.
        /// </summary>
        private const int ContentY = HeaderH + 68;
        private const int ContentW = W - 80;
        private const int ContentH = 360;

        /// <summary>
        /// All four pages are added to the same host and start hidden; ShowPage picks the one to
        /// display.
        /// </summary>
        private void BuildContent()
        {
            host = new Panel();
            host.Bounds = new Rectangle(ContentX, ContentY, ContentW, ContentH);
            host.BackColor = Bg;
            Controls.Add(host);

            BuildPathPage();
            BuildOptionsPage();
            BuildProgressPage();
            BuildFinishPage();
        }

        // ---------------- 第 1 步：选安装位置 ----------------
        private void BuildPathPage()
        {
            pagePath = NewPage();

            AddTitle(pagePath, "选择安装位置", "选一个你有权限写入的文件夹，稍后也可以重新安装到别处。");

            pathCard = new RoundedPanel();
            // The card spans the full 780-pixel width; the text box at x 52 to 662 and the Browse
            // button at x 680 to 764 sit inside it, leaving room for the icon drawn at the left.
            pathCard.Bounds = new Rectangle(0, 94, ContentW, 56);
            pathCard.BackColor = Card;
            pathCard.Fill = Card;
            pathCard.BorderColor = Line;
            pathCard.Radius = 14;
            pathCard.Paint += (s, e) =>
            {
                // 左侧文件夹图标
                using (Font icon = new Font("Segoe MDL2 Assets", 12f))
                    TextRenderer.DrawText(e.Graphics, "\uE8B7", icon, new Point(18, 17), SubColor);
            };
            // Clicks on the card's empty area move focus into the borderless text box.
            pathCard.Click += (s, e) => txtPath.Focus();
            pagePath.Controls.Add(pathCard);

            txtPath = new TextBox();
            txtPath.Bounds = new Rectangle(52, 16, 610, 26);
            txtPath.Font = new Font("Microsoft YaHei UI", 10.5f);
            txtPath.BorderStyle = BorderStyle.None;
            txtPath.BackColor = Color.White;
            txtPath.ForeColor = TextColor;
            // Each edit re-reads free space on the drive the typed path points to, so the figure
            // follows the path as it changes.
            txtPath.TextChanged += (s, e) => UpdateDiskInfo();
            pathCard.Controls.Add(txtPath);

            btnBrowse = new RoundButton();
            btnBrowse.Text = "浏览";
            btnBrowse.Soft = true;
            btnBrowse.Font = fHint;
            btnBrowse.Bounds = new Rectangle(680, 12, 84, 32);
            btnBrowse.Cursor = Cursors.Hand;
            btnBrowse.Click += (s, e) => BrowseFolder();
            pathCard.Controls.Add(btnBrowse);

            lblDisk = new Label();
            lblDisk.Bounds = new Rectangle(2, 160, ContentW, 20);
            lblDisk.Font = fHint;
            lblDisk.ForeColor = SubColor;
            lblDisk.BackColor = Bg;
            pagePath.Controls.Add(lblDisk);

            RoundedPanel infoCard = new RoundedPanel();
            infoCard.Bounds = new Rectangle(0, 192, ContentW, 108);
            infoCard.Fill = SoftBg;
            infoCard.BorderColor = Color.FromArgb(246, 206, 214);
            infoCard.Radius = 14;
            infoCard.Paint += (s, e) =>
            {
                using (Font icon = new Font("Segoe MDL2 Assets", 12f))
                    TextRenderer.DrawText(e.Graphics, "\uE946", icon, new Point(20, 22), Accent);
            };
            pagePath.Controls.Add(infoCard);

            infoCard.Controls.Add(NewLabel("建议保持默认位置", 52, 16, 660, 24, fBodyBold, TextColor, SoftBg));
            infoCard.Controls.Add(NewLabel("安装程序会请求管理员权限，方便你装到其他磁盘或目录。默认放在当前用户目录，桌面版以后自动更新时可以直接替换程序。", 52, 42, 690, 48, fHint, SubColor, SoftBg));

            // Placed just below the info card at y 192 + 108 + 6 = 306, and hidden until the
            // constructor finds an old install.
            lblOldHint = NewLabel("", 0, 192 + 108 + 6, ContentW, 24, fSmall, SubColor);
            lblOldHint.AutoEllipsis = true;
            lblOldHint.Visible = false;
            pagePath.Controls.Add(lblOldHint);

            host.Controls.Add(pagePath);
        }

        // ---------------- 第 2 步：偏好设置 ----------------
        private void BuildOptionsPage()
        {
            pageOptions = NewPage();

            AddTitle(pageOptions, "设置使用习惯", "这些选项之后都可以在「设置 → 偏好」里修改。");

            RoundedPanel card = new RoundedPanel();
            card.Bounds = new Rectangle(0, 90, ContentW, 252);
            card.BackColor = Card;
            card.Fill = Card;
            card.BorderColor = Line;
            card.Radius = 14;
            // Two dividers at y 84 and 168 split the 252-pixel card into three rows, each line
            // inset 24 pixels from both sides of the 780-pixel card.
            card.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Line))
                {
                    e.Graphics.DrawLine(pen, 24, 84, 756, 84);
                    e.Graphics.DrawLine(pen, 24, 168, 756, 168);
                }
            };
            pageOptions.Controls.Add(card);

            card.Controls.Add(NewLabel("开机自启动", 24, 16, 420, 24, fLabel, TextColor, Card));
            card.Controls.Add(NewLabel("登录 Windows 后自动启动，安静地待在托盘里，不弹窗。", 24, 43, 600, 20, fHint, SubColor, Card));

            swAuto = new ToggleSwitch();
            swAuto.Bounds = new Rectangle(708, 28, 48, 28);
            swAuto.AccessibleName = "开机自启动";
            // Starts from the current auto-start state, so a reinstall keeps the existing choice
            // unless the user changes it.
            swAuto.Checked = InstallerEngine.IsAutoStartEnabled();
            card.Controls.Add(swAuto);

            card.Controls.Add(NewLabel("关闭主窗口自动完整退出", 24, 96, 560, 24, fLabel, TextColor, Card));
            lblExitHint = NewLabel("", 24, 124, 660, 20, fHint, SubColor, Card);
            card.Controls.Add(lblExitHint);

            swExit = new ToggleSwitch();
            swExit.Bounds = new Rectangle(708, 104, 48, 28);
            swExit.AccessibleName = "关闭主窗口自动完整退出";
            // Subscribed before Checked is set so the hint follows the initial value; the explicit
            // UpdateExitHint call below covers the case where setting Checked raises no change.
            swExit.CheckedChanged += (s, e) => UpdateExitHint();
            // The switch means exit fully, which is the inverse of the stored close-to-tray
            // setting; StartInstall inverts it back before passing it on.
            swExit.Checked = !InstallerEngine.LoadCloseToTray();
            card.Controls.Add(swExit);
            UpdateExitHint();

            card.Controls.Add(NewLabel("创建桌面快捷方式", 24, 184, 420, 24, fLabel, TextColor, Card));
            card.Controls.Add(NewLabel("开始菜单里也会放一个，之后可以随时删掉。", 24, 211, 500, 20, fHint, SubColor, Card));

            swShortcut = new ToggleSwitch();
            swShortcut.Bounds = new Rectangle(708, 196, 48, 28);
            swShortcut.Checked = true;
            swShortcut.AccessibleName = "创建桌面快捷方式";
            card.Controls.Add(swShortcut);

            host.Controls.Add(pageOptions);
        }

        // ---------------- 第 3 步：安装进度 ----------------
        private void BuildProgressPage()
        {
            pageProgress = NewPage();

            Label title = NewLabel("正在安装", 0, 18, ContentW, 38, fTitle, TextColor);
            title.TextAlign = ContentAlignment.MiddleCenter;
            pageProgress.Controls.Add(title);

            Label sub = NewLabel("马上就好，请不要关闭这个窗口。", 0, 64, ContentW, 22, fSub, SubColor);
            sub.TextAlign = ContentAlignment.MiddleCenter;
            pageProgress.Controls.Add(sub);

            progress = new FlatProgress();
            // The bar and the labels share the x range 90 to 690; the percent label ends at 690 so
            // it lines up with the bar's right edge.
            progress.Bounds = new Rectangle(90, 134, 600, 8);
            pageProgress.Controls.Add(progress);

            lblStatus = NewLabel("准备中…", 90, 150, 520, 22, fHint, TextColor);
            pageProgress.Controls.Add(lblStatus);

            lblPercent = new Label();
            lblPercent.Bounds = new Rectangle(640, 150, 50, 22);
            lblPercent.Font = fPercent;
            lblPercent.ForeColor = Accent;
            lblPercent.TextAlign = ContentAlignment.MiddleRight;
            lblPercent.BackColor = Bg;
            lblPercent.Text = "0%";
            pageProgress.Controls.Add(lblPercent);

            lblDetail = NewLabel("", 90, 180, 600, 20, fSmall, SubColor);
            pageProgress.Controls.Add(lblDetail);

            host.Controls.Add(pageProgress);
        }

        // ---------------- 第 4 步：完成 ----------------
        private void BuildFinishPage()
        {
            pageFinish = NewPage();

            DoneMark mark = new DoneMark();
            // Centers the 68-pixel mark: (780 - 68) / 2 = 356.
            mark.Bounds = new Rectangle((ContentW - 68) / 2, 4, 68, 68);
            pageFinish.Controls.Add(mark);

            Label title = NewLabel("安装完成", 0, 84, ContentW, 40, fTitle, TextColor);
            title.TextAlign = ContentAlignment.MiddleCenter;
            pageFinish.Controls.Add(title);

            // Filled by InstallDone with the target folder.
            lblDoneDir = NewLabel("", 90, 132, 600, 40, fSub, SubColor);
            lblDoneDir.TextAlign = ContentAlignment.MiddleCenter;
            pageFinish.Controls.Add(lblDoneDir);

            // The label ends at x 480 and is right-aligned toward the switch at x 492, so label
            // and switch read as one centered pair.
            Label lbl = NewLabel("立即运行 B·Music", 250, 200, 230, 28, fLabel, TextColor);
            lbl.TextAlign = ContentAlignment.MiddleRight;
            pageFinish.Controls.Add(lbl);

            swRun = new ToggleSwitch();
            swRun.Bounds = new Rectangle(492, 200, 48, 28);
            swRun.Checked = true;
            swRun.AccessibleName = "立即运行 B·Music";
            pageFinish.Controls.Add(swRun);

            Label tip = NewLabel("第一次打开如果提示缺少 WebView2 运行时，按提示安装即可；Windows 10/11 一般已经自带。", 60, 246, 660, 24, fHint, SubColor);
            tip.TextAlign = ContentAlignment.MiddleCenter;
            pageFinish.Controls.Add(tip);

            Label tip2 = NewLabel("以后卸载：开始菜单/托盘 → 卸载 B·Music；会弹窗确认，可完整删除偏好设置。", 30, 274, 720, 22, fHint, SubColor);
            tip2.TextAlign = ContentAlignment.MiddleCenter;
            pageFinish.Controls.Add(tip2);

            // Filled and shown by InstallDone only when an old folder remains that differs from
            // the install target.
            lblOldInstall = NewLabel("", 0, 304, 610, 24, fSmall, SubColor);
            lblOldInstall.TextAlign = ContentAlignment.MiddleLeft;
            lblOldInstall.AutoEllipsis = true;
            lblOldInstall.Visible = false;
            pageFinish.Controls.Add(lblOldInstall);

            btnDeleteOld = new RoundButton();
            btnDeleteOld.Text = "删除旧版";
            btnDeleteOld.Soft = true;
            btnDeleteOld.Font = fHint;
            btnDeleteOld.Bounds = new Rectangle(650, 300, 110, 32);
            btnDeleteOld.Cursor = Cursors.Hand;
            btnDeleteOld.Visible = false;
            btnDeleteOld.Click += (s, e) =>
            {
                // Checks the folder again before asking, since it may have been removed after
                // InstallDone decided to show the button.
                if (oldInstallDir == "" || !Directory.Exists(oldInstallDir)) return;
                if (MessageBox.Show(this,
                    "确定删除旧版文件夹吗？\n\n" + oldInstallDir + "\n\n只删除这个 zip 解压目录；偏好设置不在这里，不会被删。",
                    "删除旧版文件夹", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                try
                {
                    // Deletes the whole folder recursively. On success oldInstallDir is cleared,
                    // so further clicks return at once. On failure the label, button and path stay
                    // as they were, so the user can try again.
                    Directory.Delete(oldInstallDir, true);
                    lblOldInstall.Text = "旧版文件夹已删除";
                    btnDeleteOld.Visible = false;
                    oldInstallDir = "";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "删除失败：" + ex.Message, "删除旧版文件夹", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            pageFinish.Controls.Add(btnDeleteOld);

            host.Controls.Add(pageFinish);
        }

        // ---------------- 底部按钮 ----------------
        private void BuildFooter()
        {
            Panel footer = new Panel();
            // The footer spans y 520 to 600; Back sits at the left margin, Cancel at x 628 to 708
            // and Next at x 720 to 820.
            footer.Bounds = new Rectangle(0, H - 80, W, 80);
            footer.BackColor = Bg;
            footer.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Line)) e.Graphics.DrawLine(pen, 0, 0, W, 0);
            };
            Controls.Add(footer);

            btnBack = new RoundButton();
            btnBack.Text = "上一步";
            btnBack.Ghost = true;
            btnBack.Font = fBody;
            btnBack.Bounds = new Rectangle(ContentX, 20, 90, 40);
            btnBack.Cursor = Cursors.Hand;
            btnBack.Click += (s, e) =>
            {
                if (installing) return;
                // ShowPage displays this button only on page 1, so in practice it returns from the
                // options page to the path page.
                if (step > 0) { step--; ShowPage(step); }
            };
            footer.Controls.Add(btnBack);

            btnCancel = new RoundButton();
            btnCancel.Text = "取消";
            btnCancel.Ghost = true;
            btnCancel.Font = fBody;
            btnCancel.Bounds = new Rectangle(628, 20, 80, 40);
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += (s, e) => { if (!installing) Close(); };
            footer.Controls.Add(btnCancel);

            btnNext = new RoundButton();
            btnNext.Text = "下一步";
            btnNext.Primary = true;
            btnNext.Font = fBodyBold;
            btnNext.Bounds = new Rectangle(W - ContentX - 100, 20, 100, 40);
            btnNext.Cursor = Cursors.Hand;
            // Next handles all forward navigation and validation.
            btnNext.Click += (s, e) => Next();
            footer.Controls.Add(btnNext);
        }

        // ---------------- 构件 ----------------
        private Panel NewPage()
        {
            // Each page fills the host's client area from its origin and starts hidden.
            Panel p = new Panel();
            p.Bounds = new Rectangle(0, 0, ContentW, ContentH);
            p.BackColor = Bg;
            p.Visible = false;
            return p;
        }

        private void AddTitle(Panel page, string title, string sub)
        {
            page.Controls.Add(NewLabel(title, 0, 0, ContentW, 36, fTitle, TextColor));
            page.Controls.Add(NewLabel(sub, 0, 42, ContentW, 24, fSub, SubColor));
        }

        private Label NewLabel(string text, int x, int y, int w, int h, Font font, Color color)
        {
            return NewLabel(text, x, y, w, h, font, color, Bg);
        }

        private Label NewLabel(string text, int x, int y, int w, int h, Font font, Color color, Color back)
        {
            // AutoSize is turned off so the label keeps the given bounds, and long text stays
            // inside them instead of resizing the layout.
            Label l = new Label();
            l.Text = text;
            l.Bounds = new Rectangle(x, y, w, h);
            l.Font = font;
            l.ForeColor = color;
            l.BackColor = back;
            l.AutoSize = false;
            return l;
        }

        private void BrowseFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择 B·Music 的安装位置";
                dlg.ShowNewFolderButton = true;
                // Seeds the dialog with the normalized typed path; if normalizing throws, the
                // dialog opens at its own default.
                try { dlg.SelectedPath = InstallerEngine.NormalizeDir(txtPath.Text); } catch { }
                // Cancel leaves the text unchanged; OK replaces it, and through TextChanged that
                // also refreshes the disk line.
                if (dlg.ShowDialog(this) == DialogResult.OK) txtPath.Text = dlg.SelectedPath;
            }
        }

        private void UpdateExitHint()
        {
            // Returns quietly if called before both controls have been created.
            if (lblExitHint == null || swExit == null) return;
            lblExitHint.Text = swExit.Checked
                ? "关闭窗口后停止播放并退出程序。"
                : "关闭窗口后收进系统托盘，音乐继续播放。";
        }

        private void UpdateDiskInfo()
        {
            if (lblDisk == null) return;
            // The package size is computed first, so the fallback text below can still show it
            // when the drive query fails.
            string payload = FormatSize(Payload.TotalBytes());
            try
            {
                // Free space is read from the drive at the root of the normalized path, so the
                // folder itself need not exist yet; any failure, such as an invalid path or
                // missing drive, drops only the free-space part.
                string full = InstallerEngine.NormalizeDir(txtPath.Text);
                string root = Path.GetPathRoot(full);
                DriveInfo di = new DriveInfo(root);
                lblDisk.Text = "安装包约 " + payload + "    ·    需要管理员权限    ·    该磁盘剩余 " + FormatSize(di.AvailableFreeSpace);
            }
            catch
            {
                lblDisk.Text = "安装包约 " + payload + "    ·    需要管理员权限";
            }
        }

        /// <summary>
        /// Picks the largest unit the value reaches: 1,610,612,736 bytes gives 1.5 GB, 5,242,880
        /// gives 5 MB and 3,072 gives 3 KB; GB and MB keep at most one decimal, KB keeps none.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1024d / 1024 / 1024).ToString("0.#") + " GB";
            if (bytes >= 1024L * 1024) return (bytes / 1024d / 1024).ToString("0.#") + " MB";
            return (bytes / 1024d).ToString("0") + " KB";
        }

        // ---------------- 步骤切换 ----------------
        private void ShowPage(int index)
        {
            // The page index decides which panel shows, where the step bar points and how the
            // footer buttons look.
            pagePath.Visible = (index == 0);
            pageOptions.Visible = (index == 1);
            pageProgress.Visible = (index == 2);
            pageFinish.Visible = (index == 3);

            steps.Step = index;

            // 「上一步」只在第二步显示；完成页不再显示「取消」。
            btnBack.Visible = (index == 1);
            // Cancel stays visible on the progress page but is disabled there; going back to page
            // 1, including after a failed install, enables it again.
            btnCancel.Visible = (index < 3);

            if (index == 0)
            {
                btnNext.Text = "下一步";
                btnNext.Enabled = true;
            }
            else if (index == 1)
            {
                btnNext.Text = "安装";
                btnNext.Enabled = true;
                btnCancel.Enabled = true;
            }
            else if (index == 2)
            {
                btnNext.Text = "正在安装…";
                btnNext.Enabled = false;
                btnCancel.Enabled = false;
            }
            else
            {
                btnNext.Text = "完成";
                btnNext.Enabled = true;
            }
        }

        /// <summary>
        /// Moves the wizard forward from the current step, validating the folder on page 0,
        /// starting the install on page 1 and finishing on page 3.
        /// </summary>
        private void Next()
        {
            // Ignored while the worker runs; step 2 has no branch either, so Next does nothing on
            // the progress page.
            if (installing) return;

            if (step == 0)
            {
                try
                {
                    // Any exception from normalizing or checking is shown by its message, and the
                    // wizard stays on page 0.
                    installDir = InstallerEngine.NormalizeDir(txtPath.Text);
                    InstallerEngine.CheckDir(installDir);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "安装位置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                step = 1;
                ShowPage(1);
            }
            else if (step == 1)
            {
                // The page switches before the worker starts, so the progress page and its
                // disabled buttons are in place before the first callback arrives.
                step = 2;
                ShowPage(2);
                StartInstall();
            }
            else if (step == 3)
            {
                // Launches only when the run switch is on, then closes; installing is already
                // false at this point, so the close is not refused.
                if (swRun.Checked) InstallerEngine.Launch(installDir);
                Close();
            }
        }

        private void StartInstall()
        {
            // Set on the UI thread before the thread starts, so navigation and closing are blocked
            // from the first progress callback onward.
            installing = true;
            progress.Value = 0;
            lblPercent.Text = "0%";
            lblStatus.Text = "准备中…";
            lblDetail.Text = "";

            // Switch states and the folder are copied into locals on the UI thread; the worker
            // uses only these copies and never reads controls.
            bool autoStart = swAuto.Checked;
            bool closeTray = !swExit.Checked;   // 不退出 = 关到托盘
            bool shortcut = swShortcut.Checked;
            string dir = installDir;

            Thread worker = new Thread(() =>
            {
                try
                {
                    // Progress arrives on the worker thread and is marshalled by ReportProgress;
                    // completion and failure are queued with BeginInvoke, so InstallDone or
                    // InstallFailed runs on the UI thread after any progress updates already
                    // queued.
                    InstallerEngine.Install(dir, autoStart, closeTray, shortcut, false, (pct, msg) => ReportProgress(pct, msg));
                    BeginInvoke(new Action(InstallDone));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(() => InstallFailed(ex)));
                }
            });
            // A background thread does not keep the process alive on its own, and the FormClosing
            // handler already refuses to close while it runs.
            worker.IsBackground = true;
            worker.Start();
        }

        private void ReportProgress(int pct, string msg)
        {
            // Posts the update to the UI thread and drops it if the form is gone. The posted
            // action checks again because the form may be disposed by the time it runs, and
            // exceptions from BeginInvoke are swallowed.
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    // Clamps to 0 to 100, so a report of 120 shows 100% and -5 shows 0%; the
                    // detail line switches to the done text only at 100.
                    int p = Math.Max(0, Math.Min(100, pct));
                    progress.Value = p;
                    lblPercent.Text = p + "%";
                    lblStatus.Text = msg;
                    lblDetail.Text = p < 100 ? "正在复制文件，请稍等…" : "全部文件已就位。";
                }));
            }
            catch { }
        }

        private void InstallDone()
        {
            // Cleared first so the finish page's buttons and closing work again.
            installing = false;
            progress.Value = 100;
            lblPercent.Text = "100%";
            lblStatus.Text = "安装完成";
            lblDetail.Text = "";
            lblDoneDir.Text = "已安装到  " + installDir;
            bool showOld = false;
            try
            {
                // Offers deletion only if the old folder still exists and is not the install
                // target. Both paths are compared as full paths, case-insensitively, after
                // trimming trailing backslashes, so D:\App\ and d:\app count as the same folder;
                // if GetFullPath throws, no deletion is offered.
                showOld = oldInstallDir != "" && Directory.Exists(oldInstallDir) &&
                          !string.Equals(Path.GetFullPath(oldInstallDir).TrimEnd('\\'),
                              Path.GetFullPath(installDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            if (showOld)
            {
                lblOldInstall.Text = "旧版文件夹：" + oldInstallDir + "（如新版登录正常，可删除）";
                lblOldInstall.Visible = true;
                btnDeleteOld.Visible = true;
            }
            else
            {
                lblOldInstall.Visible = false;
                btnDeleteOld.Visible = false;
            }
            step = 3;
            ShowPage(3);
        }

        private void InstallFailed(Exception ex)
        {
            installing = false;
            // Returns to the options page with the chosen folder and switches intact, so Install
            // can be pressed again or Back used to pick another folder.
            step = 1;
            ShowPage(1);
            MessageBox.Show(this, "安装失败：\n\n" + ex.Message + "\n\n请确认 B·Music 已经退出，或换一个安装位置再试。",
                "B·Music 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only the left button drags; clicks on the close button go to that child control, not
            // to the header.
            if (e.Button != MouseButtons.Left) return;
            try
            {
                // Capture is released first so the caption message can start the system move loop;
                // failures are swallowed and leave the window where it is.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
            catch { }
        }
    }
}
