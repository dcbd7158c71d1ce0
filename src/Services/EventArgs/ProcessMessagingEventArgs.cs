/*
 * Event data for showing a message with a title. The two-argument constructor leaves Persistent
 * false, and the three-argument one sets it. Both store the message and title as given, with no
 * check for null or empty.
 */
using System;

namespace CalroLia.Services.EventArgs
{
    public class ProcessMessagingEventArgs : System.EventArgs
    {
        public ProcessMessagingEventArgs(string message, string title)
        {
            Message = message;
            MessageTitle = title;
            Persistent = false;
        }

        public ProcessMessagingEventArgs(string message, string title, bool persistent)
        {
            Message = message;
            MessageTitle = title;
            Persistent = persistent;
        }

        public string Message { get; }

        public string MessageTitle { get; }

        public bool Persistent { get; }
    }
}
