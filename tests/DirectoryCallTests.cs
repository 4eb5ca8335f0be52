using System.DirectoryServices;
using Xunit;

namespace TSVar2MVVar.Tests
{
    /// <summary>
    /// Jobs 15 and 16: the Active Directory calls of Program on the sample domain corp.example.
    /// </summary>
    public class DirectoryCallTests
    {
        [Fact]
        public void CreatesAComputerAccountUnderAnOU()
        {
            Assert.True(Program.mAddComputer("LDAP://OU=Staging,DC=corp,DC=example", "NEWPC", "admin", "secret", "corp.example"));

            // Reads the account back through a named domain controller to confirm that it exists.
            DirectoryEntry computer = new DirectoryEntry("LDAP://dc01.corp.example/CN=NEWPC,OU=Staging,DC=corp,DC=example", "admin", "secret", AuthenticationTypes.Secure);
            Assert.Equal("NEWPC$", computer.Properties["sAMAccountName"].Value);
            // 4128 is 4096 (workstation trust account) plus 32 (password not required).
            Assert.Equal("4128", computer.Properties["UserAccountControl"].Value);

            Assert.False(Program.mAddComputer("OU=Staging,DC=corp,DC=example", "NEWPC", "admin", "secret", "corp.example"));
            Assert.False(Program.mAddComputer("OU=Staging,DC=corp,DC=example", " ", "admin", "secret", "corp.example"));
            Assert.False(Program.mAddComputer("OU=Missing,DC=corp,DC=example", "NEWPC2", "admin", "secret", "corp.example"));
        }

        [Fact]
        public void ChecksThatAComputerIsInAGroup()
        {
            // The name is matched without regard to case.
            Assert.True(Program.SystemSecurityGroupCheck("pc01", "admin", "secret", "corp.example", "OSD Computers"));
            Assert.False(Program.SystemSecurityGroupCheck("PC02", "admin", "secret", "corp.example", "OSD Computers"));
            Assert.False(Program.SystemSecurityGroupCheck("buildadmin", "admin", "secret", "corp.example", "OSD Computers"));
            Assert.False(Program.SystemSecurityGroupCheck("PC01", "admin", "secret", "corp.example", "No Such Group"));
            // A domain other than the computer's own gives false.
            Assert.False(Program.SystemSecurityGroupCheck("PC01", "admin", "secret", "other.example", "OSD Computers"));
        }
    }
}
