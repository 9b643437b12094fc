/*
 * Drives vStripsCommsHttp clients against HubServer through the shared HubTest helpers, and checks
 * the connection job: start, stop and restart, the wire text of each send call, delivery by the
 * client's own timer, seat status, login-name changes, deployment choice and failure recovery.
 * Each test uses its own unique ids and Cap_ callsigns, and filters controller lists by its own
 * prefix, so other clients on the same hub do not upset its counts. Event results are gathered in
 * concurrent queues because handlers may run on other threads than the test. SeatRuleTests feed
 * seat lists straight into ProcessMessage, with no hub at all.
 */
using System.Collections.Concurrent;
using HubStub;
using Xunit;

namespace vStripsComms.Tests
{
    public class ConnectionJobTests : HubTest
    {
        [Fact]
        public void Job01_StartAuthenticatesLogsInAndJoins()
        {
            var colours = new ConcurrentQueue<ConnectionColour>();
            var ready = new ConcurrentQueue<bool>();
            // Handlers are attached in the configuration callback, not after Connect returns,
            // because the assertions expect the first Amber and the ready flag that are raised
            // while connecting.
            var client = Connect("J1A", "Cap_11", c =>
            {
                c.ConnectionColourChanged += (sender, e) => colours.Enqueue(c.ConnectionColour);
                c.ManagementReadyEvent += ready.Enqueue;
            });

            // Exactly one ready value, and it is true: management became ready once and was not
            // cleared during the connect.
            Assert.Equal(new[] { true }, ready);
            // Only the ends of the sequence are checked: the connection starts at Amber and ends
            // at Green, whatever it passes through in between.
            Assert.Equal(ConnectionColour.Amber, colours.First());
            Assert.Equal(ConnectionColour.Green, colours.Last());
            // The hub creates an unknown user id in group PUBLIC at logon, and the client exposes
            // that group.
            Assert.Equal("PUBLIC", client.UserGroup);
        }

        [Fact]
        public async Task Job02_StopDeauthenticatesAndStartConnectsAgain()
        {
            var ready = new ConcurrentQueue<bool>();
            var other = Connect("J2B", "Cap_22");
            var client = Connect("J2A", "Cap_21", c => c.ManagementReadyEvent += ready.Enqueue);
            // Cap_21's seat is 21, the text after the underscore, so the other client shows it as
            // +21 once the hub's seat list arrives.
            Assert.True(Until(() => other.ConnectionsStatus.Contains("+21"), other));
            // The group is changed while the client is connected, so the reconnect below can show
            // that the user record on the hub outlives the session.
            Assert.True(await client.ChangeUsersGroup(new[] { "J2A" }, "ATC"));

            client.Stop();

            // Stop sets Red at once, with no wait, while the second ready value, false, may arrive
            // later.
            Assert.Equal(ConnectionColour.Red, client.ConnectionColour);
            Assert.True(Until(() => ready.Count == 2 && !ready.Last()));
            // Ending the session makes the hub resend the seat list without 21.
            Assert.True(Until(() => !other.ConnectionsStatus.Contains("+21"), other));

            client.LoginName = "Cap_21";
            client.Start();

            Assert.True(Until(() => client.ConnectionColour == ConnectionColour.Green));
            // UserGroup comes from the new logon, so ATC shows that the hub kept the user record
            // and removed only the session.
            Assert.Equal("ATC", client.UserGroup);
        }

