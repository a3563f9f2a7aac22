/*
 * Carries the browser and its Uri to navigation event handlers.
 */
using System;
using System.Windows.Controls;

namespace NortaRio.Messages
{
    public class MessageNavigationEventArgs : EventArgs
    {
        public Uri Uri { get; set; }
        public WebBrowser Browser { get; set; }
    }
}
