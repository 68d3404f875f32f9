/*
 * Checks the license gate. A demo snapshot blocks only saving, and its blocked message contains
 * "Demo". Team and event plans save only while their state and device are active and their expiry
 * is still ahead. The demo project limit is exceeded by a second rally or by a third stage in one
 * rally.
 */
using RecceNotesPcViewerEditor;
using Xunit;

namespace RecceNotesPcViewerEditor.Tests;

public class RecceLicenseGateTests
{
    [Fact]
    public void DemoBlocksOnlySaving()
    {
        var demo = RecceLicenseSnapshot.CreateDemo("device-1");

        Assert.False(RecceLicenseGate.Allows(demo, RecceLicensedAction.SaveProject));
        Assert.True(RecceLicenseGate.Allows(demo, RecceLicensedAction.ReceiveRecce));
        Assert.True(RecceLicenseGate.Allows(demo, RecceLicensedAction.ViewProject));
        Assert.True(RecceLicenseGate.Allows(demo, RecceLicensedAction.EditProject));
        Assert.Contains("Demo", RecceLicenseGate.BuildBlockedMessage(demo, RecceLicensedAction.SaveProject));
    }

    [Theory]
    [InlineData("team", "active", "active", 30, true)]
    [InlineData("event", "active", "active", 30, true)]
    [InlineData("team", "active", "active", -1, false)]
    [InlineData("team", "active", "revoked", 30, false)]
    [InlineData("team", "suspended", "active", 30, false)]
    public void PaidPlanSavesOnlyWhileValid(string plan, string state, string deviceStatus, int expiresInDays, bool allowed)
    {
        // ExpiresAtUtc is set relative to the current time, so the -1 row has already expired by a
        // day, and 30 leaves a month to run.
        var snapshot = new RecceLicenseSnapshot
        {
            Plan = plan,
            State = state,
            DeviceStatus = deviceStatus,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(expiresInDays)
        };

        Assert.Equal(allowed, RecceLicenseGate.Allows(snapshot, RecceLicensedAction.SaveProject));
    }

    [Fact]
    public void DemoLimitsCountRalliesAndStagesPerRally()
    {
        // One rally with two stages stays within the limit. Three stages in that rally, or two
        // rallies with no stages listed, are over it.
        Assert.False(RecceLicenseGate.IsDemoProjectOverLimit(1, new Dictionary<string, int> { ["r1"] = 2 }));
        Assert.True(RecceLicenseGate.IsDemoProjectOverLimit(1, new Dictionary<string, int> { ["r1"] = 3 }));
        Assert.True(RecceLicenseGate.IsDemoProjectOverLimit(2, new Dictionary<string, int>()));
    }
}
