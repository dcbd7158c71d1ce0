/*
 * Shows the application's system tray icon and routes its interactions. Display configures a
 * NotifyIcon, attaches the context menu built by ContextMenus and forwards that menu's
 * DisplayMessageToUser events to the inherited DisplayMessage. A left click opens a configured web
 * address through BrowserOpener. Dispose releases only the NotifyIcon, not the injected menu
 * object.
 */
using System;
using System.Windows.Forms;
using CalroLia.Services;
using CalroLia.Services.EventArgs;
using Serilog;

namespace CalroLia
{
    public class ProcessIcon : ProcessMessaging, IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenus _contextMenu;

        public ProcessIcon(ContextMenus contextMenus)
        {
            // The NotifyIcon stays hidden until Display sets Visible.
            _notifyIcon = new NotifyIcon();
            _contextMenu = contextMenus;
        }

        public void Display()
        {
            _notifyIcon.MouseClick += ni_MouseClick;
            _notifyIcon.Icon = Properties.Resources.AppIcon;
            _notifyIcon.Text = "GalsaLia Edit";
            _notifyIcon.Visible = true;
            _contextMenu.DisplayMessageToUser += ContextMenuOnDisplayMessageToUser;

            _notifyIcon.ContextMenuStrip = _contextMenu.Create();
        }

        private void ContextMenuOnDisplayMessageToUser(object sender, ProcessMessagingEventArgs processMessagingEventArgs)
        {
            DisplayMessage(processMessagingEventArgs.Message, processMessagingEventArgs.MessageTitle);
        }

        /// <summary>
        /// Returns the same instance that Dispose releases.
        /// </summary>
        public NotifyIcon Get()
        {
            return _notifyIcon;
        }

        public void Dispose()
        {
            _notifyIcon.Dispose();
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
            // Right clicks fall through to the ContextMenuStrip, which the NotifyIcon shows by
            // itself.
            if (e.Button == MouseButtons.Left)
            {
                // The URL comes from the GalsaLiaOnlineUrl app setting and is passed on even when
                // the key is absent.
                BrowserOpener.Open(
                    System.Configuration.ConfigurationManager.AppSettings["GalsaLiaOnlineUrl"]);
            }
        }
    }
}
