/*
 * Hosts the REST services as a Windows service that can also run from a console. OnStart starts
 * Run on a task tied to one CancellationTokenSource. Run opens the authentication and bus web
 * hosts, runs repository setup and then Initialize on worker tasks one after the other, and then
 * polls every five seconds to start daily repository grooming. OnStop cancels that token, waits
 * for Run to unwind (its finally closes the hosts) and gives the last worker task up to 15 seconds
 * to finish. Initialize also builds a signed Authorization header for outgoing RestClient calls.
 */
using System;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel.Web;

using Melretro.CoreServices.Common.Authentication;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Bus;
using Melretro.CoreServices.Repository;
using Melretro.CoreServices.Helpers;

namespace Melretro.CoreServices
{
    /// <summary>
    /// Service entry point: the service control manager drives it through OnStart, OnStop and
    /// OnShutdown, and RunFromConsole drives the same methods interactively.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.MSInternal", "CA903:InternalNamespaceShouldNotContainPublicTypes", Justification = "This is the windows service and does contain public types" )]
    public class CoreServices : ServiceBase
    {
        private static readonly TracerX.Logger LogX = TracerX.Logger.GetLogger("CoreServices");

        private volatile bool _consoleMode = false;

        /// <summary>
        /// The hosts are created in StartWebServices and closed in StopWebServices, which Run's
        /// finally reaches whether Run ends by cancellation or by an exception.
        /// </summary>
        private ManualResetEvent stopEvent;
        private WebServiceHost _authHost;
        private WebServiceHost _busHost;
        /// <summary>
        /// One source per instance, created in the constructor and never replaced, so once OnStop
        /// cancels it, IsRunning stays false and this instance cannot be started again.
        /// </summary>
        private CancellationTokenSource _serviceCancellationToken;
        
        private Task _mainTask;
        /// <summary>
        /// The worker task Run is currently waiting on; OnStop reads it to give an unfinished
        /// repository setup or Initialize step time to complete.
        /// </summary>
        private Task _workTask;

        private System.ComponentModel.IContainer components;

        #region Constructor
        public CoreServices()
        {
            using (LogX.InfoCall("CoreServices()"))
            {
                InitializeComponent();
                _serviceCancellationToken = new CancellationTokenSource();
            }
        }
        #endregion

        internal bool IsRunning
        {
            get
            {
                // True until OnStop cancels the shared token, including before OnStart has been
                // called.
                return !_serviceCancellationToken.IsCancellationRequested;
            }
        }

        internal void RunFromConsole()
        {
            LogX.InfoFormat("Current FileTraceLevel = {0}", LogX.FileTraceLevel);
            Console.WriteLine("\nService is running.  Press Ctrl-C to stop service.");
            using (LogX.InfoCall("RunFromConsole"))
            {
                _consoleMode = true;
                // OnStart returns as soon as Run is scheduled, so the console thread is free to
                // block on the key press until the user asks to stop.
                OnStart(null);
                Console.ReadKey();
                LogX.Info("Exiting Service.");
                OnStop();
            }
        }

        protected override void OnStart(string[] args)
        {
            using (LogX.InfoCall("OnStart"))
            {
                LogX.Info("Starting main thread...");
                // The task gets the service token, so if cancellation comes before the task
                // begins, Run never executes.
                _mainTask = new Task(Run, _serviceCancellationToken.Token);
                _mainTask.Start();
            }
        }

        protected override void OnStop()
        {
            using (LogX.InfoCall("OnStop"))
            {
                LogX.Info("Shutdown beginning...");
                // Nothing to stop if OnStart never ran; returning here also skips the
                // cancellation.
                if (_mainTask == null) return;

                _serviceCancellationToken.Cancel();
                
                // Run ends only by an exception (cancellation included), and its finally closes
                // the web hosts, so once this wait returns the hosts are closed.
                _mainTask.Wait();

                // Run stops waiting on the worker as soon as the token is cancelled, so the worker
                // may still be running here.
                if (_workTask != null && !_workTask.IsCompleted)
                {
                    // Extra time is requested only under the service control manager: 30 seconds
                    // covers the 15-second wait below with some margin.
                    if (!Environment.UserInteractive)
                        RequestAdditionalTime(30*1000);
                    _workTask.Wait(TimeSpan.FromMilliseconds(15000));
                }
            }
        }

