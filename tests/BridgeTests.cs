/*
 * Exercises the fingerprint bridge end to end through the Bridge test helper. Each test pairs a
 * fresh Bridge, mints tickets from claims, and places a named finger. It then checks either the
 * JSON of an accepted call via Ok or the error text of a refused call via Refused. The tests cover
 * enrollment and punching, ticket validation, generation ordering, enrollment scan rules,
 * single-use punch tickets, re-pairing and roster cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xunit;

public class BridgeTests
{
    [Fact]
    public void EnrollThenPunchThenRemove()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            // Once paired, the scanner reports itself ready.
            Assert.Equal(true, bridge.Ok("/scanner")["ready"]);
            string employee = Guid.NewGuid().ToString();
            string enroll = bridge.Mint(bridge.Claims("enroll", employee));
            bridge.Place("alice");
            // The first of three scans reports one sample. The third returns a receipt equal to
            // the MAC over the receipt label and the ticket.
            Assert.Equal(1, bridge.Ok("/enroll", new { ticket = enroll })["samples"]);
            bridge.Ok("/enroll", new { ticket = enroll });
            var receipt = bridge.Ok("/enroll", new { ticket = enroll });
            Assert.Equal(bridge.Mac("dalrenor/timecard/fingerprint/enrollment-receipt/v1\n" + enroll), receipt["receipt"]);
            string punch = bridge.Mint(bridge.Claims("punch"));
            var match = bridge.Ok("/match", new { ticket = punch });
            Assert.Equal(employee, match["employee"]);
            // The match signature is a MAC over the label, the punch ticket and the employee id
            // together.
            Assert.Equal(bridge.Mac("dalrenor/timecard/fingerprint/match/v1\n" + punch + "\n" + employee), match["signature"]);
            // The remove ticket uses generation 2, above the enroll ticket's, because a generation
            // at or below one already used is refused (see the generations test).
            bridge.Ok("/remove", new { ticket = bridge.Mint(bridge.Claims("remove", employee, 2)) });
            Assert.Contains("No fingerprints", bridge.Refused("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) }));
        }
    }

    [Fact]
    public void UntrustedOriginAndUnknownRoute()
    {
        using (var bridge = new Bridge()) {
            // A foreign origin and a missing origin are both refused with 403 before any routing
            // happens.
            Assert.Equal(403, bridge.Call("/status", null, "https://evil.example").Item1);
            Assert.Equal(403, bridge.Call("/status", null, null).Item1);
            // An unknown path from a trusted caller gets 404.
            Assert.Equal(404, bridge.Call("/nothing").Item1);
        }
    }

    [Fact]
    public void TicketsWithBadMacKindDeviceOrExpiryAreRefused()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string employee = Guid.NewGuid().ToString();
            string invalid = "This fingerprint request is invalid for this computer. Check the pairing and try again.";
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Ticket(string claim, object value)
            {
                var claims = bridge.Claims("enroll", employee);
                claims[claim] = value;
                return bridge.Mint(claims);
            }
            // The glass is empty: a check left until after the capture would wait for a finger.
            // The bad MAC leaves out the ticket context.
            string payload = Ticket("id", Guid.NewGuid().ToString()).Split('.')[0];
            Assert.Equal(invalid, bridge.Refused("/enroll", new { ticket = payload + "." + bridge.Mac(payload) }));
            // A ticket minted for another kind of action is refused on /enroll.
            Assert.Equal(invalid, bridge.Refused("/enroll", new { ticket = Ticket("kind", "remove") }));
            Assert.Equal(invalid, bridge.Refused("/enroll", new { ticket = Ticket("device", Guid.NewGuid().ToString()) }));
            // Expiry one second in the past gets its own message, not the generic one.
            Assert.Equal("The fingerprint request expired. Start again.", bridge.Refused("/enroll", new { ticket = Ticket("exp", now - 1) }));
            // An expiry 310 s ahead is refused as invalid, while 290 s is accepted below, so the
            // allowed lifetime ends somewhere between those two.
            Assert.Equal(invalid, bridge.Refused("/enroll", new { ticket = Ticket("exp", now + 310) }));
            bridge.Place("alice");
            Assert.Equal(1, bridge.Ok("/enroll", new { ticket = Ticket("exp", now + 290) })["samples"]);
        }
    }

    [Fact]
    public void OlderGenerationsAreRefusedAndARepeatGetsItsReceiptAgain()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string employee = Guid.NewGuid().ToString(), newer = "A newer fingerprint request has already been used. Start again.";
            string enroll = bridge.Mint(bridge.Claims("enroll", employee, 2));
            object receipt = Enroll(bridge, enroll, "alice");
            bridge.Place("bob");
            // Bob's finger is on the glass, yet repeating the finished enroll ticket returns the
            // same receipt, so no new scan is taken.
            Assert.Equal(receipt, bridge.Ok("/enroll", new { ticket = enroll })["receipt"]);
            Assert.Equal(newer, bridge.Refused("/remove", new { ticket = bridge.Mint(bridge.Claims("remove", employee, 1)) }));
            // Generations 1 and 2 are both refused, because generation 2 was already used by the
            // enrollment.
            Assert.Equal(newer, bridge.Refused("/remove", new { ticket = bridge.Mint(bridge.Claims("remove", employee, 2)) }));
            string remove = bridge.Mint(bridge.Claims("remove", employee, 3));
            receipt = bridge.Ok("/remove", new { ticket = remove })["receipt"];
            // A remove ticket that is repeated gets its first receipt again.
            Assert.Equal(receipt, bridge.Ok("/remove", new { ticket = remove })["receipt"]);
            // The old enroll ticket (generation 2) is now below the used generation 3.
            Assert.Equal(newer, bridge.Refused("/enroll", new { ticket = enroll }));
        }
    }

    [Fact]
    public void EnrollmentScansMustBeOneFingerNotEnrolledForAnother()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string alice = Guid.NewGuid().ToString();
            Enroll(bridge, bridge.Mint(bridge.Claims("enroll", alice)), "alice");
            string ticket = bridge.Mint(bridge.Claims("enroll", Guid.NewGuid().ToString(), 2));
            bridge.Place("bob");
            bridge.Ok("/enroll", new { ticket });
            bridge.Place("carol");
            // A second scan from a different finger is refused.
            Assert.Equal("The scans must be from the same finger. Start enrollment again.", bridge.Refused("/enroll", new { ticket }));
            bridge.Place("alice");
            // A finger already enrolled for Alice is refused for the new employee.
            Assert.Equal("This finger may already be enrolled for another employee. Check the employee ID and try again.",
                bridge.Refused("/enroll", new { ticket }));
            bridge.Place("bob");
            // After those refusals the count starts over, so this good scan is sample 1 again.
            Assert.Equal(1, bridge.Ok("/enroll", new { ticket })["samples"]);
            bridge.Place("alice");
            // Alice's own finger is accepted for Alice under a newer generation.
            Assert.Equal(1, bridge.Ok("/enroll", new { ticket = bridge.Mint(bridge.Claims("enroll", alice, 3)) })["samples"]);
        }
    }

    [Fact]
    public void PunchRefusesAUsedScanAnUnknownFingerAndAnEmptyGlass()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            string employee = Guid.NewGuid().ToString(), punch = bridge.Mint(bridge.Claims("punch"));
            Enroll(bridge, bridge.Mint(bridge.Claims("enroll", employee)), "alice");
            // /listen answers with the employee just as /match does, and this use spends the
            // ticket for /match as well.
            Assert.Equal(employee, bridge.Ok("/listen", new { ticket = punch })["employee"]);
            Assert.Equal("This scan was already used. Start a new scan.", bridge.Refused("/match", new { ticket = punch }));
            bridge.Place("bob");
            Assert.Equal("Fingerprint not recognized. Try again or ask an administrator to enroll your finger.",
                bridge.Refused("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) }));
            bridge.Lift();
            var watch = Stopwatch.StartNew();
            // With the glass empty, /listen waits for a finger before refusing with
            // NO_FINGERPRINT; the elapsed time must be 4.5 to 10 s.
            var empty = bridge.Call("/listen", new { ticket = bridge.Mint(bridge.Claims("punch")) });
            Assert.Equal(400, empty.Item1);
            Assert.Equal("NO_FINGERPRINT", empty.Item2["code"]);
            Assert.InRange(watch.Elapsed.TotalSeconds, 4.5, 10);
        }
    }

    [Fact]
    public void PairingAgainKeepsPrintsOnlyForTheSameCode()
    {
        using (var bridge = new Bridge()) {
            // Before pairing, even /status is refused.
            Assert.Equal("Ask an administrator to pair Time Card Fingerprint on this computer.", bridge.Refused("/status"));
            bridge.Pair();
            string employee = Guid.NewGuid().ToString();
            Enroll(bridge, bridge.Mint(bridge.Claims("enroll", employee)), "alice");
            Assert.Equal("Paste the pairing code from Time Card’s administrator page.",
                bridge.Refused("/pair", new { code = bridge.Device + "." + bridge.Version }));
            bridge.Pair();
            // Pairing again with the same key keeps the enrolled prints.
            Assert.Equal(employee, bridge.Ok("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) })["employee"]);
            // Replacing the key's bytes and pairing again keeps the device id but drops the
            // prints.
            new Random().NextBytes(bridge.Key);
            bridge.Pair();
            Assert.Equal(bridge.Device, bridge.Ok("/status")["device"]);
            Assert.StartsWith("No fingerprints", bridge.Refused("/match", new { ticket = bridge.Mint(bridge.Claims("punch")) }));
        }
    }

    [Fact]
    public void RosterCancelTakesOnlyARosterEnrollTicket()
    {
        using (var bridge = new Bridge()) {
            bridge.Pair();
            var claims = bridge.Claims("roster-enroll", Guid.NewGuid().ToString());
            Assert.Equal(true, bridge.Ok("/roster-cancel", new { ticket = bridge.Mint(claims) })["ok"]);
            // The same claims with kind enroll are refused by roster cancel.
            claims["kind"] = "enroll";
            Assert.Equal("This enrollment request is invalid for this computer.",
                bridge.Refused("/roster-cancel", new { ticket = bridge.Mint(claims) }));
        }
    }

    /// <summary>Three scans of the finger under the enroll ticket; answers the receipt.</summary>
    static object Enroll(Bridge bridge, string ticket, string finger)
    {
        // One placement serves all three scans, and only the third answer carries the receipt.
        bridge.Place(finger);
        bridge.Ok("/enroll", new { ticket });
        bridge.Ok("/enroll", new { ticket });
        return bridge.Ok("/enroll", new { ticket })["receipt"];
    }
}
