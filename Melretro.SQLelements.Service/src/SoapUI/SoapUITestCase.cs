/*
 * Collects the steps of one SoapUI test case and writes them, with the case's name and id, as an
 * indented XML document of its own. AddStep appends steps in call order, and Write emits them in
 * that same order between the empty settings and properties elements, so steps must be added in
 * the order they are to run. Each step writes its own testStep element into the shared XmlWriter.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Melretro.SQLelements.Service.SoapUI
{
    /// <summary>
    /// One test case of the composite project: its steps in the order they were added, written to
    /// "{Name}.xml" in the test suite folder.
    /// </summary>
    class SoapUITestCase
    {
        /// <summary>
        /// Nothing removes or reorders entries, so Write replays the steps exactly as they were
        /// added.
        /// </summary>
        private readonly List<SoapUITestStep> _steps = new List<SoapUITestStep>();

        public string Name { get; set; }

        /// <summary>
        /// The Rally ID of the case, when the input spreadsheet lists it.
        /// </summary>
        public string TestCaseID { get; set; }

        public string TestCaseFilename
        {
            // Name is used unchanged, so a case named Login is written as Login.xml; a null Name
            // gives just ".xml".
            get { return Name + ".xml"; }
        }

        public void AddStep(SoapUITestStep step)
        {
            _steps.Add(step);
        }

        internal void Write(string path)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // File.CreateText replaces an existing file of the same name, and the writer is
            // disposed before the stream, which flushes the document.
            using (StreamWriter sw = File.CreateText(Path.Combine(path, TestCaseFilename)))
            using (XmlWriter writer = XmlWriter.Create(sw, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(SoapUIHelper.NS_PREFIX, "testCase", SoapUIHelper.NS);
                writer.WriteAttributeString("xmlns", "xsi", "", SoapUIHelper.XSINS);
                writer.WriteAttributeString("failOnError", "true");
                writer.WriteAttributeString("keepSession", "false");
                writer.WriteAttributeString("name", Name);
                writer.WriteStartElement(SoapUIHelper.NS_PREFIX, "description", SoapUIHelper.NS);
                // A case without an id still gets an empty description element.
                writer.WriteValue(TestCaseID ?? string.Empty);
                writer.WriteEndElement();
                writer.WriteStartElement(SoapUIHelper.NS_PREFIX, "settings", SoapUIHelper.NS);
                writer.WriteEndElement();
                foreach (SoapUITestStep step in _steps)
                {
                    step.Write(writer);
                }
                writer.WriteStartElement(SoapUIHelper.NS_PREFIX, "properties", SoapUIHelper.NS);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }
    }
}
