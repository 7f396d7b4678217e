namespace IXVEVO.PdsmqManaged.Extra.Tracking
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Controls;

    using IXVEVO.PdsmqManaged.Core.RestApi;
    using IXVEVO.PdsmqManaged.Extra.Eventing;
    using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;

    /// <summary>
    /// Interface to a PDSMQ-based auto-tracking usage, session, and event tracker.
    /// </summary>
    /// <remarks>
    /// The automated tracker builds on the features provided by the
    /// Eventing and Software libraries, as well as the lower-level modules.
    /// </remarks>
    [ComVisible(false)]
    public interface
        IAutoTracker
    {
        #region Events (1)

        /// <summary>
        /// Notifies subscribers when a communications status changes.
        /// </summary>
        event EventHandler<StatusChangedEventArgs> StatusChanged;

        #endregion

        #region Properties (3)

        /// <summary>
        /// Should stay the logical opposite of IsStopped.
        /// </summary>
        bool IsStarted
        {
            get;
        }

        bool IsStopped
        {
            get;
        }

        /// <summary>
        /// Separate from IsStarted: a started tracker may still have tracking disabled.
        /// </summary>
        bool IsTrackingEnabled
        {
            get;
        }

        #endregion

        #region Methods ( 10)

        /// <summary>
        /// Implementations may reject a null frame. The mock throws on null.
        /// </summary>
        void Attach(Frame rootFrame);

        void Detach();

        /// <summary>
        /// Sends all available usage data and events in the client cache
        /// to the server. The method blocks until the data is sent or
        /// the timeout expires.
        /// </summary>
        /// <param name="timeoutMsec">
        /// The nominal number of milliseconds to wait for the to be
        /// sent to the server before giving up. Default value is
        /// 10,000 (ten seconds).
        /// </param>
        /// <returns>
        /// true if the data was successfully sent or saved to the
        /// disk for later sending, and false if the time runs out
        /// or an exception occurs.
        /// </returns>
        Task<bool> FlushAsync(
            int timeoutMsec = AutoTracker.DefaultFlushTimeoutMsec,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns the value of the user-opt-in setting stored in the client
        /// settings file.
        /// </summary>
        Task<bool> GetUserOptInAsync();

        /// <summary>
        /// Sends the specified data to the server.
        /// </summary>
        /// <param name="data">
        /// The data to post.
        /// </param>
        /// <param name="queueName">
        /// The unique destination name.
        /// </param>
        /// <param name="userDefined">
        /// Optional information provided by the caller.
        /// </param>
        Task<Message> PostDataAsync(
            IDictionary<string, string> data,
            string queueName,
            Dictionary<string, string> userDefined = null,
            CancellationToken cancellationToken =
                default(CancellationToken));

        /// <summary>
        /// Sends the specified event, which might consist of a serialized
        /// event, a set of key/value pairs, or a serialized group of events.
        /// </summary>
        /// <param name="userDefined">
        /// Optional information provided by the caller.
        /// </param>
        Task<Message> PostEventAsync(
            EventingEvent @event,
            Subsession subsession = null,
            Dictionary<string, string> userDefined = null,
            CancellationToken cancellationToken =
                default(CancellationToken));

        /// <summary>
        /// Records the value of the use opt-in setting in the client
        /// settings file.
        /// </summary>
        Task SetUserOptInAsync(bool userHasOptedIn);

        /// <summary>
        /// Shuts down all PDSMQ communications, but won't flush the caches
        /// before doing so.
        /// </summary>
        /// <param name="timeoutMsec">
        /// Maximum amount of time to wait for the caches to be flushed before
        /// stopping. The PDSMQ core will perform the background flushing,
        /// regardless of the timeout specified. After the timeout has expired,
        /// or the PDSMQ core says it's done, the Tracker will stop, whether
        /// the flushing is actually done or not.
        /// </param>
        Task ShutdownAsync(
            int timeoutMsec = AutoTracker.DefaultFlushTimeoutMsec,
            CancellationToken cancellationToken =
                default(CancellationToken));

        /// <summary>
        /// Prepares the cache and the other sub-tasks for running. Does some
        /// clean-up and aging operations, as well.
        /// </summary>
        /// <param name="appName">
        /// Name of the application to track or one of the Redix apps.
        /// </param>
        /// <param name="onRamp">
        /// Reference to a specific on-ramp. Used as a component of the
        /// unique source name.
        /// </param>
        /// <param name="details">
        /// Optional collection of user-defined string attribute name/value
        /// pairs added to the Activation event.
        /// </param>
        /// <param name="postStartupTasks">
        /// These tasks are executed if, and only if, the startup operation's
        /// essential steps are able to complete successfully. This provides
        /// an opportunity for you to charge off a Task or threaded operation
        /// to do something after the auto tracker has confirmed that startup
        /// is past the point of no return for a specific instance or thread.
        /// </param>
        /// <param name="postStartupEventContext">
        /// An optional context object propogated back to the receivers, so
        /// that you don't need to capture it in a closure or otherwise
        /// infer the receiver's reference.
        /// </param>
        /// <param name="nativeVersion">
        /// The version number of the caller, for example "11.0.3""
        /// </param>
        Task StartupAsync(
            string appName,
            OnRamp onRamp,
            StartupDetails details = null,
            PostStartupEventHandler postStartupTasks = null,
            object postStartupEventContext = null,
            CancellationToken cancellationToken =
                default(CancellationToken),
            string nativeVersion = null);

        /// <summary>
        /// Same as the other StartupAsync overload, with nativeVersion given as a required argument
        /// in second position.
        /// </summary>
        Task StartupAsync(
            string appName,
            string nativeVersion,
            OnRamp onRamp,
            StartupDetails details = null,
            PostStartupEventHandler postStartupTasks = null,
            object postStartupEventContext = null,
            CancellationToken cancellationToken = default(CancellationToken));

        #endregion
    }
}
