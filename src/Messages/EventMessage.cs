/*
 * Base for closable banner messages. CloseCommand, created in the constructor, raises
 * MessageClosed through Message. Hideable defaults to true and HideableColor to a white brush.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace NortaRio.Messages
{
    public abstract class EventMessage : Message
    {
        public System.Windows.Media.SolidColorBrush BackgroundColor { get; set; }
        public System.Windows.Media.SolidColorBrush HideableColor { get; set; }
           = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        public Boolean Hideable { get; set; } = true;
        public ICommand CloseCommand { get; set; }

        public EventMessage()
        {
            this.CloseCommand = new RelayCommand<object>(this.closeCommandHandler);
        }

        private void closeCommandHandler(object param)
        {
            this.OnMessageClosed(new RoutedEventArgs());
        }
    }
}
