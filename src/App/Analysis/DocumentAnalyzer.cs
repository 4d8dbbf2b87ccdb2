/*
 * Runs document change notifications one at a time from a single queue, either on a background
 * worker thread or, when the configuration turns that thread off, inline on the caller of Register
 * or AnalyseNow. Register and AnalyseNow add or merge tasks, and BackgroundWorkerHandler takes the
 * head task, marks it handled, calls the document's NotifyChange and then dequeues it. The running
 * task stays at the head, flagged IsHandled, until the worker removes it, and the methods that
 * rebuild the queue keep handled tasks. All access to the queue and the ignored list happens under
 * _lock, and the worker's Started and Removed events are invoked through a hidden form on the
 * thread that created the singleton. Tasks for which ForceIgnore returns true are put in an
 * ignored list and announced through Ignored instead of being queued.
 */
namespace App.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Threading;
    using System.Diagnostics;
    using Krypton;
    using CLRTools;
    using KryptonUI;
    using Geometry;
    using Material;
    using System.Windows.Forms;

    internal class DocumentAnalyzer : IDocumentCollection
    {
        static private IDocumentCollection _instance = null;
        static public IDocumentCollection Instance
        {
            get
            {
                // Created on first access; the hidden form then belongs to the thread making this
                // access, and Started and Removed from the worker are later invoked on that
                // thread.
                if (null == _instance)
                {
                    _instance = new DocumentAnalyzer();

                    DocumentListForm.InitializeStatics();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Used only as a target for Invoke, so events raised by the worker reach the thread that
        /// created it.
        /// </summary>
        private Form _form;
        private BackgroundWorker _backgroundWorker;

        /// <summary>
        /// Backing delegate for Added, raised by OnAdded on whichever thread called Register or
        /// AnalyseNow.
        /// </summary>
        event Action<DocumentChange> _eventAdded = null;
        public event Action<DocumentChange> Added
        {
            // Compare-and-swap loop: the combined delegate is stored only if the field still holds
            // the value read, otherwise the loop retries with the newer value, so concurrent
            // subscriptions are not lost.
            add
            {
                Action<DocumentChange> a = _eventAdded;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Combine(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventAdded, c, b);
                }
                while (a != b);
            }

            remove
            {
                Action<DocumentChange> a = _eventAdded;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Remove(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventAdded, c, b);
                }
                while (a != b);
            }
        }

        /// <summary>
        /// Backing delegate for Removed, raised by OnFinished both for finished tasks and for tasks
        /// dropped by Clear or document disposal.
        /// </summary>
        event Action<DocumentChange> _eventRemoved = null;
        public event Action<DocumentChange> Removed
        {
            add
            {
                Action<DocumentChange> a = _eventRemoved;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Combine(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventRemoved, c, b);
                }
                while (a != b);
            }

            remove
            {
                Action<DocumentChange> a = _eventRemoved;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Remove(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventRemoved, c, b);
                }
                while (a != b);
            }
        }

        /// <summary>
        /// Started is raised from the worker through Invoke just before NotifyChange runs.
        /// </summary>
        event Action<DocumentChange> _eventStarted = null;
        public event Action<DocumentChange> Started
        {
            add
            {
                Action<DocumentChange> a = _eventStarted;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Combine(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventStarted, c, b);
                }
                while (a != b);
            }

            remove
            {
                Action<DocumentChange> a = _eventStarted;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Remove(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventStarted, c, b);
                }
                while (a != b);
            }
        }

        /// <summary>
        /// Ignored is raised by OnIgnored for tasks that ForceIgnore rejects.
        /// </summary>
        event Action<DocumentChange> _eventIgnored = null;
        public event Action<DocumentChange> Ignored
        {
            add
            {
                Action<DocumentChange> a = _eventIgnored;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Combine(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventIgnored, c, b);
                }
                while (a != b);
            }

            remove
            {
                Action<DocumentChange> a = _eventIgnored;
                Action<DocumentChange> b;
                do
                {
                    b = a;
                    Action<DocumentChange> c = (Action<DocumentChange>)Delegate.Remove(b, value);
                    a = System.Threading.Interlocked.CompareExchange(ref _eventIgnored, c, b);
                }
                while (a != b);
            }
        }

        /// <summary>
        /// Guards _queue and _ignoredTasks; several methods replace _queue wholesale, so it is read
        /// only inside this lock.
        /// </summary>
        object _lock = new object();
        Queue<DocumentChange> _queue = new Queue<DocumentChange>();
        List<DocumentChange> _ignoredTasks = new List<DocumentChange>();

        /// <summary>
        /// Auto-reset, so a Set with no waiting worker stays signalled and the next WaitOne returns
        /// at once; no wake-up is lost between the worker's empty check and its wait.
        /// </summary>
        AutoResetEvent _taskQueued = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Read once per instance; when false no worker is started and OnAdded runs the handler
        /// inline.
        /// </summary>
        readonly bool bUseAnalysisThread = GeneralConfig.UseAnalysisThread;

        private DocumentAnalyzer()
        {
            _form = new System.Windows.Forms.Form();

            // Showing and then hiding the form makes its window handle exist, which Invoke needs;
            // zero opacity and no taskbar entry keep this invisible.
            _form.Opacity = 0;
            _form.ShowInTaskbar = false;
            _form.Show();
            _form.Hide();

            if (!bUseAnalysisThread)
                return;

            _backgroundWorker = new System.ComponentModel.BackgroundWorker();
            _backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(BackgroundWorkerHandler);
            // The creating thread's UI culture is passed so the worker thread can apply it to
            // itself.
            _backgroundWorker.RunWorkerAsync(ThreadHelper.CurrentUICulture);
        }

        public void Register(IChangeableDocument document, DocumentChangeType documentChangeType)
        {
            Register(new DocumentChange(document, documentChangeType));
        }
        public void Register(DocumentChange analysisTask)
        {
            // Rejected tasks never enter the queue; they are recorded as ignored and reported
            // through Ignored.
            if (ForceIgnore(analysisTask))
            {
                OnIgnored(analysisTask);

                return;
            }

            lock (_lock)
            {
                // A waiting task for the same document gets this change ORed into its ChangeType
                // instead of a second entry; a handled task is already running, so a change
                // arriving mid-analysis is queued behind it.
                bool foundAnotherTask = false;
                foreach (DocumentChange task in _queue)
                {
                    if (object.ReferenceEquals(task.Document, analysisTask.Document) && false == task.IsHandled)
                    {
                        task.ChangeType |= analysisTask.ChangeType;
                        foundAnotherTask = true;
                        break;
                    }
                }
                if (false == foundAnotherTask)
                {
                    _queue.Enqueue(analysisTask);
                    // One subscription per queued task; the worker, Clear and
                    // HandleDocumentDisposed undo it when the task leaves the queue.
                    analysisTask.Document.PostDisposed += HandleDocumentDisposed;
                }
            }

            // Raised with the task passed in even when it was merged into an existing entry; then
            // the worker is woken or run.
            OnAdded(analysisTask);
        }
        /// <summary>
        /// Queues a synced task with ChangeType Removed ahead of every waiting task, behind only
        /// handled ones, and drops the document's other waiting tasks without raising Removed for
        /// them; e.g. [running X, B, A, C] with A passed becomes [running X, new A, B, C].
        /// </summary>
        public void AnalyseNow(IChangeableDocument document)
        {
            DocumentChange analysisTask = new DocumentChange(document, DocumentChangeType.Removed);
            analysisTask.IsSynced = true;

            bool bDocumentIsInAnotherTask = false;
            lock (_lock)
            {
                Queue<DocumentChange> queue = new Queue<DocumentChange>();

                bool bAnalysisTaskQueued = false;
                while (_queue.Count > 0)
                {
                    DocumentChange checkAnalysisTask = _queue.Dequeue();
                    if (checkAnalysisTask.IsHandled)
                        queue.Enqueue(checkAnalysisTask);
                    else
                    {
                        if (false == bAnalysisTaskQueued)
                        {
                            queue.Enqueue(analysisTask);
                            bAnalysisTaskQueued = true;
                        }

                        if (false == object.ReferenceEquals(checkAnalysisTask.Document, analysisTask.Document))
                            queue.Enqueue(checkAnalysisTask);
                        else
                            bDocumentIsInAnotherTask = true;
                    }
                }

                if (false == bAnalysisTaskQueued)
                    queue.Enqueue(analysisTask);

                // Dropped tasks for this document already subscribed PostDisposed, so the new task
                // takes over that subscription instead of adding a second.
                if (false == bDocumentIsInAnotherTask)
                    analysisTask.Document.PostDisposed += HandleDocumentDisposed;

                // Swapped in whole inside the lock, so no reader sees a half-built queue.
                _queue = queue;
            }

            OnAdded(analysisTask);
        }
        /// <summary>
        /// Drops every waiting task of the disposed document and raises Removed for each; a running
        /// task for it stays, and the worker finishes and unsubscribes it.
        /// </summary>
        void HandleDocumentDisposed(object sender, EventArgs e)
        {
            lock (_lock)
            {
                List<DocumentChange> analysisTasks = new List<DocumentChange>();

                Queue<DocumentChange> queue = new Queue<DocumentChange>();

                while (_queue.Count > 0)
                {
                    DocumentChange analysisTask = _queue.Dequeue();
                    if (analysisTask.IsHandled || false == object.ReferenceEquals(analysisTask.Document, sender))
                        queue.Enqueue(analysisTask);
                    else
                        analysisTasks.Add(analysisTask);
                }

                _queue = queue;

                foreach (DocumentChange analysisTask in analysisTasks)
                {
                    analysisTask.Document.PostDisposed -= HandleDocumentDisposed;
                    OnFinished(analysisTask);
                }
            }
        }
        /// <summary>
        /// DoWork adapter; the argument carries the UI culture given to RunWorkerAsync.
        /// </summary>
        void BackgroundWorkerHandler(object sender, DoWorkEventArgs e)
        {
            BackgroundWorkerHandler(e);
        }
        /// <summary>
        /// With the analysis thread on this loops forever, sleeping on _taskQueued while the queue
        /// is empty; with it off, OnAdded calls it and it handles the head task once, which may be
        /// older than the task just added.
        /// </summary>
        void BackgroundWorkerHandler(DoWorkEventArgs e)
        {
            System.Globalization.CultureInfo culture = e.Argument as CultureInfo;
            ThreadHelper.SetUICulture(Thread.CurrentThread, culture);

            do
            {
                DocumentChange analysisTask = null;

                lock (_lock)
                {
                    if (_queue.Count > 0)
                    {
                        // Peeked, not dequeued, so the task keeps its place while other methods
                        // rebuild the queue; IsHandled stops Register, Contains and Clear from
                        // treating it as waiting.
                        analysisTask = _queue.Peek();

                        analysisTask.StartedAt = DateTime.Now;
                        analysisTask.IsHandled = true;
                    }
                }

                if (null == analysisTask)
                {
                    _taskQueued.WaitOne();
                    // In a do-while, continue jumps to the loop condition, so with the thread on
                    // the queue is checked again after waking.
                    continue;
                }

                // Invoke is synchronous, so Started handlers finish on the form's thread before
                // NotifyChange begins.
                if (_form.InvokeRequired)
                    _form.Invoke(new MethodInvoker(() => OnStarted(analysisTask)));
                else
                    OnStarted(analysisTask);

                try
                {
                    // Exceptions are only traced, so one failing document does not stop the loop
                    // and its task is still finished.
                    analysisTask.Document.NotifyChange(analysisTask.ChangeType);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }

                // Dequeued only if still the head, since the queue may have been rebuilt during
                // NotifyChange.
                lock (_lock)
                {
                    if (_queue.Count > 0)
                    {
                        if (object.ReferenceEquals(_queue.Peek(), analysisTask))
                        {
                            analysisTask = _queue.Dequeue();
                        }
                    }
                }

                if (_form.InvokeRequired)
                    _form.Invoke(new MethodInvoker(() => OnFinished(analysisTask)));
                else
                    OnFinished(analysisTask);

                // Undoes the subscription made when the task was queued.
                analysisTask.Document.PostDisposed -= HandleDocumentDisposed;
            }
            while (bUseAnalysisThread);
        }
        /// <summary>
        /// Snapshot under the lock, including the running task; each entry is a new DocumentChange
        /// built from the queued one, so callers don't receive the queued objects.
        /// </summary>
        public DocumentChange[] Documents
        {
            get
            {
                lock (_lock)
                {
                    DocumentChange[] analysisTasks = _queue.ToArray();

                    for (int i = 0; i < analysisTasks.Length; i++)
                        analysisTasks[i] = new DocumentChange(analysisTasks[i]);

                    return analysisTasks;
                }
            }
        }

        /// <summary>
        /// True only for a waiting task; a document whose analysis is running is not counted.
        /// </summary>
        public bool Contains(IChangeableDocument document)
        {
            lock (_lock)
            {
                foreach (DocumentChange analysisTask in _queue)
                {
                    if (object.ReferenceEquals(analysisTask.Document, document))
                    {
                        if (false == analysisTask.IsHandled)
                            return true;
                    }
                }
                return false;
            }
        }

        public bool IsIgnored(IChangeableDocument document)
        {
            Predicate<DocumentChange> predicate = (analysisTask) =>
            {
                return object.ReferenceEquals(analysisTask.Document, document);
            };

            lock (_lock)
            {
                return _ignoredTasks.Find(predicate) != null;
            }
        }

        /// <summary>
        /// lock is reentrant on the same thread, so Contains and IsIgnored can take _lock again;
        /// holding it makes both checks one consistent read.
        /// </summary>
        public bool IsRegistered(IChangeableDocument document)
        {
            lock (_lock)
            {
                if (false == Contains(document))
                    return IsIgnored(document);
                return true;
            }
        }

        /// <summary>
        /// Queuing a document removes any earlier ignored record for it, so IsIgnored and
        /// IsRegistered reflect the latest decision.
        /// </summary>
        protected virtual void OnAdded(DocumentChange analysisTask)
        {
            Predicate<DocumentChange> predicate = (ignoredTask) =>
            {
                return object.ReferenceEquals(ignoredTask.Document, analysisTask.Document);
            };

            lock (_lock)
            {
                _ignoredTasks.RemoveAll(predicate);
            }

            if (_eventAdded != null)
                _eventAdded(analysisTask);

            // With the thread on, Set wakes the worker; otherwise the head task is analysed here
            // before Register or AnalyseNow returns.
            if (bUseAnalysisThread)
                _taskQueued.Set();
            else
                BackgroundWorkerHandler(new DoWorkEventArgs(ThreadHelper.CurrentUICulture));
        }
        /// <summary>
        /// When called from Clear or HandleDocumentDisposed, this runs while _lock is held.
        /// </summary>
        protected virtual void OnFinished(DocumentChange analysisTask)
        {
            if (_eventRemoved != null)
                _eventRemoved(analysisTask);
        }
        /// <summary>
        /// Ignored records stay until the same document is queued again through OnAdded.
        /// </summary>
        protected virtual void OnIgnored(DocumentChange analysisTask)
        {
            lock (_lock)
            {
                _ignoredTasks.Add(analysisTask);
            }

            if (_eventIgnored != null)
                _eventIgnored(analysisTask);
        }
        protected virtual void OnStarted(DocumentChange analysisTask)
        {
            if (_eventStarted != null)
                _eventStarted(analysisTask);
        }

        /// <summary>
        /// A null task, a missing document or a null data provider means ignore; otherwise the
        /// automatic analysis setting decides, asked separately for parts that belong to a parent
        /// assembly. The document must implement IKryptonDoc, or the casts throw.
        /// </summary>
        private bool ForceIgnore(DocumentChange analysisTask)
        {
            if ((null == analysisTask) ||
                (null == analysisTask.Document) ||
                (null == ((IKryptonDoc)analysisTask.Document).DataProvider))
                return true;
            bool hasParent = (((IKryptonDoc)analysisTask.Document).DataProvider.ParentAssembly != null);
            if (false == KryptonUI.IUIFactory.Settings.IsAutomaticAnalysisOn(hasParent))
                return true;
            return false;
        }

        /// <summary>
        /// Drops all waiting tasks, raising Removed for each, and leaves only the running one.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                List<DocumentChange> analysisTasks = new List<DocumentChange>();

                Queue<DocumentChange> queue = new Queue<DocumentChange>();

                while (_queue.Count > 0)
                {
                    DocumentChange analysisTask = _queue.Dequeue();

                    if (analysisTask.IsHandled)
                        queue.Enqueue(analysisTask);
                    else
                        analysisTasks.Add(analysisTask);
                }

                _queue = queue;

                foreach (DocumentChange analysisTask in analysisTasks)
                {
                    analysisTask.Document.PostDisposed -= HandleDocumentDisposed;
                    OnFinished(analysisTask);
                }
            }
        }
    }
}
