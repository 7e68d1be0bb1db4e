/*
 * Wraps the repository's stored procedures for instances, their hosts and job schedules as static
 * methods of RepositoryManager. Each public method without a connection argument opens its own
 * connection through OpenConnection and disposes it before returning. OpenConnection throws when
 * the repository is unconfigured, being upgraded or of another version. The overloads that take an
 * ISqlConnection let a caller run several calls on one connection it owns. Rows are turned into
 * objects while the connection is still open, either whole collections built from a reader or
 * single rows through ReadInstance or a Read check. The three instance writes share WriteInstance,
 * so each procedure receives the same parameter list and returns the stored row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Common.SqlServer;
using Melretro.SQLelements.Core.Repository.Data;
using Melretro.SQLelements.Core.Services.Jobs;

namespace Melretro.SQLelements.Core.Repository
{
    // The instances, their hosts and the job schedules.
    internal static partial class RepositoryManager
    {
        /// <summary>Every instance the repository knows, registered or not, removed or not.</summary>
        public static InstanceCollection p_GetAllInstances()
        {
            // The reader is readable only while its connection is open, so the collection is
            // filled before either using block disposes them.
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetAllInstances"))
            {
                return new InstanceCollection(r);
            }
        }

        /// <summary>Every instance name the repository has seen, including removed ones.</summary>
        public static InstanceCollection p_GetAllKnownInstances()
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetAllKnownInstances"))
            {
                return new InstanceCollection(r);
            }
        }

        /// <summary>The instance, or null when there is none with that id.</summary>
        public static Instance p_GetInstanceByID(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // ReadInstance disposes the reader itself, so the reader is closed before the
                // connection around it is.
                return ReadInstance(connection.ExecuteStoredProcedureQueryR("p_GetInstanceByID",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)));
            }
        }

        /// <summary>The instance of that name (compared ignoring case), or null.</summary>
        public static Instance p_GetInstanceByName(string name)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // The name is trimmed as WriteInstance trims it when storing, so padded input
                // still matches; a null name throws here, after the connection is opened, and the
                // using block still disposes it.
                return ReadInstance(connection.ExecuteStoredProcedureQueryR("p_GetInstanceByName",
                    SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, name.Trim())));
            }
        }

        public static int p_CountRegisteredInstances()
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // Opens a connection just for the count; callers that already hold one use the
                // overload below instead.
                return p_CountRegisteredInstances(connection);
            }
        }

        /// <summary>The registered instances that are not removed: what the licence counts.</summary>
        public static int p_CountRegisteredInstances(ISqlConnection connection)
        {
            // The procedure's single scalar result, read as an int.
            return connection.ExecuteScalarStoredProc<int>("p_CountRegisteredInstances");
        }

        /// <summary>Adds an unregistered instance; returns it as stored.</summary>
        public static Instance p_InsertInstance(Instance instance)
        {
            // Insert, register and update differ only in the procedure named; WriteInstance sends
            // all three the same parameters and reads back the stored row.
            return WriteInstance("p_InsertInstance", instance);
        }

        /// <summary>
        /// Registers the instance, adding it when its name is new; a removed or unregistered one of
        /// that name is registered again. Returns it as stored.
        /// </summary>
        public static Instance p_RegisterInstance(Instance instance)
        {
            return WriteInstance("p_RegisterInstance", instance);
        }

        /// <summary>Stores the instance's settings and collected properties; returns it as stored.</summary>
        public static Instance p_UpdateInstance(Instance instance)
        {
            return WriteInstance("p_UpdateInstance", instance);
        }

        /// <summary>Marks the instance removed: it stays in the repository and can be restored.</summary>
        public static void p_DeleteInstance(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                connection.ExecuteNonQueryStoredProc("p_DeleteInstance", SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id));
            }
        }

        public static void p_RestoreInstance(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                connection.ExecuteNonQueryStoredProc("p_RestoreInstance", SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id));
            }
        }

        /// <summary>
        /// Adds each name that is new as an unregistered instance and marks the others as seen
        /// again; returns how many were new. The names go to the procedure as one XML string,
        /// &lt;Instances&gt;&lt;Instance&gt;name&lt;/Instance&gt;...&lt;/Instances&gt;.
        /// </summary>
        public static int p_InsertDiscoveredInstances(IEnumerable<string> names)
        {
            // XElement escapes characters such as < and & in the names; for names A and B\X the
            // text is <Instances><Instance>A</Instance><Instance>B\X</Instance></Instances>, and
            // no names give <Instances />.
            var xml = new XElement("Instances", names.Select(n => new XElement("Instance", n)));
            using (ISqlConnection connection = OpenConnection())
            {
                // Formatting is disabled so the parameter carries the XML without indentation or
                // line breaks.
                return connection.ExecuteScalarStoredProc<int>("p_InsertDiscoveredInstances",
                    SqlServerHelper.NewParameter("@instances", SqlDbType.NVarChar, xml.ToString(SaveOptions.DisableFormatting)));
            }
        }

        public static void p_UpdateInstanceAvailability(int instance_id, int availability)
        {
            p_UpdateInstanceAvailability(instance_id, availability, 0);
        }

        public static void p_UpdateInstanceHostServer(int instance_host_id, int server_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // Opens a connection for the overload that takes one, and disposes it afterwards.
                p_UpdateInstanceHostServer(connection, instance_host_id, server_id);
            }
        }

        public static InstanceHostCollection p_GetInstanceHosts(int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetInstanceHosts",
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)))
            {
                // Every host row of the instance, read into a collection while the connection is
                // still open.
                return new InstanceHostCollection(r);
            }
        }

        public static void p_DeleteInstanceHost(int instance_host_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                connection.ExecuteNonQueryStoredProc("p_DeleteInstanceHost", SqlServerHelper.NewParameter("@instance_host_id", SqlDbType.Int, instance_host_id));
            }
        }

        /// <summary>Makes the host the one the instance runs on now.</summary>
        public static void p_SetActiveInstanceHost(int instance_id, int instance_host_id)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // Only the two ids are sent; which of the instance's hosts stops being active is
                // settled by the procedure.
                connection.ExecuteNonQueryStoredProc("p_SetActiveInstanceHost",
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                    SqlServerHelper.NewParameter("@instance_host_id", SqlDbType.Int, instance_host_id));
            }
        }

        public static JobScheduleCollection p_GetAllJobSchedules()
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetAllJobSchedules"))
            {
                return new JobScheduleCollection(r);
            }
        }

        /// <summary>The schedule of the job for the instance (0 for the jobs of no instance), or null.</summary>
        public static JobSchedule p_GetJobSchedule(JobType job_type, int instance_id)
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_GetJobSchedule",
                SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)job_type),
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id)))
            {
                // Only the first row is read; when there is none the result is null, not an
                // exception.
                return r.Read() ? new JobSchedule(r) : null;
            }
        }

        /// <summary>Stores a new schedule (replacing one of the same job and instance); returns it as stored.</summary>
        public static JobSchedule p_InsertJobSchedule(JobSchedule schedule)
        {
            using (ISqlConnection connection = OpenConnection())
            using (SqlDataReader r = connection.ExecuteStoredProcedureQueryR("p_InsertJobSchedule", JobScheduleParameters(schedule)))
            {
                // When the procedure returns no row, the schedule passed in comes back as it was,
                // so the caller cannot tell from the result alone whether the repository echoed
                // it.
                return r.Read() ? new JobSchedule(r) : schedule;
            }
        }

        public static void p_UpdateJobSchedule(ISqlConnection connection, JobSchedule schedule)
        {
            // Runs on the caller's connection, which the caller owns and disposes; it shares
            // JobScheduleParameters with the insert.
            connection.ExecuteNonQueryStoredProc("p_UpdateJobSchedule", JobScheduleParameters(schedule));
        }

        public static void p_UpdateJobScheduleLastRunScheduled(JobType job_type, int instance_id, DateTime last_run_scheduled)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // Only the last_run_scheduled column is set; the job and instance ids pick the
                // row, with 0 for jobs of no instance.
                connection.ExecuteNonQueryStoredProc("p_UpdateJobScheduleLastRunScheduled",
                    SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)job_type),
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                    SqlServerHelper.NewParameter("@last_run_scheduled", SqlDbType.DateTime, last_run_scheduled));
            }
        }

        public static void p_UpdateJobScheduleLastRun(JobType job_type, int instance_id, DateTime last_run)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // Same selection by job and instance as above, for the last_run column.
                connection.ExecuteNonQueryStoredProc("p_UpdateJobScheduleLastRun",
                    SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)job_type),
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance_id),
                    SqlServerHelper.NewParameter("@last_run", SqlDbType.DateTime, last_run));
            }
        }

        /// <summary>Sets the interval of every schedule of the job, whatever its instance.</summary>
        public static void p_UpdateJobScheduleInterval(JobType job_type, int run_every)
        {
            using (ISqlConnection connection = OpenConnection())
            {
                // No instance id is sent, which is why every schedule of the job gets the new
                // interval.
                connection.ExecuteNonQueryStoredProc("p_UpdateJobScheduleInterval",
                    SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)job_type),
                    SqlServerHelper.NewParameter("@run_every", SqlDbType.Int, run_every));
            }
        }

        private static SqlParameter[] JobScheduleParameters(JobSchedule schedule)
        {
            // One list serves insert and update, so both procedures must accept these seven names;
            // the JobType and Days enums go as ints, and RunAtTime is converted by
            // ToStoredProcedure first.
            return new[]
            {
                SqlServerHelper.NewParameter("@job_type", SqlDbType.Int, (int)schedule.JobType),
                SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, schedule.SQLInstanceID),
                SqlServerHelper.NewParameter("@active", SqlDbType.Bit, schedule.Active),
                SqlServerHelper.NewParameter("@run_every", SqlDbType.Int, schedule.RunEvery),
                SqlServerHelper.NewParameter("@use_interval", SqlDbType.Bit, schedule.UseInterval),
                SqlServerHelper.NewParameter("@run_at_time", SqlDbType.DateTime, schedule.RunAtTime.ToStoredProcedure()),
                SqlServerHelper.NewParameter("@days_of_week", SqlDbType.Int, (int)schedule.Days)
            };
        }

        private static Instance WriteInstance(string procedure, Instance instance)
        {
            // An instance without a token is written with the default integrated one, so
            // @security_model always has a value.
            var token = instance.SqlAuthToken ?? SqlServerAuthToken.DefaultIntegrated;
            using (ISqlConnection connection = OpenConnection())
            {
                // Missing owner, location and comments go as empty strings, while a missing
                // SqlVersion or SqlEdition goes as DBNull; a null Name throws when trimmed.
                return ReadInstance(connection.ExecuteStoredProcedureQueryR(procedure,
                    SqlServerHelper.NewParameter("@instance_id", SqlDbType.Int, instance.ID),
                    SqlServerHelper.NewParameter("@name", SqlDbType.NVarChar, 256, instance.Name.Trim()),
                    SqlServerHelper.NewParameter("@owner", SqlDbType.NVarChar, 256, instance.Owner ?? ""),
                    SqlServerHelper.NewParameter("@location", SqlDbType.NVarChar, 256, instance.Location ?? ""),
                    SqlServerHelper.NewParameter("@comments", SqlDbType.NVarChar, -1, instance.Comments ?? ""),
                    SqlServerHelper.NewParameter("@security_model", SqlDbType.Int, (int)token.SecurityModel),
                    SqlServerHelper.NewParameter("@attributes", SqlDbType.NVarChar, -1, instance.SecurityAttributes),
                    SqlServerHelper.NewParameter("@use_ole_for_wmi", SqlDbType.Bit, instance.UseOleForWmi),
                    SqlServerHelper.NewParameter("@enabled", SqlDbType.Bit, instance.Enabled),
                    SqlServerHelper.NewParameter("@sql_version", SqlDbType.NVarChar, 128, (object)instance.SqlVersion ?? DBNull.Value),
                    SqlServerHelper.NewParameter("@sql_edition", SqlDbType.NVarChar, 128, (object)instance.SqlEdition ?? DBNull.Value),
                    SqlServerHelper.NewParameter("@port", SqlDbType.Int, instance.Port),
                    SqlServerHelper.NewParameter("@clustered", SqlDbType.Bit, instance.Clustered),
                    SqlServerHelper.NewParameter("@case_sensitive", SqlDbType.Bit, instance.CaseSensitive),
                    SqlServerHelper.NewParameter("@is_integrated_security_only", SqlDbType.Bit, instance.IsIntegratedSecurityOnly)));
            }
        }

        /// <summary>The reader's first row as an instance, or null; the reader is closed.</summary>
        private static Instance ReadInstance(SqlDataReader r)
        {
            // The using block disposes the reader whichever way this returns, so callers hand over
            // a reader they will not touch again.
            using (r)
            {
                // Only the first row counts; any further rows are ignored.
                return r.Read() ? new Instance(r) : null;
            }
        }
    }
}
