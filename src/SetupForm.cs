/*
 * Runs a three-page setup dialog that fills the shared Config object and saves it only when the
 * user finishes the last page. BuildUi creates all three pages up front and stacks them in one
 * body panel; ShowStep then keeps exactly one visible, and _step records which page the Next
 * button is acting on. The second page identifies the company through ApiClient.IdentifyAsync,
 * either from the Search button or from Next, and both paths report through SetResult, which also
 * keeps _company current. Config fields change as the user moves forward, and Save, SetupDone and
 * an OK dialog result happen only when Next is pressed on the third page.
 */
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
        /// Page index from 0 to 2; it indexes both _frames and the step captions in ShowStep.
        /// </summary>
        private int _step = 0;
        private TextBox _txtName, _txtPhone;
        private Panel _resultPanel;
        private Label _resultLabel;
        private TextBox _txtCode;
        private Button _btnSearch;
        /// <summary>
        /// Holds the last successful identify result and is null while a lookup runs or after one
        /// fails, so Next never commits a stale company.
        /// </summary>
        private IdentifyResult _company = null;
        private Label _infoLabel;
        /// <summary>
        /// Holds the three page panels in the order BuildFrame1, BuildFrame2 and BuildFrame3 fill
        /// them.
        /// </summary>
        private Panel[] _frames = new Panel[3];

        public SetupForm(Config cfg, SystemInfo si)
        {
            _cfg = cfg;
            _si  = si;
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "راه‌اندازی پشتیبانی آی‌تی‌بان";
            Size = new Size(460, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Theme.Apply(this);
            RightToLeft = RightToLeft.Yes;
            Font = AppFont.Get(9.5f);

            // ── Header
            var hp = Theme.Header("پشتیبانی آی‌تی‌بان", 56);

            _stepLabel = new Label
            {
                Text = "مرحله ۱ از ۳",
                Dock = DockStyle.Top,
                Height = 28,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Ink3,
                BackColor = Theme.Bg,
                RightToLeft = RightToLeft.Yes
            };

            // ── Footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.HeadTint };
            // The Next button stays at the footer's left edge, while the Back button is anchored
            // to the right.
            _btnNext = Theme.Primary("بعدی ←", 10f, new Size(110, 36));
            _btnNext.Location = new Point(12, 12);
            _btnNext.Click += BtnNext_Click;
            _btnBack = Theme.Secondary("→ قبلی", 10f, new Size(90, 36));
            _btnBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnBack.Enabled = false;
            // The footer has no final width yet, so this first position is only a starting point;
            // the Resize handler below keeps Back 12 pixels from the right edge.
            _btnBack.Location = new Point(footer.Width - _btnBack.Width - 12, 12);
            _btnBack.Click += BtnBack_Click;
            footer.Controls.AddRange(new Control[] { _btnNext, _btnBack });
            footer.Resize += (s, e) =>
            {
                _btnBack.Location = new Point(footer.ClientSize.Width - _btnBack.Width - 12, 12);
            };

            // ── Body
            _body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 8, 20, 4),
                BackColor = Theme.Bg,
                RightToLeft = RightToLeft.Yes
            };

            // Docking runs from the last added control to the first, so the header docks to the
            // top first, the step label goes under it, the footer takes the bottom, and the Fill
            // body added first gets only the space left over.
            Controls.Add(_body);
            Controls.Add(footer);
            Controls.Add(_stepLabel);
            Controls.Add(hp);

            BuildFrame1();
            BuildFrame2();
            BuildFrame3();
            // Every page already exists at this point, so ShowStep can hide all but the first.
            ShowStep(0);
        }

        private static FlowLayoutPanel MakeFrame()
        {
            var f = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Theme.Bg,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(0, 4, 0, 0)
            };
            // خودکار پهنای تمام‌شده به اندازه عرض فریم
            f.Resize += (s2, e2) =>
            {
                FlowLayoutPanel p = (FlowLayoutPanel)s2;
                int w = p.ClientSize.Width;
                foreach (Control c in p.Controls)
                    c.Width = w;
            };
            return f;
        }

        private void BuildFrame1()
        {
            var frame = MakeFrame();
            frame.Controls.Add(MakeTitle("اطلاعات شما"));
            frame.Controls.Add(MakeSep());
            frame.Controls.Add(MakeLbl("نام و نام خانوادگی *", true));
            // Both boxes start with whatever the config already holds, so reopening setup shows
            // the earlier answers.
            _txtName = MakeEntry(_cfg.FullName);
            frame.Controls.Add(_txtName);
            frame.Controls.Add(MakeLbl("شماره تماس اضطراری"));
            _txtPhone = MakeEntry(_cfg.EmergencyPhone);
            frame.Controls.Add(_txtPhone);

            _frames[0] = frame;
            _body.Controls.Add(frame);
        }

        private void BuildFrame2()
        {
            var frame = MakeFrame();
            frame.Controls.Add(MakeTitle("شناسایی شرکت"));

            // نتیجه شناسایی
            _resultPanel = new Panel
            {
                Height = 72,
                BackColor = Theme.TealSoft,
                Padding = new Padding(8),
                Margin = new Padding(0, 2, 0, 8)
            };
            _resultLabel = new Label
            {
                Text = "کد شرکت را وارد کنید و جستجو کنید",
                ForeColor = Theme.TealOn,
                Font = AppFont.Get(10),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                RightToLeft = RightToLeft.Yes,
                AutoSize = false
            };
            _resultPanel.Controls.Add(_resultLabel);
            frame.Controls.Add(_resultPanel);

            frame.Controls.Add(MakeSep());
            frame.Controls.Add(MakeLbl("کد شرکت را وارد کنید:"));

            // ردیف کد + جستجو — چسبیده به راست
            var row = new Panel { Height = 40, Margin = new Padding(0, 4, 0, 2) };
            // The code box is left-to-right and forced to upper case, so a Latin code such as
            // ZAG-01 reads and compares the same way on every path.
            _txtCode = Theme.Input(new TextBox
            {
                Font = AppFont.Get(11f, FontStyle.Bold),
                RightToLeft = RightToLeft.No,
                CharacterCasing = CharacterCasing.Upper,
                Width = 150,
                Height = 30
            });
            // Enter runs the search; SuppressKeyPress stops the key from also reaching the text
            // box.
            _txtCode.KeyDown += (s2, e2) => { if (e2.KeyCode == Keys.Return) { e2.SuppressKeyPress = true; _btnSearch.PerformClick(); } };
            // A company found for an earlier code no longer stands once the code is edited.
            _txtCode.TextChanged += (s2, e2) => _company = null;
            _btnSearch = Theme.Primary("جستجو با کد", 9f, new Size(116, 30));
            _btnSearch.Click += BtnSearch_Click;
            row.Controls.AddRange(new Control[] { _txtCode, _btnSearch });
            // Right-aligns the code box in the row and puts the search button 6 pixels to its
            // left; for a row 400 wide, the box sits at x=250 and the button at 250-116-6=128.
            Action<int> reLayout = w =>
            {
                _txtCode.Location = new Point(w - _txtCode.Width, 5);
                _btnSearch.Location = new Point(_txtCode.Left - _btnSearch.Width - 6, 5);
            };
            row.Resize += (s2, e2) => reLayout(row.ClientSize.Width);
            // Also runs on frame resize, because the frame's Resize handler widens the row and
            // this call lays out again with the new width.
            frame.Resize += (s2, e2) => reLayout(row.ClientSize.Width);
            frame.Controls.Add(row);

            frame.Controls.Add(MakeLbl(
                "کد را از کارشناس IT بگیرید؛ مثل ZAG-01", false, true));

            _frames[1] = frame;
            _body.Controls.Add(frame);
        }

        private void BuildFrame3()
        {
            var frame = MakeFrame();
            frame.Controls.Add(MakeTitle("آماده برای شروع"));
            var info = new Panel
            {
                Height = 148,
                BackColor = Theme.TealSoft,
                Padding = new Padding(12),
                Margin = new Padding(0, 4, 0, 0)
            };
            _infoLabel = new Label
            {
                Dock = DockStyle.Fill,
                Font = AppFont.Get(10),
                ForeColor = Theme.TealOn,
                TextAlign = ContentAlignment.MiddleLeft,
                RightToLeft = RightToLeft.Yes,
                AutoSize = false
            };
            info.Controls.Add(_infoLabel);
            frame.Controls.Add(info);

            _frames[2] = frame;
            _body.Controls.Add(frame);
        }

        /// <summary>
        /// Next does a different job for each value of _step, and it is async because the company
        /// page may call the identify service before it moves on.
        /// </summary>
        private async void BtnNext_Click(object s, EventArgs e)
        {
            if (_step == 0)
            {
                // Only the name is required; an empty phone is saved as an empty string.
                if (string.IsNullOrWhiteSpace(_txtName.Text))
                {
                    MessageBox.Show("لطفاً نام خود را وارد کنید", "توجه");
                    return;
                }
                _cfg.FullName       = _txtName.Text.Trim();
                _cfg.EmergencyPhone = _txtPhone.Text.Trim();
                ShowStep(1);
            }
            else if (_step == 1)
            {
                // A code that was typed but never searched, or edited after its search, is looked up
                // here, so the user does not have to press Search first.
                if (_company == null && !string.IsNullOrWhiteSpace(_txtCode.Text))
                {
                    // تلاش برای شناسایی با کد نوشته‌شده
                    string code = _txtCode.Text.Trim().ToUpper();
                    // Next is disabled during the await so a second click cannot run this handler
                    // again before the first lookup ends.
                    _btnNext.Enabled = false;
                    _btnNext.Text = "...";
                    SetResult(null, loading: true, "جستجوی کد «" + code + "»…");
                    // Task.Run unwraps the returned task, so found is the identify result itself,
                    // and after the await the code continues on the UI thread.
                    var found = await Task.Run(() => ApiClient.IdentifyAsync(_si, code));
                    _btnNext.Enabled = true;
                    _btnNext.Text = "بعدی ←";
                    // Reports success or failure and sets _company, which the check below reads.
                    SetResult(found);
                }

                // بررسی مجدد — هشدار ثانویه
                if (_company == null)
                {
                    var warn = MessageBox.Show(
                        "کد شرکت وارد نشده است.\n\n" +
                        "اگر کاربر آزاد هستید، ادامه دهید.\n" +
                        "در غیر این صورت کد شرکت را از مدیر IT بگیرید و وارد کنید.\n\n" +
                        "⚠ بدون کد شرکت، ممکن است تیکت‌های شما با تأخیر بررسی شوند.\n\n" +
                        "می‌توانید بعداً از منوی تنظیمات کد شرکت را وارد کنید.",
                        "توجه",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    // Any answer other than Yes leaves the user on the company page.
                    if (warn != DialogResult.Yes) return;

                    // ثبت به عنوان کاربر آزاد
                    _btnNext.Enabled = false;
                    _btnNext.Text = "...";
                    // Registers the machine with the literal code "free"; if this returns null,
                    // the company fields in the config stay as they were.
                    var freeRes = await Task.Run(() => ApiClient.IdentifyAsync(_si, "free"));
                    _btnNext.Enabled = true;
                    _btnNext.Text = "بعدی ←";
                    if (freeRes != null)
                    {
                        _cfg.CompanyId   = freeRes.CompanyId;
                        _cfg.CompanyName = freeRes.CompanyName;
                        _cfg.ApiToken    = freeRes.ApiToken;
                        _cfg.MatchMethod = freeRes.MatchMethod;
                    }
                }
                else
                {
                    _cfg.CompanyId   = _company.CompanyId;
                    _cfg.CompanyName = _company.CompanyName;
                    _cfg.ApiToken    = _company.ApiToken;
                    _cfg.MatchMethod = _company.MatchMethod;
                }

                _infoLabel.Text =
                    "کامپیوتر: " + _si.ComputerName + "\r\n" +
                    "IP: "       + _si.LocalIp      + "\r\n" +
                    "سیستم: "    + _si.OsInfo.Substring(0, Math.Min(45, _si.OsInfo.Length)) + "\r\n" +
                    "شرکت: "     + (_cfg.CompanyName.Length > 0 ? _cfg.CompanyName : "شناسایی‌نشده");

                ShowStep(2);
            }
            else
            {
                // Only this branch marks setup as done and writes the config; closing the dialog
                // earlier saves nothing.
                _cfg.SetupDone = true;
                _cfg.Save();
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Back is disabled on the first page, so this never asks for step -1; going back does not
        /// undo config values already set.
        /// </summary>
        private void BtnBack_Click(object s, EventArgs e) => ShowStep(_step - 1);

        private async void BtnSearch_Click(object s, EventArgs e)
        {
            string code = _txtCode.Text.Trim().ToUpper();
            // An empty code only shows a prompt and does not call the service.
            if (string.IsNullOrEmpty(code)) { MessageBox.Show("کد شرکت را وارد کنید", "توجه"); return; }
            _btnSearch.Enabled = false;
            _btnSearch.Text = "جستجو...";
            SetResult(null, loading: true, "جستجوی کد «" + code + "»…");
            var result = await Task.Run(() => ApiClient.IdentifyAsync(_si, code));
            // The button is turned back on after SetResult, so a new search cannot start until the
            // result is shown.
            SetResult(result);
            _btnSearch.Enabled = true;
            _btnSearch.Text = "جستجو با کد";
        }

        private void SetResult(IdentifyResult r, bool loading = false, string message = "") =>
            _company = ShowResult(_resultLabel, _resultPanel, r, loading, message);

        /// <summary>
        /// Switches a result panel between three states: loading (gold), found (teal) and not found
        /// (red). Returns the company to keep: r when found, null while loading or not found.
        /// </summary>
        internal static IdentifyResult ShowResult(Label label, Panel panel, IdentifyResult r, bool loading, string message)
        {
            if (loading)
            {
                label.Text = string.IsNullOrEmpty(message) ? "در حال شناسایی شرکت…" : message;
                label.ForeColor = Theme.GoldOn;
                panel.BackColor = Theme.GoldSoft;
            }
            else if (r != null)
            {
                label.Text = "شرکت شناسایی شد ✓\r\n" + r.CompanyName;
                label.ForeColor = Theme.TealOn;
                panel.BackColor = Theme.TealSoft;
            }
            else
            {
                label.Text = "شرکت شناسایی نشد\r\nکد را از کارشناس IT بگیرید";
                label.ForeColor = Theme.RedOn;
                panel.BackColor = Theme.RedSoft;
            }
            return loading ? null : r;
        }

        /// <summary>
        /// Updates the caption, turns Back on for every page but the first, relabels Next as the
        /// finish button on the last page, and shows only page n.
        /// </summary>
        private void ShowStep(int n)
        {
            _step = n;
            string[] names = { "مرحله ۱ از ۳", "مرحله ۲ از ۳", "مرحله ۳ از ۳" };
            _stepLabel.Text = names[n];
            _btnBack.Enabled = (n > 0);
            _btnNext.Text = (n == 2) ? "شروع کنید" : "بعدی ←";
            for (int i = 0; i < _frames.Length; i++)
                _frames[i].Visible = (i == n);
        }

        // ── Helpers ──────────────────────────────────────────────────

        internal static Label MakeTitle(string text) => new Label
        {
            Text = text,
            Font = AppFont.Get(11, FontStyle.Bold),
            ForeColor = Theme.Ink,
            Height = 34,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 4, 0, 2)
        };

        internal static Panel MakeSep() => new Panel
        {
            Height = 1,
            BackColor = Theme.Line,
            Margin = new Padding(0, 0, 0, 8)
        };

        /// <summary>
        /// Small labels use an 8-point font with the lighter ink, and other labels use 10 point, in
        /// bold when asked.
        /// </summary>
        internal static Label MakeLbl(string text, bool bold = false, bool small = false) => new Label
        {
            Text = text,
            Font = AppFont.Get(small ? 8 : 10, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = small ? Theme.Ink3 : Theme.Ink2,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            RightToLeft = RightToLeft.Yes,
            Margin = new Padding(0, 4, 0, 2)
        };

        internal static TextBox MakeEntry(string value = "") => Theme.Input(new TextBox
        {
            Text = value,
            Font = AppFont.Get(10),
            RightToLeft = RightToLeft.Yes,
            Height = 32,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 0, 0, 10)
        });
    }
}
