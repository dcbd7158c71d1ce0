/*
 * Starts the tray application by recording operating system details, choosing and creating the
 * local files folder and handing the tray icon to Program, then logs the version and shows a ready
 * balloon. State is shared through Program's static fields (OperatingSystem, Path, DesktopPath,
 * NotifyIcon). Initialize must therefore run before DisplayMessageToUser, which reads
 * Program.NotifyIcon.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using CalroLia.Helpers;
using CalroLia.Services;
using CalroLia.Services.EventArgs;
using Serilog;

namespace CalroLia
{
    public class Context : ApplicationContext
    {
        public IContainer Components;
        public static NotifyIcon NotifyIcon;

        public string OperatingSystem { get; private set; }

        /// <summary>
        /// The startup log and the ready balloon are skipped when Initialize returns false.
        /// </summary>
        public Context(NotifyIcon processNotifyIcon)
        {
            if (!Initialize(processNotifyIcon))
            {
                return;
            }

            Log.Information("Application Started - v{Version}", Application.ProductVersion);

            DisplayMessageToUser(this,
                new ProcessMessagingEventArgs("GalsaLia Edit is ready", "Initialised"));
        }

        /// <summary>
        /// Writes the title and text onto the shared Program.NotifyIcon and shows it as a balloon.
        /// </summary>
        private void DisplayMessageToUser(object sender, ProcessMessagingEventArgs processMessagingEventArgs)
        {
            Program.NotifyIcon.BalloonTipTitle = processMessagingEventArgs.MessageTitle;
            Program.NotifyIcon.BalloonTipText = processMessagingEventArgs.Message;
            Program.NotifyIcon.ShowBalloonTip(1);
        }

        private bool Initialize(NotifyIcon processNotifyIcon)
        {
            // The value is kept both on Program for global use and on this instance's
            // OperatingSystem property.
            Program.OperatingSystem = OperatingSystemHelper.GetOperatingSystemInfo();
            OperatingSystem = Program.OperatingSystem;
            
            GetPaths();
            if (!Directory.Exists(Program.Path))
            {
                Directory.CreateDirectory(Program.Path);
            }


            // Every balloon shown through this icon uses the Info icon.
            processNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            Program.NotifyIcon = processNotifyIcon;

            return true;
        }

        /// <summary>
        /// Uses local application data when the LOCALAPPDATA variable is set, and the roaming
        /// application data folder otherwise. The result keeps a trailing backslash, so file names
        /// can be appended directly.
        /// </summary>
        private static void GetPaths()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOCALAPPDATA")))
            {
                Program.Path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\GalsaLia\\Edit\\Files\\";
            }
            else
            {
                Program.Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\GalsaLia\\Edit\\Files\\";
            }

            Program.DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }
    }
}
