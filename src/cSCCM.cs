using Microsoft.ConfigurationManagement.Messaging.Framework;
using Microsoft.ConfigurationManagement.Messaging.Messages;
using Microsoft.ConfigurationManagement.Messaging.Sender;
using Microsoft.ConfigurationManagement.Messaging.Sender.Http;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.DirectoryServices.AccountManagement;


namespace TSVar2MVVar
{
    class cSCCM
    {
        #region [ Console spinner ]

        public class ConsoleSpinner
        {
            int counter;
            public ConsoleSpinner()
            {
                counter = 0;
            }
            public void Turn()
            {
                counter++;
                // counter % 7 only yields 0 to 6, so the frames cycle through seven steps.
                switch (counter % 7)
                {
                    case 0:
                        // Each frame is exactly 25 characters, and the cursor moves back 25, so
                        // the next frame overwrites this one in place.
                        Console.Write("        . Processing .   "); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 1:
                        Console.Write("       .. Processing ..  "); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 2:
                        Console.Write("      ... Processing ... "); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 3:
                        Console.Write("     .... Processing ...."); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 4:
                        Console.Write("        . Processing .   "); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 5:
                        Console.Write("       .. Processing ..  "); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 6:
                        Console.Write("      ... Processing ... "); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;
                    case 7:
                        Console.Write("     .... Processing ...."); Console.SetCursorPosition(Console.CursorLeft - 25, Console.CursorTop);
                        break;

                }
            }
            /// <summary>
            /// Writes nothing and leaves the cursor where it is, so the final spinner frame stays
            /// on screen.
            /// </summary>
            public void StopTurn()
            {
                Console.Write("");
                Console.SetCursorPosition(Console.CursorLeft, Console.CursorTop);
            }
        }

        #endregion

