/*
 * Defines the step kinds that make up a generated SoapUI test case, each writing its own testStep
 * element into the writer of its case. They cover a REST call of a service operation, a JDBC data
 * source over SQL Server, and Groovy scripts that set instance_id, check a JSON response or poll
 * until a response is empty. Step names are built from Order and the MethodInfo name, and a Groovy
 * step refers to a request by such a name, so the name it is given must match the StepName of an
 * earlier step. Test case and project properties are referenced through ${...} expansions that
 * SoapUI fills in when the test runs.
 */
using System.Reflection;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;

namespace Melretro.SQLelements.Service.SoapUI
{
    /// <summary>
    /// Calls the operation of MethodInfo at its resource. Query parameters take the test case
    /// property of the same name (instance_id and database_id are set by the steps before); a
    /// negative step expects the call to fail.
    /// </summary>
    class SoapUITestStepRest : SoapUITestStep
    {
        /// <summary>
        /// Write needs this method to carry a WebInvokeAttribute, whose UriTemplate and Method it
        /// reads.
        /// </summary>
        public MethodInfo MethodInfo { get; set; }

        /// <summary>
        /// Switches the assertion from valid to invalid status codes with the same list, so a
        /// negative step passes on any status other than 200.
        /// </summary>
        public bool Negative { get; set; }

        public string RequestBody { get; set; }

        public override string StepName
        {
            // For example, Order 3 with method GetStatus gives Step3_GetStatus; the other step
            // kinds append their own suffix to the same pattern.
            get { return string.Format("Step{0}_{1}", this.Order, this.MethodInfo.Name); }
        }

