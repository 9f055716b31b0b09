/*
 * Shows the Windows Forms setup window: it builds every control in code at a measured DPI scale,
 * lets the user choose an install folder and an interface language, and warns when a copy of the
 * app is running from that folder. The install button checks for running copies, locks the inputs
 * and calls InstallerEngine.Install on a background thread. The engine's progress callbacks, and
 * the final success or failure, are posted back to the UI thread with BeginInvoke, which is the
 * only place the isInstalling and isCompleted flags and the controls change during an install. The
 * constructor builds the controls before anything reads txtDestination or cboLang.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MIVELIA.StandaloneInstaller
{
    /// <summary>
    /// Main user interface for the standalone installer.
    /// </summary>
    internal class MainForm : Form
    {
        private TextBox txtDestination;
        private Button btnBrowse;
        private Button btnInstall;
        private Button btnClose;
        private Button btnGuide;
        private Label lblRunning;
        private ProgressBar progressBar;
        private Label lblStatus;
        private CheckBox chkShortcuts;
        private CheckBox chkRun;
        private ComboBox cboLang;

        /// <summary>
        /// isInstalling blocks a second start while the worker runs; isCompleted is set only by the
        /// success callback.
        /// </summary>
        private bool isInstalling = false;
        private bool isCompleted = false;

        /// <summary>
        /// Converts a length authored at 96 DPI into device pixels with Math.Round, which rounds
        /// halves to even. For example, at 144 DPI dpiScale is 1.5, so S(78) = 117 and S(545) =
        /// 817.5, which rounds to 818.
        /// </summary>
        private int S(int value)
        {
            return (int)Math.Round(value * dpiScale);
        }

        // Interface-language choices (code, label), parallel to cboLang's items.
        private List<KeyValuePair<string, string>> langItems = new List<KeyValuePair<string, string>>();

        /// <summary>Fill the language combo, defaulting to the installed/system language.</summary>
        private void FillLanguages()
        {
            // cboLang exists only when UiLanguage.Enabled, so without it there is nothing to fill.
            if (cboLang == null)
            {
                return;
            }
            // The language is read from the currently chosen folder, so this runs again after
            // every folder change.
            string detected = UiLanguage.ReadCurrent(txtDestination.Text.Trim());
            langItems = UiLanguage.Options();
            // A language the app added that we do not list itself: keep it selectable.
            if (detected != null && !UiLanguage.IsOption(detected))
            {
                langItems.Add(new KeyValuePair<string, string>(detected, "Giữ nguyên (" + detected + ")"));
            }

            // With no detected language the default is matched instead. If no item matches, select
            // stays 0 and the first option is shown.
            string current = detected ?? Config.LangDefault;
            cboLang.Items.Clear();
            int select = 0;
            for (int i = 0; i < langItems.Count; i++)
            {
                cboLang.Items.Add(langItems[i].Value);
                if (string.Equals(langItems[i].Key, current, StringComparison.OrdinalIgnoreCase))
                {
                    select = i;
                }
            }
            // Setting SelectedIndex to 0 on an empty combo would throw, so the assignment is
            // skipped.
            if (cboLang.Items.Count > 0)
            {
                cboLang.SelectedIndex = select;
            }
        }

        /// <summary>
        /// Combo items were added in the same order as langItems, so the selected index maps
        /// straight to a language code. Null means no combo, no selection, or an index outside the
        /// list.
        /// </summary>
        private string SelectedLanguage()
        {
            if (cboLang == null || cboLang.SelectedIndex < 0 || cboLang.SelectedIndex >= langItems.Count)
            {
                return null;
            }
            return langItems[cboLang.SelectedIndex].Key;
        }

        // Display scale, >= 1. Positions below are authored at 96 DPI; S() of
        // every length and margin keeps the layout intact at 125 %,
        // 150 % and laptop scaling instead of clipping.
        private float dpiScale = 1f;

        /// <summary>
        /// InitializeComponent must run first: it measures dpiScale and creates txtDestination and
        /// cboLang, which the two calls below read.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InstallerEngine.OwnerWindow = this;
            InstallerEngine.IsSilentMode = false;

            UpdateRunningWarning();
            FillLanguages();
        }

        /// <summary>Center on the work area of the screen under the cursor rather than the OS top-left spawn point.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // The form is centred on the work area, which excludes the taskbar, of the monitor
                // that holds the cursor. Any failure falls back to CenterToScreen.
                Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                Location = new Point(
                    wa.Left + (wa.Width - Width) / 2,
                    wa.Top + (wa.Height - Height) / 2);
            }
            catch
            {
                CenterToScreen();
            }
        }

        /// <summary>
        /// Correctly-sized logo for the installer header. ToBitmap() on a small
        /// icon yields its smallest frame (e.g. 48 px) which is then stretched,
        /// so select the largest frame and downscale it to the target size.
        /// </summary>
        private Bitmap LoadLogoBitmap(int sizePx)
        {
            try
            {
                // Pinpoint the largest mivelia_logo.ico frame rather than falling back
                // to a smaller embedded resource icon.
                using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("mivelia_logo.ico"))
                {
                    if (rs != null)
                    {
                        // Asking for 256 by 256 makes Icon pick the frame closest to that size,
                        // and ToBitmap then gives a large source image to scale down from.
                        using (Icon large = new Icon(rs, 256, 256))
                        using (Bitmap big = large.ToBitmap())
                        {
                            // The new bitmap belongs to the caller. It is drawn with high-quality
                            // bicubic filtering into a square of exactly sizePx.
                            Bitmap result = new Bitmap(sizePx, sizePx);
                            using (Graphics g = Graphics.FromImage(result))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                g.DrawImage(big, new Rectangle(0, 0, sizePx, sizePx));
                            }
                            return result;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Fallback when the resource is missing or unreadable. It relies on the form's
                // Icon, which InitializeComponent sets before creating the logo.
                if (this.Icon != null)
                {
                    return this.Icon.ToBitmap();
                }
            }
            catch
            {
            }
            // Null leaves the header PictureBox empty instead of failing the window.
            return null;
        }

        /// <summary>
        /// Any failure to open the link is swallowed after the Explorer attempt, so a click never
        /// raises an error.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                // Default browser through the shell; Explorer as a fallback.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                try
                {
                    Process.Start("explorer.exe", url);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Measures the screen's DPI first, clamped to at least 1, because every position and size
        /// after it goes through S(). AutoScaleMode is None so WinForms does not scale a second
        /// time. When UiLanguage.Enabled, a 36-unit language row is inserted at 158–162, and extra
        /// shifts the running warning, progress bar, status, checkboxes and form height down by the
        /// same amount. The Browse button is sized from the textbox's real PreferredHeight and
        /// offset by half the difference so the two stay vertically aligned.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // Measure the real display DPI so positions and the window fit
            // at the user's display scaling (125 %, 150 %) and on laptops.
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    dpiScale = g.DpiX / 96f;
                }
            }
            catch
            {
                dpiScale = 1f;
            }
            if (dpiScale < 1f)
            {
                dpiScale = 1f;
            }
            this.AutoScaleMode = AutoScaleMode.None; // everything is scaled by S() explicitly
            this.Text = string.Format("MIVELIA Setup - {0} v{1}", Config.AppName, Config.AppVersion);
            int extra = UiLanguage.Enabled ? 36 : 0;
            this.ClientSize = new Size(S(545), S(350 + extra));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(248, 250, 252); // premium light slate background
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            try
            {
                using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("mivelia_logo.ico"))
                {
                    this.Icon = rs != null ? new Icon(rs) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                }
            }
            catch
            {
                try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                catch { }
            }

            // Header Banner
            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = S(78),
                BackColor = Color.FromArgb(15, 23, 42) // premium deep blue/charcoal dark header
            };

            int logoPx = S(44);

            PictureBox picLogo = new PictureBox
            {
                Location = new Point(S(18), S(17)),
                Size = new Size(logoPx, logoPx),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = LoadLogoBitmap(logoPx)
            };

            Label lblAppTitle = new Label
            {
                Text = Config.AppName,
                Font = new Font("Segoe UI", 13.5F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.White,
                Location = new Point(S(72), S(12)),
                AutoSize = true
            };

            Label lblAppVersion = new Label
            {
                Text = "Ứng dụng chạy độc lập • Phiên bản v0.21.1.2 • Miễn phí 100%",
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(148, 163, 184), // cool gray accent
                Location = new Point(S(74), S(43)),
                AutoSize = true
            };

            Label lblBadge = new Label
            {
                Text = "MIỄN PHÍ",
                Font = new Font("Segoe UI", 8F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(251, 146, 60), // premium orange highlight
                AutoSize = true
            };

            pnlHeader.Controls.Add(picLogo);
            pnlHeader.Controls.Add(lblAppTitle);
            pnlHeader.Controls.Add(lblAppVersion);
            pnlHeader.Controls.Add(lblBadge);

            // Right-align badge dynamically
            pnlHeader.Resize += (s, e) =>
            {
                lblBadge.Location = new Point(pnlHeader.ClientSize.Width - lblBadge.PreferredWidth - S(20), S(15));
            };

            // Install Folder Selection Panel
            Label lblDestTitle = new Label
            {
                Text = "Thư mục cài đặt:",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(30, 41, 59),
                Location = new Point(S(20), S(96)),
                AutoSize = true
            };

            txtDestination = new TextBox
            {
                Text = Config.DefaultTarget,
                Location = new Point(S(20), S(122)),
                Width = S(410),
                ReadOnly = true,
                BackColor = Color.White
            };

            // Match the button to the textbox's real height so the row looks
            // the same at any display scaling.
            int txtTargetHeight = txtDestination.PreferredHeight;
            int btnBrowseHeight = Math.Max(S(26), txtTargetHeight + S(2));
            btnBrowse = new Button
            {
                Text = "Chọn...",
                Location = new Point(S(440), S(122) - (btnBrowseHeight - txtTargetHeight) / 2),
                Width = S(85),
                Height = btnBrowseHeight,
                FlatStyle = FlatStyle.System
            };
            btnBrowse.Click += BtnBrowse_Click;

            // Interface language.
            Label lblLangTitle = null;
            if (UiLanguage.Enabled)
            {
                lblLangTitle = new Label
                {
                    Text = "Ngôn ngữ giao diện:",
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                    ForeColor = Color.FromArgb(30, 41, 59),
                    Location = new Point(S(20), S(162)),
                    AutoSize = true
                };
                cboLang = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(S(170), S(158)),
                    Width = S(260)
                };
            }

            // Warning if app is running, status, progress bar
            lblRunning = new Label
            {
                Text = "⚠ MIVELIA PDF Editor đang mở. Hãy đóng ứng dụng trước khi cài để cập nhật trọn vẹn.",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(180, 83, 9),
                Location = new Point(S(20), S(154 + extra)),
                Size = new Size(S(505), S(20)),
                Visible = false
            };

            progressBar = new ProgressBar
            {
                Location = new Point(S(20), S(178 + extra)),
                Width = S(505),
                Height = S(22),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            lblStatus = new Label
            {
                Text = "Sẵn sàng cài đặt. Không cần đăng ký hay bản quyền: bấm 'Cài đặt ngay'.",
                Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(71, 85, 105),
                Location = new Point(S(20), S(208 + extra)),
                Size = new Size(S(505), S(22))
            };

            // Checkbox options
            chkShortcuts = new CheckBox
            {
                Text = "Tạo lối tắt trên Desktop và Start Menu (mục MIVELIA)",
                Checked = true,
                Location = new Point(S(20), S(236 + extra)),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            chkRun = new CheckBox
            {
                Text = "Mở MIVELIA PDF Editor sau khi cài xong",
                Checked = true,
                Location = new Point(S(20), S(262 + extra)),
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85)
            };

            // Lower Website footer
            Panel pnlFooter = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = S(55),
                BackColor = Color.FromArgb(241, 245, 249)
            };

            LinkLabel linkWeb = new LinkLabel
            {
                Text = "https://portal.example",
                Location = new Point(S(20), S(18)),
                AutoSize = true,
                LinkColor = Color.FromArgb(37, 99, 235)
            };
            linkWeb.LinkClicked += (s, e) => OpenUrl("https://portal.example/editor");

            // Install Action Buttons
            btnGuide = new Button
            {
                Text = "Hướng dẫn",
                Location = new Point(S(205), S(12)),
                Width = S(100),
                Height = S(32),
                BackColor = Color.FromArgb(224, 242, 254), // premium blue tint
                ForeColor = Color.FromArgb(3, 105, 161),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            btnGuide.FlatAppearance.BorderSize = 0;
            btnGuide.Click += (s, e) => OpenUrl("https://portal.example/editor#guide");

            btnInstall = new Button
            {
                Text = "Cài đặt ngay",
                Location = new Point(S(315), S(12)),
                Width = S(110),
                Height = S(32),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Click += BtnInstall_Click;

            btnClose = new Button
            {
                Text = "Hủy",
                Location = new Point(S(435), S(12)),
                Width = S(90),
                Height = S(32),
                BackColor = Color.FromArgb(226, 232, 240),
                ForeColor = Color.FromArgb(51, 65, 85),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();

            pnlFooter.Controls.Add(linkWeb);
            pnlFooter.Controls.Add(btnGuide);
            pnlFooter.Controls.Add(btnInstall);
            pnlFooter.Controls.Add(btnClose);

            // Assemble
            this.Controls.Add(pnlHeader);
            this.Controls.Add(lblDestTitle);
            this.Controls.Add(txtDestination);
            this.Controls.Add(btnBrowse);
            if (lblLangTitle != null)
            {
                this.Controls.Add(lblLangTitle);
                this.Controls.Add(cboLang);
            }
            this.Controls.Add(lblRunning);
            this.Controls.Add(progressBar);
            this.Controls.Add(lblStatus);
            this.Controls.Add(chkShortcuts);
            this.Controls.Add(chkRun);
            this.Controls.Add(pnlFooter);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void UpdateRunningWarning()
        {
            // The warning is visible whenever InstallerEngine reports at least one running copy
            // for the trimmed folder path.
            lblRunning.Visible = InstallerEngine.RunningCopies(txtDestination.Text.Trim()).Count > 0;
        }

        /// <summary>
        /// The dialog starts at the current folder. On OK, the running warning and the language
        /// list are refreshed, because both depend on the folder.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Chọn thư mục cài MIVELIA PDF Editor:";
                fbd.SelectedPath = txtDestination.Text;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    txtDestination.Text = fbd.SelectedPath;
                    UpdateRunningWarning();
                    FillLanguages();
                }
            }
        }

        private void BtnInstall_Click(object sender, EventArgs e)
        {
            if (isCompleted)
            {
                this.Close();
                return;
            }

            // A second click while the worker runs does nothing. The button is also disabled
            // below.
            if (isInstalling)
            {
                return;
            }

            // The folder is captured here on the UI thread because the worker thread must not read
            // controls.
            string targetDir = txtDestination.Text.Trim();

            // A running copy holds DLL locks: installing over it fails halfway.
            if (InstallerEngine.RunningCopies(targetDir).Count > 0)
            {
                // Retry does not loop: the check below runs once more, and if the app is still
                // running, or Cancel was chosen, the click ends without installing.
                DialogResult choice = MessageBox.Show(
                    this,
                    string.Format("{0} đang mở từ thư mục cài.\n\n" +
                        "Đóng {0} (lưu tài liệu trước) rồi bấm 'Retry', hoặc 'Cancel' để dừng.",
                        Config.AppName),
                    "Ứng dụng đang chạy",
                    MessageBoxButtons.RetryCancel,
                    MessageBoxIcon.Warning);
                UpdateRunningWarning();
                if (choice != DialogResult.Retry || InstallerEngine.RunningCopies(targetDir).Count > 0)
                {
                    return;
                }
            }

            // chkRun stays enabled because it is read only when the install succeeds, so the user
            // can change it while the install runs.
            isInstalling = true;
            btnInstall.Enabled = false;
            btnBrowse.Enabled = false;
            btnClose.Enabled = false;
            chkShortcuts.Enabled = false;
            if (cboLang != null)
            {
                cboLang.Enabled = false;
            }

            lblStatus.ForeColor = Color.FromArgb(37, 99, 235);

            // Both options are read on the UI thread before the worker starts.
            bool shortcuts = chkShortcuts.Checked;
            string language = SelectedLanguage();

            Thread installThread = new Thread(delegate ()
            {
                try
                {
                    InstallerEngine.Install(
                        targetDir,
                        shortcuts,
                        language,
                        delegate (int percent, string status)
                        {
                            // Posts each progress report to the UI thread. The percentage is
                            // clamped because ProgressBar.Value throws outside 0–100, so 120 shows
                            // as 100 and -5 as 0.
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                progressBar.Value = Math.Min(100, Math.Max(0, percent));
                                lblStatus.Text = status;
                            }));
                        });

                    // Runs only if Install returned without throwing. It switches the form into
                    // its finished state.
                    this.BeginInvoke(new MethodInvoker(() =>
                    {
                        isInstalling = false;
                        isCompleted = true;
                        progressBar.Value = 100;
                        lblStatus.Text = string.Format("✓ Đã cài {0} v{1}. Mở từ lối tắt \"{2}\" trên Desktop hoặc Start Menu ▸ MIVELIA.",
                            Config.AppName, Config.AppVersion, Config.ShortcutName);
                        lblStatus.ForeColor = Color.FromArgb(22, 101, 52);
                        // A language warning from the engine replaces the success text and changes
                        // its colour to amber.
                        if (InstallerEngine.LanguageWarning != null)
                        {
                            lblStatus.Text = "✓ Đã cài. " + InstallerEngine.LanguageWarning;
                            lblStatus.ForeColor = Color.FromArgb(180, 83, 9);
                        }

                        // The install button is hidden, the guide button moves right into its
                        // place, and Close is restyled as the finish button.
                        btnInstall.Visible = false;
                        btnGuide.Location = new Point(S(325), S(12));

                        btnClose.Text = "Hoàn tất";
                        btnClose.BackColor = Color.FromArgb(37, 99, 235);
                        btnClose.ForeColor = Color.White;
                        btnClose.Enabled = true;

                        // The app is launched from its install folder. A failed launch is ignored,
                        // so the success state stays.
                        if (chkRun.Checked)
                        {
                            try
                            {
                                string exePath = Path.Combine(targetDir, Config.Exe);
                                Process.Start(new ProcessStartInfo(exePath)
                                {
                                    WorkingDirectory = targetDir,
                                    UseShellExecute = true
                                });
                            }
                            catch
                            {
                            }
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // On failure, every input is unlocked and isInstalling is cleared, so the user
                    // can change the options and install again.
                    this.BeginInvoke(new MethodInvoker(() =>
                    {
                        isInstalling = false;
                        btnInstall.Enabled = true;
                        btnBrowse.Enabled = true;
                        btnClose.Enabled = true;
                        chkShortcuts.Enabled = true;
                        if (cboLang != null)
                        {
                            cboLang.Enabled = true;
                        }

                        lblStatus.Text = "Lỗi cài đặt: " + ex.Message;
                        lblStatus.ForeColor = Color.FromArgb(220, 38, 38);

                        MessageBox.Show(
                            this,
                            "Có lỗi xảy ra trong quá trình cài đặt:\n\n" + ex.Message,
                            "Lỗi cài đặt",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }));
                }
            });

            // As a background thread, it does not keep the process alive if the window is closed
            // mid-install.
            installThread.IsBackground = true;
            installThread.Start();
        }
    }
}
