/*
 * Reads a domain, SCCM server, site code, task sequence package ID, user name and password from
 * the console, then calls cSCCM to connect and list the task sequence's dependency items, and can
 * repeat that listing until the user answers N. Each prompt uses the same key-by-key loop, which
 * echoes what is typed (asterisks for the password), handles Backspace, and returns only on Enter
 * once the trimmed value is not empty. The values stay in Main's locals and every rerun reuses
 * them unchanged. Two static helpers use the same user@domain credentials against Active
 * Directory: one creates a computer account in an OU, and one checks whether a computer is a
 * direct member of a named group.
 */
using System;
using System.DirectoryServices.AccountManagement;

namespace TSVar2MVVar
{
    class Program
    {
        /// <summary>
        /// Collects all six inputs before any connection is made, so a wrong entry is only reported
        /// after the first listing attempt fails.
        /// </summary>
        static void Main(string[] args)
        {
            System.Console.WriteLine();
            System.Console.WriteLine("################################################################################");
            System.Console.WriteLine("#                     SCCM tasksequence dependency checker                     #");
            System.Console.WriteLine("#                        Developed by : DRARORA Limited                         #");
            System.Console.WriteLine("#                    Join the global technology community                      #");
            System.Console.WriteLine("#                              www.drarora.com                                  #");
            System.Console.WriteLine("################################################################################");
            System.Console.WriteLine();

            string strDomain = "";
            System.Console.Write("Enter Domain FQDN : ");
            ConsoleKeyInfo kiDomain;
            // The loop exits only when Enter is pressed and the trimmed value is non-empty; typing
            // two spaces and then Enter keeps waiting, but the spaces themselves are kept in the
            // value.
            do
            {
                // Passing true stops the console from echoing the key, so the loop echoes it
                // itself; the password prompt relies on this to print asterisks instead.
                kiDomain = Console.ReadKey(true);
                // Any key other than Backspace and Enter is appended as its KeyChar.
                if (kiDomain.Key != ConsoleKey.Backspace && kiDomain.Key != ConsoleKey.Enter)
                {
                    strDomain += kiDomain.KeyChar;
                    Console.Write(kiDomain.KeyChar);
                }
                else if (kiDomain.Key == ConsoleKey.Backspace && strDomain.Length > 0)
                {
                    strDomain = strDomain.Substring(0, strDomain.Length - 1);
                    // Backspace moves the cursor left, the space overwrites the last echoed
                    // character, and the second backspace moves back again, so the screen matches
                    // the shortened string.
                    Console.Write("\b \b");
                }
            }
            while (kiDomain.Key != ConsoleKey.Enter || strDomain.Trim() == "");

            System.Console.WriteLine();
            System.Console.WriteLine();
            string strSCCMServer = "";
            System.Console.Write("Enter SCCM server FQDN : ");
            ConsoleKeyInfo kiSCCMServer;
            // Same read loop as the domain prompt, applied to the server name.
            do
            {
                kiSCCMServer = Console.ReadKey(true);
                if (kiSCCMServer.Key != ConsoleKey.Backspace && kiSCCMServer.Key != ConsoleKey.Enter)
                {
                    strSCCMServer += kiSCCMServer.KeyChar;
                    Console.Write(kiSCCMServer.KeyChar);
                }
                else if (kiSCCMServer.Key == ConsoleKey.Backspace && strSCCMServer.Length > 0)
                {
                    strSCCMServer = strSCCMServer.Substring(0, strSCCMServer.Length - 1);
                    Console.Write("\b \b");
                }
            }
            while (kiSCCMServer.Key != ConsoleKey.Enter || strSCCMServer.Trim() == "");

            System.Console.WriteLine();
            System.Console.WriteLine();
            string stSiteCode = "";
            System.Console.Write("Enter SCCM Sitecode : ");
            ConsoleKeyInfo kiSiteCode;
            do
            {
                kiSiteCode = Console.ReadKey(true);
                if (kiSiteCode.Key != ConsoleKey.Backspace && kiSiteCode.Key != ConsoleKey.Enter)
                {
                    stSiteCode += kiSiteCode.KeyChar;
                    Console.Write(kiSiteCode.KeyChar);
                }
                else if (kiSiteCode.Key == ConsoleKey.Backspace && stSiteCode.Length > 0)
                {
                    stSiteCode = stSiteCode.Substring(0, stSiteCode.Length - 1);
                    Console.Write("\b \b");
                }
            }
            while (kiSiteCode.Key != ConsoleKey.Enter || stSiteCode.Trim() == "");

            System.Console.WriteLine();
            System.Console.WriteLine();
            string stTaskSequencePackageID = "";
            System.Console.Write("Enter SCCM Tasksequence PackageID : ");
            ConsoleKeyInfo kiPackageID;
            do
            {
                kiPackageID = Console.ReadKey(true);
                if (kiPackageID.Key != ConsoleKey.Backspace && kiPackageID.Key != ConsoleKey.Enter)
                {
                    stTaskSequencePackageID += kiPackageID.KeyChar;
                    Console.Write(kiPackageID.KeyChar);
                }
                else if (kiPackageID.Key == ConsoleKey.Backspace && stTaskSequencePackageID.Length > 0)
                {
                    stTaskSequencePackageID = stTaskSequencePackageID.Substring(0, stTaskSequencePackageID.Length - 1);
                    Console.Write("\b \b");
                }
            }
            while (kiPackageID.Key != ConsoleKey.Enter || stTaskSequencePackageID.Trim() == "");


            System.Console.WriteLine();
            System.Console.WriteLine();
            string strUserName = "";
            System.Console.Write("Enter your User Name : ");
            ConsoleKeyInfo kiUserName;
            do
            {
                kiUserName = Console.ReadKey(true);
                if (kiUserName.Key != ConsoleKey.Backspace && kiUserName.Key != ConsoleKey.Enter)
                {
                    strUserName += kiUserName.KeyChar;
                    Console.Write(kiUserName.KeyChar);
                }
                else if (kiUserName.Key == ConsoleKey.Backspace && strUserName.Length > 0)
                {
                    strUserName = strUserName.Substring(0, strUserName.Length - 1);
                    Console.Write("\b \b");
                }
            }
            while (kiUserName.Key != ConsoleKey.Enter || strUserName.Trim() == "");

            System.Console.WriteLine();
            System.Console.WriteLine();
            string strPassword = "";
            System.Console.Write("Enter your password : ");
            ConsoleKeyInfo kiPassword;
            do
            {
                kiPassword = Console.ReadKey(true);
                if (kiPassword.Key != ConsoleKey.Backspace && kiPassword.Key != ConsoleKey.Enter)
                {
                    strPassword += kiPassword.KeyChar;
                    // One asterisk per character shows only the length, and a Backspace later
                    // erases one asterisk the same way as on the other prompts.
                    Console.Write("*");
                }
                else if (kiPassword.Key == ConsoleKey.Backspace && strPassword.Length > 0)
                {
                    strPassword = strPassword.Substring(0, strPassword.Length - 1);
                    Console.Write("\b \b");
                }
            }
            while (kiPassword.Key != ConsoleKey.Enter || strPassword.Trim() == "");

            System.Console.WriteLine();
            System.Console.WriteLine();
            // One cSCCM instance serves the first run and every rerun.
            cSCCM _clSCCM = new cSCCM();
            try
            { 
                // Connect is called again for each listing, and its result goes straight into
                // mListTSDepItems together with the server, site code and package ID.
                _clSCCM.mListTSDepItems(_clSCCM.Connect(strSCCMServer, strDomain, strUserName, strPassword), strSCCMServer, stSiteCode, stTaskSequencePackageID);
            }
            catch
            {
                // Any exception from connecting or listing ends up as this one message, and
                // control still reaches the continue prompt.
                System.Console.WriteLine("Error : Check your input settings and server status.");
            }
            bool isIterativeRun = false;
            ConsoleKeyInfo cKeyInfo;
            while (true)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("################################################################################");
                System.Console.WriteLine("#                       join our community of experts.                         #");
                System.Console.WriteLine("#                              www.drarora.com                                  #");
                System.Console.WriteLine("################################################################################");
                System.Console.WriteLine();
                System.Console.WriteLine();
                System.Console.Write("Do you want to continue (Y / N ) : ");
                
                // Passing false lets the console echo the pressed key; the line break below then
                // moves past it, and Enter is skipped because it already moves the cursor.
                cKeyInfo = System.Console.ReadKey(false);
                if (cKeyInfo.Key != ConsoleKey.Enter)
                {
                    System.Console.WriteLine();
                }
                // ConsoleKey compares keys, not characters, so both y and Y match; any other key
                // redraws the banner and asks again.
                if (cKeyInfo.Key != ConsoleKey.Y && cKeyInfo.Key != ConsoleKey.N)
                {
                    continue;
                }
                isIterativeRun = cKeyInfo.Key == ConsoleKey.Y;
                if (!isIterativeRun)
                {
                    break;
                }
                try
                {
                    System.Console.WriteLine();
                    System.Console.WriteLine();
                    _clSCCM.mListTSDepItems(_clSCCM.Connect(strSCCMServer, strDomain, strUserName, strPassword), strSCCMServer, stSiteCode, stTaskSequencePackageID);
                }
                catch{
                    System.Console.WriteLine("Error : Check your input settings and server status.");
                }
            }
        }