        internal override void Write(XmlWriter writer)
        {
            WebInvokeAttribute wia = this.MethodInfo.GetCustomAttribute<WebInvokeAttribute>();
            // WebService.BuildWadl derives its resource paths with the same helper, so this
            // resourcePath agrees with the resource path in the WADL.
            string path = SoapUIHelper.RemoveUriTemplateParms(wia.UriTemplate);

            writer.WriteStartElement("con", "testStep", SoapUIHelper.NS);
            writer.WriteAttributeString("type", "restrequest");
            writer.WriteAttributeString("name", this.StepName);
            writer.WriteStartElement("con", "settings", SoapUIHelper.NS);
            writer.WriteEndElement();
            writer.WriteStartElement("con", "config", SoapUIHelper.NS);
            writer.WriteAttributeString("service", "SQLelements");
            writer.WriteAttributeString("resourcePath", path);
            // The method name pairs the HTTP verb with the operation name, for example "GET -
            // GetStatus".
            writer.WriteAttributeString("methodName", string.Format("{0} - {1}", wia.Method, this.MethodInfo.Name));
            writer.WriteAttributeString("xsi", "type", SoapUIHelper.XSINS, "con:RestRequestStep");
            writer.WriteStartElement("con", "restRequest", SoapUIHelper.NS);
            writer.WriteAttributeString("name", this.StepName);
            writer.WriteAttributeString("mediaType", "application/json");
            writer.WriteStartElement("con", "settings", SoapUIHelper.NS);
            writer.WriteEndElement();
            writer.WriteStartElement("con", "endpoint", SoapUIHelper.NS);
            // The endpoint is a project property expansion, so the generated files run against
            // whatever address the project sets.
            writer.WriteValue("${#Project#SQLelementsServiceEndpoint}");
            writer.WriteEndElement();
            writer.WriteStartElement("con", "request", SoapUIHelper.NS);
            // A null body is written as an empty request element.
            writer.WriteValue(this.RequestBody ?? string.Empty);
            writer.WriteEndElement();
            writer.WriteStartElement("con", "assertion", SoapUIHelper.NS);
            writer.WriteAttributeString("type", this.Negative ? "Invalid HTTP Status Codes" : "Valid HTTP Status Codes");
            writer.WriteStartElement("con", "configuration", SoapUIHelper.NS);
            // The only status code listed is 200; whether it is required or forbidden depends on
            // Negative above.
            writer.WriteElementString("codes", "200");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("con", "parameters", SoapUIHelper.NS);
            // Parameter entries are written only for templates that contain a query string. Every
            // parameter of the method is then mapped to the test case property of the same name,
            // so instance_id becomes ${#TestCase#instance_id}. Methods without a query get an
            // empty parameters element.
            if (wia.UriTemplate.Contains("?"))
            {
                foreach (ParameterInfo p in this.MethodInfo.GetParameters())
                {
                    writer.WriteStartElement("con", "entry", SoapUIHelper.NS);
                    writer.WriteAttributeString("key", p.Name);
                    writer.WriteAttributeString("value", "${#TestCase#" + p.Name + "}");
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();//<con:parameters/>
            writer.WriteEndElement();//<con:restRequest>
            writer.WriteEndElement();//<con:config>
            writer.WriteEndElement();//<con:testStep/>
        }
    }

    /// <summary>
    /// Reads Script (one row per database) from the SQL Server instance named by the project
    /// property InstanceNameProp; each row's "name" drives one pass of the loop step.
    /// </summary>
    class SoapUITestStepDataSource : SoapUITestStep
    {
        public MethodInfo MethodInfo { get; set; }

        public string InstanceNameProp { get; set; }

        public string Script { get; set; }

        public override string StepName
        {
            get { return string.Format("Step{0}_{1}_DataSource", this.Order, this.MethodInfo.Name); }
        }

        internal override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("con", "testStep", SoapUIHelper.NS);
            writer.WriteAttributeString("type", "datasource");
            writer.WriteAttributeString("name", this.StepName);
            writer.WriteStartElement("con", "settings", SoapUIHelper.NS);
            writer.WriteEndElement();
            writer.WriteStartElement("con", "config", SoapUIHelper.NS);
            writer.WriteStartElement("con", "dataSource", SoapUIHelper.NS);
            writer.WriteAttributeString("type", "JDBC");
            writer.WriteStartElement("con", "configuration", SoapUIHelper.NS);
            writer.WriteElementString("driver", "com.microsoft.sqlserver.jdbc.SQLServerDriver");
            writer.WriteElementString("connection", "jdbc:sqlserver://${#Project#" + this.InstanceNameProp + "};user=${#TestCase#sql_username};password=${#TestCase#sql_password}");
            // The query is written as given, with no changes.
            writer.WriteElementString("query", this.Script);
            writer.WriteEndElement();//<con:configuration>
            writer.WriteEndElement();//<con:dataSource>
            // Declares the single data source property "name", which receives that column of each
            // row.
            writer.WriteStartElement("con", "property", SoapUIHelper.NS);
            writer.WriteValue("name");
            writer.WriteEndElement();
            writer.WriteEndElement();//<con:config>
            writer.WriteEndElement();//<con:testStep/>
        }
    }

    /// <summary>
    /// Sets the test case property instance_id: from the "ID" of RequestName's response, or, with
    /// no request, from the "SQLServerName" of the instance JSON in the project property
    /// PropertyName.
    /// </summary>
    class SoapUITestStepGroovySetInstanceID : SoapUITestStepGroovy
    {
        public string RequestName { get; set; }

        public string PropertyName { get; set; }

        public override string StepName
        {
            get { return string.Format("Step{0}_{1}_SetInstanceID", this.Order, this.MethodInfo.Name); }
        }

        public override void WriteGroovyScript(XmlWriter writer)
        {
            // A null or empty RequestName selects the project property as the source of the JSON.
            bool fromProperty = string.IsNullOrEmpty(this.RequestName);
            var sb = new StringBuilder();
            sb.AppendLine("import groovy.json.JsonSlurper ");
            // In the request case the quoted expansion carries a trailing space, for example
            // '${Step2_AddSQLInstance#Response} '.
            sb.AppendFormat("def response = context.expand( '{0}' ) ", fromProperty ? "${#Project#" + this.PropertyName + "}" : "${" + this.RequestName + "#Response} ");
            sb.AppendLine();
            sb.AppendLine("def slurper = new JsonSlurper() ");
            sb.AppendLine("jsonresult = slurper.parseText response ");
            // The field read depends on the source: SQLServerName from the property's JSON, ID
            // from the response. The value is stored as text through toString.
            sb.AppendFormat("testRunner.testCase.setPropertyValue( \"instance_id\", jsonresult.{0}.toString() ) ", fromProperty ? "SQLServerName" : "ID");
            sb.AppendLine();
            // WriteValue escapes XML markup characters, so the script text is kept as written.
            writer.WriteValue(sb.ToString());
        }
    }

