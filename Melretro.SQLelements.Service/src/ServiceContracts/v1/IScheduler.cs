/*
 * Declares the WCF REST contract for the scheduler: reading its status, starting a job for an
 * instance, and listing running jobs, all under Scheduler/ with JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

using Melretro.SQLelements.Service.DataContracts.v1;

namespace Melretro.SQLelements.Service.ServiceContracts.v1
{
    [ServiceContract]
    public interface IScheduler
	{
		[OperationContract]
		[WebInvoke(UriTemplate = "Scheduler/GetStatus", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the current status of the SQLelements scheduler")]
		SchedulerStatusInfo GetStatus();

		/// <summary>
		/// instance_id and job come from the query string. rangesIds is not in the template, so
		/// under the default bare body style it is read from the POST body as a JSON array, such as
		/// [1,2].
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Scheduler/RunJob?instance_id={instance_id}&job={job}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Run a job for an instance")]
		void   RunJob(string instance_id, string job, int[] rangesIds);

		/// <summary>
		/// Returns a plain List&lt;string&gt; of job entries rather than a data contract collection
		/// type.
		/// </summary>
		[OperationContract]
		[WebInvoke(UriTemplate = "Scheduler/GetRunningJobs", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		[Description("Get the list of currently running jobs")]
		List<string> GetRunningJobs();
	}
}