        protected override void OnShutdown()
        {
            using (LogX.InfoCall("OnShutdown"))
            {
                // Runs the normal stop sequence before the service reports stopped, because the
                // host shuts down without calling OnStop.
                OnStop();
                Stop();
            }
        }

        protected void Run()
        {
            using (LogX.InfoCall("Run"))
            {
                try
                {
                    CancellationToken token = _serviceCancellationToken.Token;

                    // The hosts open before the repository is ready; any failure there is only
                    // logged, so Run continues without them.
                    StartWebServices();

                    // Create our working thread.
                    Task workTask = Task.Factory.StartNew(InitializeRepository, token);
                    
                    try
                    {
                        _workTask = workTask;
                        // Wait(token) throws OperationCanceledException on cancellation without
                        // waiting for the worker, and a fault in the worker comes back as an
                        // AggregateException; either one skips the rest of Run.
                        workTask.Wait(token);
                    }
                    finally
                    {
                        workTask.Dispose();
                    }

                    // If we are cancelled - break now.
                    token.ThrowIfCancellationRequested();
                    
                    // Call Initialize to add any application to the database
                    workTask = Task.Factory.StartNew(Initialize, token);
                    try
                    {
                        _workTask = workTask;
                        workTask.Wait(token);
                    }
                    finally
                    {
                        workTask.Dispose();
                    }

                    // Waiting on the token's handle instead of sleeping means a cancel wakes the
                    // loop at once, and the next pass throws OperationCanceledException, which is
                    // the only way out of the loop.
                    WaitHandle handle = token.WaitHandle;
                    while (true)
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            
                            // Checked about every five seconds, so grooming begins at most about
                            // five seconds after the scheduled time.
                            CheckGrooming();

                            handle.WaitOne(TimeSpan.FromSeconds(5));
                        }
                        catch (ThreadInterruptedException)
                        {
                            // An interrupt only cuts one wait short; the loop continues and
                            // cancellation is still checked at the top.
                            LogX.Info("sleepus interruptus.");
                        }
                    }
                }
                catch (AggregateException ex)
                {
                    // Inner exception will be what was thrown, and is more 
                    // important in most cases. 
                    LogX.Error("Run cancelled due to exception: ", ex.InnerException ?? ex);
                }
                catch (Exception ex)
                {
                    // Log the exception and rethrow
                    if (ex is OperationCanceledException)
                    {
                        // The normal shutdown path: OnStop cancelled the token.
                        LogX.Info("Run cancelled");
                    }
                    else
                    {
                        LogX.Error("Run cancelled due to exception: ", ex);
                        
                    }
                }
                finally
                {
                    // Stop the rest service
                    StopWebServices();
                }
            }
        }

        protected void InitializeRepository()
        {
            // Uses the service token, so a stop request is also passed to the repository while it
            // is being set up.
            RepositoryManager.Initialize(Constants.RepositoryHost, Constants.RepositoryDatabase, _serviceCancellationToken.Token, true);
        }

        internal void Initialize()
        {
            using (LogX.InfoCall("Initialize"))
            {
                // Use the Users from the config to setup an application, a user with permissions, and a user account
                string users = Melretro.CoreServices.Properties.Settings.Default.InitialUsers;
                // InitialUsers is a semicolon-separated list; when it is empty, one entry is built
                // from the machine's user domain followed by a backslash and Administrator.
                if (string.IsNullOrEmpty(users))
                    users = string.Format("{0}\\Administrator", Environment.UserDomainName);

                string[] initialUsers = users.Split(';');

                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                
                // The running assembly's version is passed along with the base URL and the user
                // list, so the application record follows the deployed build.
                Application application = RepositoryHelper.Initialize(Constants.BaseUrl, version.ToString(), initialUsers);

                // When no application comes back, CoreServicesApplicationID keeps whatever value
                // it had, and the claims below use that value.
                if (application == null)
                {
                    LogX.Error("Initialize may not have completed successfully.  Returned application is null.");
                }
                else
                {
                    Constants.CoreServicesApplicationID = application.Id;
                }

                Common.Core.AuthenticatedUser user = new global::Melretro.CoreServices.Common.Core.AuthenticatedUser();
                // Uses the application's service user when there is one, otherwise a fixed active
                // user with Id 2 named ServiceUser.
                user.User = (application != null ? application.ServiceUser : null) ?? new User() { Id = 2, Name = "ServiceUser", IsActive = true, UtcRegistered = DateTime.UtcNow };
                UserApplication userApplication = new UserApplication() { ApplicationId = Constants.CoreServicesApplicationID };
                // Four claims are added: name identifier (user name), PPID (user id as text), and
                // two role claims, admin and user.
                userApplication.Claims.Add(new UserApplicationClaim() { ClaimType = System.IdentityModel.Claims.ClaimTypes.NameIdentifier, Resource = user.User.Name, Right = System.IdentityModel.Claims.Rights.Identity });
                userApplication.Claims.Add(new UserApplicationClaim() { ClaimType = System.IdentityModel.Claims.ClaimTypes.PPID, Resource = user.User.Id.ToString(), Right = System.IdentityModel.Claims.Rights.PossessProperty });
                userApplication.Claims.Add(new UserApplicationClaim() { ClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role", Resource = "admin", Right = System.IdentityModel.Claims.Rights.PossessProperty });
                userApplication.Claims.Add(new UserApplicationClaim() { ClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role", Resource = "user", Right = System.IdentityModel.Claims.Rights.PossessProperty });
                user.ApplicationClaims.Add(userApplication);
                // The signature is computed over the serialized claims, keyed with the ASCII bytes
                // of the decrypted TokenSigningKey setting, so it has to be set after all the
                // claims are added.
                user.HeaderSignature = user.GetSerializedClaimsSignature(System.Text.Encoding.ASCII.GetBytes(EncryptionHelper.QuickDecrypt(Properties.Settings.Default.TokenSigningKey)));
                // Adds the header to the shared RestClient.StandardHeaders collection instead of a
                // single request.
                RestClient.StandardHeaders.Add(HttpRequestHeader.Authorization, user.GetAuthorizationHeader());
            }
        }

        internal void StartWebServices()
        {
            using (LogX.InfoCall("StartWebServices"))
            {
                try
                {
                    // The authentication host listens under BaseUrl/authenticate with two
                    // endpoints, basic and ntlm, relative to that address, and both use
                    // TransportCredentialOnly.
                    _authHost = new WebServiceHost(typeof(Authentication.Authenticate), new Uri(Constants.BaseUrl + @"/authenticate"));
                    WebHttpBinding basicBinding = new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly);
                    basicBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    ServiceEndpoint sep1 = _authHost.AddServiceEndpoint(typeof(IAuthenticate), basicBinding, "basic");
                    sep1.Behaviors.Add(new Common.Diagnostics.Web.ErrorHandlerBehavior());
                    sep1.Behaviors.Add(new Common.Diagnostics.Web.WebHttpBehaviorEx() { HelpEnabled = true });

                    WebHttpBinding winBinding = new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly);
                    winBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                    ServiceEndpoint sep2 = _authHost.AddServiceEndpoint(typeof(IAuthenticate), winBinding, "ntlm");
                    sep2.Behaviors.Add(new Common.Diagnostics.Web.ErrorHandlerBehavior());
                    sep2.Behaviors.Add(new Common.Diagnostics.Web.WebHttpBehaviorEx() { HelpEnabled = true });

                    // Configure Security - only allow user/pass
                    _authHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
                    // Basic-auth user names and passwords go through CustomUserValidator instead
                    // of Windows accounts.
                    _authHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new Authentication.CustomUserValidator();

                    var policies = new System.Collections.Generic.List<System.IdentityModel.Policy.IAuthorizationPolicy>();
                    policies.Add(new Authentication.CustomAuthorizationPolicy());
                    // Has to come after both endpoints are added, because SetAuthenticationManager
                    // only adds its inspector to endpoints that already exist.
                    SetAuthenticationManager(_authHost);
                    _authHost.Authorization.ServiceAuthorizationManager = new Authorization.CustomAuthorizationManager();
                    _authHost.Authorization.ExternalAuthorizationPolicies = policies.AsReadOnly();

                    // The bus host serves the root of BaseUrl; its binding is wrapped so requests
                    // with an empty body can be processed, and DeleteBodyBehavior is added to that
                    // endpoint.
                    _busHost = new WebServiceHost(typeof(BusService), new Uri(Constants.BaseUrl + @"/"));
                    WebHttpBinding busBinding = new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly);
                    ServiceEndpoint sep3 = _busHost.AddServiceEndpoint(typeof(Common.Core.IBusService), Common.Diagnostics.Web.EmptyBodyEncodingBindingElement.Wrap(busBinding), "");
                    sep3.Behaviors.Add(new Common.Diagnostics.Web.ErrorHandlerBehavior());
                    sep3.Behaviors.Add(new Common.Diagnostics.Web.WebHttpBehaviorEx() { HelpEnabled = true });
                    sep3.Behaviors.Add(new Common.Diagnostics.Web.DeleteBodyBehavior());

                    // Authentication and authorization on the bus host depend on the
                    // EnableSecurity setting; the authentication host always gets them.
                    if (Melretro.CoreServices.Properties.Settings.Default.EnableSecurity)
                    {
                        // Like the authentication host, this runs after the bus endpoint is added
                        // so that the endpoint gets the inspector.
                        SetAuthenticationManager(_busHost);
                        _busHost.Authorization.ServiceAuthorizationManager = new Authorization.CustomAuthorizationManager();
                        _busHost.Authorization.ExternalAuthorizationPolicies = policies.AsReadOnly();
                    }

                    // The authentication host opens first; if it throws, the bus host is not
                    // opened and the error is only logged.
                    _authHost.Open();
                    LogX.Info("Authentication REST Service started...");

                    _busHost.Open();
                    LogX.Info("Bus REST Service started...");
                }
                catch (Exception ex)
                {
                    LogX.Error(ex);
                }
            }

        }

        /// <summary>
        /// Gives the host's endpoints CustomAuthenticationManager, called for each request by
        /// AuthenticationInspector: Mono has neither WCF 4.5's ServiceAuthenticationManager nor the
        /// host's Authentication behaviour that would call it.
        /// </summary>
        private static void SetAuthenticationManager(ServiceHostBase host)
        {
            // One inspector instance, wrapping a single CustomAuthenticationManager, is shared by
            // every endpoint of the host.
            var inspector = new Common.Diagnostics.Web.AuthenticationInspector(new Authentication.CustomAuthenticationManager().Authenticate);
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                endpoint.Behaviors.Add(inspector);
            }
        }

        internal void StopWebServices()
        {
            using (LogX.InfoCall("StopWebServices"))
            {
                try
                {
                    if (_authHost != null)
                    {
                        // Only hosts that are Opened or Opening are closed; hosts that never
                        // opened or are already faulted are left alone, so this can be called
                        // after a failed start.
                        if ((_authHost.State == CommunicationState.Opened) ||
                                (_authHost.State == CommunicationState.Opening))
                        {
                            LogX.Info("Stopping the Authentication REST Service...");
                            _authHost.Close();
                        }
                    }

                    if (_busHost != null)
                    {
                        if ((_busHost.State == CommunicationState.Opened) ||
                            (_busHost.State == CommunicationState.Opening))
                        {
                            LogX.Info("Stopping the Bus REST Service...");
                            _busHost.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Close errors are logged and not rethrown, because this runs in Run's
                    // finally.
                    LogX.Error(ex);
                }
            }
        }

        /// <summary>
        /// Grooming is scheduled each day at 02:30 local time.
        /// </summary>
        private static readonly TimeSpan groomat = new TimeSpan(2, 30, 0);

        /// <summary>
        /// Set once at type initialization and then advanced by CheckGrooming each time grooming
        /// starts.
        /// </summary>
        private static DateTime nextGroomTime = getNextGroomTime();

        private static DateTime getNextGroomTime()
        {
            DateTime now = DateTime.Now;

            // Example: at 14:00 the time is past 02:30, so the result is tomorrow at 02:30; at
            // 01:00 it is today at 02:30. At exactly 02:30 the comparison is false, so the result
            // is the current moment itself.
            if (now.TimeOfDay > groomat)
                return now.Date + TimeSpan.FromDays(1) + groomat;

            return now.Date + groomat;
        }
        
        internal void CheckGrooming()
        {
            if (DateTime.Now > nextGroomTime)
            {
                // The next time is set before the grooming task is started, so the five-second
                // poll does not start a second run while this one is still going.
                nextGroomTime = getNextGroomTime();
                // The grooming task is not awaited, so the poll loop keeps its interval and OnStop
                // does not wait for grooming.
                Task.Factory.StartNew(() =>
                {
                    RepositoryHelper.GroomRepository();
                });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // components is only disposed when it was assigned.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            CanShutdown = true;
            ServiceName = "EvbeRen";
        }
    }
}