    /// <summary>
    /// Checks that ValidateRequestName answered with JSON (an empty answer passes) and, with
    /// CompareResultToProperty, that it names the instance of that project property.
    /// </summary>
    class SoapUITestStepGroovyValidateJson : SoapUITestStepGroovy
    {
        public string ValidateRequestName { get; set; }

        public string CompareResultToProperty { get; set; }

        public override string StepName
        {
            get { return string.Format("Step{0}_{1}_ValidateJson", this.Order, this.MethodInfo.Name); }
        }

        public override void WriteGroovyScript(XmlWriter writer)
        {
            var sb = new StringBuilder();
            sb.AppendLine("import groovy.json.JsonSlurper ");
            sb.AppendFormat("def response = context.expand( '{0}' ) ", "${" + this.ValidateRequestName + "#Response} ");
            sb.AppendLine();
            // A response that is empty or all whitespace returns before parsing, so a step whose
            // operation answers with no body passes.
            sb.AppendLine("if (response.trim().isEmpty()) return ");
            sb.AppendLine("def slurper = new JsonSlurper() ");
            // parseText throws on a response that is not JSON, which fails the step.
            sb.AppendLine("jsonresult = slurper.parseText response ");
            // The SQLServerName comparison ignores case and is added only when a property is
            // named. The expected value is parsed from the project property's JSON.
            if (!string.IsNullOrEmpty(this.CompareResultToProperty))
            {
                sb.AppendFormat("def expected = slurper.parseText context.expand( '{0}' ) ", "${#Project#" + this.CompareResultToProperty + "}");
                sb.AppendLine();
                sb.AppendLine("assert jsonresult.SQLServerName.equalsIgnoreCase(expected.SQLServerName) ");
            }
            writer.WriteValue(sb.ToString());
        }
    }

    /// <summary>
    /// Runs ValidateRequestName again, five seconds apart, until it answers an empty list; fails
    /// after five minutes.
    /// </summary>
    class SoapUITestStepGroovyWaitForEmptyResponse : SoapUITestStepGroovy
    {
        public string ValidateRequestName { get; set; }

        public override string StepName
        {
            get { return string.Format("Step{0}_{1}_WaitForEmptyResponse", this.Order, this.MethodInfo.Name); }
        }

        public override void WriteGroovyScript(XmlWriter writer)
        {
            var sb = new StringBuilder();
            sb.AppendLine("import groovy.json.JsonSlurper ");
            sb.AppendLine("def slurper = new JsonSlurper() ");
            // There are 60 passes with a 5000 ms sleep each, which gives the 300 seconds of the
            // summary. The check comes before the sleep, so a response that is already empty
            // returns at once.
            sb.AppendLine("for (int n = 0; n < 60; ++n) { ");
            // The parsed response must be a list or a map for isEmpty, and an empty one ends the
            // script successfully.
            sb.AppendFormat("\tif (slurper.parseText(context.expand( '{0}' )).isEmpty()) return ", "${" + this.ValidateRequestName + "#Response} ");
            sb.AppendLine();
            sb.AppendLine("\tsleep(5000) ");
            // Reruns the named request step, so the next pass reads a fresh response.
            sb.AppendFormat("\ttestRunner.runTestStepByName( '{0}' ) ", this.ValidateRequestName);
            sb.AppendLine();
            sb.AppendLine("} ");
            // Reached only after all 60 checks saw a response that was not empty.
            sb.AppendLine("assert false, 'jobs are still running' ");
            writer.WriteValue(sb.ToString());
        }
    }
}
