using System.Collections.Generic;
using System.Linq;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Xunit;

namespace TSVar2MVVar.Tests
{
    /// <summary>
    /// Jobs 2 to 14: the site calls of cSCCM on the sample site sccm01.corp.example.
    /// </summary>
    public class SiteCallTests
    {
        private readonly cSCCM sccm = new cSCCM();
        private readonly WqlConnectionManager connection;

        /// <summary>
        /// xUnit creates a new instance for each fact, so every fact opens its own connection.
        /// </summary>
        public SiteCallTests()
        {
            connection = sccm.Connect("sccm01.corp.example", "corp.example", "admin", "secret");
        }

        private int Count(string query)
        {
            // Count() runs through the whole result to count it.
            return connection.QueryProcessor.ExecuteQuery(query).Count();
        }

        [Fact]
        public void ConnectHLConnectsOnlyToAServerWithASite()
        {
            Assert.NotNull(sccm.ConnectHL("sccm01.corp.example"));
            // A server with no site gives null instead of throwing.
            Assert.Null(sccm.ConnectHL("nosite.corp.example"));
        }

        [Fact]
        public void ListsTheSccmtsiApplicationsThatAutoInstall()
        {
            string output = Output.Of(() => sccm.mListApplications(connection));

            // The output must be that one name. Empty lines are dropped and Trim removes any
            // carriage return.
            Assert.Equal(new[] { "Notepad++" }, output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
        }

        [Fact]
        public void ListsTheCollectionsLimitedToSccmtsi()
        {
            string output = Output.Of(() => sccm.mListCollections(connection));

            Assert.Contains("Build Wave 1", output);
            Assert.DoesNotContain("All Servers", output);
        }

        [Fact]
        public void ListsTheTaskSequencesDeployedToSccmtsi()
        {
            string output = Output.Of(() => sccm.mListTaskSequences(connection));

            Assert.Equal("MIDARA Build Sequence for X64 Machines Version 10.1", output.Trim());
        }

        [Fact]
        public void ListsTheDistributionPointsOfASite()
        {
            string output = Output.Of(() => sccm.ListDistributionPointsForSite(connection, "PS1"));

            Assert.Contains("DP01 ---- dp01.corp.example", output);
            Assert.Contains("DP02 ---- dp02.corp.example", output);
            // The site server itself is not listed as a distribution point.
            Assert.DoesNotContain("SCCM01", output);
        }

        [Fact]
        public void ListsTheImageAndUpgradePackageOfTheBuildTaskSequence()
        {
            string output = Output.Of(() => sccm.mListTSOperatingSystems(connection));

            Assert.Contains("Windows 11 x64 Image", output);
            Assert.Contains("Windows 11 24H2 Upgrade Upgrade Package", output);
        }

        [Fact]
        public void ListsTheConditionExpressionsOfTheBuildTaskSequence()
        {
            string output = Output.Of(() => sccm.mListTSVariables(connection));

            Assert.Equal("SCCMTSUI001", output.Trim());
        }

        [Fact]
        public void ReadsTheSequenceOfATaskSequencePackage()
        {
            IResultObject package = connection.GetInstance("SMS_TaskSequencePackage.PackageID='PS100010'");

            Assert.StartsWith("<sequence version=\"3.10\">", sccm.ReadTaskSequence(connection, package)["Sequence"].StringValue);

            // The instance exists only in memory with an unknown PackageID, and reading it must
            // throw SmsException instead of returning null.
            IResultObject missing = connection.CreateInstance("SMS_TaskSequencePackage");
            missing["PackageID"].StringValue = "PS1FFFFF";
            Assert.Throws<SmsException>(() => sccm.ReadTaskSequence(connection, missing));
        }

        [Fact]
        public void ResolvesAPendingRegistrationRecord()
        {
            const string query = "Select * From SMS_PendingRegistrationRecord Where SMSID = 'GUID:2B1E6C5A-0D4F-4C7E-9A31-6F0B8E2D7C11'";
            Assert.Equal(1, Count(query));

            sccm.mergeSMSIDs(connection, "GUID:2B1E6C5A-0D4F-4C7E-9A31-6F0B8E2D7C11");

            // The merge removes the pending record.
            Assert.Equal(0, Count(query));
        }

        private List<string> Variables(int resourceID)
        {
            // Single throws when the computer has no settings or more than one.
            IResultObject settings = connection.QueryProcessor.ExecuteQuery("Select * From SMS_MachineSettings Where ResourceID = " + resourceID).Single();
            // Each variable becomes Name=Value,IsMasked; the assertions compare these in order.
            return settings.GetArrayItems("MachineVariables").Select(v => v["Name"].StringValue + "=" + v["Value"].StringValue + "," + v["IsMasked"].BooleanValue).ToList();
        }

        [Fact]
        public void AddsNumberedMachineVariables()
        {
            // PC01 has settings with one variable; PC10 has none, so they are created.
            sccm.CreateComputerVariable(connection, true, 16777220, new List<string> { "Notepad++", "7-Zip" });
            sccm.CreateComputerVariable(connection, false, 16777223, new List<string> { "Visio" });
            // A second call numbers on after the names the computer already has.
            sccm.CreateComputerVariable(connection, true, 16777220, new List<string> { "Git" });

            // The existing variable stays first. True masks the values, and the later call goes on
            // at 003.
            Assert.Equal(new[] { "OSDComputerName=PC01,False", "SCCMTSUI001=Notepad++,True", "SCCMTSUI002=7-Zip,True", "SCCMTSUI003=Git,True" }, Variables(16777220));
            Assert.Equal(new[] { "SCCMTSUI001=Visio,False" }, Variables(16777223));
        }

        [Fact]
        public void LooksComputersUp()
        {
            Assert.True(sccm.misComputerThere("PC01", connection));
            Assert.False(sccm.misComputerThere("NOPC", connection));
            Assert.False(sccm.misComputerThere("", connection));
            Assert.False(sccm.misComputerThere(null, connection));

            // The name is trimmed before lookup; an unknown name or null gives 0.
            Assert.Equal(16777220, sccm.mFindResourceID(connection, " PC01 "));
            Assert.Equal(0, sccm.mFindResourceID(connection, "NOPC"));
            Assert.Equal(0, sccm.mFindResourceID(connection, null));

            Assert.True(sccm.mFindifClientIsActive(connection, "PC01"));
            Assert.False(sccm.mFindifClientIsActive(connection, "PC02"));
        }

        [Fact]
        public void RemovesAComputerRecord()
        {
            // These facts change the site, so they expect the sample data as first set up.
            Assert.True(sccm.mRemoveComputer("OLDPC", connection));

            Assert.False(sccm.misComputerThere("OLDPC", connection));
            // A second removal finds nothing and gives false.
            Assert.False(sccm.mRemoveComputer("OLDPC", connection));
            Assert.False(sccm.mRemoveComputer(null, connection));
        }

        [Fact]
        public void ImportsAndAddsComputersToACollection()
        {
            Assert.True(sccm.AddNewComputer(connection, "NEWPC01", "4C4C4544-0042-3510-8050-B2C04F4E3032", "00-11-22-33-44-55", "PS100020"));
            // A lower-case name still matches.
            Assert.True(sccm.mIsInCollection(connection, "newpc01", "PS100020"));
            Assert.NotEqual(0, sccm.mFindResourceID(connection, "NEWPC01"));

            Assert.False(sccm.mIsInCollection(connection, "PC02", "PS100020"));
            Assert.True(sccm.addStaticColMember(connection, "PS100020", 16777221));
            Assert.True(sccm.mIsInCollection(connection, "PC02", "PS100020"));

            // Only PC10 is a member whose name starts with PC1.
            Assert.False(sccm.mIsInCollection(connection, "PC1", "PS100020"));

            // No GUID and no MAC fails and leaves no record behind.
            Assert.False(sccm.AddNewComputer(connection, "NEWPC02", "", null, "PS100020"));
            Assert.False(sccm.misComputerThere("NEWPC02", connection));
            // An unknown collection fails even when a MAC is given.
            Assert.False(sccm.AddNewComputer(connection, "NEWPC03", "", "00-11-22-33-44-66", "PS1FFFFF"));
            Assert.False(sccm.addStaticColMember(connection, "PS1FFFFF", 16777221));
        }
    }
}
