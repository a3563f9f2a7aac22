/*
 * Web-content message that turns WebBrowser commands from the view into Loaded, Navigated and
 * Navigating events. Each command receives the browser as its parameter. The navigation handlers
 * copy its current Source and the browser itself into MessageNavigationEventArgs before raising
 * their event. Setting Url also supplies the message Id when none was set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NortaRio.Messages
{
    internal class AdsMessage : Message
    {
        public event EventHandler Loaded;
        public event EventHandler Navigated;
        public event EventHandler Navigating;

        private String _url;
        public String Url
        {
            get { return this._url; }
            set
            {
                this._url = value;
                // Only an unset or empty Id is filled, so once a non-empty Url has become the Id,
                // later Url changes keep that first value.
                if (this._id == null || this._id.Length == 0)
                    this.Id = this._url;
            }
        }

        public ICommand LoadedCommand { get; set; }
        public ICommand NavigatedCommand { get; set; }
        public ICommand NavigatingCommand { get; set; }

        public AdsMessage()
        {
            LoadedCommand = new RelayCommand<WebBrowser>(this.loadedCommandHandler);
            NavigatedCommand = new RelayCommand<WebBrowser>(this.navigatedCommandHandler);
            NavigatingCommand = new RelayCommand<WebBrowser>(this.navigatingCommandHandler);
        }

        /// <summary>
        /// Loaded handlers receive the browser as sender, while Navigated and Navigating handlers
        /// receive this message.
        /// </summary>
        protected virtual void OnLoaded(WebBrowser sender, RoutedEventArgs e)
        {
            EventHandler handler = this.Loaded;
            handler?.Invoke(sender, e);
        }

        protected virtual void OnNavigated(WebBrowser sender, MessageNavigationEventArgs  e)
        {
            EventHandler handler = this.Navigated;
            handler?.Invoke(this, e);
        }

        protected virtual void OnNavigating(WebBrowser sender, MessageNavigationEventArgs e)
        {
            EventHandler handler = this.Navigating;
            handler?.Invoke(this, e);
        }

        private void loadedCommandHandler(WebBrowser browser)
        {
            this.OnLoaded( browser, new RoutedEventArgs());
        }

        private void navigatedCommandHandler(WebBrowser browser)
        {
            var args = new MessageNavigationEventArgs();
            // Source is read when the command runs, so the Uri is whatever the browser reports at
            // that moment.
            args.Uri = browser.Source;
            args.Browser = browser;
            this.OnNavigated(browser, args);
        }

        private void navigatingCommandHandler(WebBrowser browser)
        {
            var args = new MessageNavigationEventArgs();
            args.Uri = browser.Source;
            args.Browser = browser;
            this.OnNavigating(browser, args);
        }
    }
}
