/*
 * Banner message with styled text, a link and an update button. LinkCommand and UpdateCommand each
 * raise their own routed event with this message as sender.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace NortaRio.Messages
{
    class LocalUpdateReadyEventMessage : EventMessage
    {
        public string Text { get; set; }
        public System.Windows.Media.SolidColorBrush TextColor { get; set; } 
            = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        public double FontSize { get; set; } = 12;
        public FontWeight FontWeight { get; set; } = FontWeights.SemiBold;

        public String LinkText { get; set; }
        public string UpdateButtonText { get; set; }
        public ICommand LinkCommand { get; set; }
        public ICommand UpdateCommand { get; set; }

        public event RoutedEventHandler LinkClicked;
        public event RoutedEventHandler UpdateClicked;

        public LocalUpdateReadyEventMessage() : base()
        {
            // Replaces the 24 default height from Message.
            this.Height = 30d;
            // Property initializers run before this body, so TextColor already holds its white
            // brush and HideableColor gets that same brush instance; assigning TextColor later
            // does not change HideableColor.
            this.HideableColor = this.TextColor;
            this.LinkCommand = new RelayCommand<object>(this.linkCommandHandler);
            this.UpdateCommand = new RelayCommand<object>(this.updateCommandHandler);
        }

        protected virtual void OnLinkClicked(RoutedEventArgs e)
        {
            RoutedEventHandler handler = this.LinkClicked;
            handler?.Invoke(this, e);
        }
        protected virtual void OnUpdateClicked(RoutedEventArgs e)
        {
            RoutedEventHandler handler = this.UpdateClicked;
            handler?.Invoke(this, e);
        }

        private void linkCommandHandler(object param)
        {
            // Builds fresh RoutedEventArgs on each call and ignores the command parameter; the
            // update handler works the same way.
            OnLinkClicked(new RoutedEventArgs());
        }
        private void updateCommandHandler(object param)
        {
            OnUpdateClicked(new RoutedEventArgs());
        }
    }
}
