/*
 * Moves the repository's applications, users, roles, instances, tags and user preferences between
 * SQL Server and the service's data objects. Nearly every database method opens its own connection
 * through RepositoryManager and builds SqlParameters through SqlServerHelper. It then usually runs
 * one stored procedure or a generated query and turns rows into objects with the shared row
 * mappers: CreateApplication(IDataReader), CreateUserObject, CreateInstance and
 * LoadApplicationUsers. List inputs reach the database as small XML strings, either hand-built
 * from escaped text or written by a DataContractSerializer that is built once and kept. Instance
 * reads return one row per instance and application pair, and the readers fold these rows into one
 * Instance per ID. Most database methods log a failure through the class logger and rethrow it;
 * GroomRepository only logs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;

using Melretro.CoreServices.Common.Core;
using Melretro.CoreServices.Repository;
using Melretro.CoreServices.Repository.Helpers;
using Melretro.CoreServices.Common.Extensions;

using TracerX;

namespace Melretro.CoreServices.Helpers
{
    /// <summary>
    /// Static helpers with no state beyond two lazily built serializers. Each database method
    /// manages its own connection inside a using block, so callers never pass or close one; the
    /// only exception is the GetInstance overload that takes a connection.
    /// </summary>
    internal static class RepositoryHelper
    {
        /// <summary>
        /// One logger serves the whole class. Every method wraps its body in LogX.InfoCall, and the
        /// returned CallEnder is disposed when the using block ends, so the method's exit is logged
        /// on both a normal return and an exception.
        /// </summary>
        static readonly Logger LogX = Logger.GetLogger("RepositoryHelper");

        /// <summary>
        /// Chooses how AuthenticateUser logs in. Sql puts the supplied user ID and password into
        /// the connection string. Integrated turns on integrated security and ignores both, so the
        /// login checked is the Windows identity the process runs as.
        /// </summary>
        internal enum AuthType
        {
            Sql,
            Integrated,
        }

        /// <summary>
        /// The claim types of a user's roles (such as "admin") and of its groups, the same as the
        /// SQLelements service reads from a token.
        /// </summary>
        internal const string DefaultRoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
        internal const string DefaultGroupClaimType = "http://schemas.xmlsoap.org/claims/Group";

        #region Initial Admin Setup

        internal static Application Initialize(string serviceUrl, string version, string[] users)
        {
            using (CallEnder caller = LogX.InfoCall("Initialize"))
            {
                try 
                {
                    // Abbreviation and name are fixed literals; the URL and version come from the
                    // caller. CreateApplication returns the row as re-read from the database, so
                    // application.Id below holds the ID the database assigned.
                    CreateApplication app = new CreateApplication()
                    {
                        Abbreviation = "SQLcs",
                        Name = "EvbeRen",
                        ServiceBaseUrl = serviceUrl,
                        Version = version
                    };
                    Application application = CreateApplication(app);


                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // convert the users into xml
                        StringBuilder usersXml = new StringBuilder();
                        // Each user name is trimmed, blank entries are skipped and the rest are
                        // XML-escaped. For example, {" ops ", "", "a&b"} becomes
                        // <Users><User>ops</User><User>a&amp;b</User></Users>. A null array throws
                        // at the foreach, and a null entry throws at Trim, both before anything is
                        // sent.
                        usersXml.Append("<Users>");
                        foreach (string user in users)
                        {
                            string trimuser = user.Trim();
                            if (!string.IsNullOrEmpty(trimuser))
                            {
                                usersXml.AppendFormat("<User>{0}</User>",SecurityElement.Escape(trimuser));
                            }
                        }
                        usersXml.Append("</Users>");
                        
                        // The XML travels as NVarChar text and the procedure parses it, so the
                        // element names Users and User form the contract between the two sides.
                        SqlParameter userparm = SqlServerHelper.NewParameter("@UserXML", SqlDbType.NVarChar, usersXml.ToString());
                        SqlParameter appparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, application.Id);

                        // rowsaffected is only logged; the method returns the application created
                        // above, not this count.
                        int rowsaffected = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_InitializeCoreServices",  new SqlParameter[] {appparm,userparm});

                        LogX.InfoFormat("Initial users registered ({0})", rowsaffected);

                        return application;
                    }
                }
                catch (Exception ex)
                {
                    LogX.Error("Error adding core services as an application and adding initial users",ex);
                    // throw; keeps the original stack trace, so after logging the caller still
                    // receives the driver's or procedure's own exception.
                    throw;
                }
            }
        }
        
        #endregion Initial Admin Setup

        #region Users

        /// <summary>
        /// Checks a login by actually connecting with it, then asks the database whether that login
        /// has admin rights and which names it maps to. A failed login surfaces as the exception
        /// from conn.Open, which this method neither catches nor logs. The admin flag comes back
        /// through isadmin and the names as the return value; if the procedure returns no rows, the
        /// result is false and an empty array.
        /// </summary>
        internal static string[] AuthenticateUser(string user, string password, AuthType authType, out bool isadmin)
        {
            using (CallEnder caller = LogX.InfoCall("AuthenticateUser"))
            {
                // build connection string from existing connection info
                string connstr = SqlServerHelper.BuildConnectionString(RepositoryManager.ConnectionInfo);

                // Starts from the configured repository connection string, so the server and
                // database stay the same and only the credentials change below.
                SqlConnectionStringBuilder connbld = new SqlConnectionStringBuilder(connstr);
                if (authType == AuthType.Sql)
                {
                    // Integrated security is turned off explicitly because the configured string
                    // may have it on, and then the supplied user ID and password would be ignored.
                    connbld.IntegratedSecurity = false;
                    connbld.UserID = user;
                    connbld.Password = password;
                }
                else
                {
                    // User and password play no part on this path; the identity checked is the one
                    // the process runs as.
                    connbld.IntegratedSecurity = true;
                }
                // With PersistSecurityInfo off, the password is no longer readable from
                // ConnectionString once the connection is open. With pooling off, every call opens
                // a fresh physical connection, so the server performs the login each time instead
                // of reusing a pooled connection.
                connbld.PersistSecurityInfo = false;
                connbld.Pooling = false;

                using (SqlConnection conn = new SqlConnection(connbld.ToString()))
                {
                    conn.Open();

                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        // The procedure takes no parameters and answers for whichever login opened
                        // the connection. That is why it must run here and not on a connection
                        // from RepositoryManager.
                        cmd.CommandText = "Common.p_GetUserIdentifiers";
                        cmd.CommandType = CommandType.StoredProcedure;

                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            // Two result sets are expected: one row whose first column is the
                            // admin bit, then one row per mapped user name. The names are read
                            // only when the first set has a row; if it is empty, both results keep
                            // their defaults.
                            bool isAdmin = false;
                            List<string> usernames = new List<string>();

                            // the first result set is a stand alone boolean flag for admin/non-admin
                            if (reader.Read())
                            {
                                isAdmin = reader.GetBoolean(0);

                                // the second result set contains the list of user names (any name this user is mapped to)
                                if (reader.NextResult())
                                {
                                    while (reader.Read())
                                    {
                                        usernames.Add(reader.GetString(0));
                                    }
                                }
                            }

                            isadmin = isAdmin;
                            return usernames.ToArray();
                        }
                    }
                }
            }
        }
        #endregion Users

        #region Applications

        /// <summary>
        /// Every row of Common.p_GetApplications is mapped by CreateApplication(IDataReader). No
        /// rows gives an empty collection, never null.
        /// </summary>
        internal static ApplicationCollection GetApplications()
        {
            using (CallEnder caller = LogX.InfoCall("GetApplications"))
            {
                try
                {
                    ApplicationCollection result = new ApplicationCollection();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // This overload of ExecuteStoredProcedureQueryR takes no parameter array
                        // and serves procedures without arguments.
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplications"))
                        {
                            while (reader.Read())
                            {
                                Application application = CreateApplication(reader);
                                result.Add(application);
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogX.Error("Error getting application list: ", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Looks up one application by ID. Only the first row is mapped, and when no row comes back
        /// the result is null rather than an exception, so callers must check for null.
        /// </summary>
        internal static Application GetApplication(int applicationId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplication(id)"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        Application application = null;

                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID",SqlDbType.Int,applicationId);
                        // The reader is declared before the using and then wrapped by it, which
                        // still disposes it, and it closes before the connection that owns it.
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationForId", new SqlParameter[] { appidparm });
                        using (reader)
                        {
                            if (reader.Read())
                            {
                                application = CreateApplication(reader);
                            }
                        }

                        return application;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Works like the ID lookup but is keyed on the service base URL, sent unchanged as
        /// NVarChar. How URLs are matched is left to the procedure.
        /// </summary>
        internal static Application GetApplication(string baseUrl)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplication(baseurl)"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        Application application = null;

                        SqlParameter appidparm = SqlServerHelper.NewParameter("@Url", SqlDbType.NVarChar, baseUrl);
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationForUrl", new SqlParameter[] { appidparm });
                        using (reader)
                        {
                            if (reader.Read())
                            {
                                application = CreateApplication(reader);
                            }
                        }

                        return application;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application {0}: {1}", baseUrl, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Calls Common.p_DeleteApplication and returns the affected-row count exactly as
        /// SqlServerHelper reports it. The count is not checked, so an ID that matches nothing
        /// raises no error here.
        /// </summary>
        internal static int DeleteApplication(int applicationId)
        {
            using (CallEnder caller = LogX.InfoCall("DeleteApplication"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        int rowsaffected = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_DeleteApplication", new SqlParameter[] { appidparm });
                        LogX.InfoFormat("Logcally deleted {0} objects (application and application user)", rowsaffected);

                        return rowsaffected;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error deleting application {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Inserts an application together with its service user in one procedure call, then
        /// re-reads the new application by ID. The returned object therefore carries
        /// database-assigned values such as Id, IsActive and UtcRegistered. The service user's name
        /// is the literal ServiceUser, and its password is a fixed literal passed through
        /// EncryptionHelper.QuickEncrypt.
        /// </summary>
        internal static Application CreateApplication(CreateApplication application)
        {
            using (CallEnder caller = LogX.InfoCall("CreateApplication"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter abbrparm = SqlServerHelper.NewParameter("@ShortName", SqlDbType.NVarChar, application.Abbreviation);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, application.Name);
                        SqlParameter versionparm = SqlServerHelper.NewParameter("@Version", SqlDbType.NVarChar, application.Version);
                        SqlParameter urlparm = SqlServerHelper.NewParameter("@ServiceUrl", SqlDbType.NVarChar, application.ServiceBaseUrl);
                        SqlParameter userparm = SqlServerHelper.NewParameter("@UserName", SqlDbType.NVarChar, "ServiceUser");
                        string encpassword = EncryptionHelper.QuickEncrypt("SERVICE_USER_PASSWORD");
                        SqlParameter passwordparm = SqlServerHelper.NewParameter("@Password", SqlDbType.NVarChar, encpassword);
                        // @AppID and @ServiceUserID start as DBNull and are marked Output, so
                        // after execution newappidparm.Value holds the ID the procedure assigned.
                        // The direction must be set before the call; otherwise ADO.NET does not
                        // copy the value back.
                        SqlParameter newappidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, DBNull.Value);
                        newappidparm.Direction = ParameterDirection.Output;
                        SqlParameter servuseridparm = SqlServerHelper.NewParameter("@ServiceUserID", SqlDbType.Int, DBNull.Value);
                        servuseridparm.Direction = ParameterDirection.Output;
                        int rowsaffected = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_CreateApplication",
                            new SqlParameter[] { abbrparm, nameparm, versionparm, urlparm, userparm, passwordparm, newappidparm, servuseridparm });
                        
                        // The new ID is read from the output parameter and passed to
                        // GetApplication(int). That opens a second connection while this one is
                        // still open, so two connections are held briefly.
                        LogX.InfoFormat("Added {0} objects (application and application user)", rowsaffected);

                        // return the new application object
                        Application value = GetApplication((int)newappidparm.Value);

                        return value;
                    }
                }
                catch (Exception ex)
                {
                    LogX.Error("Error creating application ", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Sends the abbreviation, name, version and URL for the given ID to
        /// Common.p_UpdateApplication. All four fields are sent every time, not just the ones that
        /// changed, so a null field reaches the procedure as given.
        /// </summary>
        internal static Application UpdateApplication(int applicationId, UpdateApplication application)
        {
            using (CallEnder caller = LogX.InfoCall("UpdateApplication"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter abbrparm = SqlServerHelper.NewParameter("@ShortName", SqlDbType.NVarChar, application.Abbreviation);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, application.Name);
                        SqlParameter versionparm = SqlServerHelper.NewParameter("@Version", SqlDbType.NVarChar, application.Version);
                        SqlParameter urlparm = SqlServerHelper.NewParameter("@ServiceUrl", SqlDbType.NVarChar, application.ServiceBaseUrl);
                        int rowsaffected = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_UpdateApplication",
                            new SqlParameter[] {appidparm, abbrparm, nameparm, versionparm, urlparm });
                        LogX.InfoFormat("Logcally deleted {0} objects (application and application user)", rowsaffected);
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error updating application {0}: {1}", applicationId, ex);
                    throw;
                }
            }
            return null;
        }


        #region Application Helpers

        /// <summary>
        /// Maps the current row to an Application by column name, so column order does not matter
        /// but the names must match. ID, Code, Name, Version, ServiceBaseUrl, Active and
        /// UTCRegistered are cast directly and throw InvalidCastException if NULL; UTCDeleted and
        /// UserID are optional. The column Code fills Abbreviation.
        /// </summary>
        internal static Application CreateApplication(IDataReader reader)
        {
            Application application = new Application();
            application.Id = (int)reader["ID"];
            application.Abbreviation = (string)reader["Code"];
            application.Name = (string)reader["Name"];
            application.Version = (string)reader["Version"];
            application.ServiceBaseUrl = (string)reader["ServiceBaseUrl"];
            application.IsActive = (bool)reader["Active"];
            application.UtcRegistered = (DateTime)reader["UTCRegistered"];

            // GetOrdinal throws IndexOutOfRangeException when a result set lacks the column
            // entirely. Every procedure read through this mapper must therefore return UTCDeleted
            // and UserID, even when their values are NULL.
            int ordinal = reader.GetOrdinal("UTCDeleted");
            if (!reader.IsDBNull(ordinal))
            {
                application.UtcDeleted = reader.GetDateTime(ordinal);
            }


            // A non-null UserID means the same row also carries the service user's columns, which
            // CreateUserObject reads from this row; applications without a user leave ServiceUser
            // unset.
            ordinal = reader.GetOrdinal("UserID");
            if (!reader.IsDBNull(ordinal))
            {
                application.ServiceUser = CreateUserObject(reader);
            }

            return application;
        }

        #endregion Application Helpers

        #endregion Applications

        #region Users

        /// <summary>
        /// Maps a user from the current row, whether it holds a plain user or the user columns
        /// joined onto an application row. UserID, UserType, UserName, UserActive and
        /// UserRegistered are required; UserDeleted, Password and EmailAddress stay unset when
        /// NULL. Both times are tagged DateTimeKind.Utc with SpecifyKind, which changes only the
        /// Kind, not the clock value.
        /// </summary>
        internal static User CreateUserObject(IDataReader reader)
        {
            User user = new User();
            user.Id = (int)reader["UserID"];
            user.Type = (string)reader["UserType"];
            user.Name = (string)reader["UserName"];
            user.IsActive = (bool)reader["UserActive"];
            user.UtcRegistered = DateTime.SpecifyKind((DateTime)reader["UserRegistered"], DateTimeKind.Utc);

            int ordinal = reader.GetOrdinal("UserDeleted");
            if (!reader.IsDBNull(ordinal))
            {
                user.UtcDeleted = DateTime.SpecifyKind(reader.GetDateTime(ordinal), DateTimeKind.Utc);
            }

            ordinal = reader.GetOrdinal("Password");
            if (!reader.IsDBNull(ordinal))
            {
                user.Password = reader.GetString(ordinal);
            }

            ordinal = reader.GetOrdinal("EmailAddress");
            if (!reader.IsDBNull(ordinal))
            {
                user.EmailAddress = reader.GetString(ordinal);
            }

            return user;
        }

        #endregion Users

        #region Instances

        #region Helpers

        /// <summary>
        /// Fills a new plain Instance by delegating to the overload that fills an existing object.
        /// </summary>
        internal static Instance CreateInstance(SqlDataReader reader)
        {
            return CreateInstance(new Instance(), reader);
        }

        /// <summary>
        /// Fills a SelectedInstance and then sets its flag. The cast to Instance makes the inner
        /// call bind to the base overload; without it, the call would bind back to this overload
        /// and recurse forever. The base overload returns the same object it was given, so the
        /// as-cast gets that SelectedInstance back.
        /// </summary>
        internal static Instance CreateInstance(SelectedInstance instance, SqlDataReader reader)
        {
            SelectedInstance i = CreateInstance((Instance)instance, reader) as SelectedInstance;

            // don't read computed columns beforehand
            int ordinal = reader.GetOrdinal("Selected");
            // Only the presence of a value matters: any non-NULL Selected marks the instance
            // selected, and NULL leaves the default.
            if (!reader.IsDBNull(ordinal))
            {
                i.Selected = true;
            }

            return i;
        }

        /// <summary>
        /// Writes the row's instance columns into the given object and returns that same object.
        /// ID, Name, Rank, UTCFirstSeen and UTCLastSeen are cast directly and must be non-NULL;
        /// Owner, Location and Comments are left untouched when NULL. The two dates keep whatever
        /// Kind the reader gives them, unlike the UTC tagging in CreateUserObject.
        /// </summary>
        internal static Instance CreateInstance(Instance instance, SqlDataReader reader)
        {
            instance.Id = (int)reader["ID"];
            instance.Name = (string)reader["Name"];
            instance.Rank = (int)reader["Rank"];
            instance.UtcFirstSeen = (DateTime)reader["UTCFirstSeen"];
            instance.UtcLastSeen = (DateTime)reader["UTCLastSeen"];

            int ordinal = reader.GetOrdinal("Owner");
            if (!reader.IsDBNull(ordinal))
            {
                instance.Owner = reader.GetString(ordinal);
            }
            ordinal = reader.GetOrdinal("Location");
            if (!reader.IsDBNull(ordinal))
            {
                instance.Location = reader.GetString(ordinal);
            }
            ordinal = reader.GetOrdinal("Comments");
            if (!reader.IsDBNull(ordinal))
            {
                instance.Comments = reader.GetString(ordinal);
            }

            return instance;
        }

        /// <summary>
        /// Adds the row's application record to the instance when the row has one. Left-joined rows
        /// for an instance with no application carry a NULL AppID, and those add nothing.
        /// </summary>
        private static void LoadApplicationInstance(Instance instance, SqlDataReader reader)
        {
            ApplicationInstance item = CreateApplicationInstance(instance.Id, reader);
            if (item != null)
            {
                instance.ApplicationInstances.Add(item);
            }
        }

        /// <summary>
        /// Builds the per-application record from the AppID, IsManaged, IsIgnored and UTCRegistered
        /// columns, returning null when AppID is NULL. The instance ID is passed in rather than
        /// read because callers find it in different columns: column 0 in the instance queries,
        /// column 1 in SetApplicationInstances.
        /// </summary>
        private static ApplicationInstance CreateApplicationInstance(int instanceId, SqlDataReader reader)
        {
            int ordinal = reader.GetOrdinal("AppID");
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }

            // add this application's data for this instance
            ApplicationInstance item = new ApplicationInstance();
            item.InstanceId = instanceId;
            item.ApplicationId = reader.GetInt32(ordinal);

            ordinal = reader.GetOrdinal("IsManaged");
            // IsManaged and IsIgnored are read with GetBoolean without a NULL check, so any row
            // with an AppID must have both set; otherwise SqlNullValueException is thrown.
            item.IsManaged = reader.GetBoolean(ordinal);
            ordinal = reader.GetOrdinal("IsIgnored");
            item.IsIgnored = reader.GetBoolean(ordinal);
            ordinal = reader.GetOrdinal("UTCRegistered");
            if (!reader.IsDBNull(ordinal))
            {
                item.UtcRegistered = reader.GetDateTime(ordinal);
            }

            return item;
        }

        #endregion Helpers

        /// <summary>
        /// Opens and disposes a connection around GetInstance(SqlConnection, int). A failure is
        /// logged both here and in the inner overload, so one error appears twice in the log.
        /// </summary>
        internal static Instance GetInstance(int instanceId)
        {
            using (CallEnder caller = LogX.InfoCall("GetInstance(connection, instanceId"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        return GetInstance(conn, instanceId);
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instance {0}: {1}", instanceId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads one instance through Common.p_GetInstance on a connection the caller owns and
        /// keeps open. Only the first row is read, so at most one application record is attached,
        /// and no row gives null.
        /// </summary>
        internal static Instance GetInstance(SqlConnection connection, int instanceId)
        {
            using (CallEnder caller = LogX.InfoCall("GetInstance"))
            {
                try
                {
                    Instance instance = null;

                    SqlParameter parameter = SqlServerHelper.NewParameter("@InstanceID", SqlDbType.Int, instanceId);
                    using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(connection, "Common.p_GetInstance", new SqlParameter[] { parameter }))
                    {
                        if (reader.Read())
                        {
                            instance = CreateInstance(reader);

                            LoadApplicationInstance(instance, reader);
                        }
                    }

                    return instance;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instance {0}: {1}", instanceId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds instances matching a set of tags through Common.p_GetInstancesForTags. Tags are
        /// trimmed, blanks are dropped and the rest are escaped into
        /// &lt;Tags&gt;&lt;Tag&gt;name&lt;/Tag&gt;&lt;/Tags&gt;; whether an instance must match any
        /// or all of them is decided by the procedure. A null array throws at the foreach.
        /// </summary>
        internal static Instances GetInstances(string[] tags)
        {
            using (CallEnder caller = LogX.InfoCall("GetInstances(tags)"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        Dictionary<int, Instance> result = new Dictionary<int, Instance>();

                        // build the XML string of tags
                        StringBuilder taglist = new StringBuilder("<Tags>");
                        foreach (string tag in tags)
                        {
                            string tagname = tag.Trim();
                            if (!string.IsNullOrEmpty(tagname))
                            {
                                taglist.Append("<Tag>").Append(SecurityElement.Escape(tagname)).Append("</Tag>");
                            }
                        }
                        taglist.Append("</Tags>");

                        SqlParameter parameter = SqlServerHelper.NewParameter("@TagXML", SqlDbType.NVarChar, taglist.ToString());
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetInstancesForTags", new SqlParameter[] { parameter });
                        using (reader)
                        {
                            // The procedure returns one row per instance and application pair,
                            // with the instance ID in column 0. The dictionary keeps the Instance
                            // built from the first row for each ID, and later rows only add their
                            // application record. For example, rows (7, app 1), (7, app 2), (9,
                            // NULL) give two instances: 7 with two records and 9 with none.
                            while (reader.Read())
                            {
                                int instanceId = reader.GetInt32(0);
                                Instance instance;
                                if (!result.TryGetValue(instanceId, out instance))
                                {
                                    instance = CreateInstance(reader);
                                    result.Add(instanceId, instance);
                                }

                                LoadApplicationInstance(instance, reader);
                            }
                        }

                        return new Instances(result.Values);
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instances for tags: {0}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Filters instances by exact Name, Owner and Location, skipping any filter whose argument
        /// is null or empty. Active filters are joined with or when op is "or" in any case, and
        /// with and otherwise. Values travel as parameters; only fixed keywords and column names
        /// are written into the SQL text. With no filters, every instance is returned.
        /// </summary>
        internal static Instances GetInstances(string name, string owner, string location, string op = "and")
        {
            using (CallEnder caller = LogX.InfoCall("GetInstances"))
            {
                try
                {
                    Dictionary<int, Instance> result = new Dictionary<int, Instance>();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        using (SqlCommand command = conn.CreateCommand())
                        {
                            // Any op other than "or", ignoring case, falls back to and, including
                            // null or a misspelled word.
                            string joiner = string.Equals(op, "or", StringComparison.OrdinalIgnoreCase) ? "or" : "and";
                            StringBuilder wherep = new StringBuilder();
                            if (!string.IsNullOrEmpty(name))
                            {
                                // The name test always comes first, so it only needs to open the
                                // where clause; the owner and location tests also insert the
                                // joiner when a clause is already present.
                                if (wherep.Length == 0)
                                {
                                    wherep.Append(" where ");
                                }
                                wherep.Append("Name = @name");
                                command.Parameters.Add("@name", SqlDbType.NVarChar).Value = name;
                            }
                            if (!string.IsNullOrEmpty(owner))
                            {
                                if (wherep.Length == 0)
                                {
                                    wherep.Append(" where ");
                                }
                                else
                                {
                                    // Example: name "WEB1", owner empty, location "LAB" and op
                                    // "OR" produce " where Name = @name or Location = @location
                                    // order by i.ID", with two parameters added.
                                    wherep.AppendFormat(" {0} ", joiner);
                                }
                                wherep.Append("Owner = @owner");
                                command.Parameters.Add("@owner", SqlDbType.NVarChar).Value = owner;
                            }
                            if (!string.IsNullOrEmpty(location))
                            {
                                if (wherep.Length == 0)
                                {
                                    wherep.Append(" where ");
                                }
                                else
                                {
                                    wherep.AppendFormat(" {0} ", joiner);
                                }
                                wherep.Append("Location = @location");
                                command.Parameters.Add("@location", SqlDbType.NVarChar).Value = location;
                            }

                            // The order by clause is appended even when there are no filters; the
                            // query then ends with the join condition followed by order by i.ID
                            // and returns every instance.
                            wherep.Append(" order by i.ID");

                            // The left join keeps instances that have no application row, filling
                            // their application columns with NULL. ID must stay the first column
                            // because the loop reads the instance ID from column 0.
                            command.CommandText = String.Format(
                                    @"select i.ID, i.Name, i.[Rank], i.UTCFirstSeen, i.UTCLastSeen, i.[Owner], i.Location, i.Comments,
	                                        a.AppID, a.IsManaged, a.IsIgnored, a.UTCRegistered
                                            from Common.Instances i
                                            left join Common.ApplicationInstances a on a.InstanceID = i.ID{0}", wherep.ToString());
                            command.CommandType = CommandType.Text;
                            // Rows are folded by instance ID in the same way as in the tag query
                            // above.
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int instanceId = reader.GetInt32(0);
                                    Instance instance;
                                    if (!result.TryGetValue(instanceId, out instance))
                                    {
                                        instance = CreateInstance(reader);
                                        result.Add(instanceId, instance);
                                    }

                                    LoadApplicationInstance(instance, reader);
                                }
                            }
                        }
                    }

                    return new Instances(result.Values);
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instances: {0}", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Lists instances for one tag through Common.p_GetInstancesForTag, building
        /// SelectedInstance objects so each can report the procedure's Selected column. The tag is
        /// passed untrimmed, and include_all is sent as a bit whose effect the procedure decides.
        /// </summary>
        internal static Instances GetInstances(string tag, bool include_all)
        {
            using (CallEnder caller = LogX.InfoCall("GetInstances(tag,includeall)"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        Dictionary<int, Instance> result = new Dictionary<int, Instance>();

                        SqlParameter tagparm = SqlServerHelper.NewParameter("@tag", SqlDbType.NVarChar, tag);
                        SqlParameter parameter = SqlServerHelper.NewParameter("@includeall", SqlDbType.Bit, include_all);
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetInstancesForTag", new SqlParameter[] { tagparm, parameter });
                        using (reader)
                        {
                            while (reader.Read())
                            {
                                int instanceId = reader.GetInt32(0);
                                Instance instance;
                                if (!result.TryGetValue(instanceId, out instance))
                                {
                                    // Passing new SelectedInstance() binds this call to the
                                    // SelectedInstance overload, which also reads Selected; only
                                    // the first row for each ID feeds that flag.
                                    instance = CreateInstance(new SelectedInstance(),reader);
                                    result.Add(instanceId, instance);
                                }

                                LoadApplicationInstance(instance, reader);
                            }
                        }

                        return new Instances(result.Values);
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instances for tags: {0}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates an instance or matches an existing one through Common.p_CreateInstance, then
        /// re-reads it in full. The procedure's first row gives the instance ID and a word for the
        /// action taken, which is returned through action. If no row comes back, action is "None"
        /// and the result is null.
        /// </summary>
        internal static Instance CreateInstance(CreateInstance instance, out string action)
        {
            using (CallEnder caller = LogX.InfoCall("CreateInstance"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        int instid = -1;
                        string act = "None";

                        // A null Name throws at ToUpper before anything is sent. ToUpper follows
                        // the current culture.
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, instance.Name.ToUpper()); // always maintain this uppercase for simpler case sense
                        SqlParameter rankparm = SqlServerHelper.NewParameter("@Rank", SqlDbType.Int, instance.Rank);
                        SqlParameter firstparm = SqlServerHelper.NewParameter("@FirstSeen", SqlDbType.DateTime, instance.UtcFirstSeen);
                        // Owner, Location and Comments are optional, and a null string is sent as
                        // DBNull. The (object) cast lets ?? combine a string with DBNull.
                        SqlParameter ownerparm = SqlServerHelper.NewParameter("@Owner", SqlDbType.NVarChar, (object)instance.Owner ?? System.DBNull.Value);
                        SqlParameter locationparm = SqlServerHelper.NewParameter("@Location", SqlDbType.NVarChar, (object)instance.Location ?? System.DBNull.Value);
                        SqlParameter commentsparm = SqlServerHelper.NewParameter("@Comments", SqlDbType.NVarChar, (object)instance.Comments ?? System.DBNull.Value);

                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_CreateInstance",
                            new SqlParameter[] { nameparm, rankparm, firstparm, ownerparm, locationparm, commentsparm });

                        using (reader)
                        {
                            if (reader.Read())
                            {
                                instid = reader.GetInt32(0);  // instance id of the created or existing instance
                                act = reader.GetString(1);    // action taken (None, Inserted, or Updated)
                            }
                        }

                        action = act;
                        // The full instance, with its application record, is fetched by
                        // GetInstance(int) on a new connection while this connection stays open
                        // until its using block ends.
                        var value = instid == -1 ? null : GetInstance(instid);

                        return value;
                    }
                }
                catch (Exception ex)
                {
                    LogX.Error("Error creating instance ", ex);
                    throw;
                }
            }
        }


        internal static Instance UpdateInstance(UpdateInstance instance)
        {
            return null;
        }


        /// <summary>
        /// Lists instances by their links to applications, using generated query text with
        /// parameters. appId narrows the search to one application when given, ismanaged is always
        /// a condition, and isignored applies only when ismanaged is false. For unmanaged lookups
        /// that do not ask for ignored instances only, instances with no application link at all
        /// are included too.
        /// </summary>
        internal static Instances GetApplicationInstances(int? appId, bool ismanaged, bool? isignored)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationInstances"))
            {
                try
                {
                    Dictionary<int, Instance> result = new Dictionary<int, Instance>();

                    // open the connection
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        using (SqlCommand command = conn.CreateCommand())
                        {
                            // Every condition is written with a trailing " and " so it can be
                            // added without checking what came before; the Length -= 5 step then
                            // strips the last one. The IsManaged condition is always added, so
                            // there is always one to strip.
                            StringBuilder wherep = new StringBuilder(" where (");

                            if (appId.HasValue)
                            {
                                wherep.Append("a.AppID=@appid and ");
                                command.Parameters.Add("@appid", SqlDbType.Int).Value = appId;
                            }
                            
                            wherep.Append("IsManaged = @ismanaged and ");
                            command.Parameters.Add("@ismanaged", SqlDbType.Bit).Value = ismanaged;
                            if (!ismanaged && isignored.HasValue)
                            {
                                wherep.Append("IsIgnored = @isignored and ");
                                command.Parameters.Add("@isignored", SqlDbType.Bit).Value = isignored.Value;
                            }
                            // Worked example: appId 3, ismanaged false and isignored null build "
                            // where (a.AppID=@appid and IsManaged = @ismanaged and ". Dropping the
                            // five characters of " and " and closing the bracket gives " where
                            // (a.AppID=@appid and IsManaged = @ismanaged)", which is followed by "
                            // or a.AppID is null order by i.ID".
                            wherep.Length -= 5; // remove the trailing and
                            wherep.Append(")");
                            // isignored != true holds for both null and false, so unlinked
                            // instances are added in those cases but not when only ignored ones
                            // are requested. The or sits outside the brackets, so these rows are
                            // added whatever appId is.
                            if (!ismanaged && isignored != true)
                            {
                                // also grab the unassigned instance (that doesn't show up due to inner join - natural join ty)
                                wherep.Append(" or a.AppID is null");
                            }
                            wherep.Append(" order by i.ID");

                            command.CommandText = String.Format(
                                @"select i.ID, i.Name, i.[Rank], i.UTCFirstSeen, i.UTCLastSeen, i.[Owner], i.Location, i.Comments,
	                                       a.AppID, a.IsManaged, a.IsIgnored, a.UTCRegistered
                                           from Common.Instances i
                                           left join Common.ApplicationInstances a on a.InstanceID = i.ID{0}", wherep.ToString());
                            command.CommandType = CommandType.Text;
                            using (SqlDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int instanceId = reader.GetInt32(0);
                                    Instance instance;
                                    if (!result.TryGetValue(instanceId, out instance))
                                    {
                                        instance = CreateInstance(reader);
                                        result.Add(instanceId, instance);
                                    }

                                    LoadApplicationInstance(instance, reader);
                                }
                            }
                        }
                    }

                    return new Instances(result.Values);
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application instances for tags appId={0}: {1}", appId, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Lists one application's instances matching a set of tags through
        /// Common.p_GetApplicationInstancesForTags. Tags are trimmed, blanks are dropped and the
        /// rest are escaped as in GetInstances(string[]), and rows are folded by instance ID in the
        /// same way.
        /// </summary>
        internal static Instances GetApplicationInstances(int appId, string[] tags)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationInstances(appid,tags)"))
            {
                try
                {
                    Dictionary<int, Instance> result = new Dictionary<int, Instance>();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // build the XML string of tags
                        StringBuilder taglist = new StringBuilder("<Tags>");
                        foreach (string tag in tags)
                        {
                            string tagname = tag.Trim();
                            if (!string.IsNullOrEmpty(tagname))
                            {
                                taglist.Append("<Tag>").Append(SecurityElement.Escape(tagname)).Append("</Tag>");
                            }
                        }
                        taglist.Append("</Tags>");


                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, appId);
                        SqlParameter parameter = SqlServerHelper.NewParameter("@TagXML", SqlDbType.NVarChar, taglist.ToString());
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationInstancesForTags", new SqlParameter[] { appidparm, parameter });
                        using (reader)
                        {
                            while (reader.Read())
                            {
                                int instanceId = reader.GetInt32(0);
                                Instance instance;
                                if (!result.TryGetValue(instanceId, out instance))
                                {
                                    instance = CreateInstance(reader);
                                    result.Add(instanceId, instance);
                                }

                                LoadApplicationInstance(instance, reader);
                            }
                        }
                    }

                    return new Instances(result.Values);
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application instances appId={0}: {1}", appId, ex);
                    throw;
                }
            }
        }


        // initialize the serializer once, only when needed - it's an expensive object
        private static DataContractSerializer setAppInstanceRequestsSerializer;

        /// <summary>
        /// Applies a batch of per-instance settings for one application and returns the records the
        /// procedure reports back. A null or empty batch returns an empty collection without
        /// calling the database, although a connection has already been opened by then. The batch
        /// is sent as the DataContractSerializer XML of SetApplicationInstanceRequests, so the
        /// procedure's parsing depends on that type's data contract names.
        /// </summary>
        internal static ApplicationInstances SetApplicationInstances(int applicationId, SetApplicationInstanceRequests setRequests)
        {
            using (CallEnder caller = LogX.InfoCall("SetApplicationInstances"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // we will return a result set after update of all of the .InstanceIds that were set
                        ApplicationInstances result = new ApplicationInstances();

                        // if no requests, return nothing changed
                        if (setRequests == null || setRequests.Count == 0)
                        {
                            // done
                            return result;
                        }

                        // Built on the first non-empty call and reused by every later one.
                        if (setAppInstanceRequestsSerializer == null)
                        {
                            setAppInstanceRequestsSerializer = new DataContractSerializer(typeof(SetApplicationInstanceRequests));
                        }
                        StringBuilder serizlizedrequests = new StringBuilder();
                        // The XmlWriter must be disposed before the StringBuilder is read, because
                        // disposing flushes its buffered output. XmlWriter.Create over a
                        // StringBuilder produces UTF-16 text, which matches the NVarChar
                        // parameter.
                        using (XmlWriter xwriter = XmlWriter.Create(serizlizedrequests))
                        {
                            setAppInstanceRequestsSerializer.WriteObject(xwriter, setRequests);
                        }

                        SqlParameter xmlparm = SqlServerHelper.NewParameter("@SetXML", SqlDbType.NVarChar, serizlizedrequests.ToString());
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_SetApplicationInstances", new SqlParameter[] { appidparm, xmlparm });
                        using (reader)
                        {
                            while (reader.Read())
                            {
                                // In these rows the instance ID sits in column 1 rather than 0,
                                // while the application columns are still found by name in
                                // CreateApplicationInstance.
                                int instanceId = reader.GetInt32(1);
                                ApplicationInstance ainst = CreateApplicationInstance(instanceId, reader);
                                result.Add(ainst);
                            }
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error setting application instances appId={0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }


        internal static Instance DeleteApplicationInstance()
        {
            return null;
        }

        #endregion Instances

        #region Instance Tagging

        /// <summary>
        /// Returns every tag with its weight, read from columns 0 and 1 of Common.p_GetTags; what
        /// the weight counts is set by that procedure.
        /// </summary>
        internal static WeightedTags GetTags()
        {
            using (CallEnder caller = LogX.InfoCall("GetTags"))
            {
                try
                {
                    WeightedTags result = new WeightedTags();

                    // open the connection
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetTags"))
                        {
                            while (reader.Read())
                            {
                                WeightedTag tag = new WeightedTag();
                                tag.Name = reader.GetString(0);
                                tag.Weight = reader.GetInt32(1);
                                result.Add(tag);
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting all tags: {0}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Counts instances with no tags, for one application or, when appId is null, with SQL NULL
        /// passed to the procedure. The scalar is unboxed straight to int, so the procedure must
        /// return an int; a bigint or NULL result throws and is logged.
        /// </summary>
        internal static int GetCountOfInstancesWithNoTag(int? appId)
        {
            using (CallEnder caller = LogX.InfoCall("GetInstanceCountWithNoTags"))
            {
                try
                {
                    int result = 0;

                    // open the connection
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // The (object) cast lets the conditional expression mix an int with
                        // DBNull.
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, appId.HasValue ? appId.Value : (object)System.DBNull.Value);
                        result = (int)(SqlServerHelper.ExecuteScalarStoredProc(conn, "Common.p_GetInstanceCountWithNoTags", new SqlParameter[] { appidparm }));
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogX.Error("Error count of instances with no tags: ", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds tags by name through Common.p_AddTags. Names are trimmed, blanks are skipped and
        /// the rest are XML-escaped, so " Prod ", "" and "a&amp;b" become
        /// &lt;Tags&gt;&lt;Tag&gt;Prod&lt;/Tag&gt;&lt;Tag&gt;a&amp;amp;b&lt;/Tag&gt;&lt;/Tags&gt;.
        /// A Tag with a null Name throws at Trim, and input with only blank names still sends
        /// &lt;Tags&gt;&lt;/Tags&gt;.
        /// </summary>
        internal static void AddTags(Tags newtags)
        {
            using (CallEnder caller = LogX.InfoCall("AddTags"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // convert the new tags to xml
                        StringBuilder newtagsXml = new StringBuilder();
                        newtagsXml.Append("<Tags>");
                        foreach (Tag tag in newtags)
                        {
                            string trimname = tag.Name.Trim();
                            if (!string.IsNullOrEmpty(trimname))
                            {
                                newtagsXml.AppendFormat("<Tag>{0}</Tag>", SecurityElement.Escape(trimname));
                            }
                        }
                        newtagsXml.Append("</Tags>");

                        SqlParameter parameter = SqlServerHelper.NewParameter("@TagsXML", SqlDbType.NVarChar, newtagsXml.ToString());
                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_AddTags", new SqlParameter[] { parameter });
                    }
                }
                catch (Exception ex)
                {
                    LogX.Error("Error adding tags: ", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Deletes tags by name, building the same trimmed and escaped XML as AddTags. The debug
        /// log records the count the procedure reports along with the XML text that was sent.
        /// </summary>
        internal static void DeleteTags(Tags newtags)
        {
            using (CallEnder caller = LogX.InfoCall("DeleteTags"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // convert the new tags to xml
                        StringBuilder newtagsXml = new StringBuilder();
                        newtagsXml.Append("<Tags>");
                        foreach (Tag tag in newtags)
                        {
                            string trimname = tag.Name.Trim();
                            if (!string.IsNullOrEmpty(trimname))
                            {
                                newtagsXml.AppendFormat("<Tag>{0}</Tag>", SecurityElement.Escape(trimname));
                            }
                        }
                        newtagsXml.Append("</Tags>");

                        SqlParameter parameter = SqlServerHelper.NewParameter("@TagsXML", SqlDbType.NVarChar, newtagsXml.ToString());
                        int removed = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_DeleteTags", new SqlParameter[] { parameter });

                        LogX.DebugFormat("Deleted {0} tags: {1}", removed, newtagsXml);
                    }
                }
                catch (Exception ex)
                {
                    LogX.Error("Error deleting tags: ", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Renames a tag. Both names go to Common.p_RenameTag exactly as given, without the
        /// trimming AddTags applies, so leading and trailing spaces become part of the names
        /// passed.
        /// </summary>
        internal static void RenameTag(string oldname, string newname)
        {
            using (CallEnder caller = LogX.InfoCall("RenameTag"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter oldparm = SqlServerHelper.NewParameter("@OldTag", SqlDbType.NVarChar, oldname);
                        SqlParameter newparm = SqlServerHelper.NewParameter("@NewTag", SqlDbType.NVarChar, newname);
                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_RenameTag", new SqlParameter[] { oldparm, newparm });
                        LogX.DebugFormat("Renamed tag {0} to {1}", oldname, newname);
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error renaming tags: ({0} to {1}) {2}", oldname, newname, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Returns the weighted tags of one application, read like GetTags from columns 0 and 1 of
        /// Common.p_GetApplicationTags.
        /// </summary>
        internal static WeightedTags GetApplicationTags(int applicationId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationTags"))
            {
                try
                {
                    WeightedTags result = new WeightedTags();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter parameter = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationTags", new SqlParameter[] { parameter }))
                        {
                            while (reader.Read())
                            {
                                WeightedTag tag = new WeightedTag();
                                tag.Name = reader.GetString(0);
                                tag.Weight = reader.GetInt32(1);
                                result.Add(tag);
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instance {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Groups an application's instance IDs by tag. top and includeUntagged are passed to the
        /// procedure unchanged. Tags are escaped but not trimmed, and a null or empty list sends no
        /// XML at all.
        /// </summary>
        internal static TagMembersList GetApplicationInstancesByTag(int applicationId, List<string> tags, int top, bool includeUntagged)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationInstancesByTag"))
            {
                try
                {
                    TagMembersList result = new TagMembersList();
                   
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // convert the tags to XML
                        StringBuilder taglist = new StringBuilder();
                        if (tags != null && tags.Count > 0)
                        {
                            // we don't have to test if string is empty since it's SQL which will do this check using LEN()
                            taglist.Append("<Tags>");
                            foreach (string tag in tags)
                            {
                                taglist.Append("<Tag>").Append(SecurityElement.Escape(tag)).Append("</Tag>");
                            }
                            taglist.Append("</Tags>");
                        }

                        // execute the stored procedure that will retrieve the data based on parameters
                        SqlParameter appparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        // An empty builder means no tags were given, so the procedure receives
                        // DBNull rather than an empty string or an empty element.
                        SqlParameter tagsparm = SqlServerHelper.NewParameter("@TagXML", SqlDbType.NVarChar, taglist.Length > 0 ? taglist.ToString() : (object)DBNull.Value);
                        SqlParameter topparm = SqlServerHelper.NewParameter("@Top", SqlDbType.Int, top);
                        SqlParameter untaggedparm = SqlServerHelper.NewParameter("@IncludeUntagged", SqlDbType.Bit, includeUntagged);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationInstancesByTag", 
                            new SqlParameter[] { appparm, tagsparm, topparm, untaggedparm }))
                        {
                            // Rows must arrive sorted by tag, because a new TagMembers starts
                            // whenever a row's tag differs from the previous row's. A NULL tag
                            // becomes an empty-string group. Example: rows ("db",1), ("db",4),
                            // (NULL,8) give a "db" group with 1 and 4 and a "" group with 8,
                            // whereas rows ("db",1), ("web",2), ("db",3) give two separate "db"
                            // groups.
                            TagMembers group = null;
                            string tag;
                            while (reader.Read())
                            {
                                // each row must bit compared to the prior row to determine if a new tag group must be created
                                tag = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                if (group == null || !tag.Equals(group.Name))
                                {
                                    group = new TagMembers();
                                    group.Name = tag;
                                    group.Instances = new IntIds();
                                    result.Add(group);
                                }

                                // add the instance id to the current group
                                group.Instances.Add(reader.GetInt32(1));
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting instances by tag a={0}:  {1}", applicationId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the weighted tags on one instance, optionally narrowed to one application; a
        /// null applicationId is sent as DBNull.
        /// </summary>
        internal static WeightedTags GetApplicationInstanceTags(int? applicationId, int instanceId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationInstanceTags"))
            {
                try
                {
                    WeightedTags result = new WeightedTags();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId.HasValue ? applicationId.Value : (object)DBNull.Value);
                        SqlParameter instparm = SqlServerHelper.NewParameter("@InstanceID", SqlDbType.Int, instanceId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationInstanceTags",
                            new SqlParameter[] { appparm, instparm }))
                        {
                            while (reader.Read())
                            {
                                WeightedTag tag = new WeightedTag();
                                tag.Name = reader.GetString(0);
                                tag.Weight = reader.GetInt32(1);
                                result.Add(tag);
                            }
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application instance tags a={0} i={1}: {2}", applicationId, instanceId, ex);
                    throw;
                }
            }
        }
        // initialize the serializer once, only when needed - it's an expensive object
        private static DataContractSerializer tagSerializer;

        /// <summary>
        /// Sets an instance's tags through Common.p_SetInstanceTags, forwarding the action string
        /// untouched for the procedure to interpret. Unlike the hand-built tag XML elsewhere,
        /// non-empty tags are serialized with DataContractSerializer, so the procedure must read
        /// the Tags data contract format. Null or empty tags send DBNull.
        /// </summary>
        internal static void SetInstanceTags(int instanceId, Tags tags, string action)
        {
            using (CallEnder caller = LogX.InfoCall("SetInstanceTags"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        StringBuilder taglist = null;
                        // if tags were provided serialize these to XML
                        if (tags != null && tags.Count > 0)
                        {
                            // serialize tags to by pasased as xml to the procedure
                            if (tagSerializer == null)
                            {
                                // construct once
                                tagSerializer = new DataContractSerializer(typeof(Tags));
                            }
                            taglist = new StringBuilder();
                            // Disposing the XmlWriter flushes it, so taglist is complete only
                            // after this using block ends.
                            using (XmlWriter xwriter = XmlWriter.Create(taglist))
                            {
                                tagSerializer.WriteObject(xwriter, tags);
                            }
                        }

                        // call stored proc to set or replace instace tags
                        SqlParameter tagsxml = SqlServerHelper.NewParameter("@TagsXML", SqlDbType.NVarChar, taglist != null ? taglist.ToString() : (object)DBNull.Value);
                        SqlParameter instparm = SqlServerHelper.NewParameter("@InstanceID", SqlDbType.Int, instanceId);
                        SqlParameter actionparm = SqlServerHelper.NewParameter("@Action", SqlDbType.NVarChar, action);

                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_SetInstanceTags", new SqlParameter[] { instparm, actionparm, tagsxml });
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error setting application instance tags i={0}: {1}", instanceId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Attaches one tag to a set of instances identified by IDs, by names, or both. Each list
        /// goes in its own XML parameter, or as DBNull when it is null or empty; a null instances
        /// value sends DBNull for both. This is the only public member of the class, though the
        /// class itself is internal.
        /// </summary>
        public static void SetTagInstances(string tag, SetInstances instances)
        {
            using (CallEnder caller = LogX.InfoCall("SetTagInstances"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // build instances id xml
	                    StringBuilder idxml = null;
                        StringBuilder namexml = null;
        
                        if (instances != null)
                        {
                            if (instances.Ids != null && instances.Ids.Count > 0)
                            {
                            idxml = new StringBuilder("<IDS>");
                                foreach (int id in instances.Ids)
                                {
                                    // IDs are ints and need no escaping, so {4, 9} becomes
                                    // <IDS><ID>4</ID><ID>9</ID></IDS>.
                                    idxml.Append("<ID>").Append(id).Append("</ID>");
                                }
                                idxml.Append("</IDS>");
                            }

                            // build instances names xml
                            if (instances.Names != null && instances.Names.Count > 0)
                            {
                                namexml = new StringBuilder("<Names>");
                                foreach (string name in instances.Names)
                                {
                                    // Names are escaped but not trimmed. A null name escapes to
                                    // null, which Append ignores, leaving an empty <Name></Name>.
                                    namexml.Append("<Name>").Append(SecurityElement.Escape(name)).Append("</Name>");
                                }
                                namexml.Append("</Names>");
                            }
                        }

                        // set the tag for all of the instances
	                    SqlParameter idxmlparm = SqlServerHelper.NewParameter("@IdXML", SqlDbType.NVarChar, idxml !=null ? idxml.ToString() : (object)DBNull.Value);
                        SqlParameter namexmlparm = SqlServerHelper.NewParameter("@NameXML", SqlDbType.NVarChar, namexml !=null ? namexml.ToString() : (object)DBNull.Value);
	                    SqlParameter tagparm = SqlServerHelper.NewParameter("@Tag", SqlDbType.NVarChar, tag);
                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_SetTagInstances", new SqlParameter[] { tagparm, idxmlparm, namexmlparm });
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error setting tag application instances t={0}: {1}", tag, ex);
                    throw;
                }
            }
        }


        #endregion Instance Tagging

        #region Users

        /// <summary>
        /// Returns all users from Common.p_GetUsers, each mapped by CreateUserObject, so every row
        /// must carry the user column names that mapper reads.
        /// </summary>
        internal static Users GetUsers()
        {
            using (CallEnder caller = LogX.InfoCall("GetUsers"))
            {
                try
                {
                    Users users = new Users();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetUsers"))
                        {
                            while (reader.Read())
                            {
                                User user = CreateUserObject(reader);
                                users.Add(user);
                            }
                        }
                    }

                    return users;
                }
                catch (Exception ex)
                {
                    LogX.Error("Error getting list of users: ", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Looks up one user by name: the first row is mapped, and no row gives null. Returning
        /// from inside the using blocks still disposes the reader and the connection.
        /// </summary>
        internal static User GetUser(string userName)
        {
            using (CallEnder caller = LogX.InfoCall("GetUser(userName)"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter parameter = SqlServerHelper.NewParameter("@UserName", SqlDbType.NVarChar, userName);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetUserForName", new SqlParameter[] { parameter }))
                        {
                            if (reader.Read())
                            {
                                return CreateUserObject(reader);
                            }
                        }
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting user {0}: {1}", userName, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Works like the name lookup but by ID, through Common.p_GetUser.
        /// </summary>
        internal static User GetUser(int userId)
        {
            using (CallEnder caller = LogX.InfoCall("GetUser(UserID)"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter userIdParm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetUser", new SqlParameter[] { userIdParm }))
                        {
                            if (reader.Read())
                            {
                                return CreateUserObject(reader);
                            }
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting user for id {0}: {1}", userId, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Creates a user from a type, a name and an optional email, then returns the row the
        /// procedure sends back, mapped by CreateUserObject. That row must carry every user column
        /// the mapper reads, and no row gives null.
        /// </summary>
        internal static User CreateUser(CreateUser value)
        {
            using (CallEnder caller = LogX.InfoCall("CreateUser"))
            {
                try
                {
                    User user = null;
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter typeparm = SqlServerHelper.NewParameter("@UserType", SqlDbType.NVarChar, value.Type);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, value.Name);
                        SqlParameter passparm = SqlServerHelper.NewParameter("@EmailAddress", SqlDbType.NVarChar, (object)value.Email ?? DBNull.Value);

                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_CreateUser",
                            new SqlParameter[] { nameparm, typeparm, passparm });

                        using (reader)
                        {
                            if (reader.Read())
                            {
                                user = CreateUserObject(reader);
                            }
                        }
                    }

                    return user;
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error creating user {0}", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Deletes one user by ID and returns the procedure's affected-row count without checking
        /// it.
        /// </summary>
        internal static int DeleteUser(int userId)
        {
            using (CallEnder caller = LogX.InfoCall("DeleteUser"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter useridparm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        int rowsaffected = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_DeleteUser", new SqlParameter[] { useridparm });
                        LogX.InfoFormat("Logcally deleted {0} objects associated with user", rowsaffected);

                        return rowsaffected;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error deleting user {0}: {1}", userId, ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Deletes many users in one call, sending their IDs as XML, so {2, 5} becomes
        /// &lt;Users&gt;&lt;ID&gt;2&lt;/ID&gt;&lt;ID&gt;5&lt;/ID&gt;&lt;/Users&gt;. An empty
        /// sequence still calls the procedure, with &lt;Users&gt;&lt;/Users&gt;.
        /// </summary>
        internal static void DeleteUsers(IEnumerable<int> users)
        {
            using (CallEnder caller = LogX.InfoCall("DeleteUsers"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        StringBuilder userxml = new StringBuilder("<Users>");
                        foreach (int user in users)
                        {
                            userxml.Append("<ID>").Append(user).Append("</ID>");
                        }
                        userxml.Append("</Users>");
                        SqlParameter useridparm = SqlServerHelper.NewParameter("@UsersXML", SqlDbType.NVarChar, userxml.ToString());
                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_DeleteUsers", new SqlParameter[] { useridparm });
                    }
                }
                catch (Exception ex)
                {
                    LogX.Error("Error deleting users", ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Overwrites the name, active flag and email of one user. A null email is sent as DBNull,
        /// while the name is sent exactly as given.
        /// </summary>
        internal static void UpdateUser(int userId, string name, bool enabled, string email)
        {
            using (CallEnder caller = LogX.InfoCall("UpdateUser"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter useridparm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, name);
                        SqlParameter activeparm = SqlServerHelper.NewParameter("@IsActive", SqlDbType.Bit, enabled);
                        SqlParameter emailparm = SqlServerHelper.NewParameter("@EmailAddress", SqlDbType.NVarChar, email != null ? (object)email : System.DBNull.Value);
                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_UpdateUser", new SqlParameter[] { useridparm, nameparm, activeparm, emailparm });
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error updating user {0}: {1}", userId, ex);
                    throw;
                }
            }
        }


        #endregion Users

        #region Roles

        #region User Preferences

        /// <summary>
        /// Retrieving user preferences
        /// </summary>
        /// <param name="userPreference">The user and product whose preferences are read, with the keys to read.</param>
        /// <returns></returns>
        internal static List<KeyValue> GetUserPreferences(UserPreference userPreference)
        {
            // Reads the stored values for one user and product, limited to the requested keys.
            // Null or empty keys are skipped and the rest are escaped but not trimmed; any values
            // in the input list are ignored. Result rows are read by column name with the
            // ReadColumn extension.
            using (CallEnder caller = LogX.InfoCall("GetUserPreferences"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // building xml
                        StringBuilder keyList = new StringBuilder("<Keys>");
                        foreach (var key in userPreference.KeyValueList)
                        {
                            string pKey = key.Key;
                            if (!string.IsNullOrEmpty(pKey))
                            {
                                keyList.Append("<Key>").Append(SecurityElement.Escape(pKey)).Append("</Key>");
                            }
                        }
                        keyList.Append("</Keys>");

                        // create parameters
                        SqlParameter pXml = SqlServerHelper.NewParameter("@KeysXML", SqlDbType.NVarChar, keyList.ToString());
                        SqlParameter pUserId = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userPreference.UserID);
                        SqlParameter pProductId = SqlServerHelper.NewParameter("@ProductID", SqlDbType.Int, userPreference.ProductID);

                        // executing procedures
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetUserPreferences", new SqlParameter[] { pUserId, pProductId, pXml }))
                        {
                            List<KeyValue> lValue = new List<KeyValue>();
                            KeyValue kv = new KeyValue();
                            while (reader.Read())
                            {
                                kv = new KeyValue();
                                kv.Key = reader.ReadColumn<string>("PreferenceKey");
                                kv.Value = reader.ReadColumn<string>("PreferenceValue");
                                lValue.Add(kv);
                            }

                            // No matching preferences gives an empty list, not null.
                            return lValue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error updating application {0}: {1}", userPreference.ProductID, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates the user preference.
        /// </summary>
        /// <param name="userPreference">The user preference.</param>
        internal static void UpdateUserPreference(UserPreference userPreference)
        {
            // Stores exactly one preference. The list must hold one entry with a non-empty key,
            // and this is checked before any connection opens. The plain Exception thrown
            // otherwise is caught below, logged and rethrown like a database error.
            using (CallEnder caller = LogX.InfoCall("GetUserPreference"))
            {
                try
                {
                    if (userPreference.KeyValueList.Count != 1)
                        throw new Exception("Multiple preference keys provided. Only one preference can be updated");

                    // Only the key is checked; the value is passed through as given, even when
                    // null or empty.
                    if (string.IsNullOrEmpty(userPreference.KeyValueList[0].Key))
                        throw new Exception("No preference key or value provided");

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        // create parameters
                        SqlParameter pKey = SqlServerHelper.NewParameter("@PreferenceKey", SqlDbType.NVarChar, userPreference.KeyValueList[0].Key);
                        SqlParameter pValue = SqlServerHelper.NewParameter("@PreferenceValue", SqlDbType.NVarChar, userPreference.KeyValueList[0].Value);
                        SqlParameter pUserId = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userPreference.UserID);
                        SqlParameter pProductId = SqlServerHelper.NewParameter("@ProductID", SqlDbType.Int, userPreference.ProductID);

                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_UserPreferenceAddUpdate", new SqlParameter[] { pUserId, pProductId, pKey, pValue });
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error updating application {0}: {1}", userPreference.ProductID, ex);
                    throw;
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns all roles of one application. Each row gives the role ID, name and description
        /// in columns 0 to 2, and the application ID comes from the argument rather than the row. A
        /// NULL description makes GetString throw.
        /// </summary>
        internal static Roles GetApplicationRoles(int applicationId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationRoles"))
            {
                try
                {
                    Roles result = new Roles();

                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationRoles", new SqlParameter[] { appidparm }))
                        {
                            while (reader.Read())
                            {
                                ApplicationRole item = new ApplicationRole();
                                item.ApplicationId = applicationId;
                                item.RoleId = reader.GetInt32(0);
                                item.Name = reader.GetString(1);
                                item.Description = reader.GetString(2);
                                result.Add(item);
                            }
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application roles {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns one role of an application, mapped as in GetApplicationRoles; no row gives null.
        /// </summary>
        internal static ApplicationRole GetApplicationRole(int applicationId, int roleId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationRole"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        ApplicationRole role = null;

                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter roleidparm = SqlServerHelper.NewParameter("@RoleID", SqlDbType.Int, roleId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationRole", new SqlParameter[] { appidparm, roleidparm }))
                        {
                            if (reader.Read())
                            {
                                role = new ApplicationRole();
                                role.ApplicationId = applicationId;
                                role.RoleId = reader.GetInt32(0);
                                role.Name = reader.GetString(1);
                                role.Description = reader.GetString(2);
                            }
                        }

                        return role;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application role appid={0} roleid={1}: {2}", applicationId, roleId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes one role and returns the procedure's affected-row count unchanged.
        /// </summary>
        internal static int DeleteApplicationRole(int applicationId, int roleId)
        {
            using (CallEnder caller = LogX.InfoCall("DeleteApplicationRole"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter roleidparm = SqlServerHelper.NewParameter("@RoleID", SqlDbType.Int, roleId);
                        int rowsaffected = SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_DeleteApplicationRole", new SqlParameter[] { appidparm, roleidparm });
                        LogX.InfoFormat("Deleted {0} application roles", rowsaffected);

                        return rowsaffected;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error deleting application role app={0} role={1}: {2}", applicationId, roleId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates a role's name and description and returns the role built from the procedure's
        /// result row, so the caller sees the stored values; no row gives null.
        /// </summary>
        internal static ApplicationRole UpdateApplicationRole(int applicationId, int roleId, UpdateApplicationRole value)
        {
            using (CallEnder caller = LogX.InfoCall("UpdateApplicationRole"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        ApplicationRole role = null;

                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter roleidparm = SqlServerHelper.NewParameter("@RoleID", SqlDbType.Int, roleId);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, value.Name);
                        SqlParameter descparm = SqlServerHelper.NewParameter("@Description", SqlDbType.NVarChar, value.Description);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_UpdateApplicationRole",
                            new SqlParameter[] { appidparm, roleidparm, nameparm, descparm }))
                        {
                            if (reader.Read())
                            {
                                role = new ApplicationRole();
                                role.ApplicationId = applicationId;
                                role.RoleId = reader.GetInt32(0);
                                role.Name = reader.GetString(1);
                                role.Description = reader.GetString(2);
                            }
                        }

                        return role;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application role appid={0} roleid={1}: {2}", applicationId, roleId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates a role and returns it from the procedure's result row, whose column 0 carries
        /// the new role ID; no row gives null.
        /// </summary>
        internal static ApplicationRole CreateApplicationRole(int applicationId, CreateApplicationRole value)
        {
            using (CallEnder caller = LogX.InfoCall("CreateApplicationRole"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        ApplicationRole role = null;
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, value.Name);
                        SqlParameter descparm = SqlServerHelper.NewParameter("@Description", SqlDbType.NVarChar, value.Description);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_CreateApplicationRole", new SqlParameter[] { appidparm, nameparm, descparm }))
                        {
                            if (reader.Read())
                            {
                                role = new ApplicationRole();
                                role.ApplicationId = applicationId;
                                role.RoleId = reader.GetInt32(0);
                                role.Name = reader.GetString(1);
                                role.Description = reader.GetString(2);
                            }
                        }

                        return role;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error creating application role appid={0} {1}", applicationId, ex);
                    throw;
                }
            }
        }

        #endregion Roles

        #region Application Users

        /// <summary>
        /// Returns all users of one application with their roles, parsed by LoadApplicationUsers
        /// from the procedure's two result sets.
        /// </summary>
        internal static ApplicationUsers GetApplicationUsers(int applicationId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationUsers"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationUsers", new SqlParameter[] { appidparm }))
                        {
                            return LoadApplicationUsers(reader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application users {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads two result sets. The first holds one row per user, mapped by CreateUserObject and
        /// keyed by user ID. The second holds role rows with application ID, user ID, role ID, name
        /// and description in columns 0 to 4. A user ID repeated in the first set makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private static ApplicationUsers LoadApplicationUsers(SqlDataReader reader)
        {
            Dictionary<int, ApplicationUser> map = new Dictionary<int, ApplicationUser>();
            ApplicationUser user;
            while (reader.Read())
            {
                user = new ApplicationUser();
                user.User = CreateUserObject(reader);

                map.Add(user.User.Id, user);
            }

            // read the roles for each user
            user = null;
            // The role set is optional; without it, users are returned with no roles added.
            if (reader.NextResult())
            {
                while (reader.Read())
                {
                    // get each user's role and assign the role to the user
                    // we assume the results are SORTED in this order so we can optimize user lookup from dictionary minimally
                    int userId = reader.GetInt32(1);
                    // The user is looked up again only when the user ID changes, so role rows
                    // sorted by user need one dictionary lookup per user. Unsorted rows still
                    // work, just with more lookups; for example, user IDs 3, 3, 5, 3 cost three
                    // lookups.
                    if (user == null || user.User.Id != userId)
                    {
                        // A failed TryGetValue sets user to null, so the next row starts a fresh
                        // lookup instead of reusing the previous user.
                        if (!map.TryGetValue(userId, out user))
                        {
                            // should never happen: user was not in the first result set
                            LogX.Warn("User not mapped for role");
                            continue;
                        }
                    }
                    ApplicationRole role = new ApplicationRole();
                    role.ApplicationId = reader.GetInt32(0);
                    role.RoleId = reader.GetInt32(2);
                    role.Name = reader.GetString(3);
                    role.Description = reader.GetString(4);

                    user.Roles.Add(role);
                }
            }

            return new ApplicationUsers(map.Values);
        }

        internal static ApplicationUser GetApplicationUser(int applicationId, int userId)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationUser"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter useridparm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationUser", new SqlParameter[] { appidparm, useridparm }))
                        {
                            ApplicationUsers users = LoadApplicationUsers(reader);

                            // The procedure is narrowed to one user, so index 0 is that user; no
                            // user row gives null.
                            return users.Count > 0 ? users[0] : null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application users {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Works like GetApplicationUser but matches by user name; if several users came back, only
        /// the first one enumerated is returned.
        /// </summary>
        internal static ApplicationUser GetApplicationUserForName(int applicationId, string username)
        {
            using (CallEnder caller = LogX.InfoCall("GetApplicationUserForName"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter nameparm = SqlServerHelper.NewParameter("@Name", SqlDbType.NVarChar, username);
                        using (SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_GetApplicationUserForName", new SqlParameter[] { appidparm, nameparm }))
                        {
                            ApplicationUsers users = LoadApplicationUsers(reader);

                            // only one instance of username allowed
                            return users.Count > 0 ? users[0] : null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error getting application users {0}: {1}", applicationId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds an existing user to an application with a set of role names and returns the user as
        /// the procedure reports it, read through LoadApplicationUsers. Role names are trimmed,
        /// blanks are skipped and the rest are escaped; a null Roles list throws at the foreach. No
        /// user row in the result gives null.
        /// </summary>
        internal static ApplicationUser AddUserToApplication(int applicationId, CreateApplicationUser createUser)
        {
            using (CallEnder caller = LogX.InfoCall("AddUserToApplication"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        ApplicationUser result = null;

                        // build roles XML
                        StringBuilder roleList = new StringBuilder();
                        roleList.Append("<Roles>");
                        foreach (string role in createUser.Roles)
                        {
                            string rolename = role.Trim();
                            if (!string.IsNullOrEmpty(rolename))
                            {
                                roleList.AppendFormat("<Role>{0}</Role>", SecurityElement.Escape(rolename));
                            }
                        }
                        roleList.Append("</Roles>");
                        SqlParameter rolexml = SqlServerHelper.NewParameter("@RoleXML", SqlDbType.NVarChar, roleList.ToString());

                        // add this user to this application
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter useridparm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, createUser.UserId);
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_AddUserToApplication",
                            new SqlParameter[] { appidparm, useridparm, rolexml });

                        using (reader)
                        {
                            ApplicationUsers users = LoadApplicationUsers(reader);
                            if (users.Count > 0)
                            {
                                result = users[0];
                            }
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error adding user to application app={0} user={1}: {2}", applicationId, createUser.UserId, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the named roles from one user in one application and returns the user from the
        /// procedure's result sets, read the same way as AddUserToApplication. Names come from
        /// Role.Name, trimmed and escaped, so a role with a null Name throws at Trim.
        /// </summary>
        internal static ApplicationUser RemoveRolesFromApplicationUser(int applicationId, int userId, Roles roles)
        {
            using (CallEnder caller = LogX.InfoCall("RemoveRolesFromApplicationUser"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        ApplicationUser result = null;

                        // build roles XML
                        StringBuilder roleList = new StringBuilder();
                        roleList.Append("<Roles>");
                        foreach (Role role in roles)
                        {
                            string rolename = role.Name.Trim();
                            if (!string.IsNullOrEmpty(rolename))
                            {
                                roleList.AppendFormat("<Role>{0}</Role>", SecurityElement.Escape(rolename));
                            }
                        }
                        roleList.Append("</Roles>");
                        SqlParameter rolexml = SqlServerHelper.NewParameter("@RoleXML", SqlDbType.NVarChar, roleList.ToString());

                        // remove these roles from this user in this application
                        SqlParameter appidparm = SqlServerHelper.NewParameter("@AppID", SqlDbType.Int, applicationId);
                        SqlParameter useridparm = SqlServerHelper.NewParameter("@UserID", SqlDbType.Int, userId);
                        SqlDataReader reader = SqlServerHelper.ExecuteStoredProcedureQueryR(conn, "Common.p_RemoveRolesFromApplicationUser",
                            new SqlParameter[] { appidparm, useridparm, rolexml });

                        using (reader)
                        {
                            ApplicationUsers users = LoadApplicationUsers(reader);
                            if (users.Count > 0)
                            {
                                result = users[0];
                            }
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error removing roles from application iser app={0} user={1}: {2}", applicationId, userId, ex);
                    throw;
                }
            }
        }

        #endregion Application Users

        #region Repository

        /// <summary>
        /// Runs Common.p_GroomRepository with no parameters. Unlike the other database methods, a
        /// failure is logged but not rethrown, so a caller cannot tell from the call whether it
        /// succeeded.
        /// </summary>
        internal static void GroomRepository()
        {
            using (CallEnder caller = LogX.InfoCall("GroomRepository"))
            {
                try
                {
                    using (SqlConnection conn = RepositoryManager.OpenConnection())
                    {
                        SqlServerHelper.ExecuteNonQueryStoredProc(conn, "Common.p_GroomRepository", new SqlParameter[] { });
                    }
                }
                catch (Exception ex)
                {
                    LogX.ErrorFormat("Error grooming repository: {0}", ex);
                }
            }
        }

        #endregion Repository
    }
}