        /// <summary>
        /// Backslashes are doubled first, so the escapes added for quotes are not doubled again.
        /// For example, O'Brien becomes O\'Brien. A null input comes back as null.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns null when the provider or the account rejects the connection, so callers must
        /// check for null before use.
        /// </summary>
        public WqlConnectionManager Connect(string serverName, string domainname, string userName, string userPassword)
        {
            try
            {
                WqlConnectionManager connection = new WqlConnectionManager(new SmsNamedValuesDictionary());
                connection.Connect(serverName, userName + "@" + domainname, userPassword);
                return connection;
            }
            catch (SmsException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Connects with the credentials of the current process.
        /// </summary>
        public WqlConnectionManager ConnectHL(string serverName)
        {
            try
            {
                WqlConnectionManager connection = new WqlConnectionManager(new SmsNamedValuesDictionary());
                connection.Connect(serverName);
                return connection;
            }
            catch (SmsException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void mListApplications(WqlConnectionManager oConnection)
        {
            IResultObject applications = oConnection.QueryProcessor.ExecuteQuery("Select LocalizedDisplayName,LocalizedCategoryInstanceNames,CI_ID From SMS_Application Where IsEnabled=1 and IsLatest=1");
            foreach (IResultObject application in applications)
            {
                try //Actual all apps have categories, but just to be on the safe side!
                {
                    foreach (string category in application["LocalizedCategoryInstanceNames"].StringArrayValue)
                    {
                        try
                        {
                            // Only applications in the sccmtsi category, compared
                            // case-insensitively, go on to the XML check.
                            if (category.ToLower().Equals("sccmtsi", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    int CI_ID = application["CI_ID"].IntegerValue;
                                    // SDMPackageXML is not in the query's column list, so the full
                                    // instance is loaded by CI_ID.
                                    string packageXML = oConnection.GetInstance("SMS_Application.CI_ID=" + CI_ID)["SDMPackageXML"].StringValue;
                                    // The test is > 0, so a match at the very first character does
                                    // not count.
                                    if (packageXML.ToLower().IndexOf("autoinstall") > 0)
                                    {
                                        try
                                        {
                                            Console.WriteLine(application["LocalizedDisplayName"].StringValue.ToString());
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }


        public void mListCollections(WqlConnectionManager oConnection)
        {
            try
            {
                IResultObject collections = oConnection.QueryProcessor.ExecuteQuery("Select Name,CollectionID, LimitToCollectionName From SMS_Collection Where IsBuiltIn=0 and CollectionType=2 and IsReferenceCollection=0");
                foreach (IResultObject collection in collections)
                {
                    try
                    {
                        // Lists only collections limited to the sccmtsi collection.
                        if (collection["LimitToCollectionName"].StringValue.ToLower().Equals("sccmtsi", StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine(collection["Name"].StringValue.ToString());
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        public void mListTaskSequences(WqlConnectionManager oConnection)
        {

            try
            {
                // Only deployments of feature type 7 to the sccmtsi collection are read.
                IResultObject deployments = oConnection.QueryProcessor.ExecuteQuery("Select SoftwareName,DeploymentID, CollectionName From SMS_DeploymentSummary Where CollectionName=\"sccmtsi\" and FeatureType=7");
                foreach (IResultObject deployment in deployments)
                {
                    try
                    {
                        Console.WriteLine(deployment["SoftwareName"].StringValue.ToString());
                        IResultObject packagerecord =  oConnection.GetInstance("SMS_TaskSequencePackage.Name=" + deployment["SoftwareName"].StringValue.ToString());
                        string packageXML = packagerecord["Sequence"].StringValue;
                        if (packageXML.ToLower().IndexOf("autoinstall") > 0)
                        {
                            try
                            {
                                Console.WriteLine(deployment["LocalizedDisplayName"].StringValue.ToString());
                            }
                            catch { }
                        }
                    }

                    catch { }
                }
            }
            catch { }
        }

        public void ListDistributionPointsForSite(WqlConnectionManager connection, string siteCode)
        {
            try
            {
                // The site code is escaped because it goes inside single quotes.
                string dpQuery = "SELECT * FROM SMS_SystemResourceList WHERE RoleName='SMS Distribution Point' AND SiteCode='" + EscapeWql(siteCode) + "'";
                IResultObject dps = connection.QueryProcessor.ExecuteQuery(dpQuery);
                Console.WriteLine("List of distribution points for site: " + siteCode);
                Console.WriteLine("--------------------------------------------");
                foreach (IResultObject dp in dps)
                {
                    Console.WriteLine(dp["ServerName"].StringValue + " ---- " + dp["ServerRemoteName"].StringValue );
                }
            }
            catch (SmsException s)
            {
                Console.WriteLine("Failed to list distribution points. Error: " + s.Message);
                throw;
            }
        }

        public void mListTSOperatingSystems(WqlConnectionManager oConnection)
        {

            try
            {
                IResultObject packages = oConnection.QueryProcessor.ExecuteQuery("Select PackageID From SMS_TaskSequencePackage Where Name = \"MIDARA Build Sequence for X64 Machines Version 10.1\"");
                foreach (IResultObject package in packages)
                {
                    try
                    {
                        // Only object types 257 and 259 are requested. The branches below label
                        // them Image and Upgrade Package.
                        IResultObject references = oConnection.QueryProcessor.ExecuteQuery("Select ObjectName,ObjectType From SMS_TaskSequencePackageReference Where ObjectType IN (257,259) and SMS_TaskSequencePackageReference.PackageID = \"" + EscapeWql(package["PackageID"].StringValue.Trim()) + "\"");
                        foreach (IResultObject reference in references)
                        {
                            try
                            {
                                if (reference["ObjectType"].StringValue.Trim().Equals("257"))
                                { Console.WriteLine(reference["ObjectName"].StringValue.Trim() + " Image"); }
                                else if (reference["ObjectType"].StringValue.Trim().Equals("259"))
                                {
                                    Console.WriteLine(reference["ObjectName"].StringValue.Trim() + " Upgrade Package");
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }


        public void mListTSDepItems(WqlConnectionManager oConnection, string sccmservername, string sccmSiteCode, string sccmTSPackageID)
        {
            ConsoleSpinner progSpin = new ConsoleSpinner();
            using (StringWriter writer = new StringWriter())
            {
                List<string> dpList = new List<string>();
                List<string> OutList_Found = new List<string>();
                List<string> OutList_NotFound = new List<string>();


                progSpin.Turn();
                List<Tuple<string, string, int, bool>> ListOfAppsNotFound = new List<Tuple<string, string, int, bool>>();
                List<Tuple<string, string, int>> ListOfApps = new List<Tuple<string, string, int>>();
                List<Tuple<string, string, int, bool>> ListOfAppsInTS = new List<Tuple<string, string, int, bool>>();

                #region[ Get the full list of apps and versions ]
                // Every package type is loaded once up front, so the reference lookups below can
                // resolve names and versions without a query per item.
                IResultObject Apps = oConnection.QueryProcessor.ExecuteQuery("Select * From SMS_PackageBaseclass");
                foreach (IResultObject App in Apps)
                {
                    progSpin.Turn();
                    #region[ Variables ]
                    string PackageID = "";
                    string Name = "";
                    int SourceVersion = 0;
                    #endregion

                    #region[ Get Variables]
                    try { PackageID = App["PackageID"].StringValue; } catch { }
                    try { Name = App["Name"].StringValue; } catch { }
                    try { SourceVersion = App["SourceVersion"].IntegerValue; } catch { }
                    #endregion

                    // Rows without an ID or name, or without a positive version, are skipped. A
                    // failed read leaves the default value in place, so such a row is skipped too.
                    if (!(PackageID == "" || Name == "" || SourceVersion <= 0))
                    {
                        ListOfApps.Add(new Tuple<string, string, int>(PackageID, Name, SourceVersion));
                    }
                }
                // Removes rows that repeat the same ID, name and version.
                ListOfApps = ListOfApps.Distinct().ToList();
                #endregion

                #region[ Get the list of referenced packages for the tasksequence and max versions ]
                // Package-type references of the task sequence. The ID is trimmed and escaped
                // before it goes into the quoted WQL string.
                IResultObject AppsInTS = oConnection.QueryProcessor.ExecuteQuery("Select * From SMS_TaskSequenceReferenceDps Where SMS_TaskSequenceReferenceDps.TaskSequenceID = \"" + EscapeWql(sccmTSPackageID.Trim()) + "\"");
                foreach (IResultObject App in AppsInTS)
                {
                    progSpin.Turn();
                    #region[ Variables ]
                    string PackageID = "";
                    int SourceVersion = 0;
                    #endregion

                    #region[ Get Variables]
                    try { PackageID = App["PackageID"].StringValue; } catch { }
                    try { SourceVersion = App["SourceVersion"].IntegerValue; } catch { }
                    #endregion

                    if (!(PackageID == "" || SourceVersion <= 0))
                    {
                        // The seed has version 0, so any real entry with a positive version
                        // replaces it. After the loop this holds the highest SourceVersion for the
                        // package ID, matched case-insensitively and ignoring spaces. For example,
                        // versions 3 and 5 of the same ID give 5.
                        Tuple<string, string, int> MAppInfo = new Tuple<string, string, int>("", "", 0);
                        foreach (Tuple<string, string, int> eachApp in ListOfApps)
                        {
                            if (eachApp.Item1.ToLower().Trim().Equals(PackageID.ToLower().Trim()))
                            {
                                if (eachApp.Item3 > MAppInfo.Item3)
                                {
                                    MAppInfo = eachApp;
                                }
                            }
                        }

                        // The seed survives when the ID is missing from ListOfApps or has no
                        // usable name, and then the reference is dropped.
                        if (!(MAppInfo.Item1.Trim() == "" || MAppInfo.Item2.Trim() == "" || MAppInfo.Item3 <= 0))
                        {
                            // IDs are upper-cased so entries from both queries compare equal. The
                            // last field is false to mark a package, driver, OS or WinPE item.
                            ListOfAppsInTS.Add(new Tuple<string, string, int, bool>(MAppInfo.Item1.Trim().ToUpper(), MAppInfo.Item2.Trim(), MAppInfo.Item3, false));
                        }
                    }
                }
                // Distinct on tuples compares by value, so references that resolve to the same ID,
                // name and version collapse into one. A package and an application with the same
                // values stay separate, because the flag differs.
                ListOfAppsInTS = ListOfAppsInTS.Distinct().ToList();
                #endregion

                #region[ We also need to get the applications in the tasksequence ]
                // Application references are listed by a separate class, so they need their own
                // query.
                IResultObject AppsReqFromTask = oConnection.QueryProcessor.ExecuteQuery("Select * From SMS_TaskSequenceAppReferenceDps Where SMS_TaskSequenceAppReferenceDps.TaskSequenceID = \"" + EscapeWql(sccmTSPackageID.Trim()) + "\"");
                foreach (IResultObject App in AppsReqFromTask)
                {
                    #region[ Variables ]
                    string PackageID = "";
                    string Name = "";
                    int SourceVersion = 0;
                    #endregion

                    #region[ Get Variables]
                    try { PackageID = App["PackageID"].StringValue; } catch { }
                    try { Name = App["Name"].StringValue; } catch { }
                    try { SourceVersion = App["SourceVersion"].IntegerValue; } catch { }
                    #endregion

                    if (!(PackageID == "" || SourceVersion <= 0))
                    {
                        Tuple<string, string, int> MAppInfo = new Tuple<string, string, int>("", "", 0);
                        foreach (Tuple<string, string, int> eachApp in ListOfApps)
                        {
                            if (eachApp.Item1.ToLower().Trim().Equals(PackageID.ToLower().Trim()))
                            {
                                if (eachApp.Item3 > MAppInfo.Item3)
                                {
                                    MAppInfo = eachApp;
                                }
                            }
                        }
                        if (!(MAppInfo.Item1.Trim() == "" || MAppInfo.Item2.Trim() == "" || MAppInfo.Item3 <= 0))
                        {
                            // The last field is true to mark an application. The output sections
                            // use it to choose the label.
                            ListOfAppsInTS.Add(new Tuple<string, string, int, bool>(MAppInfo.Item1.Trim().ToUpper(), MAppInfo.Item2.Trim(), MAppInfo.Item3, true));
                        }
                    }
                }
                // A second pass is needed because the application entries were added after the
                // first Distinct.
                ListOfAppsInTS = ListOfAppsInTS.Distinct().ToList();
                #endregion

                #region[ Check if each package has been assigned to at least one DP ]
                foreach (Tuple<string, string, int, bool> App in ListOfAppsInTS)
                {
                    string PackageID = App.Item1.Trim();
                    int SourceVersion = App.Item3;
                    HttpSender sender = new HttpSender();
                    ConfigMgrContentLocationRequest request = new ConfigMgrContentLocationRequest();
                    // Discover fills in the client's location details in one step. If it throws,
                    // the IP addresses and the AD site are discovered one at a time so the request
                    // still carries them.
                    try { request.Discover(); }
                    catch
                    {
                        request.LocationRequest.ContentLocationInfo.IPAddresses.DiscoverIPAddresses();
                        request.LocationRequest.ContentLocationInfo.ADSite.DiscoverADSite();
                    }
                    // The site code and host name from the arguments are used over any values that
                    // discovery produced.
                    request.SiteCode = sccmSiteCode;
                    request.Settings.HostName = sccmservername;
                    request.LocationRequest.Package.PackageId = PackageID;
                    request.LocationRequest.Package.Version = SourceVersion;
                    // Validate runs after every field is set, because it checks the request as it
                    // will be sent.
                    request.Validate(sender);
                    ConfigMgrContentLocationReply reply = (ConfigMgrContentLocationReply)request.SendMessage(sender);
                    string body = reply.Body.Payload.ToString();
                    // The payload can carry trailing characters after the closing tag, and LoadXml
                    // rejects anything past the root element, so characters are stripped from the
                    // end until the last one is '>'. A body that is empty or has no '>' ends in an
                    // exception here.
                    while (body[body.Length - 1] != '>')
                    {
                        body = body.TrimEnd(body[body.Length - 1]);
                    }
                    XmlDocument soapResult = new XmlDocument();
                    soapResult.XmlResolver = null;
                    soapResult.LoadXml(body);
                    int LocationRecordsCount = 0;
                    string CLRReply = @"ContentLocationReply/Sites/Site";
                    // This path is relative to the document node, so it only matches when
                    // ContentLocationReply is the root element.
                    XmlNodeList Nodes = soapResult.SelectNodes(CLRReply);
                    foreach (XmlNode eachNode in Nodes)
                    {
                        foreach (XmlNode eachChildNode in eachNode.ChildNodes)
                        {
                            if (eachChildNode.Name.ToLower().Trim().Equals("locationrecords"))
                            {
                                foreach (XmlNode eachInnerChildNode in eachChildNode.ChildNodes)
                                {
                                    foreach (XmlNode eachInnerInnerChildNode in eachInnerChildNode.ChildNodes)
                                    {
                                        if (eachInnerInnerChildNode.Name.ToLower().Trim().Equals("serverremotename"))
                                        {
                                            // Every ServerRemoteName node counts as a location,
                                            // even a blank one. A package with only blank names is
                                            // still treated as found, but adds nothing to the
                                            // distribution point list.
                                            LocationRecordsCount++;
                                            if (eachInnerInnerChildNode.InnerText.Trim() != "")
                                            { dpList.Add(eachInnerInnerChildNode.InnerText.Trim()); }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No location record for this ID and version means no distribution point
                    // reported it, so the item goes on the not-found list.
                    if (LocationRecordsCount <= 0)
                    { ListOfAppsNotFound.Add(App); }
                }
                #endregion

                #region[ Find the contents that have not been assigned]

                foreach (Tuple<string, string, int, bool> eachConfig in ListOfAppsInTS)
                {
                    progSpin.Turn();
                    if (eachConfig.Item4)
                    {
                        // The version is padded to four characters to line up the columns. For
                        // example, 7 prints as "   7". Versions above 9999 widen the column.
                        OutList_Found.Add(eachConfig.Item1.Trim().ToUpper() + " |     APPLICATION     | Source Version : " + eachConfig.Item3.ToString().PadLeft(4, ' ') + " | " + eachConfig.Item2.Trim());
                    }
                    else
                    {
                        OutList_Found.Add(eachConfig.Item1.Trim().ToUpper() + " | PKG, DRV, OS, WinPE | Source Version : " + eachConfig.Item3.ToString().PadLeft(4, ' ') + " | " + eachConfig.Item2.Trim());
                    }
                }
                // The same ID can fail more than once, so duplicates are removed before printing.
                ListOfAppsNotFound = ListOfAppsNotFound.Distinct().ToList();
                foreach (Tuple<string, string, int, bool> eachConfig in ListOfAppsNotFound)
                {
                    progSpin.Turn();
                    if (eachConfig.Item4)
                    {
                        OutList_NotFound.Add(eachConfig.Item1.Trim().ToUpper() + " |     APPLICATION     | Source Version : " + eachConfig.Item3.ToString().PadLeft(4, ' ') + " | " + eachConfig.Item2.Trim());
                    }
                    else
                    {
                        OutList_NotFound.Add(eachConfig.Item1.Trim().ToUpper() + " | PKG, DRV, OS, WinPE | Source Version : " + eachConfig.Item3.ToString().PadLeft(4, ' ') + " | " + eachConfig.Item2.Trim());
                    }
                }

                #endregion

                #region[ Output it all to the console ]
                Console.WriteLine();
                Console.WriteLine();

                Console.WriteLine("################################################################################");
                Console.WriteLine("#                          Assigned distribution points                        #");
                Console.WriteLine("################################################################################");
                Console.WriteLine();
                Console.WriteLine();
                // Different packages can report the same server, so the list is deduplicated once,
                // here.
                dpList = dpList.Distinct().ToList();
                if (dpList.Count <= 0)
                {
                    Console.WriteLine("None");
                }
                else
                {
                    foreach (string strdp in dpList)
                    {
                        progSpin.Turn();
                        Console.WriteLine(strdp);
                    }
                }

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("################################################################################");
                Console.WriteLine("#                     Items referenced in the tasksequence                     #");
                Console.WriteLine("################################################################################");
                Console.WriteLine();
                Console.WriteLine();
                if (ListOfAppsInTS.Count <= 0)
                {
                    Console.WriteLine("None");
                }
                else
                {
                    foreach (string strdp in OutList_Found)
                    {
                        progSpin.Turn();
                        Console.WriteLine(strdp);
                    }
                }

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("################################################################################");
                Console.WriteLine("#    Items NOT found in atleast one of the above listed distribution points    #");
                Console.WriteLine("################################################################################");
                Console.WriteLine();
                Console.WriteLine();
                // This section depends only on the not-found list, so "All good." means every
                // referenced item had at least one location record.
                if (OutList_NotFound.Count <= 0)
                {
                    Console.WriteLine("All good.");
                }
                else
                {
                    foreach (string strdp in OutList_NotFound)
                    {
                        progSpin.Turn();
                        Console.WriteLine(strdp);
                    }
                }
                Console.WriteLine();
                #endregion
            }
            progSpin.StopTurn();
        }

        public void mListTSVariables(WqlConnectionManager oConnection)
        {
            try
            {
                IResultObject packages = oConnection.QueryProcessor.ExecuteQuery("Select * From SMS_TaskSequencePackage Where Name = \"MIDARA Build Sequence for X64 Machines Version 10.1\"");
                foreach (IResultObject package in packages)
                {
                    package.Get();
                    XmlDocument soapResult = new XmlDocument();
                    soapResult.XmlResolver = null;
                    soapResult.LoadXml(package["Sequence"].StringValue);
                    // Selects every expression element anywhere in the sequence XML.
                    XmlNodeList SequenceChildrens = soapResult.SelectNodes(@"//expression");
                    foreach (XmlNode eachnode in SequenceChildrens)
                    {
                        Console.WriteLine(eachnode.InnerText);
                    }
                }
            } catch (Exception s)
            {
                Console.WriteLine(s.Message);
            }
        }

        public IResultObject ReadTaskSequence(WqlConnectionManager connection, IResultObject taskSequencePackage)
        {
            try
            {
                //Set parameters used by method call 
                Dictionary<string, object> methodargs = new Dictionary<string, object>();
                methodargs.Add("TaskSequencePackage", taskSequencePackage);

                //Call method and return result   
                return connection.ExecuteMethod("SMS_TaskSequencePackage", "GetSequence", methodargs).GetSingleItem("TaskSequence");
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to hydrate: " + e.Message);
                throw;
            }
        }

        public bool mergeSMSIDs(WqlConnectionManager connection, string SMSID)
        {
            try
            {
                Dictionary<string, object> methodargs = new Dictionary<string, object>();
                methodargs.Add("SMSID", SMSID);
                methodargs.Add("Action", 1);

                connection.ExecuteMethod("SMS_PendingRegistrationRecord", "ResolvePendingRegistrationRecord", methodargs);
                return true;
            }
            catch
            {
                return false;
            }
        }


        public void CreateComputerVariable(WqlConnectionManager connection, bool mask, int computerId, List<string> AppNames)
        {
            try
            {
                //find computer
                IResultObject computerInstance = null;
                // If more than one row matches, the last one is kept.
                foreach (IResultObject resObj in connection.QueryProcessor.ExecuteQuery("Select * from SMS_MachineSettings where ResourceId = '" + computerId + "'"))
                {
                    computerInstance = resObj;
                }
                if (computerInstance == null)
                {
                    // When the computer has no settings object yet, one is created. Put saves it,
                    // and Get reloads it from the server so its array properties can be read
                    // below.
                    computerInstance = connection.CreateInstance("SMS_MachineSettings");
                    computerInstance["ResourceID"].IntegerValue = computerId;
                    computerInstance["SourceSite"].StringValue = "A01";
                    computerInstance["LocaleID"].IntegerValue = 1033;
                    computerInstance.Put();
                    computerInstance.Get();
                }

                int intForVarName = 1;
                // Existing variables are kept, and the new ones are appended after them.
                List<IResultObject> machineVariables = computerInstance.GetArrayItems("MachineVariables");
                foreach (string strAppName in AppNames)
                {
                    #region[ set app names ]
                    IResultObject appNameVar = connection.CreateEmbeddedObjectInstance("SMS_MachineVariable");
                    // Names are SCCMTSUI plus a three-digit counter starting at 1, and numbers
                    // whose names the computer already has are skipped. For example, the 12th
                    // name gives SCCMTSUI012, and the 1000th gets four digits.
                    while (machineVariables.Exists(v => v["Name"].StringValue.Equals("SCCMTSUI" + intForVarName.ToString().PadLeft(3, '0'), StringComparison.OrdinalIgnoreCase)))
                    {
                        intForVarName++;
                    }
                    appNameVar["Name"].StringValue = "SCCMTSUI" + intForVarName.ToString().PadLeft(3, '0');
                    appNameVar["Value"].StringValue = strAppName;
                    appNameVar["IsMasked"].BooleanValue = mask;
                    machineVariables.Add(appNameVar);
                    intForVarName++;
                    #endregion
                }
                // The array is written back whole, and nothing is stored until Put runs.
                computerInstance.SetArrayItems("MachineVariables", machineVariables);
                computerInstance.Put();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public bool mRemoveComputer(string strComputer, WqlConnectionManager oConnection)
        {
            try
            {
                // A null or empty name is rejected before any query runs.
                if (strComputer == null || strComputer == "")
                {
                    return false;
                }
                IResultObject ResourceIds = oConnection.QueryProcessor.ExecuteQuery("Select ResourceID From SMS_R_System Where Name ='" + EscapeWql(strComputer) + "'");
                foreach (IResultObject eachresource in ResourceIds)
                {
                    // Only the first matching record is deleted, and the method returns right
                    // after.
                    eachresource.Delete();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool misComputerThere(string strComputer, WqlConnectionManager oConnection)
        {
            if (strComputer == null || strComputer == "")
            {
                return false;
            }
            // True as soon as any record has this name.
            IResultObject ResourceIds = oConnection.QueryProcessor.ExecuteQuery("Select ResourceID From SMS_R_System Where Name ='" + EscapeWql(strComputer) + "'");
            foreach (IResultObject eachresource in ResourceIds)
            {
                return true;
            }
            return false;

        }

        public bool AddNewComputer(WqlConnectionManager connection, string netBiosName, string smBiosGuid, string macAddress, string depcollID)
        {
            try
            {
                // A null MAC address returns false without importing anything. An empty one goes
                // through with the import.
                if (macAddress != null)
                {
                    // Dashes become colons. For example, 00-11-22-33-44-55 becomes
                    // 00:11:22:33:44:55.
                    if (!string.IsNullOrEmpty(macAddress)) { macAddress = macAddress.Replace("-", ":"); }

                    //Import new resources into database
                    Dictionary<string, object> methodArgs = new Dictionary<string, object>();
                    methodArgs.Add("NetbiosName", netBiosName);
                    methodArgs.Add("SMBIOSGUID", smBiosGuid);
                    methodArgs.Add("MACAddress", macAddress);
                    // An existing record for the same machine is replaced rather than duplicated.
                    methodArgs.Add("OverwriteExistingRecord", true);
                    IResultObject serverInstance = connection.ExecuteMethod("SMS_Site", "ImportMachineEntry", methodArgs);

                    //Add to deployment collection
                    IResultObject deploymentCollection = connection.GetInstance("SMS_Collection.collectionId='" + EscapeWql(depcollID) + "'");
                    IResultObject collectionRule = connection.CreateEmbeddedObjectInstance("SMS_CollectionRuleDirect");
                    collectionRule["ResourceClassName"].StringValue = "SMS_R_System";
                    // The new resource ID comes from the import result, so the membership rule
                    // targets the record just created.
                    collectionRule["ResourceID"].IntegerValue = serverInstance["ResourceID"].IntegerValue;

                    Dictionary<string, object> methodArgs2 = new Dictionary<string, object>();
                    methodArgs2.Add("collectionRule", collectionRule);
                    deploymentCollection.ExecuteMethod("AddMembershipRule", methodArgs2);
                    return true;
                }
                else
                { return false; }
            }
            catch
            {
                return false;
            }
        }

        public bool mIsInCollection(WqlConnectionManager connection, string netBiosName, string depcollID)
        {
            try
            {

                string collectionQuery = "SELECT Name FROM SMS_FullCollectionMembership WHERE CollectionID = '" + EscapeWql(depcollID) + "'";
                foreach (IResultObject collectionMember in connection.QueryProcessor.ExecuteQuery(collectionQuery))
                {
                    // The whole trimmed name is compared, ignoring case, so PC1 does not match
                    // PC10. Any failure, including a null name, returns false.
                    if (collectionMember["Name"].StringValue.Trim().Equals(netBiosName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool addStaticColMember(WqlConnectionManager connection, string depcollID, int resourceID)
        {
            try
            {
                //Add to deployment collection
                IResultObject deploymentCollection = connection.GetInstance("SMS_Collection.collectionId='" + EscapeWql(depcollID) + "'");
                // The rule names the computer only by resource ID and class. The collection is
                // recalculated by the server after the rule is added.
                IResultObject collectionRule = connection.CreateInstance("SMS_CollectionRuleDirect");
                collectionRule["ResourceClassName"].StringValue = "SMS_R_System";
                collectionRule["ResourceID"].IntegerValue = resourceID;

                //Apply collection rule
                Dictionary<string, object> methodArgs = new Dictionary<string, object>();
                methodArgs.Add("collectionRule", collectionRule);
                deploymentCollection.ExecuteMethod("AddMembershipRule", methodArgs);
                return true;
            }
            catch
            {
                return false;
            }

        }

        public int mFindResourceID(WqlConnectionManager connection, string netBiosName)
        {
            try
            {
                string queryID = "SELECT resourceID FROM SMS_R_System WHERE Name = '" + EscapeWql(netBiosName.Trim()) + "'";

                foreach (IResultObject res in connection.QueryProcessor.ExecuteQuery(queryID))
                {
                    return res["ResourceID"].IntegerValue;
                }
                // 0 means either no match or a failed query, and callers cannot tell which.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        public bool mFindifClientIsActive(WqlConnectionManager connection, string netBiosName)
        {
            try
            {
                // The computer must be active, a client, and not obsolete. If any of these fails,
                // the result is false.
                string queryID = "SELECT resourceID FROM SMS_R_System WHERE Name = '" + EscapeWql(netBiosName.Trim()) + "' and Active = 1 and client = 1 and Obsolete = 0";

                foreach (IResultObject res in connection.QueryProcessor.ExecuteQuery(queryID))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
