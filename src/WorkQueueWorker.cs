/*
 * Runs queued work items one at a time on a background thread, peeking the head under m_queueLock,
 * executing its command, then dequeuing it. Start and finish notifications go to m_form's UI
 * thread when called off it. An empty queue blocks the loop on m_wakeEvent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

using CLRTools;

internal sealed partial class WorkQueueWorker : WorkerBase
{
    #region Member functions
    private void DoWork(DoWorkEventArgs e)
    {
        CultureInfo culture = e.Argument as CultureInfo;
        ThreadHelper.SetUICulture(Thread.CurrentThread, culture);

        do
        {
            WorkItem item = null;
            lock (m_queueLock)
            {
                if (m_queue.Count > 0)
                {
                    // Peek instead of Dequeue keeps the running item in the queue until its
                    // command returns.
                    item = m_queue.Peek();
                    item.StartTime = DateTime.Now;
                    item.IsStarted = true;
                }
            }

            if (item == null)
            {
                m_wakeEvent.WaitOne();
                // In a do-while, continue jumps to the m_running check, so a wake-up can end the
                // loop.
                continue;
            }

            if (m_form.InvokeRequired)
                m_form.Invoke((MethodInvoker)delegate { OnItemStarting(item); });
            else
                OnItemStarting(item);

            try
            {
                item.Command.Execute(item.Parameter);
            }
            catch (Exception ex)
            {
                // Command failures are only traced, so one failing item does not stop the worker.
                Trace.WriteLine(ex.Message);
            }

            lock (m_queueLock)
            {
                // Dequeue only if this item is still the head, so a different item is never
                // dropped.
                if (m_queue.Count > 0 && ReferenceEquals(m_queue.Peek(), item))
                    m_queue.Dequeue();
            }

            if (m_form.InvokeRequired)
                m_form.Invoke((MethodInvoker)delegate { OnItemFinished(item); });
            else
                OnItemFinished(item);

            item.Command.PostDisposed -= OnCommandPostDisposed;
        } while (m_running);
    }
    #endregion
}
