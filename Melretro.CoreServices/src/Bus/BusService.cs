using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Threading.Tasks;

using Melretro.CoreServices.Authentication;
using Melretro.CoreServices.Common;
using Melretro.CoreServices.Common.Authentication;
using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Common.Extensions;
using Melretro.CoreServices.Common.Utility;
using Melretro.CoreServices.Helpers;
using Melretro.CoreServices.Repository;
using Melretro.CoreServices.Repository.Helpers;

using TracerX;


namespace Melretro.CoreServices.Bus
{
    // The bus service.

    class BusService : IBusService
    {
        #region tracer   
        private static readonly Logger LogX = Logger.GetLogger("BusService");
        #endregion
        #region API methods

        public Roles GetApplicationRoles(string applicationid)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }

            Roles applicationRoles = RepositoryHelper.GetApplicationRoles(appId);
            if (applicationRoles == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return applicationRoles;
        }

        /// <summary>
        /// Creates the application role.
        /// </summary>
        /// <param name="applicationid">The applicationid.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ApplicationRole CreateApplicationRole(string applicationid, CreateApplicationRole value)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }

            var applicationRole = RepositoryHelper.CreateApplicationRole(appId, value);
            if (applicationRole == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
            return applicationRole;
        }


        /// <summary>
        /// Gets the specified application role.
        /// </summary>
        /// <param name="applicationid">The applicationid.</param>
        /// <param name="roleid">The roleid.</param>
        /// <returns></returns>
        /// <exception cref="System.ServiceModel.Web.WebFaultException">
        /// System.Net.HttpStatusCode.BadRequest
        /// or
        /// System.Net.HttpStatusCode.NotFound
        /// </exception>
        public ApplicationRole GetApplicationRole(string applicationid, string roleid)
        {
            int roleId, appId;
            if (!int.TryParse(applicationid, out appId) || !int.TryParse(roleid, out roleId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }

            var appRole = RepositoryHelper.GetApplicationRole(appId, roleId);
            if (appRole == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return appRole;
        }

        /// <summary>
        /// Deletes the specified application role.
        /// </summary>
        /// <param name="applicationid">The applicationid.</param>
        /// <param name="roleid">The roleid.</param>
        /// <exception cref="System.ServiceModel.Web.WebFaultException"></exception>
        public void DeleteApplicationRole(string applicationid, string roleid)
        {
            int roleId, appId;
            if (!int.TryParse(applicationid, out appId) || !int.TryParse(roleid, out roleId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            RepositoryHelper.DeleteApplicationRole(appId, roleId);
        }


        /// <summary>
        /// Updates the application role.
        /// </summary>
        /// <param name="applicationid">The applicationid.</param>
        /// <param name="roleid">The roleid.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ServiceModel.Web.WebFaultException">
        /// System.Net.HttpStatusCode.BadRequest
        /// or
        /// System.Net.HttpStatusCode.NotFound
        /// </exception>
        public ApplicationRole UpdateApplicationRole(string applicationid, string roleid, UpdateApplicationRole value)
        {
            int roleId, appId;
            if (!int.TryParse(applicationid, out appId) || !int.TryParse(roleid, out roleId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }

            var appRole = RepositoryHelper.UpdateApplicationRole(appId, roleId, value);
            if (appRole == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return appRole;
        }


        /// <summary>
        /// Gets the list of applications in the coreservices repository
        /// </summary>
        /// <returns></returns>
        public ApplicationCollection GetApplications()
        {
            return RepositoryHelper.GetApplications();
        }

        /// <summary>
        /// Gets the application from the repository (based on the application id). Returns all info about the application - e.g. servicebaseurl, 
        /// enabled state, dbsize enabled state, etc
        /// </summary>
        /// <param name="applicationid"></param>
        /// <returns></returns>
        public Application GetApplication(string applicationid)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }

            Application application = RepositoryHelper.GetApplication(appId);
            if (application == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return application;
        }

        public Application GetApplicationFromUrl(string servicebaseurl)
        {
            Application application = RepositoryHelper.GetApplication(servicebaseurl);
            if (application == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
            return application;
        }
        /// <summary>
        /// Creates an application - add a record related to the application in the repository
        /// </summary>
        /// <param name="application"></param>
        /// <returns></returns>
        public Application CreateApplication(CreateApplication application)
        {
            // See If there is any application entry with same name and abbr.
            // If exists...return that application
            // Else create new application

            var applications = RepositoryHelper.GetApplications();

            // An existing application counts as a match only when both Name and Abbreviation are
            // equal, compared ordinally and case-sensitively. When it matches, the record is
            // updated in place and no duplicate is created. That makes repeated registration by
            // the same application idempotent except for the version and URL. An existing entry
            // with a null Name or Abbreviation would throw here.
            var existingApp = applications.Find(a=>a.Name.Equals(application.Name)&&a.Abbreviation.Equals(application.Abbreviation));

            if (existingApp != null)
            {
                // Only Version and ServiceBaseUrl are taken from the request. The stored name and
                // abbreviation stay exactly as they were.
                existingApp.Version = application.Version;
                existingApp.ServiceBaseUrl = application.ServiceBaseUrl;
                var updApp = new UpdateApplication()
                {
                    Abbreviation = existingApp.Abbreviation,
                    Name = existingApp.Name,
                    ServiceBaseUrl = existingApp.ServiceBaseUrl,
                    Version = existingApp.Version
                };
                RepositoryHelper.UpdateApplication(existingApp.Id, updApp);
                return existingApp;
            }
            return RepositoryHelper.CreateApplication(application);
        }
        /// <summary>
        /// Deletes an application - deletes the record related to the application in the repository
        /// </summary>
        /// <param name="applicationid"></param>
        /// <returns></returns>
        public void DeleteApplication(string applicationid)
        {
            // This is the one delete that uses int.Parse, not TryParse, so a non-numeric id throws
            // a FormatException instead of returning 400.
            int appId = int.Parse(applicationid);
            int retResult = RepositoryHelper.DeleteApplication(appId);

            // A zero return means no row was removed, and the caller sees that as 404.
            if (retResult == 0)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
        }
        /// <summary>
        /// Updates an application - updates the record related to the application in the repository - need details of all the fields
        /// </summary>
        /// <param name="applicationid"></param>
        /// <param name="application"></param>
        public void UpdateApplication(string applicationid, UpdateApplication application)
        {
            throw new NotImplementedException("Waiting for a use case.");
        }

        /// <summary>
        /// GetApplicationUsers
        /// </summary>
        /// <param name="applicationid">Primary key of application</param>
        public ApplicationUsers GetApplicationUsers(string applicationid)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            ApplicationUsers retApplicationUsers = RepositoryHelper.GetApplicationUsers(appId);
            if (retApplicationUsers == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
            return retApplicationUsers;
        }

        /// <summary>
        /// GetApplicationUser
        /// </summary>
        /// <param name="applicationid">Primary key of application</param>
        /// <param name="userid">Primary key of user</param>
        public ApplicationUser GetApplicationUser(string applicationid, string userid)
        {
            int appId, usrId;
            if (!int.TryParse(applicationid, out appId) || !int.TryParse(userid, out usrId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }

            ApplicationUser retApplicationUser = RepositoryHelper.GetApplicationUser(appId, usrId);
            if (retApplicationUser == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return retApplicationUser;
        }

        public ApplicationUser GetApplicationUserForName(string applicationid, string username)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            ApplicationUser retApplicationUser = RepositoryHelper.GetApplicationUserForName(appId, username);

            if (retApplicationUser == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return retApplicationUser;
        }

        /// <summary>
        /// AddUserToApplication
        /// Need to pass security permissions of the user on the application - security on specific databases
        /// </summary>
        /// <param name="applicationid">Application to which the user is assigned to</param>
        /// <param name="user">User to added to the database</param>
        public ApplicationUser AddUserToApplication(string applicationid, CreateApplicationUser user)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            // The user must already exist before it can be linked to an application. A missing
            // user raises ArgumentException rather than a web fault.
            var retUser = RepositoryHelper.GetUser(user.UserId);
            if (retUser == null)
            {
                throw new ArgumentException("User does not exist");
            }
            ApplicationUser retApplicationUser = RepositoryHelper.AddUserToApplication(appId, user);
            if (retApplicationUser == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            return retApplicationUser;
        }


        /// <summary>
        /// Add Roles to to user 
        /// </summary>
        /// <param name="applicationid">The applicationid.</param>
        /// <param name="userid">The userid.</param>
        /// <param name="roles">Roles are .</param>
        /// <exception cref="System.ServiceModel.Web.WebFaultException"></exception>
        public ApplicationUser AddRoleToApplicationUser(string applicationid, string userid, Roles roles)
        {
            int appId, usrId;
            if (!int.TryParse(applicationid, out appId) || !int.TryParse(userid, out usrId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            // An empty role list changes nothing and returns the current membership. It still
            // answers with 404 semantics only if the repository returns null.
            if (roles.Count == 0)
            {
                return RepositoryHelper.GetApplicationUser(appId, usrId);
            }
            // Roles are added by reusing the add-user path with a membership that carries only the
            // new roles.
            var newAppUser = new CreateApplicationUser(roles) { UserId = usrId };
            var appUser = RepositoryHelper.AddUserToApplication(appId, newAppUser);
            if (appUser == null) { throw new WebFaultException(System.Net.HttpStatusCode.NotFound); }
            return appUser;
        }

        /// <summary>
        /// Remove Roles from to user of an Application
        /// </summary>
        /// <param name="applicationid">The applicationid.</param>
        /// <param name="userid">The userid.</param>
        /// <param name="roles">Roles are .</param>
        /// <exception cref="System.ServiceModel.Web.WebFaultException"></exception>
        public ApplicationUser RemoveRolesFromApplicationUser(string applicationid, string userid, Roles roles)
        {
            int appId, usrId;
            if (!int.TryParse(applicationid, out appId) || !int.TryParse(userid, out usrId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            var appUser = RepositoryHelper.RemoveRolesFromApplicationUser(appId, usrId, roles);
            if (appUser == null) { throw new WebFaultException(System.Net.HttpStatusCode.NotFound); }
            return appUser;
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            string result;
            using (LogX.InfoCall("GetVersion"))
            {
                result = this.GetType().Assembly.GetName().Version.ToString();
            }
            return result;
        }        

        /// <summary>
        /// Gets the current service status.
        /// </summary>
        /// <returns></returns>
        public GetServiceStatusResponse GetServiceStatus()
        {
             
            var response = new GetServiceStatusResponse();
            response.Version = GetVersion();

            // CanRun starts as true and turns false as soon as any status entry is added. For now
            // the repository check is the only contributor.
            response.CanRun = true;
            response.ServiceStatuses = new List<ServiceStatus>();

            ServiceStatus repoStatus = GetRepositoryStatus();
            if (repoStatus != null)
            {
                response.ServiceStatuses.Add(repoStatus);
                response.CanRun = false;
            }
            return response;
        }

        /// <summary>
        /// Returns null only when the repository reports Initialized. Any other state produces a
        /// ServiceStatus. GetServiceStatus treats a non-null result as "cannot run", so adding a
        /// new state without a case here makes it fall to repoUnavailable.
        /// </summary>
        ServiceStatus GetRepositoryStatus()
        {
            using (LogX.DebugCall("GetRepositoryStatus()"))
            {
                // The status is read before the checks run. If one of the thrown
                // ApplicationExceptions below escapes, the catch replaces this value with Unknown.
                // Only a RepositoryConnectionException keeps its own status.
                RepositoryConnectionStatus status = RepositoryManager.RepositoryConnectionStatus;
                Exception _error = null;
                try
                {
                    #region repository exists ?
                    // No database?
                    LogX.Debug("GetRepositoryDatabaseState");
                    // Both this wait and the connection open below are capped at 15 seconds, so a
                    // status call blocks for at most about 30 seconds against a hung server.
                    DatabaseState dbState = RepositoryManager.GetRepositoryDatabaseState(15);
                    if (dbState == null)
                    {
                        // A missing database gets a different message depending on whether
                        // initialization has already finished. Before that point it counts as
                        // still being set up, not as lost.
                        if (RepositoryManager.Initialized)
                        {
                            throw new ApplicationException("The repository database is not available.");
                        }
                        else
                        {
                            throw new ApplicationException("The repository database is being initialized.");
                        }
                    }

                    if (!dbState.Online)
                    {
                        if (RepositoryManager.Initialized)
                        {
                            throw new ApplicationException(string.Format("The repository database is {0}.", dbState.StateDescription));
                        }
                        else
                        {
                            throw new ApplicationException("The repository database has been created and is being initialized.");
                        }
                    }
                    #endregion
                    #region stuff that requires database rw access across all tables in repo
                    // Opening a connection and reading the schema version show that the repository
                    // is really reachable. After that check the connection status is read again,
                    // because the version call may have changed it.
                    using (SqlConnection configCon = RepositoryManager.OpenConnection(TimeSpan.FromSeconds(15)))
                    {
                        string vRep = RepositoryManager.f_GetRepositoryVersion(); // repository schema check
                        LogX.Debug("GetServiceStatus.f_GetRepositoryVersion = " + vRep);
                        status = RepositoryManager.RepositoryConnectionStatus;
                    }
                    #endregion
                }
                catch (Exception ex) //repo is not available or issues with database access (expected in downgrade scenario)
                {
                    // Only a RepositoryConnectionException carries a specific connection status.
                    // Every other failure becomes Unknown, which the switch below maps to
                    // repoUnavailable.
                    RepositoryConnectionException repEx = ex as RepositoryConnectionException;
                    if (repEx != null)
                        status = repEx.ErrorStatus;
                    else // something externally wrong
                        status = RepositoryConnectionStatus.Unknown;

                    // The exception is kept so that it travels inside the returned ServiceStatus,
                    // not just in the log.
                    _error = ex;                    
                    ExceptionLogger.Log(LogX, "GetServiceStatus() Repository Exception!", ex);
                    
                }
                switch (status)
                {
                    case (RepositoryConnectionStatus.ServiceUpgradeFoundAndInitializing ):
                        return new ServiceStatus(ServiceState.upgrading, _error);
                    case (RepositoryConnectionStatus.NotAuthorized ):
                        return new ServiceStatus(ServiceState.unauthorized, _error);
                    case (RepositoryConnectionStatus.NotInitialized ):
                        return new ServiceStatus(ServiceState.failed, _error);
                    case (RepositoryConnectionStatus.UpgradeFoundAndNonUpgradableService ):
                        return new ServiceStatus(ServiceState.downgrade, _error);
                    case (RepositoryConnectionStatus.Initialized ): // ready
                        return null;
                    default:
                        return new ServiceStatus(ServiceState.repoUnavailable, _error);
                }
                
            }
            
        }

        /// <summary>
        /// Gets the list of instances from the repository
        /// </summary>
        /// <returns></returns>
        public Instances GetInstances()
        {
            return GetInstancesFiltered(null, null, null, null);
        }

        /// <summary>
        /// Get filtered instances.
        /// </summary>
        /// <param name="op">and or or</param>
        /// <param name="name">matches instance names</param>
        /// <param name="owner">matches instance owners</param>
        /// <param name="location">matches instance locations</param>
        /// <returns>instances that match the name,owner and location filters combined via AND or OR</returns>
        public Instances GetInstancesFiltered(string op, string name, string owner, string location)
        {
            return RepositoryHelper.GetInstances(name, owner, location, op);
        }
        /// <summary>
        /// Gets the instances that are associated with the given list of tags. 
        /// </summary>
        /// <param name="tags">comma separated list of tags</param>
        /// <returns>sets of instances associated with each tag</returns>
        public Instances GetInstancesForTags(string tags)
        {
            if (string.IsNullOrEmpty(tags))
                return new Instances();
            // Tags may be separated by semicolons, commas or both. For example, "a;b,c" becomes
            // three tags. Empty entries such as those from "a,,b" are passed on as given.
            var atags = tags.Split( ';', ',' );
            return RepositoryHelper.GetInstances(atags);
        }

        /// <summary>
        /// Gets the instances associated with a tag.
        /// </summary>
        /// <param name="tag">the tag</param>
        /// <param name="all">if true return instances for the tag and its descendants</param>
        /// <returns></returns>
        public Instances GetInstancesForTag(string tag, bool all)
        {
            if (string.IsNullOrEmpty(tag))
                return new Instances();
            return RepositoryHelper.GetInstances(tag, all);
        }
        
        /// <summary>
        /// Returns the instances and tags within an application that match the given tags and the ISSIGNORED and ISMANAGED values that are selected.
        /// </summary>
        /// <param name="applicationid">id of an application owning the instances</param>
        /// <param name="tags">comma separated list of tags</param>
        /// <returns>list of instances</returns>
        public Instances GetApplicationInstancesForTags(string applicationid, string tags)
        {
            // An empty tag string returns no instances without any lookup.
            if (string.IsNullOrEmpty(tags))
            {
                return new Instances();
            }
            
            // An application id that does not parse is not rejected. It is queried as 0.
            int appId = 0;
            int.TryParse(applicationid, out appId);
            string[] atags = tags.Split(';', ',');
            Instances Instances = RepositoryHelper.GetApplicationInstances(appId, atags);
            return Instances;
        }
        /// <summary>
        /// Returns the instances and tags within an application that match the ISSIGNORED and ISMANAGED flags. 
        /// </summary>
        /// <param name="applicationid">id of an application owning the instances or wildcard for all applications</param>
        /// <param name="ismanaged">when not empty or null, return instances with the given ismanaged state</param>
        /// <param name="isignored">when not empty or null, return instances with the given isignored state</param>
        /// <returns></returns>
        public Instances GetApplicationInstances(string applicationid, string ismanaged, string isignored)
        {
            // fixup query parameters
            int? applicationId = null;
            bool isManaged = true; // default
            bool? isIgnored = null;
            if (applicationid != "*") // all applications id wildcard
            {
                int value = 0;
                if (int.TryParse(applicationid,out value))
                    applicationId = value;
            }

            bool flag;
            if (!string.IsNullOrEmpty(isignored))
                isIgnored = bool.TryParse(isignored, out flag)? flag: new Nullable<bool>();

            if (!string.IsNullOrEmpty(ismanaged))
                bool.TryParse(ismanaged, out isManaged);
            else if( isIgnored.HasValue )
                isManaged = !isIgnored.Value;

            var instances = RepositoryHelper.GetApplicationInstances(applicationId, isManaged, isIgnored);
            return instances;
        }

        /// <summary>
        /// Creates the instance.
        /// </summary>
        /// <param name="createInstances">The list of csid and instance names.</param>
        /// <returns>the result and action for each instance.</returns>
        public CreateInstanceResults CreateInstances(CreateInstances createInstances)
        {
            CreateInstanceResults results = new CreateInstanceResults();

            // An empty request returns an empty result list without touching the repository.
            if (createInstances.Count == 0)
                return results;
            string action;
            CreateInstanceResult createResult;
            // Each instance is created independently. A failure is recorded as that item's Action
            // text, using the exception message, and the loop goes on, so one bad entry does not
            // abort the batch. In that case Instance stays null.
            foreach ( var createInstance in createInstances)
            {                            
                // Create our temporary object for this instance
                action = null;
                createResult = new CreateInstanceResult() ;
                // set default action               
                try{
                    createResult.Instance = RepositoryHelper.CreateInstance( createInstance , out action );
                    createResult.Action = action;
                }
                catch( Exception ex ){
                    createResult.Action = ex.Message;
                }
                             
                results.Add(createResult);
            }
            return results;
        }

        /// <summary>
        /// Saves IsManaged/IsIgnored state for the instances of the application.
        /// </summary>
        /// <param name="applicationid">application id</param>
        /// <param name="applicationInstanceRequests">list of instances states to be updated</param>
        /// <returns></returns>
        public ApplicationInstances SetApplicationInstances(string applicationid, SetApplicationInstanceRequests applicationInstanceRequests)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
                            
            return RepositoryHelper.SetApplicationInstances(appId,applicationInstanceRequests);
        }
        /// <summary>
        /// Adds tags to the repository
        /// </summary>
        /// <param name="tags">Tags required to be added to the repository</param>
        /// <returns></returns>
        public void AddTags(Tags tags)
        {
            RepositoryHelper.AddTags(tags);
        }
        /// <summary>
        /// Deletes tags from the repository.
        /// </summary>
        /// <param name="tags">List of tags</param>
        public void DeleteTags(Tags tags)
        {
            RepositoryHelper.DeleteTags(tags);
        }
        /// <summary>
        /// Rename tag
        /// </summary>
        /// <param name="oldname">The oldname.</param>
        /// <param name="newname">The newname.</param>
        /// <exception cref="System.ServiceModel.Web.WebFaultException">
        /// </exception>
        public void RenameTag(string oldname, string newname)
        {
            //oldname is required and is checked in the contract.
            if (String.IsNullOrEmpty(newname))
            {
                // An empty new name is rejected before the repository is called. A null value
                // reports the same parameter error.
                throw new ArgumentNullException("newname", "Query parameter 'newname' must be set to a valid value");
            }

            RepositoryHelper.RenameTag(oldname,newname);
        }

        /// <summary>
        /// Gets count of instances across applications that are not tagged liked by a given app.
        /// </summary>
        /// <param name="appid">The application id</param>
        /// <returns></returns>
        public int GetCountOfInstancesWithNoTag(string appid)
        {
            int? appId = null;
            int id;
            // A missing or unparsable id leaves the application filter as null, not as an error.
            if (!string.IsNullOrEmpty(appid) && int.TryParse(appid, out id))
            {
                appId = id;
            }
            int count = RepositoryHelper.GetCountOfInstancesWithNoTag(appId);
            return count;
        }
        /// <summary>
        /// Gets the list of weighted tags that belong to an application from the repository
        /// </summary>
        /// <param name="applicationid">Application Id</param>
        /// <returns></returns>
        public WeightedTags GetApplicationTags(string applicationid)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                // A bad application id answers with 404 here, unlike the 400 used by the role and
                // user operations.
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
            return RepositoryHelper.GetApplicationTags(appId);
        }
        /// <summary>
        /// Gets the list of instance members from the repository for a given tag.
        /// </summary>
        /// <param name="applicationid">Id of application.</param>
        /// <param name="request">parameters for selecting the instances</param>
        /// <returns></returns>
        public TagMembersList GetApplicationTagMembers(string applicationid, GetTagMembers request)
        {
            int appId;
            if (!int.TryParse(applicationid, out appId))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            var memberList = RepositoryHelper.GetApplicationInstancesByTag(appId, request.Tags, request.Top, request.IncludeUntagged);
            return memberList;
        }
        /// <summary>
        /// Gets the instance tags.
        /// </summary>
        /// <param name="applicationid">The application's id. If the applicationid is '*', then it picks all the applications whose instance is mapped with the application</param>
        /// <param name="instanceid">The instanceid.</param>
        /// <returns></returns>
        /// <exception cref="System.ServiceModel.Web.WebFaultException"></exception>
        public WeightedTags GetApplicationInstanceTags(string applicationid, string instanceid)
        {
            int? appid = null; //if '*' value, then return all the tags for the instanced regardless of the application
            if (applicationid == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
            else
            {
                // The "*" wildcard is matched after trimming, while numeric ids are parsed as
                // given. A null id answers with 404 just like a bad number.
                if (!applicationid.Trim().Equals("*"))
                {
                    int tempval;
                    if (int.TryParse(applicationid, out tempval))
                        appid = tempval;
                    else
                        throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
                }
            }

            int instid;
            if (!int.TryParse(instanceid, out instid))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }
            var resultTags = RepositoryHelper.GetApplicationInstanceTags(appid, instid);
            return resultTags;
        }

        /// <summary>
        /// Sets the instance tags.
        /// </summary>
        /// <param name="instanceid">The instanceid.</param>
        /// <param name="tags">List of tags.</param>
        /// <param name="action">Action to perform - Either "Update", "Add" or "Delete". If empty, defaults to "Update"</param>
        /// <returns></returns>
        /// <exception cref="System.ServiceModel.Web.WebFaultException">
        /// System.Net.HttpStatusCode.NotFound
        /// </exception>
        public string SetInstanceTags(string instanceid, Tags tags, string action)
        {
            int instid;
            if (!int.TryParse(instanceid, out instid))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            // If the action is delete, check if all tags exists, if not return an error, else start deleting if all the tags input as a group are valid
            if (action != null && action.ToLower() == "delete")
            {
                // Get all the tags in the repository
                var allTags = RepositoryHelper.GetTags();
                foreach (var tag in tags)
                {
                    // Look for the tag in the list of tags from the repository, if you cant find, return that the tag cant be deleted because the tag passed is wrong
                    var exists = allTags.Find(w => w.Name.Equals(tag.Name));
                    if (exists == null)
                    {
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Forbidden;
                        return "Invalid tag or tag does not exist";
                    }
                }
            }

            // A null action means update. The action is lowercased both for the switch and for
            // what is passed to the repository, so mixed-case values are accepted.
            if (action == null)
            {
                action = "update"; //by default
            }

            switch (action.ToLower())
            {
                case "update":
                case "add":
                case "delete":
                    {
                        RepositoryHelper.SetInstanceTags(instid, tags, action.ToLower());
                        return "success";
                    }
                default://issueing an unknown action should throw an error
                    {
                        // An unrecognised action answers with 501, not 400.
                        throw new WebFaultException(System.Net.HttpStatusCode.NotImplemented);
                    }
            }
        }

        // the full list of instances for a tag will be specified
        // so we replace the instance membership list for the tag
        public void SetTagInstances(string tag, SetInstances instances)
        {
            RepositoryHelper.SetTagInstances(tag, instances);
        }

        public WeightedTags GetAllTags()
        {
            return RepositoryHelper.GetTags();
        }

        public Users GetUsers()
        {
            // Only retrieve regular users
            var users = RepositoryHelper.GetUsers();
            // Only users whose Type is "U" are returned. A user with a null Type would throw here.
            users.RemoveAll(u => !u.Type.Equals("U"));
            return users;
        }

        public User GetUser(string userid)
        {
            int id;
            if (!int.TryParse(userid, out id))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            // Unlike most lookups, a missing user is returned as null, not as 404.
            return RepositoryHelper.GetUser(id);
        }

        public User GetUserForName(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            return RepositoryHelper.GetUser(userName);
        }

        public User CreateUser(CreateUser createUser)
        {
            // The change is synchronised only when the user has an email address. Users created
            // without one are never announced here.
            var user = RepositoryHelper.CreateUser(createUser);
            // Check for null/empty email
            if (!string.IsNullOrEmpty(user.EmailAddress))
            {
                DataSyncHelper.NotifyUserChangedA(user.Id, user);
            }
            return user;
        }

        public void DeleteUser(string userid)
        {
            int id;
            if (!int.TryParse(userid, out id))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            #region check for non self removal : test, test 2 removed

            // Callers cannot delete their own account. The check is skipped when there is no
            // authenticated principal.
            UserPrincipal currUser = Melretro.CoreServices.Authentication.CustomAuthorizationPolicy.GetCurrentUser();
            if (currUser != null)
            {
                int currUserId = currUser.User.Id;
                if (id == currUserId)
                {
                    throw new ArgumentException("Not allowed to delete yourself");
                }
            }

            #endregion
            RepositoryHelper.DeleteUser(id);
            // The notification is sent only after the repository delete returns, so a failed
            // delete sends nothing.
            DataSyncHelper.NotifyUserDeletedA(id);
        }

        public void DeleteUsers(IntIds ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return; // nothing to do...
            }
            #region check for non self removal : test, test 2 removed

            UserPrincipal currUser = Melretro.CoreServices.Authentication.CustomAuthorizationPolicy.GetCurrentUser();
            if (currUser != null)
            {
                int currUserId = currUser.User.Id;
                // If any id in the batch is the caller's own, the whole batch is refused before
                // anything is deleted.
                if (ids.Contains(currUserId))
                {
                    throw new ArgumentException("Not allowed to delete yourself");
                }
            }

            #endregion
            RepositoryHelper.DeleteUsers(ids);
            // Delete notifications are sent in the background after the delete. The request does
            // not wait for them, and their failures do not reach the caller.
            Task.Factory.StartNew(() =>
	                                {
		                                foreach (var id in ids)
	                                    {
	                                        DataSyncHelper.NotifyUserDeleted(id);
	                                    }
	                                });
        }

        public void UpdateUser(string userid, string newname, string isactive, string email)
        {
            int id;
            if (!int.TryParse(userid, out id))
            {
                throw new WebFaultException(System.Net.HttpStatusCode.BadRequest);
            }
            // Retrieve the user record
            User user = RepositoryHelper.GetUser(id);
            if (user == null)
            {
                throw new WebFaultException(System.Net.HttpStatusCode.NotFound);
            }

            // Update the isactive flag
            bool flag = user.IsActive;

            if (!string.IsNullOrEmpty(isactive)){
                // When TryParse fails it sets flag to false, so an unparsable isactive value
                // deactivates the user.
                bool.TryParse(isactive, out flag);
            }
            // set the user name 
            string name = user.Name.Trim();
            // change the name only if the new name is not empty and is different from the existing name
            User existingUser;
            if (!string.IsNullOrEmpty(newname))
            {
                // Forward slashes are turned into backslashes before comparing and storing. For
                // example, "dom/jo" is handled as "dom\jo".
                newname = newname.Replace('/', '\\');
                // A rename that differs only in case skips the duplicate check but is still stored
                // with the new casing.
                if (!name.Equals(newname, StringComparison.CurrentCultureIgnoreCase))
                {
                    #region check for existing user with same name - scenario : test, test2 user rename
                    existingUser = RepositoryHelper.GetUser(newname);
                    if (existingUser != null)
                    {
                        // A name clash answers 409 with a description and stops early. Nothing is
                        // updated, including the active flag or email.
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Conflict;
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusDescription = "Rename user failed because a user with the new name already exists";
                        return;
                    }
                    #endregion
                }
                name = newname;                
            }
            
            // Update the email only if there is a change (and updated (null or not) value passed)
            bool pushEmailtoAccts = false;
            // A null email means "leave unchanged". An empty string is a real change when the user
            // had an address, and it clears the address.
            if (email == null)
            {
                email = user.EmailAddress;
            }
            else
            {
                string useremail = user.EmailAddress ?? string.Empty;
                // The email comparison is ordinal, so a change only in case still counts as a
                // change and triggers the notification.
                if (!email.Equals(useremail))
                {
                    pushEmailtoAccts = true;
                }
            }
            RepositoryHelper.UpdateUser(id, name, flag, email);

            if (pushEmailtoAccts) // #290809 - local user: email change should notify accts
            {
                // Send the email string (even if null - meaning user deleted email?).
                // Encapsulated in user object, to help further changes which might need more of rest of the User fields
                user.Name = name;
                user.IsActive = flag;
                user.EmailAddress = email;
                DataSyncHelper.NotifyUserChangedA(id, user);
            }            
        }

        #region user preference methods        
        /// <summary>
        /// Gets the user preference for the given request
        /// </summary>
        /// <param name="userPreference">User Preference Object</param>
        /// <returns>List of key-value pair for the requested preferences</returns>
        public List<KeyValue> GetUserPreferences(UserPreference userPreference)
        {
            // A request with no key list is rejected before it reaches the repository.
            if (userPreference == null || userPreference.KeyValueList == null)
            {
                throw new ArgumentNullException("userPreferences", "No user preference passed or incomplete parameters");
            }
            else
            {
                return RepositoryHelper.GetUserPreferences(userPreference);
            }
        }
        /// <summary>
        /// Updates user preferences.
        /// </summary>
        /// <param name="userPreference">User Preference Object</param>
        public void UpdatePreference(UserPreference userPreference)
        {
            // The same guard as the read applies: an update needs a key list, even an empty one.
            if (userPreference == null || userPreference.KeyValueList == null)
            {
                throw new ArgumentNullException("userPreference", "No user preference passed or incomplete parameters");
            }
            else
            {
                RepositoryHelper.UpdateUserPreference(userPreference);
            }
        }        
        #endregion
        #endregion
    }
}
