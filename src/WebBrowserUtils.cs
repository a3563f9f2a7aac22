#nullable disable

using System;
using System.Windows;
using System.Windows.Controls;

namespace NortaRio
{
    // functionality to add source property to webbrowser
    // solves the navigation history issue
    public static class WebBrowserUtils
    {
        /// <summary>
        /// The property defaults to null and calls BindableSourcePropertyChanged only when the
        /// value actually changes, so setting the same URL again does not navigate again.
        /// </summary>
        public static readonly DependencyProperty BindableSourceProperty =
            DependencyProperty.RegisterAttached(
            "BindableSource",
            typeof(string),
            typeof(WebBrowserUtils),
            new UIPropertyMetadata(null, BindableSourcePropertyChanged));

        public static string GetBindableSource(DependencyObject obj)
        {
            return (string)obj.GetValue(BindableSourceProperty);
        }

        public static void SetBindableSource(DependencyObject obj, string value)
        {
            obj.SetValue(BindableSourceProperty, value);
        }

        public static void BindableSourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The property can be attached to any object, but only WebBrowser instances react, and
            // others are ignored.
            var browser = obj as WebBrowser;
            if (browser != null)
            {
                string uri = e.NewValue as string;
                // Null or empty clears Source, while a relative or malformed string makes the Uri
                // constructor throw UriFormatException.
                browser.Source = !string.IsNullOrEmpty(uri) ? new Uri(uri) : null;
            }
        }
    }
}
