/*
 * Shows error, info and yes/no message boxes owned by the given window, running each one
 * synchronously on the window's dispatcher, so a caller on any thread waits until the user closes
 * the box.
 */
using Rendario.Infra.LogViewer.Classes;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Rendario.Infra.LogViewer.Classes
{
    public class DefaultLogger : Interfaces.IUiLoggerWithUserInput
    {
        /// <summary>
        /// Taken from the window once, so later calls from other threads can reach the window's
        /// thread through it.
        /// </summary>
        readonly Dispatcher dispatcher;
        readonly Window window;
        readonly Action<string> reportErrorAction;
        readonly Action<string> reportInfoAction;
        readonly Func<string, string, bool> askYesNoAction;

        public DefaultLogger(Window window)
        {
            this.dispatcher = window.Dispatcher;
            this.window = window;
            reportErrorAction = new Action<string>(OnReportError);
            reportInfoAction = new Action<string>(OnReportInfo);
            askYesNoAction = new Func<string, string, bool>(OnAskYesNo);
        }

        public void ReportError(string format, params object[] parameters)
        {
            // The message is formatted on the caller's thread, so a bad format string throws there
            // before anything is shown.
            string msg = String.Format(format, parameters);
            dispatcher.Invoke(reportErrorAction, DispatcherPriority.Normal, msg);
        }

        public void ReportInfo(string format, params object[] parameters)
        {
            string msg = String.Format(format, parameters);
            dispatcher.Invoke(reportInfoAction, DispatcherPriority.Normal, msg);
        }

        public bool AskYesNo(string header, string message)
        {
            // Invoke returns object; a result that is not a bool becomes null and counts as yes,
            // the same as an actual yes.
            bool? res = dispatcher.Invoke(askYesNoAction, DispatcherPriority.Normal, header, message) as bool?;

            if (res == null || res.Value == true)
            {
                return true;
            }
            return false;
        }

        private void OnReportError(string msg)
        {
            MessageBox.Show(window, msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        private void OnReportInfo(string msg)
        {
            MessageBox.Show(window, msg, "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private bool OnAskYesNo(string header, string msg)
        {
            // Yes is the default button, and any result other than Yes returns false.
            MessageBoxResult result = MessageBox.Show(window, msg, header, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);

            if (result == MessageBoxResult.Yes)
            {
                return true;
            }

            return false;
        }
    }
}
