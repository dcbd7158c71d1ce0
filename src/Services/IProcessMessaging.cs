/*
 * Lets a component pass user-facing messages, each with a title, to listeners as events.
 */
using System;
using CalroLia.Services.EventArgs;

namespace CalroLia.Services
{
  public interface IProcessMessaging
  {
    event EventHandler<ProcessMessagingEventArgs> DisplayMessageToUser;
    void DisplayMessage(string message, string title);
  }
}