        [Fact]
        public void Job03_SendCallsReachTheOtherClientsAsBuilt()
        {
            var sender = Connect("J3A", "Cap_31");
            var clientB = Connect("J3B", "Cap_32");
            var clientC = Connect("J3C", "Cap_33");
            var toB = Messages(clientB);
            var toC = Messages(clientC);

            sender.SendStrip("TWR", "ABC1", "data one");
            sender.SendMove("ABC1", "GND");
            sender.SendMove("ABC1", "GND", true);
            sender.SendStand("ABC1", "5");
            sender.SendStand("ABC1", "5", 2);
            sender.SendBlock("C1", true);
            sender.SendCheck("C1", "chk", false);
            sender.SendGap("C1", "gap", true);
            sender.SendOffered("ABC1", false);
            sender.SendCockState("ABC1", 1);
            sender.SendATIS("A", "info %X%");
            sender.SendMessage("RAW");
            sender.SendPrivate("Cap_32:hello");
            sender.SendAcknowledgement("Cap_33");
            // The expected texts follow the order of the calls above, but only their presence is
            // asserted. Booleans go out as 1 or 0, and the ATIS text keeps its percent signs
            // unchanged.
            var toAll = new[] { "STRIP:TWR:ABC1:data one", "MOVE?:ABC1:GND", "MOVE:ABC1:GND", "STAND:ABC1:5", "STAND?:ABC1:5:2",
                "BLOCK:C1:1", "CHECK:C1:chk:0", "GAP:C1:gap:1", "OFFERED:ABC1:0", "COCK:ABC1:1", "ATIS:A:info %X%", "RAW" };

            // PRIVATE and ACK reach only the callsign named after the first colon, so each
            // receiver gets the broadcasts plus only its own directed message.
            Assert.True(Until(() => toAll.Append("PRIVATE:Cap_32:hello").All(toB.Contains)
                && toAll.Append("ACK:Cap_33").All(toC.Contains), clientB, clientC));
            // Whatever the hub queued before END has reached them by the time END does.
            sender.SendMessage("END");
            Assert.True(Until(() => toB.Contains("END") && toC.Contains("END"), clientB, clientC));
            // Absence can be asserted only now: had a directed message been queued for the wrong
            // receiver, it would have arrived before END.
            Assert.DoesNotContain("ACK:Cap_33", toB);
            Assert.DoesNotContain("PRIVATE:Cap_32:hello", toC);
        }

        [Fact]
        public async Task Job04_ReceivesByTimerAnswersWhoAndTakesFlags()
        {
            var admin = Connect("J4ADM");
            // F4 is added under J4A before that user connects, so the client can learn it only
            // from the FLAGS line the hub queues at join.
            Assert.True(await admin.AddControlFlag("J4A", "F4"));
            var flagEvents = new ConcurrentQueue<string>();
            var client = Connect("J4A", "Cap_41", c =>
            {
                c.RealName = "Alice Example";
                c.ControlFlagsChanged += flags => flagEvents.Enqueue(string.Join(",", flags));
            });
            // A single ControlFlagsChanged event, carrying F4, is raised for the join.
            Assert.Equal(new[] { "F4" }, flagEvents);
            Assert.Equal(new[] { "F4" }, client.ControlFlags);

            var toB = Messages(Connect("J4B", "Cap_42"));
            client.SendStrip("GND", "TMR1", "by timer");
            // SpinWait is used with no client handed to Until, so delivery rests on the receiver's
            // timed polling, and the 15-second limit gives that timer room.
            Assert.True(SpinWait.SpinUntil(() => toB.Contains("STRIP:GND:TMR1:by timer"), TimeSpan.FromSeconds(15)));

            string users = null;
            admin.UsersReceivedEvent += value => users = value;
            // Users are requested again on every check, because the real name reaches the hub only
            // after the client answers the hub's WHO with its own message.
            Assert.True(Until(() =>
            {
                admin.RequestUsers();
                return users != null && users.Contains("J4A|Alice Example|");
            }));
            // Removes F4 again, which leaves no flag under J4A.
            Assert.True(await admin.DeleteControlFlag("J4A", "F4"));
        }

