/*
 * A fixed-size About form whose version line is set from outside through the write-only Version
 * property; OK, Enter and Escape all close it.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenreVex.Properties;

namespace ZenreVex.Application.CTP.MVP.Help
{
    /// <summary>
    /// The About dialog: the add-in's logo, name and version. It is modeless, so the ribbon can
    /// focus the open one instead of opening another.
    /// </summary>
    public class AboutView : Form, IAboutView
    {
        private Label _versionLabel;

        public AboutView()
        {
            InitializeComponent();
        }

        public string Version
        {
            set { _versionLabel.Text = "Version " + value; }
        }

        private void InitializeComponent()
        {
            Text = "About";
            ClientSize = new Size(320, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;

            var logo = new PictureBox { Image = Resource.Logo, Location = new Point(16, 16), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.CenterImage };
            var nameLabel = new Label { Text = "OpenAPI Excel Add-In", Location = new Point(60, 16), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            _versionLabel = new Label { Location = new Point(60, 42), AutoSize = true };
            var okButton = new Button { Text = "OK", Location = new Point(228, 90), Size = new Size(80, 28), DialogResult = DialogResult.OK };
            okButton.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { logo, nameLabel, _versionLabel, okButton });
            AcceptButton = okButton;
            CancelButton = okButton;
        }
    }
}
