/*
 * Stands in for the real tracker in tests and does no communication. Each IAutoTracker call sets a
 * matching Was...Called flag. Startup, shutdown and the two post methods append to
 * EnqueuedMessages the dictionary that would have been sent, and a flush empties that list.
 * Startup and shutdown also move a reference count that drives IsStarted and IsStopped. Every
 * returned task is already completed. Reset returns the flags, the opt-in value and the message
 * list to their defaults between tests, but leaves the reference count as it is.
 */
namespace IXVEVO.PdsmqManaged.Extra.Tracking
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Controls;

    using IXVEVO.PdsmqManaged.Common;
    using IXVEVO.PdsmqManaged.Core.Logging;
    using IXVEVO.PdsmqManaged.Core.RestApi;
    using IXVEVO.PdsmqManaged.Core.Serialization;
    using IXVEVO.PdsmqManaged.Extra.Eventing;
    using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;

    /// <summary>
    /// Mock task to simulate the performance of <see cref="AutoTracker"/>
    /// for unit test. It's in the product DLL because the unit test DLL for
    /// the .NET 2.0 features doesn't have access to the variant tasking
    /// libraries, so it can be compiled in more places--no programatic need.
    /// </summary>
    [ComVisible(false)]
    public sealed class
        AutoTrackerMock : IAutoTracker
    {
        #region Fields (2)

        /// <summary>
        /// Built once when the type initializes, stamped with the time of that moment, and shared
        /// by every instance. PostEventAsync stamps events with it when the caller passes no
        /// subsession.
        /// </summary>
        private static readonly Subsession DefaultSubsession =
            new Subsession("Subsession1", DateTime.UtcNow);

        private static readonly LogHelper Log =
            new LogHelper(typeof(AutoTrackerMock).FullName);

        /// <summary>
        /// StartupAsync increments it and ShutdownAsync decrements it with no lower bound, so
        /// unmatched shutdowns drive it negative. For example, a shutdown followed by a startup
        /// leaves it at 0, and IsStarted stays false. Reset does not touch it.
        /// </summary>
        private int _startedRefCount;

        #endregion

        #region Constructors (1)

        public AutoTrackerMock()
        {
            // The list must exist before Reset runs, because Reset calls Clear on it.
            EnqueuedMessages =
                new List<PdsmqDictionary>();

            Reset();
        }

        #endregion

        #region Events (1)

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        #endregion

        #region Properties (4)

        /// <summary>
        /// Holds the dictionaries each call would have sent, in call order. Startup adds an
        /// activation entry, shutdown adds a stopped entry, each post adds one entry, and a flush
        /// clears them.
        /// </summary>
        public IList<PdsmqDictionary> EnqueuedMessages { get; private set; }

        /// <summary>
        /// While true, startup, shutdown and the posts record nothing, and a flush keeps the list.
        /// The setter is private, and Reset sets it back to false.
        /// </summary>
        [DefaultValue(false)]
        public bool ForceException { get; private set; }

        /// <summary>
        /// True when <see cref="StartupAsync"/> has been called more times
        /// than <see cref="ShutdownAsync"/>, and false otherwise.
        /// </summary>
        /// <remarks>
        /// This provides a simple way to encourage atomic streams of activity
        /// to start with a call to <see cref="StartupAsync"/> and end with
        /// a call to <see cref="ShutdownAsync"/> without knowing about
        /// whatever else is happening. Use of the start/stop ref-counting
        /// is local to the calling module.
        /// </remarks>
        public bool IsStarted
        {
            get
            {
                // Example: two startups and one shutdown leave the count at 1, so the tracker
                // still reports started.
                return (_startedRefCount > 0);
            }
        }

        public bool IsStopped
        {
            get
            {
                return (!IsStarted);
            }
        }

        public bool IsTrackingEnabled { get; private set; }

        public string SubfolderPath { get; set; }

        [DefaultValue((string)null)]
        public bool? UserOptInSetting { get; private set; }

        [DefaultValue(false)]
        public bool WasAttachCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasDetachCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasFlushAsyncCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasGetUserOptInCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasPostDataAsyncCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasPostEventAsyncCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasSetUserOptInAsyncCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasShutdownAsyncCalled { get; private set; }

        [DefaultValue(false)]
        public bool WasStartupAsyncCalled { get; private set; }

        #endregion

        #region Methods (16)

        public void Attach(Frame rootFrame)
        {
            using (Log.DebugMethod(string.Format("rootFrame={0}", rootFrame)))
            {
                // The flag is set before the null check, so a test sees the call even when the
                // check throws.
                WasAttachCalled = true;

                ThrowIf.ParamNull(rootFrame, "rootFrame");
            }
        }

        public void Detach()
        {
            using (Log.DebugMethod())
            {
                WasDetachCalled = true;
            }
        }

        public Task<bool> FlushAsync(
            int timeoutMsec = AutoTracker.DefaultFlushTimeoutMsec, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (Log.DebugMethod())
            {
                WasFlushAsyncCalled = true;

                // A flush sends the queued messages, so they are no longer enqueued.
                if (!ForceException)
                {
                    EnqueuedMessages.Clear();
                }

                // The timeout and token are ignored, and the flush always reports success.
                return Task.FromResult(true);
            }
        }

        public Task<bool> GetUserOptInAsync()
        {
            using (Log.DebugMethod())
            {
                WasGetUserOptInCalled = true;

                // An opt-in that was never set, or was cleared by Reset, reads as false.
                return Task.FromResult(
                    UserOptInSetting.GetValueOrDefault(false));
            }
        }

        public Task<Message> PostDataAsync(
            IDictionary<string, string> data,
            string queueName,
            Dictionary<string, string> userDefined = null,
            CancellationToken cancellationToken =
                default(CancellationToken))
        {
            // The flag is recorded before the argument checks, so a call with null data still
            // counts as made. Unlike the other methods, this one opens no logging scope.
            WasPostDataAsyncCalled = true;

            ThrowIf.ParamNull(data, "data");
            ThrowIf.ParamNull(queueName, "queueName");

            if (!ForceException)
            {
                // Wraps the data in a new PdsmqDictionary. The queueName and userDefined values
                // are not recorded.
                EnqueuedMessages.Add(new PdsmqDictionary(data));
            }

            return Task.FromResult((Message)null);
        }

        public Task<Message> PostEventAsync(
            EventingEvent @event,
            Subsession subsession = null,
            Dictionary<string, string> userDefined = null,
            CancellationToken cancellationToken =
                default(CancellationToken))
        {
            WasPostEventAsyncCalled = true;

            if (null == @event)
            {
                throw new ArgumentNullException("event");
            }

            if (!ForceException)
            {
                // Stamps the event with the given subsession, or with the shared default when none
                // is given, and records the stamped event's dictionary.
                var e = @event.StampEvent(
                    subsession ??
                    DefaultSubsession);

                EnqueuedMessages.Add(e.Dictionary);
            }

            return Task.FromResult((Message)null);
        }

        /// <summary>
        /// Records the value of the user opt-in setting.
        /// </summary>
        /// <param name="userHasOptedIn"></param>
        public Task SetUserOptInAsync(bool userHasOptedIn)
        {
            using (Log.DebugMethod(
                string.Format("userHasOptedIn='{0}'", userHasOptedIn)))
            {
                WasSetUserOptInAsyncCalled = true;

                UserOptInSetting = userHasOptedIn;

                // Task.FromResult on a null object yields an already completed non-generic Task,
                // the same pattern shutdown and startup use.
                return Task.FromResult((object)null);
            }
        }

        public Task ShutdownAsync(
            int timeoutMsec = AutoTracker.DefaultFlushTimeoutMsec,
            CancellationToken cancellationToken = default(
                CancellationToken))
        {
            using (Log.DebugMethod(
                string.Format("timeoutMsec={0}", timeoutMsec)))
            {
                // Decrements even when no startup came before it; the field comment shows how this
                // affects IsStarted.
                _startedRefCount--;

                WasShutdownAsyncCalled = true;

                if (!ForceException)
                {
                    // Records a stopped event built from a new OnRamp, not from the one passed to
                    // startup.
                    EnqueuedMessages.Add(
                        EventingActors.EventingApp.Stopped(
                            new OnRamp()).Dictionary);
                }

                return Task.FromResult((object)null);
            }
        }

        public Task StartupAsync(
            string appName,
            OnRamp onRamp,
            StartupDetails details = null,
            PostStartupEventHandler postStartupTasks = null,
            object postStartupEventContext = null,
            CancellationToken cancellationToken = default(CancellationToken),
            string nativeVersion = null)
        {
            using (Log.DebugMethod(
                string.Format(
                    "details={0}, postStartupTasks={1}, nativeVersion={2}",
                    details == null ? "(null)" : details.Dictionary.ToString(),
                    postStartupTasks == null ? "(null)" : postStartupTasks.ToString(),
                    nativeVersion)))
            {
                // Validation runs first, so a null or blank appName throws before the count or the
                // flag changes.
                ThrowIf.ParamNullOrWhiteSpace(appName, "appName");

                _startedRefCount++;

                WasStartupAsyncCalled = true;

                if (!ForceException)
                {
                    // Records an activation event that carries the caller's details. The onRamp,
                    // postStartupTasks, the context and the token are not recorded.
                    EnqueuedMessages.Add(
                        EventingActors.EventingSelf.Activated(
                            null, details).Dictionary);
                }

                return Task.FromResult((object)null);
            }
        }

        public Task StartupAsync(
            string appName,
            string nativeVersion,
            OnRamp onRamp,
            StartupDetails details = null,
            PostStartupEventHandler postStartupTasks = null,
            object postStartupEventContext = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only reorders the arguments so that nativeVersion can come second; all the behavior
            // lives in the other overload.
            return
                StartupAsync(
                    appName, onRamp, details,
                    postStartupTasks, postStartupEventContext, cancellationToken,
                    nativeVersion);
        }

        public void Reset()
        {
            // Clears the same list instance, so any reference a test already holds to
            // EnqueuedMessages sees it empty.
            EnqueuedMessages.Clear();

            ForceException = false;
            IsTrackingEnabled = false;
            UserOptInSetting = null;
            WasAttachCalled = false;
            WasDetachCalled = false;
            WasFlushAsyncCalled = false;
            WasGetUserOptInCalled = false;
            WasPostDataAsyncCalled = false;
            WasPostEventAsyncCalled = false;
            WasSetUserOptInAsyncCalled = false;
            WasShutdownAsyncCalled = false;
            WasStartupAsyncCalled = false;
        }

        #endregion
    }
}
