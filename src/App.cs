/*
 * An empty WPF application type with no behavior of its own.
 */
using System.Windows;

namespace NortaRio
{
    public class App : Application
    {
    }
}
