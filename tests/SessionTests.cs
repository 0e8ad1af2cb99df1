/*
 * Opens a trusted session as the logon file's user and checks its user name, the Assets project's
 * ID and two data stores' database names, then closes it. A trusted session for an unknown user
 * must not open.
 */
using CyneZo;
using MqCenCore;
using Xunit;

public class SessionTests
{
    [Fact]
    public void TrustedSessionOpensForAKnownUserOnly()
    {
        var session = TestSession.Open();
        Assert.Equal("admin", session.UserName);
        Assert.Equal(15, session.OpenProject(VNProject.ProjTemplate.Assets).ID);
        Assert.Equal("census_actions", session.Projects.Get(15).DataStore(VNDataStore.DataStoreType.Action).DatabaseName);
        Assert.Equal("census_users", session.Projects.GetUsersProject().DataStore(VNDataStore.DataStoreType.Users).DatabaseName);
        session.CloseSession();

        var logon = new VNLogonInfoFile(TestSession.LogonInfoFile);
        Assert.False(new MqCensusSessionCore().OpenTrustedSession("nobody", logon.CenSessionFile, "SERVICE_SESSION_KEY_PLACEHOLDER"));
    }
}
