/*
 * Builds one refresh result and hands it to manager, list and timeline subscribers. RunRefresh
 * asks the index provider for the current position, then either has the refresh provider re-read
 * the files or builds a result that reports no movement from the current indexes and message
 * count. Begin and End refresh events carry a null sender and null args; inside this class only
 * EndRefreshEvent is raised, on an early exit or a failure, and only when setDefaultCursor is
 * true.
 */
using System;
using System.Windows;
using Rendario.Infra.LogReader;
using Rendario.Infra.LogViewer.Interfaces;

namespace Rendario.Infra.LogViewer.Classes
{
    public class UiUpdater  
    {
        private readonly ICurrentIndexProvider currentIndexProvider;
        private readonly IRefreshProvider refreshProvider;

        public IUiLogger Logger { get; private set; }

        public UiUpdater(ICurrentIndexProvider currentIndexProvider, IRefreshProvider refreshProvider, IUiLogger logger)
        {
            this.currentIndexProvider = currentIndexProvider;
            this.refreshProvider = refreshProvider;
            Logger = logger;

        }


        

        #region RefreshEvent

        public delegate void RefreshEventDelegate(RefreshEventArgs args);
        public event RefreshEventDelegate RefreshListEvent;

        public event RefreshEventDelegate RefreshTimelineEvent;

        public event RefreshEventDelegate RefreshManagerEvent;


        public event EventHandler BeginRefreshEvent;
        public event EventHandler EndRefreshEvent;
        #endregion
        #region OnUpdateEvents

        public void OnRefreshListEvent(RefreshEventArgs args)
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread cannot leave a null between the check and the call; the other raisers
            // follow the same pattern.
            RefreshEventDelegate handler = RefreshListEvent;
            if (handler != null) handler(args);
        }

        public void OnRefreshTimelineEvent(RefreshEventArgs args)
        {
            RefreshEventDelegate handler = RefreshTimelineEvent;
            if (handler != null) handler(args);
        }

        public void OnRefreshManagerEvent(RefreshEventArgs args)
        {
            RefreshEventDelegate handler = RefreshManagerEvent;
            if (handler != null) handler(args);
        }

        public void OnBeginRefreshEvent()
        {
            EventHandler handler = BeginRefreshEvent;
            // Subscribers receive null for both sender and args, so they must not read either.
            if (handler != null) handler(null, null);
        }

        public void OnEndRefreshEvent()
        {
            EventHandler handler = EndRefreshEvent;
            if (handler != null) handler(null, null);
        }
        #endregion


        public void RunRefresh(bool setDefaultCursor, bool doForceAutoScroll, bool fileRefreshRequired)
        {
            try
            {
                CurrentIndexEventArgs currentIndex = currentIndexProvider.GetCurrentIndex();

                RefreshEventArgs eventArgs;
                if (fileRefreshRequired)
                {
                    // With no index or no open files nothing is re-read and no refresh event is
                    // raised.
                    if (currentIndex == null || !currentIndex.HasOpenFiles)
                    {
                        if (setDefaultCursor)
                        {
                            OnEndRefreshEvent();
                        }

                        return;
                    }

                    LogFileReader.RefreshResult result = refreshProvider.Refresh(currentIndex.CurrentIndex, currentIndex.TopIndex);
                    eventArgs = new RefreshEventArgs(result, currentIndex.NumOfVisible, setDefaultCursor, doForceAutoScroll);
                }
                else
                {
                    // The current and top indexes are passed as both the old and the new values,
                    // so the result reports no movement, along with the provider's message count;
                    // the two trailing flags are passed as false and true.
                    LogFileReader.RefreshResult result =
                        new LogFileReader.RefreshResult(currentIndex.CurrentIndex, currentIndex.CurrentIndex, currentIndex.TopIndex,
                        currentIndex.TopIndex, refreshProvider.NumOfMessages, false, true);
                    eventArgs = new RefreshEventArgs(result, currentIndex.NumOfVisible, setDefaultCursor, doForceAutoScroll);
                }
                // All three subscribers get the same args object in this order, so a handler that
                // changes it affects the handlers that run after it.
                OnRefreshManagerEvent(eventArgs);
                OnRefreshListEvent(eventArgs);
                OnRefreshTimelineEvent(eventArgs);
            }
            catch (Exception ex)
            {
                // Any exception, from a provider or from a handler, is logged by its message only
                // and not rethrown, and events later in the sequence are not raised.
                if (setDefaultCursor)
                {
                    OnEndRefreshEvent();
                }

                Logger.ReportError("LogFileReader.Refresh updater thread thrown exception in RunRefresh: {0}", ex.Message);


            }
        }
    
    }
}
