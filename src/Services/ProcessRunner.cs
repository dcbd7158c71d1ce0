/*
 * Starts a process for a local file, maximized and with the file's folder as working directory,
 * and records its main window title. Later that title is used to find the window and bring it to
 * the front. When the process exits, or fails to start, subscribers are told through ProcessExited
 * with the file's information. Instances come only from Create, and Start must run before
 * SetAsForegroundWindow has a title to search for.
 */
using CalroLia.Models;
using CalroLia.Services.Helpers;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;
using EventArgs = CalroLia.Services.EventArgs;

namespace CalroLia.Services
{
	public class ProcessRunner : ProcessMessaging, IProcessRunner
	{
		private readonly FileLockHelper _fileLockHelper;
		/// <summary>
		/// Set by Start; the Exited handler closes it.
		/// </summary>
		private Process _myProcess;

		public event EventHandler<EventArgs.ProcessExitedEventArgs> ProcessExited;

		public string ProcessMainWindowTitle { get; private set; }

		public FileInformation FileInformation { get; private set; }

		private ProcessRunner(FileInformation fileInformation, FileLockHelper fileLockHelper)
		{
			FileInformation = fileInformation;
			_fileLockHelper = fileLockHelper;
		}

		public static IProcessRunner Create(FileInformation fileInformation, FileLockHelper fileLockHelper)
		{
			return new ProcessRunner(fileInformation, fileLockHelper);
		}

		public void Start()
		{
			if (FileInformation != null && !string.IsNullOrEmpty(FileInformation.FullLocalPathAndFilename))
			{
				DisplayMessage($@"Opening {FileInformation.FileName}", @"Launching App");
				Log.Information("Opening {File}", FileInformation.FileName);

				// EnableRaisingEvents must be true or Exited never fires, so ProcessExited would
				// not be raised when the program closes.
				_myProcess = new Process()
				{
					StartInfo = new ProcessStartInfo(FileInformation.FullLocalPathAndFilename)
					{
						WindowStyle = ProcessWindowStyle.Maximized,
						WorkingDirectory = FileInformation.LocalFullPath
					},
					EnableRaisingEvents = true
				};
				_myProcess.Exited += TheProcessHasExited;

				// Start returns false when no new process was started, such as when an existing
				// one is reused; this is treated as a failed open and raises ProcessExited at
				// once.
				if (_myProcess.Start() == false)
				{
					HandleFailedToOpenFile(FileInformation);
					return;
				}
                if (_myProcess != null && !_myProcess.HasExited)
                {
                    // The title is read only once, right after starting; if no main window exists
                    // yet it is empty, and SetAsForegroundWindow then does nothing.
                    ProcessMainWindowTitle = _myProcess.MainWindowTitle;
                }
                return;
			}

			// Reached when FileInformation is null or has no path; nothing starts and no event is
			// raised.
			Log.Warning("I haven't been told which file to open");
		}

		private void HandleFailedToOpenFile(FileInformation fileInformation)
		{
			Log.Error("Failed to open process for {FileName}", fileInformation.FileName);
			FireProcessExitedEvtIsSet(fileInformation);
		}

		private void FireProcessExitedEvtIsSet(FileInformation fileInformation)
		{
			ProcessExited?.Invoke(this, new EventArgs.ProcessExitedEventArgs(fileInformation));
		}

		public void SetAsForegroundWindow()
		{
			if (string.IsNullOrEmpty(ProcessMainWindowTitle))
			{
				return;
			}

			// Matches a top-level window by exact title with no class name, so another window
			// sharing that title could be picked.
			var ptrParent = FindWindow(null, ProcessMainWindowTitle);

			if (ptrParent == IntPtr.Zero)
			{
				return;
			}

			// Only this failure shows a message; a window not found returns silently.
			if (SetForegroundWindow(ptrParent) == false)
			{
				DisplayMessage($"Tried to bring the program currently editing {FileInformation.FileName} to the front but failed. Please check your taskbar for it.", "Attention!");
			}
		}

		private void TheProcessHasExited(object sender, System.EventArgs eventArgs)
		{
			// Releases the Process resources before subscribers are notified.
			_myProcess.Close();
			ProcessExited?.Invoke(this, new EventArgs.ProcessExitedEventArgs(FileInformation));
			Log.Debug("Have been told that the application editing {File} has closed.", FileInformation.FileName);
		}

		[DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindow(string lpClassName,
			string lpWindowName);

		[DllImport("USER32.DLL")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);
	}
}
