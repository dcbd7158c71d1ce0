using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalroLia.Services;
using CalroLia.Services.Models;

namespace CalroLia.Features.UploadProgress
{
    /// <summary>
    /// Lists the uploads in progress with their progress. Shown while an upload runs, hidden
    /// otherwise.
    /// </summary>
    public class UploadProgressForm : Form
    {
        private readonly IFileUploadService _fileUploadService;
        private readonly Timer _refreshTimer = new Timer { Interval = 500 };
        private ListView _uploadsListView;

        public UploadProgressForm(IFileUploadService fileUploadService)
        {
            _fileUploadService = fileUploadService;
            InitializeComponent();
            _refreshTimer.Tick += (sender, args) => RefreshUploads();
        }

        private void InitializeComponent()
        {
            _uploadsListView = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _uploadsListView.Columns.Add("File", 260);
            _uploadsListView.Columns.Add("Progress", 80);

            Text = "GalsaLia Edit - Uploading";
            ClientSize = new Size(360, 140);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(workingArea.Right - Width - 10, workingArea.Bottom - Height - 10);
            Controls.Add(_uploadsListView);
        }

        public void Start()
        {
            _refreshTimer.Start();
        }

        public void Stop()
        {
            _refreshTimer.Stop();
            Hide();
        }

        private void RefreshUploads()
        {
            var uploads = _fileUploadService.UploadsInProgress.ToArray().Cast<InProgressItem>().ToArray();
            if (uploads.Length == 0)
            {
                Hide();
                return;
            }

            _uploadsListView.BeginUpdate();
            _uploadsListView.Items.Clear();
            foreach (var upload in uploads)
            {
                _uploadsListView.Items.Add(new ListViewItem(new[] { upload.Filename, $"{upload.Progress}%" }));
            }
            _uploadsListView.EndUpdate();

            if (!Visible)
            {
                Show();
            }
        }

        /// <summary>
        /// Closing the window only hides it; Stop ends the updates.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }

            base.OnFormClosing(e);
        }
    }
}
