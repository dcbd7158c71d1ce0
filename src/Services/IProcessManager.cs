/*
 * Starts a process for a given file and raises events when that process exits or a message should
 * reach the user.
 */
using System;

using CalroLia.Models;
using CalroLia.Services.EventArgs;

namespace CalroLia.Services
{
  public interface IProcessManager
  {
    bool Start(FileInformation fileInformation);

    event EventHandler<FileInformation> ProcessExited;

    event EventHandler<ProcessMessagingEventArgs> DisplayMessageToUser;
  }
}
