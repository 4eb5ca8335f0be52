// Stand-in for the Configuration Manager SDK's WQL connection (the site itself cannot be had here).
// A connection opens the sample site data/<server>.xml, evaluates the WQL that cSCCM sends against it
// and carries out the site's class methods. Any account is accepted: sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Stubs;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager
    {
        private XElement site;

        public WqlConnectionManager(SmsNamedValuesDictionary namedValues)
        {
        }

        public QueryProcessor QueryProcessor { get; private set; }

        public void Connect(string configMgrServerPath, string userName, string userPassword)
        {
            Connect(configMgrServerPath);
        }

        public void Connect(string configMgrServerPath)
        {
            site = DataFiles.Load(configMgrServerPath);
            if (site == null)
            {
                throw new SmsException("No site server " + configMgrServerPath);
            }
            QueryProcessor = new QueryProcessor(site);
        }

        /// <summary>
        /// The first stored instance at a path such as SMS_Collection.CollectionID='A0100010', the
        /// value bare or quoted.
        /// </summary>
        public IResultObject GetInstance(string objectPath)
        {
            Match path = Regex.Match(objectPath, @"^\s*(?<class>\w+)\.(?<property>\w+)\s*=\s*(?<value>.*?)\s*$");
            XElement instance = path.Success ? DataFiles.Find(site, path.Groups["class"].Value, path.Groups["property"].Value, QueryProcessor.Unquote(path.Groups["value"].Value)) : null;
            if (instance == null)
            {
                throw new SmsException("No instance " + objectPath);
            }
            return new ResultObject(site, new XElement(instance), instance);
        }

        public IResultObject CreateInstance(string className)
        {
            return new ResultObject(site, new XElement(className), null);
        }

        public IResultObject CreateEmbeddedObjectInstance(string className)
        {
            return CreateInstance(className);
        }

        /// <summary>
        /// The site's class methods: GetSequence, ResolvePendingRegistrationRecord and
        /// ImportMachineEntry.
        /// </summary>
        public IResultObject ExecuteMethod(string methodClass, string methodName, Dictionary<string, object> methodParameters)
        {
            XElement result = new XElement("__PARAMETERS");
            switch ((methodClass + "." + methodName).ToLowerInvariant())
            {
                case "sms_tasksequencepackage.getsequence":
                    string packageID = ((IResultObject)methodParameters["TaskSequencePackage"])["PackageID"].StringValue;
                    XElement package = DataFiles.Find(site, "SMS_TaskSequencePackage", "PackageID", packageID);
                    if (package == null)
                    {
                        throw new SmsException("No task sequence package " + packageID);
                    }
                    result.Add(new XElement("TaskSequence", new XAttribute("Sequence", new ResultProperty(package, "Sequence").StringValue)));
                    break;
                case "sms_pendingregistrationrecord.resolvependingregistrationrecord":
                    XElement record = DataFiles.Find(site, "SMS_PendingRegistrationRecord", "SMSID", Convert.ToString(methodParameters["SMSID"]));
                    if (record == null)
                    {
                        throw new SmsException("No pending registration record " + methodParameters["SMSID"]);
                    }
                    record.Remove();
                    break;
                case "sms_site.importmachineentry":
                    string name = Convert.ToString(methodParameters["NetbiosName"]);
                    XElement existing = DataFiles.Find(site, "SMS_R_System", "Name", name);
                    if (existing != null && (bool)methodParameters["OverwriteExistingRecord"])
                    {
                        existing.Remove();
                    }
                    int resourceID = site.Elements().Select(e => DataFiles.Attribute(e, "ResourceID")).Where(a => a != null).Select(a => int.Parse(a.Value)).DefaultIfEmpty(16777216).Max() + 1;
                    site.Add(new XElement("SMS_R_System", new XAttribute("ResourceID", resourceID), new XAttribute("Name", name),
                        new XAttribute("SMBIOSGUID", methodParameters["SMBIOSGUID"] ?? ""), new XAttribute("MACAddress", methodParameters["MACAddress"] ?? "")));
                    result.Add(new XAttribute("ResourceID", resourceID));
                    break;
                default:
                    throw new SmsException(methodClass + " has no method " + methodName);
            }
            return new ResultObject(site, result, null);
        }
    }

    /// <summary>
    /// Evaluates SELECT columns FROM class [WHERE prop = literal AND prop IN (literal, ...)].
    /// Names and string values compare ignoring case; a result carries the selected columns only.
    /// </summary>
    public class QueryProcessor
    {
        private const string Literal = @"'(?:[^'\\]|\\.)*'|""(?:[^""\\]|\\.)*""|[^\s,()'""]+";
        private static readonly Regex Statement = new Regex(@"^\s*select\s+(?<columns>.+?)\s+from\s+(?<class>\w+)(?:\s+where\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"\G\s*(?<property>[\w.]+)\s*(?:=\s*(?<value>" + Literal + @")|in\s*\(\s*(?<value>" + Literal + @")\s*(?:,\s*(?<value>" + Literal + @")\s*)*\))\s*(?:and\b|$)", RegexOptions.IgnoreCase);
        private readonly XElement site;

        internal QueryProcessor(XElement site)
        {
            this.site = site;
        }

        internal static string Unquote(string literal)
        {
            if (literal.Length >= 2 && (literal[0] == '\'' || literal[0] == '"'))
            {
                return Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
            }
            return literal;
        }

        private static string PropertyName(string name)
        {
            return name.Trim().Substring(name.Trim().LastIndexOf('.') + 1);
        }

        public IResultObject ExecuteQuery(string query)
        {
            Match statement = Statement.Match(query);
            if (!statement.Success)
            {
                throw new SmsException("Invalid query " + query);
            }
            List<Tuple<string, string[]>> conditions = new List<Tuple<string, string[]>>();
            string where = statement.Groups["where"].Value;
            for (int position = 0; position < where.Length; )
            {
                Match condition = Condition.Match(where, position);
                if (!condition.Success)
                {
                    throw new SmsException("Invalid query " + query);
                }
                conditions.Add(Tuple.Create(PropertyName(condition.Groups["property"].Value), condition.Groups["value"].Captures.Select(c => Unquote(c.Value)).ToArray()));
                position = condition.Index + condition.Length;
            }
            string columns = statement.Groups["columns"].Value.Trim();
            string[] selected = columns == "*" ? null : columns.Split(',').Select(PropertyName).ToArray();
            Func<XName, bool> isSelected = name => selected == null || selected.Contains(name.LocalName, StringComparer.OrdinalIgnoreCase);

            List<IResultObject> rows = new List<IResultObject>();
            foreach (XElement instance in site.Elements())
            {
                if (instance.Name.LocalName.Equals(statement.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)
                    && conditions.All(c => c.Item2.Any(value => DataFiles.Is(instance, c.Item1, value))))
                {
                    XElement row = new XElement(instance.Name, instance.Attributes().Where(a => isSelected(a.Name)), instance.Elements().Where(e => isSelected(e.Name)));
                    rows.Add(new ResultObject(site, row, instance));
                }
            }
            return new ResultObject(site, rows);
        }
    }
}
