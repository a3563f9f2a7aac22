/*
 * Text banner with an optional link. Setting Text also supplies the Id when unset, and LinkCommand
 * raises LinkClicked with this message as sender.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace NortaRio.Messages
{
    public class TextEventMessage : EventMessage
    {
        private string _text;
        public string Text
        {
            get { return this._text; }
            set
            {
                this._text = value;
                // Treats an empty _id as unset here, unlike Message.Id's getter, which falls back
                // only on null.
                if (this._id == null || this._id.Length == 0)
                    this.Id = value;
            }
        }
        public System.Windows.Media.SolidColorBrush TextColor { get; set; } 
            = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        public double FontSize { get; set; } = 12;
        public FontWeight FontWeight { get; set; } = FontWeights.SemiBold;

        public String LinkText { get; set; }
        public ICommand LinkCommand { get; set; }

        public event RoutedEventHandler LinkClicked;

        public Visibility LinkVisibility
        {
            get
            {
                // Uses LINQ Count() over the string's characters, so any non-empty LinkText shows
                // the link, while null or "" collapses it.
                if (this.LinkText != null && this.LinkText.Count() > 0)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public TextEventMessage() : base()
        {
            // Height 30 replaces Message's 24, and HideableColor shares the white TextColor brush
            // already set by the initializer.
            this.Height = 30d;
            this.HideableColor = this.TextColor;
            this.LinkCommand = new RelayCommand<object>(this.linkCommandHandler);
        }

        protected virtual void OnLinkClicked(RoutedEventArgs e)
        {
            RoutedEventHandler handler = this.LinkClicked;
            handler?.Invoke(this, e);
        }

        private void linkCommandHandler(object param)
        {
            OnLinkClicked(new RoutedEventArgs());
        }
    }
}
