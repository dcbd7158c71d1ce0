/*
 * Runs a tray application that starts up, signs the user in and then waits for edit and email
 * requests pushed over a SignalR hub. Main configures TLS and logging, hooks the global exception
 * handlers, fetches remote feature flags and builds the container. It then starts the upload form
 * and pickup monitor, shows the tray icon, authenticates, caches clients and starts the hub before
 * blocking in the message loop. Hub requests arrive in three handlers that parse a file id and
 * pass it to the message or request processor. Session and exit events stop the upload form and
 * monitors, and FileMonitors is a shared list guarded by locking on itself.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ConfigInjector.QuickAndDirty;
using CalroLia.Commands;
using CalroLia.Configuration;
using CalroLia.Features.Authentication;
using CalroLia.Features.PickupPath;
using CalroLia.Features.Profiling;
using CalroLia.Features.Requests;
using CalroLia.Features.SignalR.HubConnections;
using CalroLia.Features.UploadProgress;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using CalroLia.Services.EventArgs;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace CalroLia
{
    internal static class Program
    {
        public static string OperatingSystem;
        public static string Path;
        public static string DesktopPath;
        /// <summary>
        /// ShowBalloonTip reads this on every message, so it must be assigned before the first
        /// DisplayMessageToUser call.
        /// </summary>
        public static NotifyIcon NotifyIcon;
        public static UploadProgressForm UploadProgressForm;
        public static string Message;

        /// <summary>
        /// Shared across threads; AddFileMonitor, RemoveFileMonitor and StopAllFileMonitors all
        /// lock on this list instance itself.
        /// </summary>
        public static List<FileMonitor> FileMonitors = new List<FileMonitor>();
        /// <summary>
        /// Set once at startup from GetFeatureFlags. Its IdentityEnabled value chooses between
        /// identity sign-in and the login form, both in Main and when an email request arrives from
        /// a user who is not signed in.
        /// </summary>
        public static RemoteFeatureFlags RemoteFeatureFlags;
        
        private static IAuthenticate _authenticator;
        private static AppHubConnection _appHubConnection;
        private static MessageProcessor _messageProcessor;
        private static ProfileController _profileController;
        private static IPickupPathMonitor _pickupPathMonitor;
        private static IRequestProcessor _requestProcessor;
        /// <summary>
        /// Captured in Main after the upload form is resolved; DisplayMessageToUser compares
        /// against it to decide whether to post to that thread.
        /// </summary>
        private static SynchronizationContext _messageLoopContext;
        
        /// <summary>
        /// Requests initial ownership of a named mutex when the class is first used; the name is
        /// system-wide, so every process using it shares the one kernel object.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "965782C5-3275-4841-A179-7D8440FC3BE2");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        private static async Task Main()
        {
            // Set first so that every later HTTP call, including the feature flag download and the
            // Seq log sink, negotiates TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Logging is configured before the global handlers are attached, because each handler
            // writes through Log.
            BootstrapLogger();
            Log.Verbose("Edit App starting...");

            TaskScheduler.UnobservedTaskException += OnApplicationUnhandledTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Windows.Forms.Application.ThreadException += OnApplicationUnhandledException;

            Thread.CurrentThread.Name = "Main Program thread";
            
            // Blocks until the flags arrive or the fetch fails; a failed fetch still yields an
            // object with IdentityEnabled false, which the sign-in branches below read.
            RemoteFeatureFlags = GetFeatureFlags().GetAwaiter().GetResult();

            IoC.Startup();

            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            
            _authenticator = IoC.Resolve<IAuthenticate>();
            _authenticator.UserUpdated += CurrentUserUpdated;
            
            _appHubConnection = IoC.Resolve<AppHubConnection>();
            _messageProcessor = IoC.Resolve<MessageProcessor>();
            _pickupPathMonitor = IoC.Resolve<IPickupPathMonitor>();
            _requestProcessor = IoC.Resolve<IRequestProcessor>();
            _profileController = IoC.Resolve<ProfileController>();

            _messageProcessor.DisplayMessageToUser += DisplayMessageToUser;

            UploadProgressForm = IoC.Resolve<UploadProgressForm>();
            // Read after the upload form is resolved; if no context is current here,
            // DisplayMessageToUser shows messages on whichever thread raises them.
            _messageLoopContext = SynchronizationContext.Current;
            UploadProgressForm.Start();
            
            _pickupPathMonitor.Start();

            using (var pi = IoC.Resolve<ProcessIcon>())
            {
                pi.DisplayMessageToUser += DisplayMessageToUser;

                pi.Display();

                var currentContext = new Context(pi.Get());

                System.Windows.Forms.Application.ApplicationExit += OnApplicationExit;
                
                SystemEvents.SessionEnding += OnSessionEnding; // <-- Not 100%. The newly installer version seems to close the app to install the new files before this can run.
                SystemEvents.SessionEnded += OnSessionEnded;
                
                try
                {
                    // Sign-in falls through three stages: a silent reauthentication, then identity
                    // sign-in when IdentityEnabled is set, otherwise the login dialog; clients are
                    // cached after whichever succeeds.
                    var login = Task.Run(() => _authenticator.ReauthenticateUser());
                    // Wait rethrows a fault as an AggregateException, which the catch below logs
                    // and rethrows.
                    login.Wait();
                    
                    if (login.GetAwaiter().GetResult())
                    {
                        CacheClients();
                    }
                    else if (RemoteFeatureFlags.IdentityEnabled)
                    {
                        var taskIdentityLogin = Task.Run(() => _authenticator.AuthenticateUser(null, null));
                        taskIdentityLogin.Wait();
                        
                        if (taskIdentityLogin.GetAwaiter().GetResult())
                        {
                            CacheClients();
                        }
                    }
                    else
                    {
                        var loginResult = await IoC.Resolve<LoginFormService>().Show();

                        // A None result counts as signed in, just like OK.
                        if (loginResult == DialogResult.OK || loginResult == DialogResult.None)
                        {
                            CacheClients();
                        }
                        else
                        {
                            Log.Warning("Failed to authenticate user at start up. We are not going to listen for requests from GalsaLia Online or monitor any files for changes until they login.");
                            DisplayMessageToUser(null, new ProcessMessagingEventArgs("Authentication failed, unable to connect to server. Please try again", "Error"));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not log user in on application startup.");
                    // Rethrowing lets the exception leave Main, so the message loop is never
                    // started.
                    throw;
                }
	            
                try
                {
                    // SetupSignalr builds the connection and attaches the event handlers,
                    // including the one that registers the hub request handlers, so it must run
                    // before Start.
                    SetupSignalr();
                    _appHubConnection.Start();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not start SignalR connection on startup");
                    throw;
                }

                // Returns only when the application exits; the using block then disposes the tray
                // icon.
                System.Windows.Forms.Application.Run(currentContext); // Note. This is blocking.
            }
        }

        /// <summary>
        /// Spins on UploadInProgress without sleeping, logging on every pass, until the upload
        /// service reports no upload; only then is the upload form stopped.
        /// </summary>
        private static void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            Log.Information("Session Ended");
            var fileUploadService = IoC.Resolve<IFileUploadService>();
            while (fileUploadService.UploadInProgress)
            {
                Log.Verbose("Waiting for uploads to complete");
            }
            
            UploadProgressForm.Stop();
            
            Log.Information("Session Ended complete");
        }

        private static void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Log.Information("Session Ending");
            var fileUploadService = IoC.Resolve<IFileUploadService>();
            if (fileUploadService.UploadInProgress)
            {
                Log.Warning("Session Ending with uploads in progress!");
                // Setting Cancel asks Windows to keep the session open while an upload runs; the
                // upload form is stopped whether or not the session was cancelled.
                e.Cancel = true;
            }
            
            UploadProgressForm.Stop();
        }

        private static void BootstrapLogger()
        {
            var seqUri = DefaultSettingsReader.Get<SeqUri>();
            var seqApiKey = DefaultSettingsReader.Get<SeqApiKey>();
            
            var minLogLevel = DefaultSettingsReader.Get<LogLevel>().GetAsLogEventLevel();
            var seqMinLogLevel = DefaultSettingsReader.Get<SeqLogLevel>().GetAsLogEventLevel();

            // LogEventLevel rises from Verbose to Fatal, so this keeps the more verbose of the two
            // levels. The level switch gates every sink, and the Seq sink then filters to its own
            // level. Example: LogLevel Warning and SeqLogLevel Debug set the switch to Debug, so
            // the rolling file also receives Debug events.
            if (minLogLevel > seqMinLogLevel)
            {
                minLogLevel = seqMinLogLevel;
            }
            
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(new LoggingLevelSwitch(minLogLevel))
                .WriteTo.RollingFile("logs/hne-{Date}.log")
                .WriteTo.Seq(seqUri.Value, restrictedToMinimumLevel: seqMinLogLevel, batchPostingLimit: 1000, apiKey: seqApiKey.Value)
                .Enrich.WithEnvironmentUserName()
                .Enrich.WithMachineName() // This will include the machine name in EVERY log call.
                .Enrich.WithProperty("ApplicationName", "GalsaLia.EditApp")
                .Enrich.WithProperty("ApplicationVersion", Assembly.GetExecutingAssembly().GetName().Version)
                .CreateLogger();
            
            Log.Debug("Seq is wired up and good to go.");
        }

        /// <summary>
        /// Runs GetAll on the thread pool and blocks the caller until it ends, discarding any
        /// result. A fault surfaces from Wait as an AggregateException, which Main's startup catch
        /// logs and rethrows.
        /// </summary>
        private static void CacheClients()
        {
            var clientService = IoC.Resolve<ClientService>();

            var clientTask = Task.Run(() => clientService.GetAll());
            clientTask.Wait();
            clientTask.GetAwaiter().GetResult();
        }

        private static void CurrentUserUpdated(object sender, EventArgs e)
        {
            // NO OP for now
        }

        // NOTE! If this ever changes, we need to handle ALL the hub connections when it failes (and maybe also tell the user). 
        public static void SetupSignalr()
        {
            // Each call builds a new connection synchronously and adds another subscription to
            // each of the four events. It is therefore paired with StopSignalr, which removes the
            // same four handlers.
            _appHubConnection.BuildNewConnection().GetAwaiter().GetResult();
            _appHubConnection.NewConnectionStarting += AppHubConnectionOnNewConnectionStarting;
            _appHubConnection.ConnectionStateChanged += AppHubConnectionStateChanged;
            _appHubConnection.ConnectionSlow += AppHubConnectionSlow;
            _appHubConnection.ConnectionRetriesExhausted += AppHubConnectionRetriesExhausted;
        }

        private static void AppHubConnectionRetriesExhausted(object sender, EventArgs eventArgs)
        {
            DisplayMessageToUser(null, new ProcessMessagingEventArgs(
                @"Unable to keep an established connection with the server. Please check your internet connection and try again.", "Server Connection", true));
        }

        /// <summary>
        /// Runs each time a new connection starts and maps the hub method names to handlers;
        /// "EmailDocumentRequest" goes to EmailFileRequestEvtHandler.
        /// </summary>
        private static void AppHubConnectionOnNewConnectionStarting(object sender, EventArgs eventArgs)
        {
            _appHubConnection.RegisterEventHandler("EditDocumentRequest", EditDocumentRequestEvtHandler);
            _appHubConnection.RegisterEventHandler("EditTemplateRequest", EditTemplateRequestEvtHandler);
            _appHubConnection.RegisterEventHandler("EmailDocumentRequest", EmailFileRequestEvtHandler);
        }

        private static void AppHubConnectionSlow(object sender, EventArgs e)
        {
            Log.Information("Connection appears to be slow, keep-alive pings have not arrived.");
        }

        private static void AppHubConnectionStateChanged(object sender, EventArgs eventArgs)
        {
            // Events carrying any other argument type are ignored; only a move to Connected is
            // shown to the user, and every other change is just logged.
            var args = eventArgs as AppHubConnectionStateChangedEventArgs;
            if (args == null)
            {
                return;
            }

            Log.Information("Connection state changed from {OldState} to {NewState}", args.OldState, args.NewState);
            if (args.NewState == ConnectionState.Connected)
            {
                DisplayMessageToUser(null, new ProcessMessagingEventArgs(
                    @"Connection to the server has been established", "Server Connection", true));
            }
        }

        public static void StopSignalr()
        {
            // Handlers are detached before Stop, so state changes caused by stopping do not reach
            // this class's handlers.
            _appHubConnection.NewConnectionStarting -= AppHubConnectionOnNewConnectionStarting;
            _appHubConnection.ConnectionStateChanged -= AppHubConnectionStateChanged;
            _appHubConnection.ConnectionSlow -= AppHubConnectionSlow;
            _appHubConnection.ConnectionRetriesExhausted -= AppHubConnectionRetriesExhausted;
            _appHubConnection.Stop();
        }

        /// <summary>
        /// Because the method is async void, an exception here is raised on the caller's
        /// synchronization context or the thread pool rather than returned to the hub. The payload
        /// must render as an integer through ToString, so "42" or a JSON number 42 parse, while
        /// "abc" shows an error balloon.
        /// </summary>
        private static async void EmailFileRequestEvtHandler(object o)
        {
            Log.Verbose("Request to email file: {@File}", o);
            if (!int.TryParse(o.ToString(), out var fileId))
            {
                DisplayMessageToUser(null,
                    new ProcessMessagingEventArgs("Failed to get understand request to email file. Please try again.",
                        "Error!"));
                Log.Error("Failed to deserialize request to email file. Passed value was {@Object}", o);
                return;
            }

            var request = new EmailFileCommand(fileId, FileTypeIds.Document);
            
            // A user who is not signed in gets the same choice as at startup: identity sign-in
            // when IdentityEnabled is set, otherwise the login dialog, where OK and None both
            // count as success.
            if (!_authenticator.IsUserAuthenticated())
            {
                if (RemoteFeatureFlags.IdentityEnabled)
                {
                    var authenticated = await _authenticator.AuthenticateUser(null, null);
                    if (!authenticated)
                    {
                        DisplayMessageToUser(null,
                            new ProcessMessagingEventArgs(
                                "Authentication Failed. Handling of email file request stopped. Please try again.",
                                "Error!"));
                        return;
                    }
                }
                else
                {
                    var authenticated = await IoC.Resolve<LoginFormService>().Show();
                    if (authenticated != DialogResult.OK && authenticated != DialogResult.None)
                    {
                        DisplayMessageToUser(null,
                            new ProcessMessagingEventArgs(
                                "Authentication Failed. Handling of email file request stopped. Please try again.",
                                "Error!"));
                        return;
                    }
                }
            }
            
            // The processor runs on the thread pool while this handler's thread blocks on Wait
            // until it finishes; a fault surfaces as an AggregateException from Wait.
            var task = Task.Run(() => _requestProcessor.ProcessAsync<CSharpFunctionalExtensions.Result>(request));
            task.Wait();
            var processingResult = task.Result;
            
            // Success is silent; only a failed Result is shown to the user and logged with its
            // Error.
            if (!processingResult.IsFailure)
            {
                return;
            }
            
            DisplayMessageToUser(null,
                new ProcessMessagingEventArgs(
                    "Failed to handle the result to email file. Please try again.",
                    "Error!"));

            Log.Error("Failed to handle request to email file. Passed request was {@Request}. The failure reason was {FailureReason}", o, processingResult.Error);
        }

        /// <summary>
        /// Parses the id the same way as the email handler, then hands it to the message processor
        /// as a Document; unlike the email path, no sign-in check is made here.
        /// </summary>
        private static async void EditDocumentRequestEvtHandler(object o)
        {
            Log.Verbose("Request to edit document: {@Document}", o);
            if (!int.TryParse(o.ToString(), out var fileId))
            {
                DisplayMessageToUser(null,
                    new ProcessMessagingEventArgs("Failed to get file id from request. Please try again.", "Error!"));
                Log.Error("Failed to get file id from edit document request. Passed value was {@Object}", o);
                return;
            }

            await _messageProcessor.Process(fileId, FileTypeIds.Document);
        }

        private static async void EditTemplateRequestEvtHandler(object o)
        {
            Log.Verbose("Request to edit template: {@Template}", o);
            if (!int.TryParse(o.ToString(), out var fileId))
            {
                DisplayMessageToUser(null,
                    new ProcessMessagingEventArgs("Failed to get file id from request. Please try again.",
                        "Error!"));
                Log.Error("Failed to get file id from edit template request. Passed value was {@Object}", o);
                return;
            }

            // Same as the document handler, except the file is passed as a Template.
            await _messageProcessor.Process(fileId, FileTypeIds.Template);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object, so a thrown value that is not an Exception is
            // logged by destructuring it instead.
            if (e.ExceptionObject is Exception exceptionObject)
            {
                Log.Fatal(exceptionObject, "Unhandled app domain exception");
                return;
            }
            
            Log.Fatal("Unhandled app domain exception that could not be cast as an exception object: {@ExceptionObject}", e.ExceptionObject);
        }

        private static void OnApplicationUnhandledException(object sender, ThreadExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "Unhandled exception");
        }

        private static void OnApplicationUnhandledTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Fatal(e.Exception, "Unhandled task exception");
        }

        private static void DisplayMessageToUser(object sender, ProcessMessagingEventArgs processMessagingEventArgs)
        {
            // Messages come from background threads too, so once the message loop runs the balloon
            // is shown on its thread.
            if (_messageLoopContext != null && SynchronizationContext.Current != _messageLoopContext)
            {
                // Post is asynchronous, so a background caller returns before the balloon appears.
                _messageLoopContext.Post(state => ShowBalloonTip(processMessagingEventArgs), null);
                return;
            }

            ShowBalloonTip(processMessagingEventArgs);
        }

        private static void ShowBalloonTip(ProcessMessagingEventArgs processMessagingEventArgs)
        {
            // Requires NotifyIcon to be set; the title and text are overwritten on each call, so
            // the icon keeps only the latest message.
            NotifyIcon.BalloonTipTitle = processMessagingEventArgs.MessageTitle;
            NotifyIcon.BalloonTipText = processMessagingEventArgs.Message;
            NotifyIcon.ShowBalloonTip(1);
        }

        private static void OnApplicationExit(object sender, EventArgs eventArgs)
        {
            Log.Information("Application exiting");
            // File monitors stop first, with their locks removed through the default argument, and
            // then the pickup path monitor stops.
            StopAllFileMonitors();
            _pickupPathMonitor.StopMonitoring();
            Log.Debug("All threads stopped");
        }

        private static async Task<RemoteFeatureFlags> GetFeatureFlags()
        {
            // The AutoUpdateVersionPath setting gives the address of a JSON object keyed by track
            // name, and Track picks the entry. Example: with Track set to "Beta" and the body
            // {"Beta":{"IdentityEnabled":true}}, identity sign-in is enabled. Any failure, from a
            // missing setting to a network or parse error, is logged and replaced by flags with
            // IdentityEnabled false.
            try
            {
                using var client = new HttpClient();
                var path = ConfigurationManager.AppSettings["AutoUpdateVersionPath"];
                var environment = ConfigurationManager.AppSettings["Track"];
                var flagsJson = await client.GetStringAsync(path);
                var flags = JToken.Parse(flagsJson)[environment];

                return JsonConvert.DeserializeObject<RemoteFeatureFlags>(flags.ToString());
            }
            catch (Exception e)
            {
                Log.Warning("Unable to fetch feature flags from AutoUpdate json file. The error was {message}", e.Message);
                return new RemoteFeatureFlags()
                {
                    IdentityEnabled = false
                };
            }
        }

        public static void StopAllFileMonitors(bool removeLock = true)
        {
            Log.Debug("Stopping file monitors");

            lock (FileMonitors)
            {
                // The lock is held for the whole loop, so Add and Remove calls from other threads
                // wait until every monitor has stopped. The loop walks a copy, so a Stop that
                // removes its own monitor on this thread, which the re-entrant lock allows, does
                // not break enumeration.
                foreach (var monitor in FileMonitors.ToList())
                {
                    Log.Information("Stopping file monitor for: {File}", monitor.FileToMonitor);
                    // Each Stop is awaited synchronously, so monitors stop one after another.
                    monitor.Stop(removeLock).GetAwaiter().GetResult();
                }

                // Cleared afterwards whatever the monitors did, so the list is empty when the lock
                // is released.
                if (FileMonitors.Count > 0)
                {
                    FileMonitors.Clear();
                }
            }
        }

        public static void AddFileMonitor(FileMonitor monitor)
        {
            lock (FileMonitors)
            {
                // Duplicates are not checked, so a monitor added twice is stopped twice.
                FileMonitors.Add(monitor);
            }
        }
        public static void RemoveFileMonitor(FileMonitor monitor)
        {
            lock (FileMonitors)
            {
                // Removing a monitor that is not in the list does nothing.
                FileMonitors.Remove(monitor);
            }
        }
    }
}
