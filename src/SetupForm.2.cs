using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalteZa
{
    public class SetupForm : Form
    {
        private readonly Config _cfg;
        private readonly SystemInfo _si;

        private Label _stepLabel;
        private Panel _body;
        private Button _btnNext, _btnBack;
        /// <summary>
        /// The current wizard step, from 0 to 2. It is set only through ShowStep and is used as the
        /// index into _frames.
        /// </summary>
        private int _step = 0;

        // ── Step 1 controls ──
        private TextBox _txtName, _txtPhone;

        // ── Step 2 controls ──
        private Panel _resultPanel;
        private Label _resultLabel;
        private TextBox _txtCode;
        private Button _btnSearch;
        /// <summary>
        /// This holds the result of the last successful lookup. It is null before any search, while
        /// a search is running, and after a failed one.
        /// </summary>
        private IdentifyResult _company;

        // ── Step 3 ──
        private Label _infoLabel;

        private Panel[] _frames = new Panel[3];

        public SetupForm(Config cfg, SystemInfo si)
        {
            _cfg = cfg;
            _si = si;
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "راه‌اندازی IT Manager Client";
            Size = new Size(460, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(240, 244, 255);
            RightToLeft = RightToLeft.Yes;
            Font = AppFont.Get(9.5f);

            // ── Header ──
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = Color.FromArgb(37, 99, 235)
            };
            var hTitle = new Label
            {
                Text = "IT Manager Client",
                ForeColor = Color.White,
                Font = AppFont.Get(13, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.No
            };
            header.Controls.Add(hTitle);

            // ── Step indicator ──
            _stepLabel = new Label
            {
                Text = "مرحله ۱ از ۳",
                Dock = DockStyle.Top,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(148, 163, 184),
                BackColor = Color.FromArgb(240, 244, 255),
                RightToLeft = RightToLeft.Yes
            };

            // ── Footer ──
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = Color.FromArgb(232, 237, 248)
            };
            _btnNext = new Button
            {
                Text = "بعدی ←",
                Font = AppFont.Get(10, FontStyle.Bold),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(110, 36),
                Location = new Point(12, 12),
                Cursor = Cursors.Hand
            };
            _btnNext.FlatAppearance.BorderSize = 0;
            _btnNext.Click += BtnNext_Click;

            _btnBack = new Button
            {
                Text = "→ قبلی",
                Font = AppFont.Get(10, FontStyle.Regular),
                BackColor = Color.FromArgb(209, 213, 219),
                ForeColor = Color.FromArgb(55, 65, 81),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(90, 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand,
                Enabled = false
            };
            // footer.Width here is still the panel's default width, because docking hasn't sized
            // it yet. The Resize handler below moves the button once the footer gets its real
            // width.
            _btnBack.Location = new Point(footer.Width - _btnBack.Width - 12, 12);
            _btnBack.FlatAppearance.BorderSize = 0;
            _btnBack.Click += BtnBack_Click;

            footer.Controls.AddRange(new Control[] { _btnNext, _btnBack });
            // With right-to-left layout, Back sits at the right edge and Next stays 12px from the
            // left.
            footer.Resize += (_, __) => _btnBack.Location = new Point(footer.ClientSize.Width - _btnBack.Width - 12, 12);

            // ── Body ──
            _body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 8, 20, 4),
                BackColor = Color.FromArgb(240, 244, 255),
                RightToLeft = RightToLeft.Yes
            };

            // Docking is laid out from the last-added control back to the first. So the header
            // takes the top edge first, the step label sits under it, and the footer takes the
            // bottom. The body is added first so its Fill gets only the space left over. Changing
            // this order changes the layout.
            Controls.Add(_body);
            Controls.Add(footer);
            Controls.Add(_stepLabel);
            Controls.Add(header);

            BuildFrame1();
            BuildFrame2();
            BuildFrame3();
            ShowStep(0);
        }

        // ── Frame builders (FlowLayoutPanel = clean stacking, no absolute X/Y) ──

        private static FlowLayoutPanel MakeFrame()
        {
            var f = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Color.FromArgb(240, 244, 255),
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(0, 4, 0, 0)
            };
            // Stretch children to full panel width whenever the frame resizes
            f.Resize += (s, e) =>
            {
                var panel = (FlowLayoutPanel)s;
                int w = panel.ClientSize.Width;
                foreach (Control c in panel.Controls)
                    c.Width = w;
            };
            return f;
        }

        private void BuildFrame1()
        {
            var f = MakeFrame();

            f.Controls.Add(MakeTitle("👤 اطلاعات شما"));
            f.Controls.Add(MakeSep());
            f.Controls.Add(MakeLbl("نام و نام خانوادگی *", bold: true));
            // The fields are pre-filled from the existing config, so running the wizard again
            // shows the earlier values.
            _txtName = MakeEntry(_cfg.FullName);
            f.Controls.Add(_txtName);
            f.Controls.Add(MakeLbl("شماره تماس اضطراری"));
            _txtPhone = MakeEntry(_cfg.EmergencyPhone);
            f.Controls.Add(_txtPhone);

            _frames[0] = f;
            _body.Controls.Add(f);
        }

        private void BuildFrame2()
        {
            var f = MakeFrame();

            f.Controls.Add(MakeTitle("🏢 شناسایی شرکت"));

            // Result box
            _resultPanel = new Panel
            {
                Height = 72,
                BackColor = Color.FromArgb(239, 246, 255),
                Padding = new Padding(8),
                Margin = new Padding(0, 2, 0, 8)
            };
            _resultLabel = new Label
            {
                Text = "کد شرکت را وارد کنید و جستجو کنید",
                ForeColor = Color.FromArgb(30, 64, 175),
                Font = AppFont.Get(10),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                AutoSize = false
            };
            _resultPanel.Controls.Add(_resultLabel);
            f.Controls.Add(_resultPanel);

            f.Controls.Add(MakeSep());
            f.Controls.Add(MakeLbl("کد شرکت را وارد کنید:"));

            // Row: code input on the right, search button to its left
            var row = new Panel { Height = 40, Margin = new Padding(0, 4, 0, 2) };
            _txtCode = new TextBox
            {
                Font = AppFont.Get(11, FontStyle.Bold),
                RightToLeft = RightToLeft.Yes,
                Width = 150,
                Height = 30
            };
            _btnSearch = new Button
            {
                Text = "جستجو با کد",
                Font = AppFont.Get(9, FontStyle.Bold),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Width = 116,
                Height = 30,
                Cursor = Cursors.Hand
            };
            _btnSearch.FlatAppearance.BorderSize = 0;
            _btnSearch.Click += BtnSearch_Click;

            row.Controls.AddRange(new Control[] { _txtCode, _btnSearch });
            row.Resize += (_, __) =>
            {
                int rw = row.ClientSize.Width;
                // The code box sits flush against the right edge, and the search button sits 6px
                // to its left. For example, a 400px row puts the box at x=250 and the button at
                // x=128.
                _txtCode.Location = new Point(rw - _txtCode.Width, 5);
                _btnSearch.Location = new Point(_txtCode.Left - _btnSearch.Width - 6, 5);
            };
            // This handler is attached after the stretch handler that MakeFrame adds, so it runs
            // second. By then the row has already been widened to the frame's width, and the row's
            // width is read here only when the event fires.
            f.Resize += (_, __) => ((Action<int>)(w => {
                _txtCode.Location = new Point(w - _txtCode.Width, 5);
                _btnSearch.Location = new Point(_txtCode.Left - _btnSearch.Width - 6, 5);
            }))(row.ClientSize.Width);

            f.Controls.Add(row);
            f.Controls.Add(MakeLbl("مثال: company1 — company2", small: true));

            _frames[1] = f;
            _body.Controls.Add(f);
        }

        private void BuildFrame3()
        {
            var f = MakeFrame();

            f.Controls.Add(MakeTitle("✅ آماده برای شروع!"));

            var infoBox = new Panel
            {
                Height = 148,
                BackColor = Color.FromArgb(239, 246, 255),
                Padding = new Padding(12),
                Margin = new Padding(0, 4, 0, 0)
            };
            _infoLabel = new Label
            {
                Dock = DockStyle.Fill,
                Font = AppFont.Get(10),
                ForeColor = Color.FromArgb(30, 64, 175),
                TextAlign = ContentAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                AutoSize = false
            };
            infoBox.Controls.Add(_infoLabel);
            f.Controls.Add(infoBox);

            _frames[2] = f;
            _body.Controls.Add(f);
        }

        // ── Events ──

        private async void BtnNext_Click(object sender, EventArgs e)
        {
            if (_step == 0)
            {
                if (string.IsNullOrWhiteSpace(_txtName.Text))
                {
                    MessageBox.Show("لطفاً نام خود را وارد کنید", "توجه");
                    return;
                }
                // The name is required and stored trimmed. The phone is optional and may be saved
                // as an empty string.
                _cfg.FullName = _txtName.Text.Trim();
                _cfg.EmergencyPhone = _txtPhone.Text.Trim();
                ShowStep(1);
            }
            else if (_step == 1)
            {
                // If user typed a code but hasn't searched yet, auto-search now
                if (_company == null && !string.IsNullOrWhiteSpace(_txtCode.Text))
                {
                    // Codes are trimmed and upper-cased the same way as in the search button, so
                    // "company1" is sent as "COMPANY1".
                    var code = _txtCode.Text.Trim().ToUpper();
                    _btnNext.Enabled = false;
                    _btnNext.Text = "...";
                    SetResult(null, loading: true, message: $"⏳ جستجوی کد «{code}»...");
                    // Task.Run with an async lambda unwraps the inner task, so the result is the
                    // IdentifyResult itself. Because the handler awaits on the UI thread, the
                    // lines after it resume there and may touch controls.
                    var result = await Task.Run(() => ApiClient.IdentifyAsync(_si, code));
                    _btnNext.Enabled = true;
                    _btnNext.Text = "بعدی ←";
                    SetResult(result);
                }

                // Still no company — warn and ask
                if (_company == null)
                {
                    var ans = MessageBox.Show(
                        "کد شرکت وارد نشده است.\n\n" +
                        "اگر کاربر آزاد هستید، ادامه دهید.\n" +
                        "در غیر این صورت کد شرکت را از مدیر IT بگیرید و وارد کنید.\n\n" +
                        "⚠ بدون کد شرکت، ممکن است تیکت‌های شما با تأخیر بررسی شوند.\n\n" +
                        "می‌توانید بعداً از منوی تنظیمات کد شرکت را وارد کنید.",
                        "توجه",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                    // Any answer other than Yes leaves the wizard on step 2 so a code can still be
                    // entered.
                    if (ans != DialogResult.Yes) return;

                    // Identify as free
                    _btnNext.Enabled = false;
                    _btnNext.Text = "...";
                    // The literal "free" is sent as written, without the upper-casing applied to
                    // typed codes.
                    var freeResult = await Task.Run(() => ApiClient.IdentifyAsync(_si, "free"));
                    _btnNext.Enabled = true;
                    _btnNext.Text = "بعدی ←";
                    // If this lookup returns null, the company fields in the config keep whatever
                    // values they already had.
                    if (freeResult != null)
                    {
                        _cfg.CompanyId = freeResult.CompanyId;
                        _cfg.CompanyName = freeResult.CompanyName;
                        _cfg.ApiToken = freeResult.ApiToken;
                        _cfg.MatchMethod = freeResult.MatchMethod;
                    }
                }
                else
                {
                    _cfg.CompanyId = _company.CompanyId;
                    _cfg.CompanyName = _company.CompanyName;
                    _cfg.ApiToken = _company.ApiToken;
                    _cfg.MatchMethod = _company.MatchMethod;
                }

                // Fill info summary for step 3
                _infoLabel.Text =
                    $"💻 کامپیوتر: {_si.ComputerName}\r\n" +
                    $"🌐 IP: {_si.LocalIp}\r\n" +
                    $"🖥 سیستم: {_si.OsInfo.Substring(0, Math.Min(45, _si.OsInfo.Length))}\r\n" +
                    $"🏢 شرکت: {(_cfg.CompanyName.Length > 0 ? _cfg.CompanyName : "شناسایی‌نشده")}";

                ShowStep(2);
            }
            else
            {
                // SetupDone is set before Save so that the saved configuration records the
                // finished setup.
                _cfg.SetupDone = true;
                _cfg.Save();
                // Returning OK lets the caller tell a completed wizard apart from one closed with
                // the window button.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void BtnBack_Click(object sender, EventArgs e)
        {
            // Back is disabled on step 0 by ShowStep, so from the UI this only ever moves to step
            // 0 or 1.
            ShowStep(_step - 1);
        }

        private async void BtnSearch_Click(object sender, EventArgs e)
        {
            var code = _txtCode.Text.Trim().ToUpper();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show("کد شرکت را وارد کنید", "توجه");
                return;
            }

            // The button is disabled while a lookup is running so that repeated clicks cannot
            // start overlapping searches. Its text is restored once the result has been shown.
            _btnSearch.Enabled = false;
            _btnSearch.Text = "جستجو...";
            SetResult(null, loading: true, message: $"⏳ جستجوی کد «{code}»...");

            var result = await Task.Run(() => ApiClient.IdentifyAsync(_si, code));
            // A null result shows the failure message and leaves no company selected.
            SetResult(result);

            _btnSearch.Enabled = true;
            _btnSearch.Text = "جستجو با کد";
        }

        private void SetResult(IdentifyResult r, bool loading = false, string message = "")
        {
            if (loading)
            {
                // Clearing the company while a lookup is running means an earlier successful
                // result can never be saved for a code that is still being searched. Step 2 treats
                // a null company as "not identified".
                _company = null;
                _resultLabel.Text = string.IsNullOrEmpty(message) ? "⏳ در حال شناسایی شرکت..." : message;
                _resultLabel.ForeColor = Color.FromArgb(146, 64, 14);
                _resultPanel.BackColor = Color.FromArgb(254, 249, 195);
            }
            else if (r != null)
            {
                _company = r;
                _resultLabel.Text = $"✅ شرکت شناسایی شد\r\n🏢 {r.CompanyName}";
                _resultLabel.ForeColor = Color.FromArgb(22, 101, 52);
                _resultPanel.BackColor = Color.FromArgb(240, 253, 244);
            }
            else
            {
                _company = null;
                _resultLabel.Text = "❌ شرکت شناسایی نشد\r\nکد را از مدیر IT بگیرید";
                _resultLabel.ForeColor = Color.FromArgb(159, 18, 57);
                _resultPanel.BackColor = Color.FromArgb(255, 241, 242);
            }
        }

        /// <summary>
        /// n must be 0, 1 or 2. It indexes both stepLabels and _frames, and it also decides the
        /// Next caption.
        /// </summary>
        private void ShowStep(int n)
        {
            _step = n;
            var stepLabels = new[] { "مرحله ۱ از ۳", "مرحله ۲ از ۳", "مرحله ۳ از ۳" };
            _stepLabel.Text = stepLabels[n];
            _btnBack.Enabled = n > 0;
            _btnNext.Text = (n == 2) ? "🚀 شروع کنید" : "بعدی ←";
            // All three frames are docked Fill in the same body, so only the frame for the current
            // step is left visible.
            for (int i = 0; i < _frames.Length; i++)
                _frames[i].Visible = (i == n);
        }

        // ── Helpers ──

        private static Label MakeTitle(string text) => new Label
        {
            Text = text,
            Font = AppFont.Get(11, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Height = 34,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 4, 0, 2)
        };

        private static Panel MakeSep() => new Panel
        {
            Height = 1,
            BackColor = Color.FromArgb(226, 232, 240),
            Margin = new Padding(0, 0, 0, 8)
        };

        private static Label MakeLbl(string text, bool bold = false, bool small = false) => new Label
        {
            Text = text,
            Font = AppFont.Get(small ? 8f : 10f, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = small ? Color.FromArgb(148, 163, 184) : Color.FromArgb(71, 85, 105),
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 4, 0, 2)
        };

        private static TextBox MakeEntry(string value = "") => new TextBox
        {
            Text = value,
            Font = AppFont.Get(10),
            RightToLeft = RightToLeft.Yes,
            Height = 32,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 0, 0, 10)
        };
    }
}
