// Stand-in for the Configuration Manager SDK's management provider (the site itself cannot be had
// here). Objects are the site's sample data: each instance is an element of data/<server>.xml whose
// name is its class, whose attributes are its properties and whose repeated child elements are its
// arrays. Only the members that cSCCM calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Stubs;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    /// <summary>
    /// An error from the site: no such server, object or property.
    /// </summary>
    public class SmsException : Exception
    {
        public SmsException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Named values handed to a connection. The stand-in keeps none.
    /// </summary>
    public class SmsNamedValuesDictionary
    {
    }

    /// <summary>
    /// One object of the site, or the rows of a query.
    /// </summary>
    public interface IResultObject : IEnumerable<IResultObject>
    {
        ResultProperty this[string name] { get; }
        void Get();
        void Put();
        void Delete();
        List<IResultObject> GetArrayItems(string name);
        void SetArrayItems(string name, List<IResultObject> items);
        IResultObject GetSingleItem(string name);
        IResultObject ExecuteMethod(string methodName, Dictionary<string, object> methodParameters);
    }

    /// <summary>
    /// One property of an object. Reading a property that the object lacks throws SmsException.
    /// </summary>
    public class ResultProperty
    {
        private readonly XElement data;
        private readonly string name;

        internal ResultProperty(XElement data, string name)
        {
            this.data = data;
            this.name = name;
        }

        private string Text
        {
            get
            {
                XAttribute attribute = DataFiles.Attribute(data, name);
                if (attribute == null)
                {
                    throw new SmsException(data.Name.LocalName + " has no property " + name);
                }
                return attribute.Value;
            }
        }

        public string StringValue
        {
            get { return Text; }
            set { DataFiles.SetAttribute(data, name, value); }
        }

        public int IntegerValue
        {
            get { return int.Parse(Text, CultureInfo.InvariantCulture); }
            set { DataFiles.SetAttribute(data, name, value.ToString(CultureInfo.InvariantCulture)); }
        }

        public bool BooleanValue
        {
            get { return Text.Trim() == "1" || Text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase); }
            set { DataFiles.SetAttribute(data, name, value ? "1" : "0"); }
        }

        public string[] StringArrayValue
        {
            get
            {
                string[] items = DataFiles.Elements(data, name).Select(e => e.Value).ToArray();
                if (items.Length == 0)
                {
                    throw new SmsException(data.Name.LocalName + " has no property " + name);
                }
                return items;
            }
            set
            {
                DataFiles.Elements(data, name).Remove();
                data.Add(value.Select(item => new XElement(name, item)));
            }
        }
    }

    /// <summary>
    /// An object holds a copy of its properties; Put writes it back to the stored instance it came
    /// from, or stores it when it is new.
    /// </summary>
    internal class ResultObject : IResultObject
    {
        private readonly XElement site;
        private readonly List<IResultObject> rows;
        internal XElement Data;
        private XElement stored;

        internal ResultObject(XElement site, XElement data, XElement stored)
        {
            this.site = site;
            Data = data;
            this.stored = stored;
        }

        internal ResultObject(XElement site, List<IResultObject> rows)
        {
            this.site = site;
            this.rows = rows;
        }

        public ResultProperty this[string name]
        {
            get { return new ResultProperty(Data, name); }
        }

        public IEnumerator<IResultObject> GetEnumerator()
        {
            return (rows ?? new List<IResultObject>()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private XElement Stored
        {
            get
            {
                if (stored == null || stored.Parent == null)
                {
                    throw new SmsException(Data.Name.LocalName + " is not stored");
                }
                return stored;
            }
        }

        public void Get()
        {
            Data = new XElement(Stored);
        }

        public void Put()
        {
            XElement copy = new XElement(Data);
            if (stored == null || stored.Parent == null)
            {
                site.Add(copy);
            }
            else
            {
                stored.ReplaceWith(copy);
            }
            stored = copy;
        }

        public void Delete()
        {
            Stored.Remove();
        }

        public List<IResultObject> GetArrayItems(string name)
        {
            return DataFiles.Elements(Data, name).Select(e => (IResultObject)new ResultObject(site, new XElement(e), null)).ToList();
        }

        public void SetArrayItems(string name, List<IResultObject> items)
        {
            DataFiles.Elements(Data, name).Remove();
            foreach (ResultObject item in items)
            {
                Data.Add(new XElement(name, item.Data.Attributes(), item.Data.Elements()));
            }
        }

        public IResultObject GetSingleItem(string name)
        {
            XElement item = DataFiles.Elements(Data, name).FirstOrDefault();
            if (item == null)
            {
                throw new SmsException(Data.Name.LocalName + " has no item " + name);
            }
            return new ResultObject(site, new XElement(item), null);
        }

        /// <summary>
        /// The site's instance methods: SMS_Collection.AddMembershipRule adds the rule's resource
        /// to the collection's members.
        /// </summary>
        public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> methodParameters)
        {
            if (!(Data.Name.LocalName.Equals("SMS_Collection", StringComparison.OrdinalIgnoreCase) && methodName.Equals("AddMembershipRule", StringComparison.OrdinalIgnoreCase)))
            {
                throw new SmsException(Data.Name.LocalName + " has no method " + methodName);
            }
            string resourceID = ((IResultObject)methodParameters["collectionRule"])["ResourceID"].StringValue;
            XElement system = DataFiles.Find(site, "SMS_R_System", "ResourceID", resourceID);
            if (system == null)
            {
                throw new SmsException("No resource " + resourceID);
            }
            site.Add(new XElement("SMS_FullCollectionMembership", new XAttribute("CollectionID", this["CollectionID"].StringValue),
                new XAttribute("ResourceID", resourceID), new XAttribute("Name", new ResultProperty(system, "Name").StringValue)));
            return new ResultObject(site, new XElement("__PARAMETERS"), null);
        }
    }
}
