/*
 * Declares the WCF contract for database queries over JSON HTTP under Databases/. Reads are all
 * GETs keyed either by a string instance_id or an int database_id. They return database lists,
 * file lists, top-N lists, a single-instance view list or a detail record. EnableDatabase is the
 * one PUT operation. Instance ids travel as unconverted text, while database ids and counts are
 * converted from query text to int by the framework.
 */
#region

using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;
using Melretro.SQLelements.Service.DataContracts.v1;
using Melretro.SQLelements.Core;

#endregion

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
    [ServiceContract]
    public interface ISQLDatabaseManager
    {
        /// <summary>
        /// instance_id stays a string, and an omitted key arrives as null.
        /// </summary>
        [Description("Get a list of databases for a SQL instance")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetDatabasesByInstance?instance_id={instance_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        SQLDatabaseCollection GetDatabasesByInstance(string instance_id);

        /// <summary>
        /// Same instance_id binding as above, but returns files rather than databases.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetDatabaseFilesByInstance?instance_id={instance_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a list of database files for a SQL instance")]
        SQLDatabaseFileCollection GetDatabaseFilesByInstance(string instance_id);

        /// <summary>
        /// database_id is converted from query text to int. A non-numeric value fails conversion
        /// before the operation runs, and an omitted key gives 0.
        /// </summary>
        [Description("Get a list of database files for a database")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetDatabaseFiles?database_id={database_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        SQLDatabaseFileCollection GetDatabaseFiles(int database_id);

        /// <summary>
        /// count is an int from the query string, and an omitted count arrives as 0. What 0 or a
        /// negative count returns is left to the implementing class.
        /// </summary>
        [Description("Get a list of the top x databases by size")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetTopDatabasesBySize?instance_id={instance_id}&count={count}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        SQLDatabaseCollection GetTopDatabasesBySize(string instance_id, int count);

        /// <summary>
        /// Same instance_id and count binding as GetTopDatabasesBySize; only the ranking named in
        /// the path differs.
        /// </summary>
        [Description("Get a list of the top x databases by activity")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetTopDatabasesByActivity?instance_id={instance_id}&count={count}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        SQLDatabaseCollection GetTopDatabasesByActivity(string instance_id, int count);

        /// <summary>
        /// Third top-N variant with the same string instance_id and int count binding.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetTopDatabasesByGrowth?instance_id={instance_id}&count={count}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get a list of the top x databases by growth")]
        SQLDatabaseCollection GetTopDatabasesByGrowth(string instance_id, int count);

        /// <summary>
        /// Returns a WebSingleInstanceViewDatabaseCollection rather than SQLDatabaseCollection, a
        /// separate shape for the single instance view.
        /// </summary>
        [Description("Get a list databases for the single instance view")]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetDatabasesForSingleInstanceView?instance_id={instance_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        WebSingleInstanceViewDatabaseCollection GetDatabasesForSingleInstanceView(string instance_id);

        /// <summary>
        /// Returns WebDatabaseDetails for one database. The id is an int, unlike the string
        /// instance ids of the list operations.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "Databases/GetDatabaseDetails?database_id={database_id}",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get detailed information for a given database")]
        WebDatabaseDetails GetDatabaseDetails(int database_id);

        /// <summary>
        /// Both values come from the query string. For example,
        /// Databases/EnableDatabase?database_id=12&amp;isenabled=true passes database_id 12 and
        /// isEnabled as the text "true", which is not converted to bool. WrappedRequest has no body
        /// parameter to wrap, since every parameter is in the URI.
        /// </summary>
        [Description("Enable or disable a database")]
        [OperationContract]
        [WebInvoke(Method = "PUT",
            UriTemplate = "Databases/EnableDatabase?database_id={database_id}&isenabled={isenabled}",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json
            )]
        void EnableDatabase(int database_id, string isEnabled);
    }
}
