/*
 * Shows a one-page settings dialog for changing the user's name, emergency phone and company on
 * an existing install. The boxes start from the shared Config object, but nothing in it changes
 * until Save is pressed; Cancel, or closing the window, leaves the config as it was. The company
 * code is looked up through ApiClient.IdentifyAsync from the Search button (or Enter in the code
 * box), and SetResult shows the outcome the same way the setup dialog does while keeping _company
 * current. Save writes the name and phone, switches the device to the found company when it
 * differs from the saved one, saves the config and closes with an OK result. Titles, labels and
 * text boxes, and the result panel's three states, come from SetupForm's helpers.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalteZa
{
    public class SettingsForm : Form
    {
        private readonly Config _cfg;
        private readonly SystemInfo _si;
        private TextBox _txtName, _txtPhone;
        private Label _companyLabel;
        private Panel _resultPanel;
        private Label _resultLabel;
        private TextBox _txtCode;
        private Button _btnSearch;
        private Button _btnSave, _btnCancel;
        /// <summary>
        /// Holds the last successful identify result and is null while a lookup runs or after one
        /// fails, so Save never switches to a stale company.
        /// </summary>
        private IdentifyResult _company = null;

        public SettingsForm(Config cfg, SystemInfo si)
        {
            _cfg = cfg;
            _si  = si;
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "تنظیمات";
            Size = new Size(460, 640);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Theme.Apply(this);
            RightToLeft = RightToLeft.Yes;
            Font = AppFont.Get(9.5f);

            // ── Header
            var hp = Theme.Header("تنظیمات", 56);

            // ── Footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.HeadTint };
            _btnSave = Theme.Primary("ذخیره", 10f, new Size(110, 36));
            _btnSave.Location = new Point(12, 12);
            _btnSave.Click += BtnSave_Click;
            _btnCancel = Theme.Secondary("انصراف", 10f, new Size(90, 36));
            _btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnCancel.Location = new Point(footer.Width - _btnCancel.Width - 12, 12);
            // The Cancel result closes the dialog on its own, with no handler and no config
            // change.
            _btnCancel.DialogResult = DialogResult.Cancel;
            footer.Controls.AddRange(new Control[] { _btnSave, _btnCancel });
            footer.Resize += (s, e) =>
            {
                _btnCancel.Location = new Point(footer.ClientSize.Width - _btnCancel.Width - 12, 12);
            };
            // No AcceptButton: Enter in the code box has to run the search instead.
            CancelButton = _btnCancel;

            // ── Body
            var body = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20, 8, 20, 4),
                BackColor = Theme.Bg,
                RightToLeft = RightToLeft.Yes
            };
            var frame = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                BackColor = Theme.Bg,
                RightToLeft = RightToLeft.Yes,
                Padding = new Padding(0, 4, 0, 0)
            };
            body.Controls.Add(frame);

            frame.Controls.Add(SetupForm.MakeTitle("اطلاعات شما"));
            frame.Controls.Add(SetupForm.MakeSep());
            frame.Controls.Add(SetupForm.MakeLbl("نام و نام خانوادگی *", true));
            _txtName = SetupForm.MakeEntry(_cfg.FullName);
            frame.Controls.Add(_txtName);
            frame.Controls.Add(SetupForm.MakeLbl("شماره تماس اضطراری"));
            _txtPhone = SetupForm.MakeEntry(_cfg.EmergencyPhone);
            frame.Controls.Add(_txtPhone);

            frame.Controls.Add(SetupForm.MakeTitle("شرکت"));
            frame.Controls.Add(SetupForm.MakeSep());
            _companyLabel = SetupForm.MakeLbl("شرکت فعلی: " + (_cfg.CompanyName.Length > 0 ? _cfg.CompanyName : "شناسایی‌نشده"), true);
            frame.Controls.Add(_companyLabel);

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

            frame.Controls.Add(SetupForm.MakeLbl("کد شرکت جدید:"));

            // ردیف کد + جستجو — چسبیده به راست
            var row = new Panel { Height = 40, Margin = new Padding(0, 4, 0, 2) };
            // Left-to-right and upper case, like the setup dialog's code box.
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
            // left.
            row.Resize += (s2, e2) =>
            {
                _txtCode.Location = new Point(row.ClientSize.Width - _txtCode.Width, 5);
                _btnSearch.Location = new Point(_txtCode.Left - _btnSearch.Width - 6, 5);
            };
            frame.Controls.Add(row);

            // Every child of the frame takes the frame's full width, which also resizes the row
            // and so lays out the code box and search button.
            frame.Resize += (s2, e2) =>
            {
                int w = frame.ClientSize.Width;
                foreach (Control c in frame.Controls)
                    c.Width = w;
            };

            // Docking runs from the last added control to the first, so the header takes the top,
            // the footer the bottom, and the Fill body the space left over.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(hp);
        }

        private async void BtnSearch_Click(object s, EventArgs e)
        {
            string code = _txtCode.Text.Trim().ToUpper();
            // An empty code only shows a prompt and does not call the service.
            if (string.IsNullOrEmpty(code)) { MessageBox.Show("کد شرکت را وارد کنید", "توجه"); return; }
            _btnSearch.Enabled = false;
            _btnSearch.Text = "جستجو...";
            SetResult(null, loading: true, "جستجوی کد «" + code + "»…");
            var result = await Task.Run(() => ApiClient.IdentifyAsync(_si, code));
            SetResult(result);
            _btnSearch.Enabled = true;
            _btnSearch.Text = "جستجو با کد";
        }

        /// <summary>
        /// The only place the config changes. A company is switched only when a search found one
        /// that is not already the saved company.
        /// </summary>
        private void BtnSave_Click(object s, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtName.Text))
            {
                MessageBox.Show("لطفاً نام خود را وارد کنید", "توجه");
                return;
            }
            _cfg.FullName       = _txtName.Text.Trim();
            _cfg.EmergencyPhone = _txtPhone.Text.Trim();
            if (_company != null && _company.CompanyId != _cfg.CompanyId)
            {
                // SwitchCompany wipes the old company's device key and saves; the enroll loop then
                // gets a device key for the new company in the background.
                DeviceAuth.SwitchCompany(_cfg, _company.CompanyId, _company.CompanyName, _company.ApiToken, _company.MatchMethod);
                DeviceAuth.StartEnrollLoop(_cfg, _si);
            }
            _cfg.Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SetResult(IdentifyResult r, bool loading = false, string message = "") =>
            _company = SetupForm.ShowResult(_resultLabel, _resultPanel, r, loading, message);
    }
}
