/*
 * Generates SoapUI test-step XML with embedded Groovy scripts for a test project. Each step has an
 * Order and a StepName. The Groovy steps write a con:testStep of type "groovy" whose script text
 * comes from WriteGroovyScript, which subclasses override to build their scripts. The scripts read
 * JSON responses of other steps through ${...} expansions and pass data on as test-case
 * properties: SetServerDomain fills server_dns_host_name and server_domain for the WMI checks, and
 * SetDatabaseID fills database_id and sql_database_id for the database file check, so those steps
 * must run first. Steps refer to each other by StepName, which is built from Order and the method
 * name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Melretro.SQLelements.Core.Services.Collectors.OSInfo;
using TracerX;
using Melretro.SQLelements.Core.Services.Collectors;
using Melretro.SQLelements.Core.Services.Collectors.WMI;
using Melretro.SQLelements.Core.Services.Collectors.SQLServer;
using Melretro.SQLelements.Common.Extensions;
using System.Linq;
using Melretro.SQLelements.Core.Services.Collectors.Disk;
using Melretro.SQLelements.Core.Services;
using System.Xml.Serialization;

namespace Melretro.SQLelements.Service.SoapUI
{
	#region SoapUI Test Step Classes

	/// <summary>
	/// Base step: Write emits nothing, so only subclasses that override it produce XML.
	/// </summary>
	class SoapUITestStep
	{
		public int Order { get; set; }

		public SoapUITestCase TestCase { get; set; }

		public virtual string StepName { get; set; }

        internal virtual void Write(XmlWriter writer)
		{
		}
	}

	class SoapUITestStepGroovy : SoapUITestStep
	{
		public MethodInfo MethodInfo { get; set; }

		public override string StepName 
		{ 
			get{
				// Needs MethodInfo set; e.g. Order 3 and method GetVolumes give
				// "Step3_GetVolumes_Groovy".
				return string.Format("Step{0}_{1}_Groovy", this.Order, this.MethodInfo.Name);
			}
		}

        internal override void Write(XmlWriter writer)
		{
			// SoapUI elements use the "con" prefix in the config namespace; the script element
			// inside con:config is written without a prefix.
			writer.WriteStartElement("con", "testStep", "http://eviware.com/soapui/config");
			writer.WriteAttributeString("name", this.StepName);
			writer.WriteAttributeString("type", "groovy");

			writer.WriteStartElement("con", "settings", "http://eviware.com/soapui/config");
			writer.WriteEndElement();//<con:settings/>

			writer.WriteStartElement("con", "config", "http://eviware.com/soapui/config");
			writer.WriteStartElement("script");
			// Subclasses write the script body here; their writer.WriteValue call escapes
			// characters such as < and &, so the Groovy text stays valid XML.
			this.WriteGroovyScript(writer);
			writer.WriteEndElement();//<script/>
			writer.WriteEndElement();//<con:config>

			writer.WriteEndElement();//<con:testStep/>
		}

		/// <summary>
		/// The default writes nothing, leaving an empty script element.
		/// </summary>
		public virtual void WriteGroovyScript(XmlWriter writer)
		{
		}
	}

	class SoapUITestStepGroovySetServerDomain : SoapUITestStepGroovy
	{
		/// <summary>
		/// Template for string.Format, where {0} becomes the expansion that yields the JSON text.
		/// It must hold no other braces, since string.Format would read them as placeholders. Each
		/// test-case property is set only when the JSON has that key.
		/// </summary>
		private const string _script = "import groovy.json.JsonSlurper \n" +
			"def response = context.expand( '{0}' ) \n" +
			"def slurper = new JsonSlurper() \n" +
			"jsonresult = slurper.parseText response \n" +
			"if (jsonresult.containsKey(\"DnsHostName\")) testRunner.testCase.setPropertyValue( \"server_dns_host_name\", jsonresult.DnsHostName) \n" +
			" if (jsonresult.containsKey(\"Domain\")) testRunner.testCase.setPropertyValue( \"server_domain\", jsonresult.Domain) \n" +
			" ";

		public string RequestName { get; set; }

		/// <summary>
		/// name of the data provider to use (without the ${#Project#} and the }
		/// </summary>
		public string PropertyName { get; set; }

		public override string StepName
		{
			get
			{
				return string.Format("Step{0}_{1}_SetServerDomain", this.Order, this.MethodInfo.Name);
			}
		}

		public override void WriteGroovyScript(XmlWriter writer)
		{
			// With no RequestName the JSON comes from a project property, e.g. PropertyName "srv"
			// gives "${#Project#srv}"; otherwise it comes from the named step's response, e.g.
			// "${GetServer#Response} ".
			var src = string.IsNullOrEmpty(this.RequestName) ? ("${#Project#" + this.PropertyName + "}") :  ("${" + this.RequestName + "#Response} ") ;
			var sb = new StringBuilder(string.Format(_script, src));

			writer.WriteValue(sb.ToString());
		}
	}

	class SoapUITestStepGroovyEnumWMI : SoapUITestStepGroovy
	{
		public string ValidateRequestName { get; set; }

		public string WmiClassRoot { get; set; }

		public string WmiClassName { get; set; }

		public override string StepName
		{
			get
			{
				return string.Format("Step{0}_{1}_EnumWMI", this.Order, this.MethodInfo.Name);
			}
		}

		public override void WriteGroovyScript(XmlWriter writer)
		{
			var sb = new StringBuilder();
			sb.AppendLine("import groovy.sql.Sql; ");
			sb.AppendLine("import groovy.json.JsonSlurper ");
			sb.AppendLine("import org.codehaus.groovy.scriptom.*; ");
			sb.AppendLine("import static org.codehaus.groovy.scriptom.tlb.wbemscripting.WbemFlagEnum.*; ");
			sb.AppendLine("import static org.codehaus.groovy.scriptom.util.wbemscripting.WbemDateTime.*;");
			sb.AppendLine("");
			// These test-case properties must be set beforehand; the first two come from a
			// SetServerDomain step.
			sb.AppendLine("def server = context.expand( '${#TestCase#server_dns_host_name}' )");
			sb.AppendLine("def domain = context.expand( '${#TestCase#server_domain}' )");
			sb.AppendLine("def wmiusername = context.expand( '${#TestCase#wmi_username}' )");
			sb.AppendLine("def wmipassword = context.expand( '${#TestCase#wmi_password}' )");
			sb.AppendLine("def sqlusername = context.expand( '${#TestCase#sql_username}' )");
			sb.AppendLine("def sqlpassword = context.expand( '${#TestCase#sql_password}' )");
			sb.AppendLine("def instancename = context.expand( '${#TestCase#instance_name}' )");
			// AppendFormat adds no newline, so the empty AppendLine after it ends the line.
			sb.AppendFormat("def response = context.expand( '{0}' ) ", "${" + this.ValidateRequestName + "#Response} ");
			sb.AppendLine("");
			sb.AppendLine("def slurper = new JsonSlurper() ");
			sb.AppendLine("jsonresult = slurper.parseText response ");
			sb.AppendLine("");
			sb.AppendLine("log.info('Scriptom Version: ' + Scriptom.getVersion())");
			sb.AppendLine("Scriptom.inApartment ");
			sb.AppendLine("{ ");
			sb.AppendLine("\tdef net = new ActiveXObject('WScript.NetWork') ");
			// When the script runs on the target machine itself, it connects to '.' with empty WMI
			// credentials; otherwise the domain, if any, is appended, e.g. "db01" and "corp.local"
			// give "db01.corp.local".
			sb.AppendLine("\tif (net.ComputerName.equalsIgnoreCase(server)) { ");
			sb.AppendLine("\t\tserver = '.' ");
			sb.AppendLine("\t\twmiusername = '' ");
			sb.AppendLine("\t\twmipassword = '' ");
			sb.AppendLine("\t} ");
			sb.AppendLine("\telse {");
			sb.AppendLine("\t\tif (null != domain && !domain.isEmpty()) server = server + '.' + domain ");
			sb.AppendLine("\t} ");
			sb.AppendLine("");
			sb.AppendLine("\tdef locator = new ActiveXObject('WbemScripting.SWbemLocator') ");
			sb.AppendLine("\tlocator.Security_.AuthenticationLevel = 6 //Packet Privacy ");
			// The verbatim C# string holds two backslashes, which the Groovy single-quoted literal
			// turns into root\cimv2; a WmiClassRoot that is set is inserted as is.
			sb.AppendFormat("\tdef services = locator.ConnectServer(server, '{0}', wmiusername, wmipassword) \n ", (string.IsNullOrEmpty(WmiClassRoot))? @"root\\cimv2" : WmiClassRoot);
			sb.AppendLine("");
			// Subclasses narrow the SELECT list through GetWmiPropertyNames; the base selects *.
			sb.AppendFormat("\tfor(row in services.ExecQuery('SELECT {0} FROM {1}', 'WQL', wbemFlagForwardOnly)) \n ", this.GetWmiPropertyNames(), this.WmiClassName);
			sb.AppendLine("\t{ ");
			// Per-row checks from the subclass land inside the loop braces; the base adds none, so
			// its loop only enumerates rows.
			this.WriteWmiPropertyValidation(sb);
			sb.AppendLine("\t} ");
			sb.AppendLine("}");

			writer.WriteValue(sb.ToString());
		}
 
		internal virtual string GetWmiPropertyNames()
		{
			return "*";
		}

		internal virtual void WriteWmiPropertyValidation(StringBuilder sb)
		{
		}
	}

	class SoapUITestStepGroovyValidateVolumes : SoapUITestStepGroovyEnumWMI
	{
		/// <summary>
		/// Computed once per type from WMIVolume's property names and shared by every instance.
		/// </summary>
		private static string[] PropertyNames = WMIVolume.GetPropNames();

		public override string StepName
		{
			get
			{
				return string.Format("Step{0}_{1}_GroovyValidateVolumes", this.Order, this.MethodInfo.Name);
			}
		}

		public SoapUITestStepGroovyValidateVolumes() : base()
		{
			// Queries Win32_Volume in the default namespace unless WmiClassRoot is set.
			this.WmiClassName = "Win32_Volume";
		}

		internal override string GetWmiPropertyNames()
		{
			return PropertyNames.ToDelimitedString(",");
		}

		internal override void WriteWmiPropertyValidation(StringBuilder sb)
		{
			// With no property names no checks are written, leaving the WMI loop body empty.
			if(PropertyNames.IsNullOrEmpty())
				return;
			
			// Rows are skipped when Name is null, when Name equals DeviceID, or when DriveType is
			// 5; only the remaining volumes must appear in the JSON.
			sb.AppendLine("\t\tif (row.Name == null) continue; ");
			sb.AppendLine("\t\tif (row.Name.isEmpty() == null) continue; ");
			sb.AppendLine("\t\tif (row.Name.equalsIgnoreCase(row.DeviceID)) continue; ");
			sb.AppendLine("\t\tif (row.DriveType == 5) continue; ");
			// Each remaining row needs a JSON entry with the same Name ignoring case whose
			// DeviceID matches ignoring case and whose Capacity matches as text; without one, the
			// final assert fails with the volume name.
			sb.AppendLine("\t\tdef found = false; ");
			sb.AppendLine("\t\tfor (int n = 0; n < jsonresult.size(); ++n){" );
			sb.AppendLine("\t\t\tif (jsonresult[n].Name.equalsIgnoreCase(row.Name)) { ");
			sb.AppendLine("\t\t\t\tfound = true; ");
			sb.AppendLine("\t\t\t\tassert jsonresult[n].DeviceID.equalsIgnoreCase(row.DeviceID) ");
			sb.AppendLine("\t\t\t\tassert jsonresult[n].Capacity.toString() == row.Capacity.toString() ");
			sb.AppendLine("\t\t\t} ");
			sb.AppendLine("\t\t} ");
			sb.AppendLine("\t\tassert found, 'failed to find volume entry for volume:' + row.Name ");


		}
	}

	class SoapUITestStepGroovySetDatabaseID : SoapUITestStepGroovy
	{
		public string RequestName { get; set; }

		public SoapUITestStepDataSource DataSourceRequest { get; set; }

		public override string StepName
		{
			get
			{
				return string.Format("Step{0}_{1}_SetDatabaseID", this.Order, this.MethodInfo.Name);
			}
		}

		public override void WriteGroovyScript(XmlWriter writer)
		{
			string var_src =  ("${" + this.RequestName + "#Response} ") ;
			// Expands the "name" property of the data source step, e.g. a step named X gives
			// "${X#name}", so DataSourceRequest must be set; the script looks that name up in the
			// response.
			string var_nam = ("${" + this.DataSourceRequest.StepName + "#name}");
			var sb = new StringBuilder();
			sb.AppendLine("import groovy.json.JsonSlurper ");
			sb.AppendFormat("def response = context.expand( '{0}' ) ", var_src);
			sb.AppendLine();
			sb.AppendLine("def slurper = new JsonSlurper() ");
			sb.AppendLine("jsonresult = slurper.parseText response ");
			sb.AppendFormat("def name = context.expand( '{0}' )  ", var_nam);
			sb.AppendLine();
			sb.AppendLine("log.info(name)  ");
			// database_id starts at -1, so the final assert fails when no entry's Name equals the
			// name. On a match both test-case properties are set for later steps, and the last
			// matching entry wins.
			sb.AppendLine("def database_id = -1  ");
			sb.AppendLine("for (def r : jsonresult) {  ");
			sb.AppendLine("\tif (r.Name == name) { database_id = r.ID ");
			sb.AppendLine("\t\tdatabase_id = r.ID ");
			sb.AppendLine("\t\ttestRunner.testCase.setPropertyValue( \"database_id\", database_id.toString() ) ");
			sb.AppendLine("\t\ttestRunner.testCase.setPropertyValue( \"sql_database_id\", r.SqlID.toString() ) ");
			sb.AppendLine("\t} ");
			sb.AppendLine("} ");
			sb.AppendLine("assert database_id > 0 ");
			writer.WriteValue(sb.ToString());
		}
	}

	/// <summary>
	/// Writes a datasourceloop step linking the data source step to TargetStep by their StepName
	/// values, so both must be set and their names must match the steps actually written.
	/// </summary>
	class SoapUITestStepDataSourceLoop : SoapUITestStep
	{
		public override string StepName
		{
			get
			{
				// Carries no method name, e.g. Order 5 gives "Step5_DataSourceLoop".
				return string.Format("Step{0}_DataSourceLoop", this.Order);
			}
		}

		public SoapUITestStepDataSource DataSourceRequest { get; set; }

		public SoapUITestStep TargetStep  { get; set; }

		internal override void Write(XmlWriter writer)
		{
			writer.WriteStartElement("con", "testStep", "http://eviware.com/soapui/config");
			writer.WriteAttributeString("name", this.StepName);
			writer.WriteAttributeString("type", "datasourceloop");

			writer.WriteStartElement("con", "settings", "http://eviware.com/soapui/config");
			writer.WriteEndElement();//<con:settings/>

			writer.WriteStartElement("con", "config", "http://eviware.com/soapui/config");
			writer.WriteStartElement("dataSourceStep");
			writer.WriteValue(this.DataSourceRequest.StepName);
			writer.WriteEndElement();

			writer.WriteStartElement("targetStep");
			writer.WriteValue(this.TargetStep.StepName);
			writer.WriteEndElement();
			writer.WriteEndElement();//<con:config>

			writer.WriteEndElement();//<con:testStep/>
		}
	}

	class SoapUITestStepGroovyValidateDatabaseFiles : SoapUITestStepGroovy
	{
		public string ValidateRequestName { get; set; }

		public override string StepName
		{
			get
			{
				return string.Format("Step{0}_{1}_GroovyValidateDatabase", this.Order, this.MethodInfo.Name);
			}
		}

		/// <summary>
		/// Name of the project property that holds the SQL Server instance used in the JDBC URL.
		/// </summary>
		public string InstanceNameProp { get; set; }

		
		public override void WriteGroovyScript(XmlWriter writer)
		{
			var sb = new StringBuilder();
			sb.AppendLine("import groovy.json.JsonSlurper ");
			sb.AppendLine("import groovy.sql.Sql ");
			sb.AppendLine("");
			sb.AppendLine("com.eviware.soapui.support.GroovyUtils.registerJdbcDriver(\"com.microsoft.sqlserver.jdbc.SQLServerDriver\")");
			sb.AppendLine("");
			sb.AppendFormat("def response = context.expand( '{0}' ) ", "${" + this.ValidateRequestName + "#Response} ");
			sb.AppendLine();
			sb.AppendLine("log.info(response) ");
			sb.AppendLine("def slurper = new JsonSlurper() ");
			sb.AppendLine("jsonresult = slurper.parseText response ");
			// The '}' is a char appended to the string, e.g. InstanceNameProp "inst" gives
			// "${#Project#inst}".
			sb.AppendFormat("def instance = context.expand( '{0}' )  \n", "${#Project#" + this.InstanceNameProp + '}');
			sb.AppendLine("def sqlusername = context.expand( '${#TestCase#sql_username}' )");
			sb.AppendLine("def sqlpassword = context.expand( '${#TestCase#sql_password}' )");
			sb.AppendLine("def  sql = Sql.newInstance('jdbc:sqlserver://' + instance, sqlusername, sqlpassword, 'com.microsoft.sqlserver.jdbc.SQLServerDriver'); ");
			// sql_database_id is set by a SetDatabaseID step, so that step must run first; when it
			// is '2' the script returns without any checks.
			sb.AppendLine("def sqldbid = context.expand( '${#TestCase#sql_database_id}' )");
			sb.AppendLine("if ('2' == sqldbid) { return; }");
			// Each sys.master_files row for the database needs a JSON entry with the same
			// SqlFileID. That entry's type, name, physical name and PageCount must equal the row's
			// type, name, physical_name and size, and a row with no entry fails the final assert.
			sb.AppendLine("sql.eachRow( 'select * from sys.master_files where database_id = ' + sqldbid ) { ");
			sb.AppendLine("\trow-> ");
			sb.AppendLine("\tdef found = false; ");
			sb.AppendLine("\t ");
			sb.AppendLine("\tfor (int n = 0; n < jsonresult.size(); ++n){");
			sb.AppendLine("\t\t ");
			sb.AppendLine("\t\tif (jsonresult[n].SqlFileID == row.file_id) { ");
			sb.AppendLine("\t\t\t ");
			sb.AppendLine("\t\t\tfound = true; ");
			sb.AppendLine("\t\t\tassert jsonresult[n].SqlFileID == row.file_id ");
			sb.AppendLine("\t\t\tassert jsonresult[n].SqlFileType == row.type ");
			sb.AppendLine("\t\t\tassert jsonresult[n].Name == row.name ");
			sb.AppendLine("\t\t\tassert jsonresult[n].PhysicalName == row.physical_name ");
			sb.AppendLine("\t\t\tassert jsonresult[n].PageCount == row.size ");
			sb.AppendLine("\t\t} ");
			sb.AppendLine("\t} ");
			sb.AppendLine("\tassert found, 'failed to find database files entry for database:' + row.database_id + ' file:' + row.name ");
			sb.AppendLine("} ");


			writer.WriteValue(sb.ToString());
		}
	}

	#endregion
}
