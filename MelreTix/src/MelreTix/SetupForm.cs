using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelreTix
{
    /// <summary>Kurulum penceresi: klasör, iki seçenek, ilerleme çubuğu ve Kur düğmesi.</summary>
    internal sealed class SetupForm : Form
    {
        private readonly TextBox _folder = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
        private readonly Button _change = new Button { Text = "Değiştir…", FlatStyle = FlatStyle.Flat };
        private readonly Button _install = new Button { Text = "Kur", FlatStyle = FlatStyle.Flat };
        private readonly Label _status = new Label();
        private readonly FlatProgress _progress = new FlatProgress();
        private readonly FlatCheck _desktop;
        private readonly FlatCheck _launch;
        private readonly long _required;

        public SetupForm()
        {
            // DPI is read once, at construction. Every bound below is laid out for 96 DPI and
            // multiplied by this factor.
            float scale;
            using (var g = CreateGraphics())
            {
                scale = g.DpiX / 96f;
            }

            // For example, at 144 DPI the scale is 1.5, so R(16, 42, 338, 24) becomes (24, 63,
            // 507, 36). Each part is cast to int, so fractions are cut off.
            Rectangle R(int x, int y, int w, int h) => new Rectangle((int)(x * scale), (int)(y * scale), (int)(w * scale), (int)(h * scale));

            Text = "Çevirihane Kurulumu";
            Font = new Font("Segoe UI", 9f);
            BackColor = Palette.Background;
            ForeColor = Palette.Ink;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = R(0, 0, 460, 232).Size;
            AcceptButton = _install;

            _desktop = new FlatCheck(scale) { Text = "Masaüstüne kısayol koy", Checked = true, Bounds = R(16, 80, 428, 26) };
            _launch = new FlatCheck(scale) { Text = "Kurulum bitince Çevirihane'yi başlat", Checked = true, Bounds = R(16, 110, 428, 26) };
            _folder.Bounds = R(16, 42, 338, 24);
            _folder.BackColor = Palette.Track;
            _folder.ForeColor = Palette.Ink;
            _change.Bounds = R(362, 40, 82, 28);
            _change.Click += ChangeFolder;
            _progress.Bounds = R(16, 150, 428, 8);
            _status.Bounds = R(16, 164, 428, 34);
            _status.ForeColor = Palette.Muted;
            _install.Bounds = R(344, 196, 100, 30);
            _install.BackColor = Palette.Red;
            _install.ForeColor = Color.White;
            _install.FlatAppearance.BorderSize = 0;
            _install.Click += InstallClicked;
            Controls.AddRange(new Control[]
            {
                new Label { Text = "Çevirihane şu klasöre kurulacak:", Bounds = R(16, 16, 428, 20) },
                _folder, _change, _desktop, _launch, _progress, _status, _install,
            });

            using (var payload = Program.OpenPayload())
            {
                // A missing payload leaves _required at 0. That 0 is what marks this setup as
                // having nothing to install.
                _required = payload == null ? 0 : SetupCore.PayloadInstalledBytes(payload);
            }

            // SetFolder sets _install.Enabled from the folder check. The empty-payload check has
            // to come after it, or SetFolder would turn the button back on.
            SetFolder(Program.ResolveInstallFolder(null));
            if (_required == 0)
            {
                _status.Text = "Bu kurucuda kurulum paketi yok.";
                _install.Enabled = false;
            }
        }

        private void SetFolder(string folder)
        {
            _folder.Text = folder;
            _status.Text = SetupCore.ValidateInstallFolder(folder, _required);
            _install.Enabled = _status.Text.Length == 0;
        }

        private void ChangeFolder(object sender, EventArgs e)
        {
            // The dialog opens at the parent of the current folder.
            using (var dialog = new FolderBrowserDialog { SelectedPath = Path.GetDirectoryName(_folder.Text) })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetFolder(SetupCore.ResolveChosenFolder(dialog.SelectedPath));
                }
            }
        }

        private async void InstallClicked(object sender, EventArgs e)
        {
            // The control values are read on the UI thread before any work moves to Task.Run.
            var folder = _folder.Text;
            bool desktop = _desktop.Checked, launch = _launch.Checked;
            SetBusy(true);
            _status.Text = "Kuruluyor…";
            // Program açıksa dosyaları değiştirilemez; kapatılması istenir, zorla kapatılmaz.
            while (!await Task.Run(() => SetupCore.WaitForAppExit(folder, TimeSpan.FromSeconds(2))))
            {
                if (MessageBox.Show(this, "Çevirihane açık. Programı kapatıp (tepsi simgesi → Çıkış) \"Yeniden dene\"ye basın.",
                        Text, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
                {
                    _status.Text = string.Empty;
                    SetBusy(false);
                    return;
                }
            }

            // The Progress is created on the UI thread, so each reported value is posted back
            // there before it touches the bar.
            var progress = new Progress<int>(value => _progress.Value = value);
            var result = await Task.Run(() => Program.Install(folder, desktop, launch, false, progress));
            if (result.Success)
            {
                MessageBox.Show(this, "Çevirihane kuruldu.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            // On failure the bar is cleared and the controls come back, so the user can change the
            // folder and try again.
            _progress.Reset();
            _status.Text = result.Message;
            SetBusy(false);
        }

        private void SetBusy(bool busy)
        {
            _install.Enabled = _change.Enabled = _desktop.Enabled = _launch.Enabled = !busy;
        }
    }
}
