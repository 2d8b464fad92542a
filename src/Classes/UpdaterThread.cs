/*
 * Runs one worker thread that asks the UiUpdater to refresh, driven by manual-reset events that
 * the public methods set from other threads. The worker waits on six of these events plus an
 * optional timeout. While auto refresh is on, the timeout acts as a periodic timer, each scroll or
 * auto-refresh toggle causes one refresh, and the exit event ends the loop. Suspending is a
 * two-step handshake: SuspendRefresh parks the worker, and nothing refreshes until ResumeRefresh
 * or Stop sets forceRefreshEvent. The thread object exists from construction but runs only after
 * RunThread.
 */
using System;
using System.Threading;


namespace Rendario.Infra.LogViewer.Classes
{
  public class UpdaterThread
  {
    public bool Suspended { get; set; }

    public UpdaterThread( UiUpdater updater )
    {
      uiUpdater = updater;
      // Seconds between automatic refreshes. SetRefreshFrequency keeps it at 1 or more.
      refreshFrequency = 1; // sec
      forceAutoScroll = false;
      fileRefreshRequired = false;

      exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      forceRefreshEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      startAutoRefreshEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      stopAutoRefreshEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      suspendRefreshEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      startAutoScrollEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
      stopAutoScrollEvent = new EventWaitHandle(false, EventResetMode.ManualReset);


      runningThread = new Thread(ThreadTask);
    }

    public void RunThread()
    {
      // Start is called only on an unstarted thread, so repeated calls do nothing and a finished
      // thread is not restarted.
      if (runningThread.ThreadState == ThreadState.Unstarted)
      {
        runningThread.Start();
      }
    }

    public void SetRefreshFrequency( uint refreshFreq )
    {
      refreshFrequency = (refreshFreq < 1) ? 1 : refreshFreq;
    }

    /// <summary>
    /// Setting forceRefreshEvent after exitEvent releases a worker parked in a suspend. That worker
    /// then resets the event and runs one refresh, and only its next wait returns exit.
    /// </summary>
    public void Stop()
    {
      forceRefreshEvent.Reset();
      startAutoRefreshEvent.Reset();
      stopAutoRefreshEvent.Reset();
      exitEvent.Set();
      forceRefreshEvent.Set();
    }

    public void SetAutoRefresh( bool isAutoRefresh )
    {
      if( isAutoRefresh )
      {
        StartAutoRefresh();
      }
      else
      {
        StopAutoRefresh();
      }
    }

    /// <summary>
    /// Each start/stop pair clears its partner before setting itself, so these calls leave at most
    /// one of the two signaled.
    /// </summary>
    public void StopAutoRefresh()
    {
      startAutoRefreshEvent.Reset();
      stopAutoRefreshEvent.Set();
    }

    public void StartAutoRefresh()
    {
      stopAutoRefreshEvent.Reset();
      startAutoRefreshEvent.Set();
    }

    public void SetAutoScroll( bool isAutoScroll )
    {
      if (isAutoScroll)
      {
        stopAutoScrollEvent.Reset();
        startAutoScrollEvent.Set();
      }
      else
      {
        startAutoScrollEvent.Reset();
        stopAutoScrollEvent.Set();
      }
    }

    public void ResumeRefresh()
    {
      Suspended = false;
      forceRefreshEvent.Set();
    }

    /// <summary>
    /// The flags are stored before the event is set, so the worker sees them when it wakes.
    /// OnBeginRefreshEvent runs here on the caller's thread.
    /// </summary>
    public void SuspendRefresh( bool doForceAutoScroll, bool doFileRefreshRequired )
    {
      forceAutoScroll = doForceAutoScroll;
      fileRefreshRequired = doFileRefreshRequired;
      uiUpdater.OnBeginRefreshEvent();
      Suspended = true;
      suspendRefreshEvent.Set();
    }

    private void ThreadTask()
    {
      try
      {
        // WaitAny returns the lowest index among signaled handles, so exit wins over suspend, and
        // suspend wins over the toggles. forceRefreshEvent is not in this array; the worker waits
        // on it only inside the suspend case.
        WaitHandle[] handles =
          new WaitHandle[] {exitEvent, suspendRefreshEvent, startAutoRefreshEvent, stopAutoRefreshEvent, startAutoScrollEvent, stopAutoScrollEvent};

        bool contTheThread = true;
        bool autoRefresh = false;
        while (contTheThread)
        {
          // Example: a refreshFrequency of 5 gives a 5000 ms timeout. With auto refresh off, the
          // wait has no limit.
          int msTimeout = autoRefresh ? (int)TimeSpan.FromSeconds(refreshFrequency).TotalMilliseconds : Timeout.Infinite;
          int res = WaitHandle.WaitAny(handles, msTimeout);
          switch (res)
          {
            case 0: contTheThread = false; break;
            case 1:
              {
                // The flags are copied and then cleared, so a later SuspendRefresh starts from
                // false unless it sets them again.
                bool doForceAutoScroll = forceAutoScroll;
                forceAutoScroll = false;

                bool doFileRefreshRequired = fileRefreshRequired;
                fileRefreshRequired = false;

                suspendRefreshEvent.Reset();
                                
                // Blocks the worker, so exit and every other event go unserved until ResumeRefresh
                // or Stop.
                forceRefreshEvent.WaitOne();
                forceRefreshEvent.Reset();
                
                uiUpdater.RunRefresh(true, doForceAutoScroll, doFileRefreshRequired);
              }
              break;
            // Each case resets its own manual-reset event; without that, the next WaitAny would
            // return the same index at once.
            case 2: { autoRefresh = true; startAutoRefreshEvent.Reset(); uiUpdater.RunRefresh(false, false, true); } break;
            case 3: { autoRefresh = false; stopAutoRefreshEvent.Reset(); uiUpdater.RunRefresh(false, false, true); } break;
            case 4: { startAutoScrollEvent.Reset(); uiUpdater.RunRefresh(false, true, true); } break;
            case 5: { stopAutoScrollEvent.Reset(); uiUpdater.RunRefresh(false, false, true); } break;
            default:
              // The timeout can only fire while auto refresh is on, which gives the periodic
              // refresh.
              if (res == WaitHandle.WaitTimeout)
              {
                uiUpdater.RunRefresh(false, false, true);
              }
              break;
          }
        }
      }
      catch (ThreadInterruptedException e)
      {
        // Any exception ends the loop after it is logged, and the thread then finishes.
        uiUpdater.Logger.ReportError("LogFileReader.Refresh updater thread thrown ThreadInterruptedException exception in ThreadTask: {0}", e.Message );
      }
      catch (Exception e)
      {
        uiUpdater.Logger.ReportError("LogFileReader.Refresh updater thread thrown exception in ThreadTask: {0}", e.Message );
      }
    }

    private readonly EventWaitHandle forceRefreshEvent;
    private readonly EventWaitHandle suspendRefreshEvent;
    private readonly EventWaitHandle exitEvent;
    private readonly EventWaitHandle startAutoRefreshEvent;
    private readonly EventWaitHandle stopAutoRefreshEvent;
    private readonly EventWaitHandle startAutoScrollEvent;
    private readonly EventWaitHandle stopAutoScrollEvent;

    private readonly Thread runningThread;
    private readonly UiUpdater uiUpdater;

    private uint refreshFrequency;
    private bool forceAutoScroll;
    private bool fileRefreshRequired;
  }
}
