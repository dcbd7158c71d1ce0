using System;
using CalroLia.Services.EventArgs;

namespace CalroLia.Services
{
    /// <summary>
    /// Base for the parts that tell the user something; the UI layer listens to DisplayMessageToUser.
    /// </summary>
    public class ProcessMessaging : IProcessMessaging
    {
        public event EventHandler<ProcessMessagingEventArgs> DisplayMessageToUser;

        public void DisplayMessage(string message, string title)
        {
            DisplayMessageToUser?.Invoke(this, new ProcessMessagingEventArgs(message, title));
        }
    }
}
