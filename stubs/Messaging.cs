// Stand-in for the Configuration Manager messaging SDK and the site's management point (neither can
// be had here). A content location request is answered from the sample site named by its host name:
// one location record for each SMS_DistributionPoint instance that holds the package at the
// requested version for the requested site code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Microsoft.ConfigurationManagement.Messaging.Framework;
using Microsoft.ConfigurationManagement.Messaging.Sender;
using Stubs;

namespace Microsoft.ConfigurationManagement.Messaging.Framework
{
    public class MessageSettings
    {
        /// <summary>
        /// The management point that the message is sent to.
        /// </summary>
        public string HostName { get; set; }
    }

    public class MessageBody
    {
        public string Payload { get; set; }
    }
}

namespace Microsoft.ConfigurationManagement.Messaging.Sender
{
    public interface IMessageSender
    {
    }
}

namespace Microsoft.ConfigurationManagement.Messaging.Sender.Http
{
    public class HttpSender : IMessageSender
    {
    }
}

namespace Microsoft.ConfigurationManagement.Messaging.Messages
{
    public class ContentLocationIPAddresses
    {
        internal List<string> Addresses = new List<string>();

        public void DiscoverIPAddresses()
        {
            Addresses = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).ToList();
        }
    }

    public class ContentLocationADSite
    {
        /// <summary>
        /// This machine is in no Active Directory site, so there is none to find.
        /// </summary>
        public void DiscoverADSite()
        {
        }
    }

    public class ContentLocationInfo
    {
        public ContentLocationIPAddresses IPAddresses { get; } = new ContentLocationIPAddresses();
        public ContentLocationADSite ADSite { get; } = new ContentLocationADSite();
    }

    public class ContentLocationPackage
    {
        public string PackageId { get; set; }
        public int Version { get; set; }
    }

    public class ContentLocationRequest
    {
        public ContentLocationInfo ContentLocationInfo { get; } = new ContentLocationInfo();
        public ContentLocationPackage Package { get; } = new ContentLocationPackage();
    }

    public class ConfigMgrContentLocationReply
    {
        public MessageBody Body { get; } = new MessageBody();
    }

    public class ConfigMgrContentLocationRequest
    {
        public string SiteCode { get; set; }
        public MessageSettings Settings { get; } = new MessageSettings();
        public ContentLocationRequest LocationRequest { get; } = new ContentLocationRequest();

        public void Discover()
        {
            LocationRequest.ContentLocationInfo.IPAddresses.DiscoverIPAddresses();
            LocationRequest.ContentLocationInfo.ADSite.DiscoverADSite();
        }

        public void Validate(IMessageSender sender)
        {
            if (string.IsNullOrEmpty(SiteCode) || string.IsNullOrEmpty(Settings.HostName) || string.IsNullOrEmpty(LocationRequest.Package.PackageId))
            {
                throw new InvalidOperationException("A content location request needs a site code, a host name and a package ID.");
            }
        }

        public ConfigMgrContentLocationReply SendMessage(IMessageSender sender)
        {
            XElement site = DataFiles.Load(Settings.HostName);
            if (site == null)
            {
                throw new InvalidOperationException("No management point at " + Settings.HostName);
            }
            XElement records = new XElement("LocationRecords");
            foreach (XElement point in DataFiles.Elements(site, "SMS_DistributionPoint"))
            {
                if (DataFiles.Is(point, "PackageID", LocationRequest.Package.PackageId) && DataFiles.Is(point, "SourceVersion", LocationRequest.Package.Version.ToString())
                    && DataFiles.Is(point, "SiteCode", SiteCode))
                {
                    records.Add(new XElement("LocationRecord", new XElement("ServerRemoteName", (string)DataFiles.Attribute(point, "ServerRemoteName"))));
                }
            }
            ConfigMgrContentLocationReply reply = new ConfigMgrContentLocationReply();
            reply.Body.Payload = new XElement("ContentLocationReply", new XElement("Sites", new XElement("Site", records))).ToString(SaveOptions.DisableFormatting);
            return reply;
        }
    }
}
