/*
 * Builds the tray icon's right-click menu and rebuilds it each time it opens, so the file entries
 * and the connect or disconnect choice match the current state. The connection state comes from
 * AppHubConnection events. Each monitored file gets a submenu. Edit passes the file's ids to
 * MessageProcessor, Request Unlock asks for confirmation and then stops that file's monitor, and a
 * backups entry appears when that folder exists. Create must be called first, because the Opening
 * handler works on the strip it stores.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalroLia.Configuration.Providers;
using CalroLia.Features.Authentication;
using CalroLia.Features.SignalR.HubConnections;
using CalroLia.Helpers;
using CalroLia.Models;
using CalroLia.Services;
using Microsoft.AspNet.SignalR.Client;
using Serilog;

namespace CalroLia
{
    public class ContextMenus : ProcessMessaging
    {
        /// <summary>
        /// Set while the About dialog is open, so a second click does not open another.
        /// </summary>
        private bool _isAboutLoaded;
        private ContextMenuStrip _contextMenuStrip;
        private readonly IAuthenticate _authenticator;
        private readonly AppHubConnection _appHubConnection;
        /// <summary>
        /// Changed only by connection events, and read when the menu is built.
        /// </summary>
        private bool _isConnectedToServer;
        private readonly MessageProcessor _messageProcessor;
        private readonly BackupsFolderNameProvider _backupsFolderNameProvider;

        public ContextMenus(IAuthenticate authenticator, AppHubConnection appHubConnection, MessageProcessor messageProcessor, BackupsFolderNameProvider backupsFolderNameProvider)
        {
            _authenticator = authenticator;
            _appHubConnection = appHubConnection;
            // Subscribing here means connection changes are tracked before the menu is first
            // built.
            _appHubConnection.ConnectionStateChanged += AppHubConnectionStateChanged;
            _messageProcessor = messageProcessor;
            _backupsFolderNameProvider = backupsFolderNameProvider;
        }

        private void AppHubConnectionStateChanged(object sender, EventArgs eventArgs)
        {
            // Event arguments of any other type are ignored.
            if (!(eventArgs is AppHubConnectionStateChangedEventArgs connectionState))
            {
                return;
            }

            // Only Connected and Disconnected change the flag. Other SignalR states such as
            // Connecting or Reconnecting keep the previous value.
            if (connectionState.NewState == ConnectionState.Connected)
            {
                _isConnectedToServer = true;
            }

            if (connectionState.NewState == ConnectionState.Disconnected)
            {
                _isConnectedToServer = false;
            }
        }

        /// <summary>
        /// Builds the first set of items now, and hooks Opening so the items are rebuilt on every
        /// later display.
        /// </summary>
        public ContextMenuStrip Create()
        {
            _contextMenuStrip = new ContextMenuStrip();
            _contextMenuStrip.Items.AddRange(GetMenuItems(_contextMenuStrip));
            _contextMenuStrip.Opening += menu_Opening;
            return _contextMenuStrip;
        }

        private ToolStripItemCollection GetMenuItems(ToolStrip toolStripMenu)
        {
            var menuItems = new List<ToolStripItem>();

            var goToGalsaLiaItem = new ToolStripMenuItem { Text = @"Go to GalsaLia" };
            goToGalsaLiaItem.Click += GoToGalsaLia_Click;
            menuItems.Add(goToGalsaLiaItem);

            // The separator and the file entries appear only when at least one monitor exists.
            if (Program.FileMonitors.Count > 0)
            {
                var separator = new ToolStripSeparator();
                menuItems.Add(separator);

                foreach (var fileMonitor in Program.FileMonitors)
                {
                    // Copied into locals so that each click lambda below acts on this iteration's
                    // file.
                    var currentFileInformation = fileMonitor.FileInformation;
                    var currentFileMonitor = fileMonitor;
                    // Shows only the file name, so a monitored "C:\docs\a.xlsx" appears as
                    // "a.xlsx".
                    var fileItem = new ToolStripMenuItem(Path.GetFileName(fileMonitor.FileToMonitor));
                    var editFileItem = new ToolStripMenuItem("Edit");
                    editFileItem.Click += (sender, args) => EditFile(sender, args, currentFileInformation);
                    var unlockFileItem = new ToolStripMenuItem("Request Unlock");
                    unlockFileItem.Click += (sender, args) => UnlockFile(sender, args, currentFileMonitor);
                    fileItem.DropDownItems.Add(editFileItem);
                    fileItem.DropDownItems.Add(unlockFileItem);

                    // The backups entry is offered only if a folder with the provider's name
                    // exists beside the local file.
                    if (IsThereABackupFolderForFile(fileMonitor.FileInformation.FullLocalPathAndFilename))
                    {
                        var openBackupsFolderItem = new ToolStripMenuItem("Open Backups folder");
                        var backupFolderToOpen = Path.GetDirectoryName(fileMonitor.FileInformation.FullLocalPathAndFilename);
                        if (!string.IsNullOrEmpty(backupFolderToOpen))
                        {
                            // For example, a file in "C:\docs" with a provider value "Backups"
                            // opens "C:\docs\Backups" in the shell.
                            backupFolderToOpen = Path.Combine(backupFolderToOpen, _backupsFolderNameProvider.Value);
                            openBackupsFolderItem.Click += (sender, args) => Process.Start(backupFolderToOpen);

                            fileItem.DropDownItems.Add(openBackupsFolderItem);
                        }
                    }

                    menuItems.Add(fileItem);
                }
            }

            var separator2 = new ToolStripSeparator();
            menuItems.Add(separator2);

            // Offers Disconnect or Connect depending on the last connection event seen.
            if (_isConnectedToServer)
            {
                var disconnectItem = new ToolStripMenuItem { Text = @"Disconnect from server" };
                disconnectItem.Click += DisconnectFromServer_Click;
                menuItems.Add(disconnectItem);
            }
            else
            {
                var connectItem = new ToolStripMenuItem { Text = @"Connect to server" };
                connectItem.Click += ConnectToServer_Click;
                menuItems.Add(connectItem);
            }

            separator2 = new ToolStripSeparator();
            menuItems.Add(separator2);

            var aboutItem = new ToolStripMenuItem { Text = @"About" };
            aboutItem.Click += About_Click;
            menuItems.Add(aboutItem);

            separator2 = new ToolStripSeparator();
            menuItems.Add(separator2);

            var exitItem = new ToolStripMenuItem { Text = @"Exit" };
            exitItem.Click += Exit_Click;
            menuItems.Add(exitItem);

            // The collection is created with the strip as its owner so it can be passed to
            // AddRange.
            return new ToolStripItemCollection(toolStripMenu, menuItems.ToArray());
        }

        private bool IsThereABackupFolderForFile(string fullLocalPathAndFilename)
        {
            var directory = Path.GetDirectoryName(fullLocalPathAndFilename);
            // An empty or null directory, as with a bare root path, counts as having no backups
            // folder.
            return !string.IsNullOrEmpty(directory) && Directory.Exists(Path.Combine(directory, _backupsFolderNameProvider.Value));
        }

        private void menu_Opening(object sender, EventArgs e)
        {
            if (_contextMenuStrip == null)
            {
                return;
            }

            // The old items are disposed, not only removed, so their handles and handlers go too.
            foreach (var item in _contextMenuStrip.Items.OfType<ToolStripItem>().ToArray())
            {
                item.Dispose();
            }

            // Clearing after disposal leaves the strip empty before the new items are added.
            _contextMenuStrip.Items.Clear();
            var items = GetMenuItems(_contextMenuStrip);

            _contextMenuStrip.Items.AddRange(items);
        }

        private void EditFile(object sender, EventArgs e, FileInformation fileInformation)
        {
            // Editing is routed through the same processor that handles incoming requests,
            // identified by file id and file type id.
            _messageProcessor.Process(fileInformation.FileId, fileInformation.FileTypeId);
        }

        /// <summary>
        /// Written as async void because it is an event handler, so errors from Stop are not
        /// returned to the caller. Stop is called with true.
        /// </summary>
        private async void UnlockFile(object sender, EventArgs e, FileMonitor fileMonitor)
        {
            if (fileMonitor == null)
            {
                return;
            }

            var fileInformation = fileMonitor.FileInformation;

            const string pleaseConfirm = "Please confirm";
            const string continueQuestion = "\n\nDo you wish to continue the unlock request?";

            const string requestingTheUnlockWarning = "Requesting to unlock \"{0}\" will mean that it will no longer " +
                "be monitored for changes. If you still have it open for editing any further changes saved " +
                "will not be sent to GalsaLia Online and may be lost.";

            // Builds one dialog text: the warning with the file name inserted, then the continue
            // question. Choosing No leaves the monitor running.
            if (MessageBox.Show(
                    string.Concat(
                        string.Format(requestingTheUnlockWarning,
                            fileInformation.FileName),
                        continueQuestion), pleaseConfirm,
                    MessageBoxButtons.YesNo) == DialogResult.No)
            {
                return;
            }

            await fileMonitor.Stop(true);
        }

        private void GoToGalsaLia_Click(object sender, EventArgs e)
        {
            // The target address is read from the GalsaLiaOnlineUrl app setting.
            BrowserOpener.Open(ConfigurationManager.AppSettings["GalsaLiaOnlineUrl"]);
        }

        private void DisconnectFromServer_Click(object sender, EventArgs e)
        {
            const string pleaseConfirm = "Please confirm";

            const string disconnectingWarning =
                "Disconnecting from the server is not recommended as it will prevent any requests to edit a file " +
                "from succeeding. " +
                "Are you sure you wish to continue?";

            // Cancel leaves the connection untouched, and OK logs a warning and stops SignalR.
            if (MessageBox.Show(disconnectingWarning, pleaseConfirm, MessageBoxButtons.OKCancel) == DialogResult.Cancel)
            {
                return;
            }

            Log.Warning("User requested a disconnection from the server");
            Program.StopSignalr();
        }

        private void ConnectToServer_Click(object sender, EventArgs e)
        {
            // SignalR is set up before the hub connection is started. The menu label changes only
            // once a Connected state event arrives.
            Program.SetupSignalr();
            _appHubConnection.Start();
        }

        /// <summary>
        /// Stops every file monitor (passing false), logs out, and then runs the login flow again.
        /// </summary>
        private void Logout_Click(object sender, EventArgs e)
        {
            Program.StopAllFileMonitors(false);
            _authenticator.Logout();
            Login_Click(sender, e);
        }

        /// <summary>
        /// Chooses between identity-based reauthentication and the login form using a remote
        /// feature flag, and blocks on both async results. A true result, or a dialog result of OK
        /// or None, counts as success. Anything else logs a warning and shows an error message.
        /// </summary>
        private void Login_Click(object sender, EventArgs e)
        {
            if (Program.RemoteFeatureFlags.IdentityEnabled)
            {
                var authenticationResult = Task.Run(() => _authenticator.ReauthenticateUser());
                authenticationResult.Wait();
                if (authenticationResult.GetAwaiter().GetResult())
                {
                    return;
                }
            }
            else
            {
                var dialogResult = IoC.Resolve<LoginFormService>().Show().GetAwaiter().GetResult();
                if (dialogResult == DialogResult.OK || dialogResult == DialogResult.None)
                {
                    return;
                }
            }

            Log.Warning("Failed to authenticate user at start up. We are not going to listen for requests from GalsaLia Online or monitor any files for changes until they login.");
            DisplayMessage("Authentication failed, unable to connect to server. Please try again", "Error");
        }

        private void About_Click(object sender, EventArgs e)
        {
            if (_isAboutLoaded)
            {
                return;
            }
            _isAboutLoaded = true;
            // The using declaration disposes the form after ShowDialog returns. The flag is then
            // cleared so About can be opened again.
            using var aboutForm = new About();
            aboutForm.ShowDialog();
            _isAboutLoaded = false;
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            Log.Information("User requested the application exit");
            // Ends the message loop for the whole application, not just the menu.
            Application.Exit();
        }
    }
}
