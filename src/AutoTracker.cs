using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;

using IXVEVO.PdsmqManaged.Common;
using IXVEVO.PdsmqManaged.Core.Client;
using IXVEVO.PdsmqManaged.Core.Logging;
using IXVEVO.PdsmqManaged.Core.RestApi;
using IXVEVO.PdsmqManaged.Core.RestApi.Media;
using IXVEVO.PdsmqManaged.Core.Serialization;
using IXVEVO.PdsmqManaged.Core.Utils;
using IXVEVO.PdsmqManaged.Extra.Eventing;
using IXVEVO.PdsmqManaged.Extra.Eventing.EventingObjects;
using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;

namespace IXVEVO.PdsmqManaged.Extra.Tracking
{
    /// ////////////////////////////////////////////////////////////////////////
    /// <summary>Auto-Tracker logic</summary>
    /// 
    public sealed class AutoTracker : IAutoTracker
    {
        private const string KeyAppDeployedId = "AppDeployedId";
        private const string KeyAuthenticationToken = "AuthenticationToken";
        private const string KeyEventQueueName = "EventQueue";
        private const string KeyProjectId = "ProjectId";
        private const string KeyServerUrl = "PDSServerUri";
        private const string KeyAppDeployedUuid = "AppDeployedUuid";
        private const string KeyOnRamp = "OnRamp";
        private const string KeyUserOptIn = "UserOptIn";
        private const string Unknown = "unknown";

