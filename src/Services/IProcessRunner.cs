/*
 * Runs one process tied to its FileInformation, exposes its main window and its title, and reports
 * the process exit and messages for the user.
 */
using System;
using CalroLia.Models;
using CalroLia.Services.EventArgs;

namespace CalroLia.Services
{
  public interface IProcessRunner : IProcessMessaging
  {
    void Start();
    FileInformation FileInformation { get; }
    void SetAsForegroundWindow();
    string ProcessMainWindowTitle { get; }
    event EventHandler<ProcessExitedEventArgs> ProcessExited;
  }
}
