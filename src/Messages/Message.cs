/*
 * Base message with id, position, height and close event; Id falls back to the Position text while
 * unset.
 */
using System.Windows;

namespace NortaRio.Messages
{
    public abstract class Message : IMessage
    {
        public event RoutedEventHandler MessageClosed;
        protected string _id;
        public string Id
        {
            // Only null triggers the fallback and an empty string is returned as is; e.g. Position
            // 3 with no Id gives "3".
            get { return this._id != null ? this._id : this.Position.ToString(); }
            set { this._id = value; }
        }
        public int Position { get; set; }
        public double Height { get; set; } = 24d;

        public Message() { }

        protected virtual void OnMessageClosed(RoutedEventArgs e)
        {
            RoutedEventHandler handler = this.MessageClosed;
            handler?.Invoke(this, e);
        }
    }
}