        /// <summary>This "subsession" is used for app lifecycle events</summary>
        private static readonly Subsession DefaultSubsession = new Subsession("Subsession1", DateTime.UtcNow);

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>Singleton <see cref="AutoTracker"/> accessor</summary>
        ///    
        public static IAutoTracker Instance { get; set; } = new AutoTracker();

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>Returns true when running (data may be uploaded)</summary>
        ///
        public bool IsStarted { get { return (_startedRefCount > 0); } }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>Returns true when stopped (data will not be uploaded)</summary>
        ///
        public bool IsStopped { get { return !IsStarted; } }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// Used to query whether data upload is (currently) enabled/disabled.
        /// Note: tracking is *disabled* if the network is unavailable at startup.
        /// To re-input (after network connection):<br />
        ///     #1. call Shutdown()<br />
        ///     #2. call Startup() to restart tracking
        /// </summary>
        ///
        public bool IsTrackingEnabled
        {
            // Reading a single reference without the lock is atomic, but the result may be stale
            // while a startup or shutdown is in progress.
            get
            {
                // no need to acquire _instanceMutex to read _eventTopic
                return (_eventTopic != null);
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// Occurs when the client's *topic* HTTP status code changes.
        /// This is useful for diagnosing client (setup or network) problems.
        /// <i>NOTE: Exceptions thrown by these event handlers are caught and logged.</i>
        /// </summary>
        ///
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>Log facility for the <see cref="AutoTracker"/>.</summary>
        ///
        private static readonly LogHelper Log = new LogHelper(typeof(AutoTracker).FullName);

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// Default timeout (shutdown and flush all buffered data) for <see cref="ShutdownAsync"/> <br />
        /// Client timeout (in milliseconds), default=10000
        /// </summary>
        ///
        public const int DefaultFlushTimeoutMsec = 10000;

        /////////////////////////////////////////////////////////////////////

        // Mutex for (re-entrant) public methods
        private readonly SemaphoreSlim _instanceMutex = new SemaphoreSlim(1);

        // Reference count, AutoTracker is shutdown IFF _startedRefCount == 0
        private static int _startedRefCount = 0;

        private Frame _attachedFrame;
        private AbstractClient _client;
        private AbstractTopic _eventTopic;
        private AbstractSerializer _messageSerializer;

        private string _appName;
        private string _projectId;
        private OnRamp _onRamp;

        /////////////////////////////////////////////////////////////////////

        //
        // AutoTracker is typically started and stopped at the same “layer” in the app,
        // as it is supposed to collect usage information – not really
        // other kind of debug info.
        // Thus, the AutoTracker should be started and stopped within the App class (App.xaml.cs).
        // However, it shouldn’t be circular with the main application – firing errors 
        // if the main application didn’t start correctly or similar. 
        // So, a call to start within the App class’ constructor and a stop 
        // within the App class’ exit event handler are appropriate.
        // The main app should not “connect” to the session – but start its own.
        //http://msdn.microsoft.com/en-us/library/windows/apps/br225048.aspx
        //

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>Don't use this constructor; use <see cref="Instance"/> accessor instead.</summary>
        ///
        private AutoTracker()
        {
            // The tracker starts with a default OnRamp so that session events have a value before
            // StartupAsync records the real one.
            _onRamp = new OnRamp();
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Attaches a <paramref name="rootFrame"/> to track (note: calls <see cref="Detach"/> first).
        /// </summary>
        ///
        public void Attach(Frame rootFrame)
        {
            using (Log.DebugMethod($"rootFrame={rootFrame}"))
            {
                ThrowIf.ParamNull(rootFrame, nameof(rootFrame));

                // This function has low overhead, so go ahead and call if the same,
                // otherwise you'll end up doing a fair amount of extra work.
                if (Equals(rootFrame, _attachedFrame))
                {
                    return;
                }

                // Detaching first guarantees that only one frame has the Navigated handler at a
                // time.
                Detach();

                // async task not guaranteed to complete in lambda (void is single-threaded; OK).
                rootFrame.Navigated += FrameNavigatedAsync;
                _attachedFrame = rootFrame;
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>Detaches current, attached <see cref="Frame"/> (if there is one).</summary>
        ///
        public void Detach()
        {
            using (Log.DebugMethod())
            {
                if (_attachedFrame != null)
                {
                    // Unsubscribing lets the tracker stop receiving navigations from a frame that
                    // is being replaced.
                    _attachedFrame.Navigated -= FrameNavigatedAsync;
                    _attachedFrame = null;
                }
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// This method blocks until all locally-buffered events/messages are
        /// posted to the RESTful service, or time-out occurs.
        /// </summary>
        /// 
        /// <param name="timeoutMsec">
        /// Client timeout (in milliseconds), default=10000
        /// </param>
        /// 
        /// <param name="cancellationToken">
        /// Optional <see cref="CancellationToken"/> for async calling
        /// </param>
        /// 
        /// <returns>Task, true if all events posted, false on timeout</returns>
        ///
        /// <exception cref="OperationCanceledException">
        /// Occurs when the optional parameter <paramref name="cancellationToken"/> is invoked.
        /// </exception>
        /// 
        public async Task<bool> FlushAsync(
            int timeoutMsec = DefaultFlushTimeoutMsec,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            using (Log.DebugMethod())
            {
                await _instanceMutex.WaitAsync(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (IsStarted)
                    {
                        // The mutex is held across the flush, so posts and shutdown wait until it
                        // finishes or times out.
                        return await _client.FlushAsync(timeoutMsec, cancellationToken).ConfigureAwait(false);
                    }
                }
                finally
                {
                    _instanceMutex.Release();
                }

                // When not started there is nothing buffered, so the flush reports success.
                return true;
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// Returns bool indicating whether user has opted in.
        /// <br />
        /// Typical usage: After auto-tracker code is embedded in the app
        /// and the app is run, it should check with a "brace" that says
        /// "this app sends usage information". If the user hasn't opted in,
        /// don't Start() the auto-tracker, if the user has opted-in, Start()
        /// the auto-tracker. This method returns the value associated with
        /// this brace.
        /// </summary>
        /// 
        public async Task<bool> GetUserOptInAsync()
        {
            using (Log.DebugMethod())
            {
                Settings settings;
                try
                {
                    settings = await Settings.GetInstanceAsync().ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    Log.Error("Unable to create Settings object:");
                    Log.Error(exc);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    return false;
                }

                // A missing setting means not opted in. The stored value comes from bool.ToString
                // ("True" or "False"), which Convert.ToBoolean parses case-insensitively.
                var str = settings.GetLocalValue(KeyUserOptIn) ?? "false";// default value = false
                var userHasOptedIn = false;
                try
                {
                    // An unparsable value leaves the result false and only logs a warning, so bad
                    // settings never opt the user in.
                    userHasOptedIn = Convert.ToBoolean(str);
                }
                catch (FormatException exc)
                {
                    Log.Warn($"Unable to parse {KeyUserOptIn} setting '{str}' as bool:");
                    Log.Warn(exc);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }

                return userHasOptedIn;
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Posts arbitrary data to a <paramref name="queueName"/>.
        /// This also occurs asynchronously and may take some time to get the server response
        /// to know it's been send.
        /// </summary>
        /// 
        /// <param name="data">
        /// Data to post
        /// </param>
        /// 
        /// <param name="queueName">
        /// Destination queue/topic name
        /// </param>
        /// 
        /// <param name="userDefined">
        /// Optional user-defined key-value string pairs
        /// </param>
        /// 
        /// <param name="cancellationToken">
        /// Optional <see cref="CancellationToken"/> for async calling
        /// </param>
        /// 
        /// <exception cref="OperationCanceledException">
        /// Occurs when the optional parameter <paramref name="cancellationToken"/> is invoked.
        /// </exception>
        /// 
        /// <returns>Task</returns>
        ///
        public async Task<Message> PostDataAsync(
            IDictionary<string, string> data,
            string queueName,
            Dictionary<string, string> userDefined = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIf.ParamNull(data, nameof(data));
            ThrowIf.ParamNull(queueName, nameof(queueName));

            // Doing "real" work, so acquire the mutex
            await _instanceMutex.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                return await PostDataHelperAsync(data, queueName, userDefined, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _instanceMutex.Release();
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Posts a <paramref name="event"/> to the event topic.
        /// This also occurs asynchronously and may take some time to get the server response
        /// to know it's been send.
        /// </summary>
        /// 
        /// <param name="event">
        /// Event to post
        /// </param>
        /// 
        /// <param name="subsession">
        /// Optional subsession -- defaults to none is specified
        /// </param>
        /// 
        /// <param name="userDefined">
        /// Optional user-defined key-value string pairs
        /// </param>
        /// 
        /// <param name="cancellationToken">
        /// Optional <see cref="CancellationToken"/> for async calling
        /// </param>
        /// 
        /// <exception cref="OperationCanceledException">
        /// Occurs when the optional parameter <paramref name="cancellationToken"/> is invoked.
        /// </exception>
        /// 
        /// <returns>Task</returns>
        ///
        public async Task<Message> PostEventAsync(
            EventingEvent @event,
            Subsession subsession = null,
            Dictionary<string, string> userDefined = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            ThrowIf.ParamNull(@event, nameof(@event));

            // Doing "real" work, so acquire the mutex
            await _instanceMutex.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                return await PostEventHelperAsync(@event, subsession, userDefined, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _instanceMutex.Release();
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// Informs the <see cref="AutoTracker" /> that the user has opted in (or revoked opt-in).
        /// If client is started and <paramref name="userHasOptedIn"/> is false, the auto-tracker will 
        /// be stopped. If <paramref name="userHasOptedIn"/> is true and client is stopped,
        /// the client will be restarted.
        /// </summary>
        ///
        public async Task SetUserOptInAsync(bool userHasOptedIn)
        {
            using (Log.DebugMethod($"userHasOptedIn='{userHasOptedIn}'"))
            {
                Settings settings;
                try
                {
                    settings = await Settings.GetInstanceAsync().ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    Log.Error("Unable to create Settings object:");
                    Log.Error(exc);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    return;
                }

                settings.SetLocalValue(KeyUserOptIn, userHasOptedIn.ToString());
                // Saved only when the value actually changed, which avoids a write on every
                // startup.
                if (settings.Modified)
                {
                    await settings.SaveLocalSettingsAsync().ConfigureAwait(false);
                }

                // Before startup, or after shutdown, only the persisted setting changes; the next
                // StartupAsync picks it up.
                if (_client != null)
                {
                    _client.UserHasOptedIn = userHasOptedIn;

                    // if user has opted *in*, re-enable data transmission
                    if (userHasOptedIn)
                    {
                        // Only opting in resumes transmission. Opting out just sets the flag on
                        // the client, which is left running.
                        _client.Resume();
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// This method <b>must be called</b> to shutdown the client (typically when the
        /// application is ending). This method blocks until all locally-buffered
        /// events/messages are posted to the RESTful service, or time-out occurs.
        /// </summary>
        /// 
        /// <param name="timeoutMsec">
        /// Client timeout (in milliseconds), default=10000
        /// </param>
        /// 
        /// <param name="cancellationToken">
        /// Optional <see cref="CancellationToken"/> for async calling
        /// </param>
        /// 
        /// <exception cref="OperationCanceledException">
        /// Occurs when the optional parameter <paramref name="cancellationToken"/> is invoked.
        /// </exception>
        /// 
        /// <returns>Task</returns>
        ///
        public async Task ShutdownAsync(
            int timeoutMsec = DefaultFlushTimeoutMsec,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            using (Log.DebugMethod($"timeoutMsec={timeoutMsec}"))
            {
                // Unmatched shutdown request? Just ignore it...
                if (_startedRefCount == 0)
                {
                    Log.Debug("AutoTracker is already shut down.");
                    return;
                }

                var mutexAcquired = false;
                try
                {
                    await _instanceMutex.WaitAsync(cancellationToken);
                    mutexAcquired = true;

                    Log.Debug($"AutoTracker reference count: {_startedRefCount} => {_startedRefCount - 1}");

                    // Only the last matching shutdown tears anything down. For example, going from
                    // 3 to 2 just logs and decrements in the finally block.
                    if (_startedRefCount == 1)
                    {
                        Log.Debug("AutoTracker is shutting down...");

                        UnhookAppLifecycleEventHandlers();

                        // established "Stopped" event upon app shut-down...
                        // (only if using "real" session management)
                        if (_messageSerializer != null && _messageSerializer.ManageSessionId)
                        {
                            // These posts run while the count is still 1, because the decrement
                            // happens in the finally block. That keeps IsStopped false, so the
                            // Stopped and Terminated events are actually sent.
                            await PostEventHelperAsync(
                                EventingActors.EventingApp.Stopped(_onRamp), null, null, cancellationToken).ConfigureAwait(false);
                        }

                        // "self" events occur *after* the app is stopped
                        await PostEventHelperAsync(
                            EventingActors.EventingSelf.Terminated(), DefaultSubsession, null, cancellationToken).ConfigureAwait(false);

                        // ... flush before starting to dispose stuff
                        await _client.FlushAsync(timeoutMsec, cancellationToken).ConfigureAwait(false);

                        // Unhook everything
                        // _client only references _eventTopic
                        if (StatusChanged != null)
                        {
                            StatusChanged = StatusChanged.GetInvocationList().Aggregate(StatusChanged, (current, d) => (EventHandler<StatusChangedEventArgs>)Delegate.Remove(current, d));
                        }

                        _appName = null;

                        if (_eventTopic != null)
                        {
                            _eventTopic.StatusChanged -= OnStatusChanged;
                            _eventTopic = null;
                        }

                        if (_messageSerializer != null)
                        {
                            _messageSerializer.SessionStateChanged -= OnSessionStateChanged;
                            _messageSerializer = null;
                        }

                        _projectId = null;

                        _client.Dispose();
                        _client = null;
                    }
                }
                catch (Exception exc)
                {
                    Log.Error("ShutdownAsync failed:");
                    Log.Error(exc);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                }
                finally
                {
                    // Runs even when teardown threw or the wait was cancelled, so every matched
                    // ShutdownAsync call always uses up one reference. Clamping at zero keeps two
                    // racing unmatched calls from driving the count negative. For example, a count
                    // of 1 with a failing flush still ends at 0.
                    _startedRefCount = Math.Max(0, _startedRefCount - 1);
                    if (mutexAcquired)
                    {
                        _instanceMutex.Release();
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// ////////////////////////////////////////////////////////////////
        /// <summary>
        /// This method <b>must be called</b> to start the client (typically when the application starts).
        /// </summary>
        ///
        public async Task StartupAsync(
            string appName,
            OnRamp onRamp,
            StartupDetails details = null,
            PostStartupEventHandler postStartupTasks = null,
            object postStartupEventContext = null,
            CancellationToken cancellationToken = default(CancellationToken),
            string nativeVersion = null)
        {
            using (Log.DebugMethod($"appName={appName}, details={details?.Dictionary.Count.ToString() ?? "(null)"}, postStartupTasks={postStartupTasks}, nativeVersion={nativeVersion}"))
            {
                // param validation
                ThrowIf.ParamNullOrWhiteSpace(appName, nameof(appName));

                // Without a network the count is not raised and nothing is created.
                // IsTrackingEnabled stays false, and a paired ShutdownAsync later finds the count
                // at 0 and returns.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    // Don't even try connecting...
                    return;
                }

                // Doing "real" work, so acquire the mutex
                await _instanceMutex.WaitAsync(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // settings instance...
                    Settings settings;
                    try
                    {
                        settings = await Settings.GetInstanceAsync().ConfigureAwait(false);
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Unable to create Settings object:");
                        Log.Error(exc);
                        if (Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }

                        return;
                    }

                    // Only initialize IFF this is the first request
                    if (_startedRefCount == 0)
                    {
                        Log.Debug("AutoTracker reference count: 0 => 1 ... STARTING UP");

                        _projectId = settings.GetFactoryValue(KeyProjectId);
                        // A missing ProjectId throws here; the catch below turns that into a
                        // disabled tracker rather than an exception for the caller.
                        if (_projectId == null)
                        {
                            throw new InvalidOperationException(
                                $"No value for '{KeyProjectId}' setting. Unable to continue.");
                        }

                        _appName = appName;
                        // Get application version from assembly
                        var appVersion = nativeVersion ?? GetAppVersion() ?? Unknown;

                        // Get client options from the settings dictionary
                        // Note: the authentication token is stored RoT13-encoded
                        var authToken = Rot13.ToRot13(settings.GetFactoryValue(KeyAuthenticationToken) ?? string.Empty);
                        var appDeployedId = settings.GetFactoryValue(KeyAppDeployedId) ?? string.Empty;

                        // AppDeployedUuid is unique to each PC; so we save in localappdata
                        var appDeployedUuid = settings.GetLocalValue(KeyAppDeployedUuid);
                        // Generated once, lower-cased, and saved immediately, so later runs on the
                        // same machine reuse the same value.
                        if (appDeployedUuid == null)
                        {
                            appDeployedUuid = Guid.NewGuid().ToString().ToLower();
                            settings.SetLocalValue(KeyAppDeployedUuid, appDeployedUuid);
                            await settings.SaveLocalSettingsAsync().ConfigureAwait(false);
                        }

                        var options = new ClientOptions(_appName, appVersion, authToken, appDeployedId);

                        // Override default ServerUrl with app-specified override value (if any)
                        var serverUrl = settings.GetFactoryValue(KeyServerUrl);
                        if (!string.IsNullOrWhiteSpace(serverUrl))
                        {
                            options.ServerUrl = new Uri(serverUrl);
                        }

                        // _client.Dispose() occurs in ShutdownAsync
                        var userHasOptedIn = await GetUserOptInAsync().ConfigureAwait(false);
                        _client = ClientFactory.CreateClient(options);
                        // Called after the client exists so that the opt-in flag reaches it.
                        // Neither GetUserOptInAsync nor SetUserOptInAsync takes _instanceMutex, so
                        // calling them while this method holds it cannot block.
                        await SetUserOptInAsync(userHasOptedIn).ConfigureAwait(false);

                        var eventQueueName = settings.GetFactoryValue(KeyEventQueueName);
                        // A missing or empty queue name leaves _eventTopic null, which makes
                        // IsTrackingEnabled report false even though the count is raised.
                        _eventTopic = string.IsNullOrEmpty(eventQueueName) ? null : _client.BindTopic(_projectId, eventQueueName, MessageFormat.Json);


                        // This message serializer
                        // - appends standard sys_uuid, app_id, app_deployed_id, app_deployed_uuid k/v pairs
                        // - appends session_id, sequence to events
                        // - manages session state
                        _messageSerializer = new JsonSerializer(true);
                        _messageSerializer.AddCommonKvp("sys_uuid", GetSysUuid());
                        _messageSerializer.AddCommonKvp("app_id", $"{_appName}/{appVersion}");
                        _messageSerializer.AddCommonKvp("app_deployed_id", appDeployedId);
                        _messageSerializer.AddCommonKvp("app_deployed_uuid", appDeployedUuid);

                        if (_eventTopic != null)
                        {
                            // Removing before adding guarantees at most one subscription of this
                            // handler, even if the topic was already hooked.
                            _eventTopic.StatusChanged -= OnStatusChanged;
                            _eventTopic.StatusChanged += OnStatusChanged;
                        }

                        HookAppLifecycleEventHandlers();

                        // The count is raised before the OnRamp bookkeeping and before the
                        // Activated event below. PostEventHelperAsync returns null while
                        // IsStopped, so posting before this increment would drop the Activated
                        // event.
                        _startedRefCount++;

                        // Record OnRamp
                        _onRamp = onRamp;
                        var previousOnRamp = settings.GetLocalValue(KeyOnRamp);
                        // The value is written on the first run or when the OnRamp differs from
                        // the stored one, and saved only if SetLocalValue reports a change.
                        if (previousOnRamp == null || !onRamp.ToString().Equals(previousOnRamp))
                        {
                            if (settings.SetLocalValue(KeyOnRamp, onRamp.ToString()))
                            {
                                await settings.SaveLocalSettingsAsync().ConfigureAwait(false);
                            }
                        }

                        // Remove-then-add keeps a single subscription of the session handler on
                        // the serializer.
                        _messageSerializer.SessionStateChanged -= OnSessionStateChanged;
                        _messageSerializer.SessionStateChanged += OnSessionStateChanged;

                        await PostEventHelperAsync(
                            EventingActors.EventingSelf.Activated(null, details), DefaultSubsession, null, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        Log.Debug($"AutoTracker reference count: {_startedRefCount} => {_startedRefCount + 1}");

                        _startedRefCount++;

                        // Record OnRamp
                        var previousOnRamp = settings.GetLocalValue(KeyOnRamp);
                        // A nested start with the same OnRamp as the stored one changes nothing
                        // beyond the count. The session is kept and no setting is written.
                        if (previousOnRamp != null && onRamp.ToString().Equals(previousOnRamp))
                        {
                            return; // skip all the onramp stuff
                        }

                        // A different OnRamp on a nested start begins a new session: the session
                        // id is refreshed and the sequence number is reset.
                        if (_messageSerializer != null && previousOnRamp != null && !onRamp.ToString().Equals(previousOnRamp))
                        {
                            // Semantics: Clear the existing session id, because we're starting a <new>
                            // AppActivated/[AppStarted] session.
                            _messageSerializer.RefreshSessionId(SessionStateRefreshActions.RefreshSessionIdAndResetSequenceNumber);
                        }

                        _onRamp = onRamp;

                        // When a new "App Session" begins (upon "App Activated Events"), the 1st event sent
                        // must include an on ramp action value of "restore". For this reason, we have to
                        // store the on ramp action in locally-persisted settings.
                        if (settings.SetLocalValue(KeyOnRamp, onRamp.ToString()))
                        {
                            await settings.SaveLocalSettingsAsync().ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Error("StartupAsync failed:");
                    Log.Error(exc);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }

                    Log.Debug("Disabling AutoTracker...");

                    UnhookAppLifecycleEventHandlers();

                    // Unhook everything
                    // _client only references _eventTopic
                    if (StatusChanged != null)
                    {
                        StatusChanged = StatusChanged.GetInvocationList().Aggregate(StatusChanged, (current, d) => (EventHandler<StatusChangedEventArgs>)Delegate.Remove(current, d));
                    }

                    _appName = null;

                    if (_eventTopic != null)
                    {
                        _eventTopic.StatusChanged -= OnStatusChanged;
                        _eventTopic = null;
                    }

                    if (_messageSerializer != null)
                    {
                        _messageSerializer.SessionStateChanged -= OnSessionStateChanged;
                        _messageSerializer = null;
                    }

                    _projectId = null;

                    if (_client != null)
                    {
                        _client.Dispose();
                        _client = null;
                    }

                    // Shutdown
                    _startedRefCount = 0;

                    Log.Error("+++++ AutoTracker is now DISABLED +++++");
                }
                finally
                {
                    _instanceMutex.Release();
                }

                // Runs after the mutex is released. SemaphoreSlim(1) is not re-entrant, so a
                // post-startup handler that calls FlushAsync or PostEventAsync would otherwise
                // wait on itself. The count is exactly 1 only after a first start, so later nested
                // starts (count 2 or more) skip these tasks.
                if (_startedRefCount == 1 && postStartupTasks != null && !cancellationToken.IsCancellationRequested)
                {
                    // should be non-blocking, but non-critical, errors won't break (or stop) auto-tracking
                    postStartupTasks(this, new PostStartupEventArgs(postStartupEventContext));
                }
            }
        }

        /////////////////////////////////////////////////////////////////////
        public Task StartupAsync(
            string appName,
            string nativeVersion,
            OnRamp onRamp,
            StartupDetails details = null,
            PostStartupEventHandler postStartupTasks = null,
            object postStartupEventContext = null,
            CancellationToken cancellationToken = default(CancellationToken)
        )
        {
            return StartupAsync(
                appName,
                onRamp,
                details,
                postStartupTasks,
                postStartupEventContext,
                cancellationToken,
                nativeVersion
            );
        }

        /////////////////////////////////////////////////////////////////////

        private async void OnSessionStateChanged(object sender, SessionStateChangedEventArgs e)
        {
            EventingEvent @event;

            switch (e.ChangeType)
            {
                case SessionStateChangedEventArgs.StateChangeType.SessionExpired:
                    // "App.Expired"
                    @event = EventingActors.EventingApp.Expired(_onRamp);
                    break;

                case SessionStateChangedEventArgs.StateChangeType.SessionActivated:
                    // "App.Started"
                    @event = EventingActors.EventingApp.Started(_onRamp);
                    break;

                case SessionStateChangedEventArgs.StateChangeType.SessionStopped:
                    // "App.Stopped"
                    @event = EventingActors.EventingApp.Stopped(_onRamp);
                    break;

                default:
                    throw new InvalidOperationException($"Unrecognized {nameof(e.ChangeType)} value: {e.ChangeType}");
            }

            // Goes through the public method, so it waits for _instanceMutex like any other
            // caller.
            await PostEventAsync(@event).ConfigureAwait(false);
        }

        /////////////////////////////////////////////////////////////////////

        private async void FrameNavigatedAsync(object sender, NavigationEventArgs e)
        {
            // The screen name comes from NavigationEventArgs.ExtraData, the extra data passed with
            // the navigation request; a navigation without it names no screen and posts nothing.
            if (e.ExtraData == null)
            {
                return;
            }

            var screen = new EventingScreen(e.ExtraData.ToString());

            // Use the same sub-session as the app lifecycle events
            await PostEventAsync(
                EventingActors.EventingApp.Displayed(screen), DefaultSubsession).ConfigureAwait(false);
        }

        /////////////////////////////////////////////////////////////////////

        private static string GetAppVersion()
        {
            if (Assembly.GetEntryAssembly() == null)
            {
                return null;
            }

            var version = Assembly.GetEntryAssembly().GetName().Version;
            return version == null ? null : $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Queries the PC UUID via WMI first; the registry is the last-ditch effort
        /// </summary>
        /// <returns>UUID string, or "unknown"</returns>
        private static string GetSysUuid()
        {
            try
            {
                using (var mc = new ManagementClass("Win32_ComputerSystemProduct"))
                {
                    // SingleOrDefault throws if WMI returns more than one instance. The catch
                    // below then falls through to the registry lookup.
                    string returnValue = mc.GetInstances().OfType<ManagementObject>().SingleOrDefault()?.Properties["UUID"].Value as string;
                    if (!String.IsNullOrWhiteSpace(returnValue))
                    {
                        // The all-zero and all-F UUID forms are treated as no value, so they fall
                        // through to the registry lookup instead of being reported.
                        if (!returnValue.Equals(Guid.Empty.ToString()) && !returnValue.Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase))
                        {
                            // trim optional "{...}" (if any)
                            returnValue = returnValue.TrimStart('{', ' ');
                            // Strips optional braces and surrounding spaces. For example,
                            // "{ABC-1 }" becomes "ABC-1".
                            returnValue = returnValue.TrimEnd('}', ' ');
                            return returnValue;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Debug("Unable to query PC UUID via WMI Win32_ComputerSystemProduct.UUID:");
                Log.Debug(exc);
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }

            Log.Debug("...attempting to get the value from the registry...");

            // Note: found on 32/64 bit OS WITHOUT WMI service running, but exists in Registry
            try
            {
                // Checks the 64-bit registry view first, then the 32-bit view. The first non-blank
                // MachineGuid wins; a missing key in a view is skipped.
                string result = new[] { RegistryView.Registry64, RegistryView.Registry32 }.Select(view => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)).Select(baseKey => baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", RegistryKeyPermissionCheck.ReadSubTree)).Where(subKey => subKey != null).Select(subKey => subKey.GetValue("MachineGuid") as string).FirstOrDefault(value => !String.IsNullOrWhiteSpace(value));

                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception exc)
            {
                Log.Warn("Unable to query PC UUID from HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography\\MachineGuid:");
                Log.Warn(exc);
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }

            Log.Debug("Returning 'unknown' for PC UUID");
            return Unknown;
        }

        /////////////////////////////////////////////////////////////////////

        private void HookAppLifecycleEventHandlers()
        {
            var app = Application.Current;
            // Without a WPF Application (for example, in a console host) there is no Exit hook;
            // shutdown must then come from an explicit ShutdownAsync call.
            if (app == null)
            {
                return;
            }

            // async task not guaranteed to complete in lambda (void is single-threaded; OK).
            app.Exit -= OnAppExitAsync;
            // Remove-then-add prevents a second Exit subscription if hooking runs again.
            app.Exit += OnAppExitAsync;
        }

        /////////////////////////////////////////////////////////////////////

        private async void OnAppExitAsync(object sender, ExitEventArgs e)
        {
            // This should be the first "Self" event -- dump it now, since
            // non-app events wont be recorded after the app is stopping
            // (typically fired via the App Life-cycle events):
            await PostEventAsync(EventingActors.EventingSelf.Terminated(), DefaultSubsession).ConfigureAwait(false);
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Wraps <see cref="StatusChanged" /> in try/catch block.
        /// </summary>
        /// <param name="sender"> source of the event.</param>
        /// <param name="e"> <see cref="StatusChangedEventArgs" /> instance containing the event data.</param>
        private void OnStatusChanged(object sender, StatusChangedEventArgs e)
        {
            try
            {
                // Exceptions from subscribers are caught here so that one failing handler cannot
                // break the topic that raised the event.
                StatusChanged?.Invoke(sender, e);
            }
            catch (Exception exc)
            {
                Log.Warn($"Uncaught exception in client's {nameof(OnStatusChanged)} event handler:");
                Log.Warn(exc);
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Posts <paramref name="data"/> to the <paramref name="queueName"/> topic.
        /// </summary>
        /// 
        /// <param name="data">
        /// Data to post
        /// </param>
        /// 
        /// <param name="queueName">
        /// Destination queue/topic name
        /// </param>
        /// 
        /// <param name="userDefined">
        /// Optional user-defined key-value string pairs
        /// </param>
        /// 
        /// <param name="cancellationToken">
        /// Optional <see cref="CancellationToken"/> for async calling
        /// </param>
        /// 
        /// <returns>Task</returns>
        /// 
        private async Task<Message> PostDataHelperAsync(
            IDictionary<string, string> data,
            string queueName,
            Dictionary<string, string> userDefined,
            CancellationToken cancellationToken)
        {
            using (Log.DebugMethod($"data={data}, queueName={queueName}, userDefined={userDefined}"))
            {
                // Returns null without posting once the count reaches 0; callers get null rather
                // than an exception.
                if (IsStopped)
                {
                    return null;
                }

                // Note: It's not *guaranteed* that queueName exists.
                var topic = _client.BindTopic(_projectId, queueName, MessageFormat.Json);

                // This couples OnStatusChanged event handler w/ a particular (non-null) instance (only 1 of which allowed)
                topic.StatusChanged -= OnStatusChanged;
                topic.StatusChanged += OnStatusChanged;

                var json = _messageSerializer.Serialize(data);
                var msg = new Message(json, userDefined);
                return await topic.PostMessageAsync(msg, cancellationToken);

            }
        }

        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Stamps <paramref name="event"/> and posts it to the event topic.
        /// </summary>
        /// 
        /// <param name="event">
        /// Event to post
        /// </param>
        /// 
        /// <param name="subsession">
        /// Subsession to stamp the event with (defaults to the lifecycle subsession)
        /// </param>
        /// 
        /// <param name="userDefined">
        /// Optional user-defined key-value string pairs
        /// </param>
        /// 
        /// <param name="cancellationToken">
        /// Optional <see cref="CancellationToken"/> for async calling
        /// </param>
        /// 
        /// <returns>Task</returns>
        ///
        private async Task<Message> PostEventHelperAsync(
            EventingEvent @event,
            Subsession subsession,
            Dictionary<string, string> userDefined,
            CancellationToken cancellationToken)
        {
            using (Log.DebugMethod($"event={@event}, subsession={subsession}, userDefined={userDefined}"))
            {
                // Returns null while stopped, which is why lifecycle posts must happen while the
                // count is at least 1, and when no event topic is bound (tracking disabled).
                if (IsStopped || _eventTopic == null)
                {
                    return null;
                }

                // A null subsession falls back to the lifecycle subsession, so every event carries
                // a subsession.
                var e = @event.StampEvent(subsession ?? DefaultSubsession);
                var json = _messageSerializer.Serialize(e.Dictionary);
                var msg = new Message(json, userDefined);
                return await _eventTopic.PostMessageAsync(msg, cancellationToken);
            }
        }

        /////////////////////////////////////////////////////////////////////

        private void UnhookAppLifecycleEventHandlers()
        {
            var app = Application.Current;
            if (app != null)
            {
                app.Exit -= OnAppExitAsync;
            }

            // Teardown also detaches any frame, so navigation events stop when tracking stops.
            Detach();
        }

        /////////////////////////////////////////////////////////////////////
    }
}
