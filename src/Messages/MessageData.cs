/*
 * Plain data shape describing a message: its type, placement, size, link, colors, text and hiding
 * options.
 */
namespace NortaRio.Messages
{
    public class MessageData
    {
        public string Id { get; set; }
        public MessageType Type { get; set; }
        public int Position { get; set; }
        public int Height { get; set; }
        public string Url{ get; set; }
        public string UrlText { get; set; }
        public string Color { get; set; }
        public bool Hidable { get; set; }
        public HidableRestType HidableReset { get; set; }
        public string HidableColor { get; set; }
        public string Text { get; set; }
        public string TextColor { get; set; }

        public enum MessageType
        {
            /// <summary>
            /// Zero member, so a MessageData whose Type was never assigned reads as Invalid.
            /// </summary>
            Invalid = 0,
            Text = 1,
            Html = 2
        }

        public enum HidableRestType
        {
            /// <summary>
            /// Likewise the value HidableReset holds when never assigned.
            /// </summary>
            Never = 0,
            Open = 1,
            Start = 2
        }
    }
}
