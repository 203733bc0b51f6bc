using System;
using System.ComponentModel;
using System.Windows;
using MahApps.Metro.Controls;
using log4net;

namespace com.daldator.eqall.windows.Model
{
    /// <summary>
    /// Base of the application's windows. It records which kind of window it is, so the main
    /// window can tell its child windows apart.
    /// </summary>
    public class ECallWindow : MetroWindow
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ECallWindow));

        public ECallWindowType WindowType { get; }

        public ECallWindow(ECallWindowType type)
        {
            WindowType = type;
        }

        protected void Window_StateChanged(object sender, EventArgs e)
        {
            LOG.Debug($"{WindowType} state changed to {WindowState}");
        }

        protected void Window_Closing(object sender, CancelEventArgs e)
        {
            LOG.Debug($"{WindowType} closing");
        }

        protected void Window_Initialized(object sender, EventArgs e)
        {
            LOG.Debug($"{WindowType} initialized");
        }

        protected void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            LOG.Debug($"{WindowType} unloaded");
        }
    }
}