        public static bool mAddComputer(string ComputerStagingOU, string systemName, string userName, string password, string domain)
        {
            try
            {
                // A name that is empty or only spaces returns false without touching the
                // directory; a null name throws on Trim and ends in the catch block, so that also
                // returns false.
                if (systemName.Trim() != null && systemName.Trim() != "")
                {
                    using System.DirectoryServices.DirectoryEntry objOU = new System.DirectoryServices.DirectoryEntry("LDAP://dc01.corp.example/" + ComputerStagingOU.Replace("LDAP://", "").Replace("ldap://", ""),
                        userName + "@" + domain, password, System.DirectoryServices.AuthenticationTypes.Secure | System.DirectoryServices.AuthenticationTypes.ServerBind);
                    // The digits 1 to 5 mark each step, so the last digit printed before "in
                    // Catch" shows which step threw.
                    System.Console.WriteLine("1");

                    using System.DirectoryServices.DirectoryEntry objComputer = objOU.Children.Add("CN=" + systemName, "Computer");
                    System.Console.WriteLine("2");

                    // A computer account name ends with a dollar sign, so "PC01" is stored as
                    // "PC01$".
                    objComputer.Properties["sAMAccountName"].Value = systemName + "$";
                    System.Console.WriteLine("3");

                    // 0x1020 is the sum of the two flags named below, 0x1000 and 0x0020.
                    objComputer.Properties["UserAccountControl"].Value = 0x1020; //WORKSTATION_TRUST_ACCOUNT | PASSWD_NOTREQD
                    System.Console.WriteLine("4");

                    // The property values are written to the directory here; an exception at this
                    // point also returns false.
                    objComputer.CommitChanges();
                    System.Console.WriteLine("5");

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message is printed, not its stack or inner exception.
                System.Console.WriteLine("in Catch");
                System.Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binds a domain context as user@domain, finds the group named strgroupname, and walks its
        /// members looking for a computer whose account name equals SystemName plus "$". Any
        /// exception is swallowed, so false can mean that the computer is not a member, that the
        /// group was not found, or that the lookup failed.
        /// </summary>
        public static bool SystemSecurityGroupCheck(string SystemName, string userName, string password, string domain, string strgroupname)
        {
            try
            {

                using System.DirectoryServices.AccountManagement.PrincipalContext pcContext = new System.DirectoryServices.AccountManagement.PrincipalContext(
                    System.DirectoryServices.AccountManagement.ContextType.Domain, domain, null, userName + "@" + domain, password);

                using (System.DirectoryServices.AccountManagement.PrincipalSearcher searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher())
                {
                    // The group principal built with a name serves only as a query example; the
                    // searcher matches groups by that name within pcContext.
                    System.DirectoryServices.AccountManagement.GroupPrincipal gp = new System.DirectoryServices.AccountManagement.GroupPrincipal(pcContext, strgroupname);
                    searcher.QueryFilter = gp;
                    // FindOne returns at most one match, and a result that is not a group is
                    // treated like a missing group.
                    System.DirectoryServices.AccountManagement.GroupPrincipal result = searcher.FindOne() as System.DirectoryServices.AccountManagement.GroupPrincipal;
                    if (result == null)
                    {
                        return false;
                    }
                    else
                    {
                        // GetMembers without the recursive flag returns direct members only, so a
                        // computer that belongs through a nested group is not found.
                        foreach (System.DirectoryServices.AccountManagement.Principal p in result.GetMembers())
                        {
                            // Members that are not computers, such as users or nested groups, fail
                            // this cast and are skipped.
                            System.DirectoryServices.AccountManagement.ComputerPrincipal cp = p as System.DirectoryServices.AccountManagement.ComputerPrincipal;
                            if (cp != null)
                            {
                                if (!string.IsNullOrEmpty(cp.SamAccountName))
                                {
                                    // The stored name is lowercased and trimmed but SystemName is
                                    // only lowercased; for example, "PC01" matches a stored
                                    // "pc01$", while " PC01" does not.
                                    if (cp.SamAccountName.ToLower().Trim().Equals(SystemName.ToLower() + "$"))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }

                    }
                }
                // Reached when the group exists but no computer member matched.
                return false;
            }
            catch
            {
                return false;
            }

        }



    }
}