        [Fact]
        public void Job05_SeatsFollowTheHubsSeatList()
        {
            var client = Connect("J5A", "Cap_51");
            // Spaces around entries are trimmed, and an entry like EGKK_ATIS is not kept, so the
            // added seats are 52 and 54.
            client.AddAddresses("52, 54,EGKK_ATIS");
            var seatB = Connect("J5B", "Cap_52");
            Connect("J5C", "Cap_53");

            // Added seats keep their order and show + when joined and - when not. Hub seats that
            // were not added follow them (here 53), and the client's own seat 51 is left out.
            Assert.True(Until(() => client.ConnectionsStatus.SequenceEqual(new[] { "+52", "-54", "+53" }), client));

            seatB.Stop();
            // When seatB stops, the hub resends its list without 52, and the added seat turns to
            // -52 rather than disappearing.
            Assert.True(Until(() => client.ConnectionsStatus.SequenceEqual(new[] { "-52", "-54", "+53" }), client));

            client.DelAddress(" 54");
            // DelAddress trims its argument as well and updates the status at once, with no poll.
            Assert.Equal(new[] { "-52", "+53" }, client.ConnectionsStatus);
        }

        [Fact]
        public void Job06_NewLoginNameClearsSeatsAndJoinsAgain()
        {
            var colours = new ConcurrentQueue<ConnectionColour>();
            var client = Connect("J6A", "Cap_61");
            var other = Connect("J6B", "Cap_62");
            client.AddAddresses("69");
            Assert.True(Until(() => client.ConnectionsStatus.SequenceEqual(new[] { "-69", "+62" }), client));
            client.ConnectionColourChanged += (sender, e) => colours.Enqueue(client.ConnectionColour);

            // Setting LoginName on a connected client reconnects it under the new callsign,
            // passing through Amber.
            client.LoginName = "Cap_65";

            Assert.True(Until(() => client.ConnectionColour == ConnectionColour.Green));
            Assert.Equal(ConnectionColour.Amber, colours.First());
            // The added seat -69 is gone, so the login change clears the added seats.
            Assert.True(Until(() => client.ConnectionsStatus.SequenceEqual(new[] { "+62" }), client));
            Assert.True(Until(() => other.ConnectionsStatus.SequenceEqual(new[] { "+65" }), other));
            Assert.Contains("Cap_65", Controllers(other).Split(','));
            Assert.DoesNotContain("Cap_61", Controllers(other).Split(','));
        }

        [Fact]
        public void Job14_StartChoosesTheDeployment()
        {
            // HubServer keeps a separate hub for each deployment, so each client sees only the
            // callsigns of its own deployment, as the filters below show.
            var real = Connect("J14A", "Cap_141", c => { c.UseRealHub = true; c.ConnectionType = TypeOfConnection.Live; });
            var realTest = Connect("J14B", "Cap_142", c => c.UseRealHub = true);
            var live = Connect("J14C", "Cap_143", c => c.ConnectionType = TypeOfConnection.Live);
            var test = Connect("J14D", "Cap_144", c => c.ConnectionType = TypeOfConnection.Sweatbox);
            // The asserts show that this id, with UseRealHub and Live, joins beside the Live-only
            // client rather than Cap_141, and that its RealName is replaced.
            var selleVio = Connect("320000000000000000000000000000014", "Cap_145", c =>
            {
                c.UseRealHub = true;
                c.ConnectionType = TypeOfConnection.Live;
                c.RealName = "Someone";
            });

            Assert.Equal(new[] { "Cap_141" }, Controllers(real).Split(',').Where(c => c.StartsWith("Cap_14")));
            Assert.Equal(new[] { "Cap_142" }, Controllers(realTest).Split(',').Where(c => c.StartsWith("Cap_14")));
            Assert.Equal(new[] { "Cap_143", "Cap_145" }, Controllers(live).Split(',').Where(c => c.StartsWith("Cap_14")));
            Assert.Equal(new[] { "Cap_144" }, Controllers(test).Split(',').Where(c => c.StartsWith("Cap_14")));
            Assert.Equal("selleVio Aviation", selleVio.RealName);
        }

