using System;
using System.Collections.Generic;
using Xunit;

public class BridgeTests
{
    [Fact]
    public void EnrollThenPunchThenRemove()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            Assert.Equal(true, bridge.Ok("/scanner")["ready"]);
            string employee = Guid.NewGuid().ToString();
            string enroll = bridge.Mint(bridge.Claims("enroll", employee));
            bridge.Place("alice");
            Assert.Equal(1, bridge.Ok("/enroll", new { ticket = enroll })["samples"]);
            bridge.Ok("/enroll", new { ticket = enroll });
            var receipt = bridge.Ok("/enroll", new { ticket = enroll });
            Assert.Equal(bridge.Mac("dalrenor/timecard/fingerprint/enrollment-receipt/v1\n" + enroll), receipt["receipt"]);
            string punch = bridge.Mint(bridge.Claims("punch"));
            var match = bridge.Ok("/match", new { ticket = punch });
            Assert.Equal(employee, match["employee"]);
            Assert.Equal(bridge.Mac("dalrenor/timecard/fingerprint/match/v1\n" + punch + "\n" + employee), match["signature"]);
            bridge.Ok("/remove", new { ticket = bridge.Mint(bridge.Claims("remove", employee, 2)) });
            Assert.Contains("No fingerprints", bridge.Refused("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) }));
        }
    }

    [Fact]
    public void UntrustedOriginAndUnknownRoute()
    {
        using (var bridge = new Bridge()) {
            Assert.Equal(403, bridge.Call("/status", null, "https://evil.example").Item1);
            Assert.Equal(403, bridge.Call("/status", null, null).Item1);
            Assert.Equal(404, bridge.Call("/nothing").Item1);
        }
    }
}