        [Fact]
        public async Task Job15_FailuresAreReportedAndAuthenticationRetried()
        {
            // No hub listens on this port yet, so the client's first attempts fail.
            var port = HubFixture.FreePort();
            var prefix = string.Format("http://127.0.0.1:{0}/", port);
            var hubUrl = Environment.GetEnvironmentVariable("HUB_URL");
            var debug = Debug();
            var errors = new ConcurrentQueue<string>();
            var colours = new ConcurrentQueue<ConnectionColour>();
            var client = new vStripsCommsHttp { UniqueId = "J15A", ThisVersion = "1.0", LoginName = "Cap_151" };
            client.ExceptionRaised += (ex, where) => errors.Enqueue(where);
            HubServer hub = null;
            try
            {
                // The client keeps this address after HUB_URL is restored, as the later connect on
                // prefix shows. Restoring it at once keeps other tests on the usual hub.
                Environment.SetEnvironmentVariable("HUB_URL", prefix);
                client.Start();
                Environment.SetEnvironmentVariable("HUB_URL", hubUrl);

                // With nothing listening, the admin call returns false and reports itself through
                // ExceptionRaised by method name.
                Assert.False(await client.AddNewFile("j15", "i", "r", new byte[] { 1 }));
                Assert.Contains("EXCEPTION : <> : AddNewFile", errors);
                // The "Server 3 : FAILED" debug line appearing at least twice shows that
                // authentication is retried on its own.
                Assert.True(Until(() => debug.Count(m => m == "Server 3 : FAILED") >= 2));

                hub = new HubServer(prefix);
                hub.Start();
                // Once a hub listens on the prefix, the retries succeed with no new Start.
                Assert.True(Until(() => client.ConnectionColour == ConnectionColour.Green));

                // A new hub knows no session: the poll is refused and the machine authenticates again.
                hub.Stop();
                hub = new HubServer(prefix);
                hub.Start();
                client.ConnectionColourChanged += (sender, e) => colours.Enqueue(client.ConnectionColour);
                // DoPoll polls at once rather than waiting for the timer. The new hub refuses the
                // unknown session with 403, which sends the client back through authentication.
                client.DoPoll();
                // Amber shows that authentication was redone, and Green shows that it finished.
                Assert.True(Until(() => colours.Contains(ConnectionColour.Amber) && client.ConnectionColour == ConnectionColour.Green));
            }
            finally
            {
                // Stops the client and restores HUB_URL even after a failed assert, so later tests
                // are not pointed at this port.
                client.Stop();
                Environment.SetEnvironmentVariable("HUB_URL", hubUrl);
                hub?.Stop();
            }
        }
    }

    public class SeatRuleTests
    {
        [Fact]
        public void SeatListMarksAddedSeatsListsOthersAndSkipsOwnSeatOnce()
        {
            // The client is never started: seat lists are handed to ProcessMessage directly, so
            // the seat rules are tested without a hub.
            var client = new vStripsCommsHttp { LoginName = "Cap_12" };
            // The duplicate 14 and EGLL_ATIS are not kept, leaving 14 and 16, both shown with -
            // before any seat list arrives.
            client.AddAddresses("14, 16,EGLL_ATIS,14");
            Assert.Equal(new[] { "-14", "-16" }, client.ConnectionsStatus);

            // With login Cap_12, the first 12 is the client's own seat and is skipped once. 14 is
            // added and present, so it shows +14. 16 is absent and stays -16. 18 and the second 12
            // were not added, so they are appended as +18 and +12.
            client.ProcessMessage("?:12:14:18:12");
            Assert.Equal(new[] { "+14", "-16", "+18", "+12" }, client.ConnectionsStatus);

            // A bare ? is an empty seat list: every added seat returns to - and the appended seats
            // are dropped.
            client.ProcessMessage("?");
            Assert.Equal(new[] { "-14", "-16" }, client.ConnectionsStatus);
        }

        [Fact]
        public void SeatWithoutUnderscoreIsTheWholeLoginName()
        {
            var client = new vStripsCommsHttp { LoginName = "TOWER" };
            client.ProcessMessage("?:TOWER:GROUND");
            // With no underscore, the whole login name TOWER is the own seat and is skipped,
            // leaving only GROUND.
            Assert.Equal(new[] { "+GROUND" }, client.ConnectionsStatus);
        }
    }
}
