/*
 * Exercises the file, user, control-flag, controller and trace calls of vStripsCommsHttp against
 * the hub. Admin clients add and change files and users, while event handlers gather what the
 * clients report. Request calls answer only through events, so the tests wait with Until or a
 * ManualResetEventSlim. The awaited admin calls return the hub's success or refusal, and the
 * ADMIN/USER ones also bring back the user list.
 */
using System.Collections.Concurrent;
using System.Text;
using Xunit;

namespace vStripsComms.Tests
{
    public class FileAndUserJobTests : HubTest
    {
        /// <summary>
        /// Requests the manifest and blocks up to 10 seconds for the event. A null manifest becomes
        /// empty text, so callers can search it. Each call adds a handler that stays attached, but
        /// each handler writes only its own locals.
        /// </summary>
        private static string manifestOf(vStripsCommsHttp client)
        {
            string manifest = null;
            var received = new ManualResetEventSlim();
            client.ManifestReceivedEvent += value => { manifest = value ?? ""; received.Set(); };
            client.RequestManifest();
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
            return manifest;
        }

        [Fact]
        public async Task Job07_ManifestWhileLoggedIn()
        {
            var admin = Connect("J7ADM");
            Assert.True(await admin.AddNewFile("j7a.txt", "inst", "remote/a", new byte[] { 1, 2, 3 }));
            Assert.True(await admin.AddNewFile("j7b.txt", "inst", "remote/b", new byte[] { 4 }));
            var manifests = new ConcurrentQueue<string>();

            // The request is made from the ready handler so that it falls between logon and join,
            // the window this test checks.
            Connect("J7A", "Cap_71", c =>
            {
                c.ManagementReadyEvent += ready => { if (ready) c.RequestManifest(); };
                c.ManifestReceivedEvent += manifests.Enqueue;
            });

            // Exactly one manifest arrives for the one request.
            Assert.True(Until(() => manifests.Count == 1));
            var lines = manifests.Single().Split('\n');
            // Each manifest line is name|install path|remote path|size in bytes, so three bytes
            // give 3.
            Assert.Contains("j7a.txt|inst|remote/a|3", lines);
            Assert.Contains("j7b.txt|inst|remote/b|1", lines);
        }

        [Fact]
        public async Task Job08_DownloadsRaiseOneEventPerFile()
        {
            var admin = Connect("J8ADM");
            var names = new List<string> { "j8a", "j8b", "j8c", "j8d" };
            foreach (var name in names)
                Assert.True(await admin.AddNewFile(name, "i", "r", Encoding.UTF8.GetBytes("data " + name)));
            var files = new ConcurrentQueue<string>();
            admin.FileReceivedEvent += (name, data) => files.Enqueue(name + "=" + Encoding.UTF8.GetString(data));
            var debug = Debug();

            admin.RequestFile("j8a");
            admin.RequestFile("j8missing");
            // A missing file raises no FileReceivedEvent and shows only as a debug line, so files
            // stays at one.
            Assert.True(Until(() => files.Count == 1 && debug.Any(m => m.EndsWith("No data received for file j8missing"))));

            admin.RequestFiles(names);
            // Four names give four events, one per file: 1 + 4 = 5.
            Assert.True(Until(() => files.Count == 5));

            admin.RequestBatchFiles(new List<string> { "j8b", "j8gone", "j8d" });
            // The hub sends zero bytes for j8gone, which the client reports in the debug log
            // instead of an event, so only j8b and j8d are added: 5 + 2 = 7.
            Assert.True(Until(() => files.Count == 7 && debug.Any(m => m.EndsWith("No data received for file j8gone"))));
            // Sorted with ordinal order because events may arrive in any order. j8a, j8b and j8d
            // were fetched twice, j8c once.
            Assert.Equal(new[] { "j8a=data j8a", "j8a=data j8a", "j8b=data j8b", "j8b=data j8b", "j8c=data j8c", "j8d=data j8d", "j8d=data j8d" },
                files.OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public async Task Job09_ManageFiles()
        {
            var admin = Connect("J9ADM");
            var files = new ConcurrentQueue<string>();
            admin.FileReceivedEvent += (name, data) => files.Enqueue(name + "=" + string.Join(",", data));

            Assert.True(await admin.AddNewFile("j9.txt", "i1", "r1", new byte[] { 1 }));
            // A second add under a used name is refused, even with other data.
            Assert.False(await admin.AddNewFile("j9.txt", "i1", "r1", new byte[] { 2 }));
            Assert.True(await admin.ModifyFile("j9.txt", new byte[] { 7, 7 }));
            admin.RequestFile("j9.txt");
            Assert.True(Until(() => files.Contains("j9.txt=7,7")));

            Assert.True(await admin.RemoveFile("j9.txt"));
            // Once removed, the file can no longer be modified, and it drops out of the manifest
            // although the hub still knows the name.
            Assert.False(await admin.ModifyFile("j9.txt", new byte[] { 3 }));
            Assert.DoesNotContain("j9.txt|", manifestOf(admin));

            // Reinstating brings the name back with new paths and data, so its manifest line shows
            // i2, r2 and size 1.
            Assert.True(await admin.ReinstateFile("j9.txt", "i2", "r2", new byte[] { 5 }));
            Assert.Contains("j9.txt|i2|r2|1", manifestOf(admin).Split('\n'));
        }

        [Fact]
        public async Task Job10_ManageUsers()
        {
            var admin = Connect("J10ADM");
            var user1 = Connect("J10U1");
            Connect("J10U2");
            var user3 = Connect("J10U3", "Cap_103");
            string users = null;
            admin.UsersReceivedEvent += value => users = value;
            // Matches on the id plus '|' so that one id cannot match a longer id with the same
            // start, and gives null once the user is gone.
            Func<string, string> line = uid => users.Split('\n').SingleOrDefault(l => l.StartsWith(uid + "|"));

            admin.RequestUsers();
            // Line fields are id|name|group|uac|flags|into|fixed, so a new user has an empty name,
            // group PUBLIC and fixed 0.
            Assert.True(Until(() => users != null && line("J10U3") == "J10U3||PUBLIC||||0"));

            Assert.True(await admin.ChangeUsersGroup(new[] { "J10U1", "J10U2" }, "ATC"));
            // Read at once without Until, because the awaited admin call has already delivered the
            // updated user list.
            Assert.Equal("J10U2||ATC||||0", line("J10U2"));

            // BlockUsers is not awaited, hence Until. BLOCKED lands in the flags field.
            admin.BlockUsers(new[] { "J10U1", "J10U2" });
            Assert.True(Until(() => line("J10U2") == "J10U2||ATC||BLOCKED||0"));
            admin.UnblockUser("J10U1");
            Assert.True(Until(() => line("J10U1") == "J10U1||ATC||||0"));
            Assert.Equal("J10U2||ATC||BLOCKED||0", line("J10U2"));

            Assert.True(await admin.SetUserName("J10U1", "Bob"));
            Assert.Equal("J10U1|Bob|ATC||||0", line("J10U1"));
            Assert.True(await admin.FixUserName("J10U3", "Fixed"));
            Assert.Equal("J10U3|Fixed|PUBLIC||||1", line("J10U3"));
            user3.SendMessage("IAM:Other");
            user1.SendMessage("IAM:Carl");
            // IAM renames a user whose name is not fixed, so J10U1 becomes Carl while J10U3 keeps
            // Fixed. The list is requested again in the loop because IAM brings no list back.
            Assert.True(Until(() => { admin.RequestUsers(); return line("J10U1").StartsWith("J10U1|Carl|"); }));
            Assert.Equal("J10U3|Fixed|PUBLIC||||1", line("J10U3"));
            // The name is cleared only when it matches, and the fixed mark is cleared with it.
            Assert.True(await admin.RemoveUserName("J10U3", "Fixed"));
            Assert.Equal("J10U3||PUBLIC||||0", line("J10U3"));

            Assert.True(await admin.SetUserPermission("J10U2", "7"));
            Assert.Equal("J10U2||ATC|7|BLOCKED||0", line("J10U2"));
            Assert.True(await admin.ConsolidateUsers(new List<string> { "J10U1", "J10U2", "J10U3" }));
            // Consolidation points every later id at the first, so J10U2 and J10U3 carry J10U1 in
            // the into field while J10U1 is unchanged.
            Assert.Equal(new[] { "J10U1|Carl|ATC||||0", "J10U2||ATC|7|BLOCKED|J10U1|0", "J10U3||PUBLIC|||J10U1|0" },
                new[] { line("J10U1"), line("J10U2"), line("J10U3") });
            Assert.True(await admin.UnconsolidateUsers("J10U3"));
            Assert.Equal("J10U3||PUBLIC||||0", line("J10U3"));

            Assert.True(await admin.RemoveUser("J10U1"));
            Assert.Null(line("J10U1"));
            Assert.True(await admin.RemoveUsers(new[] { "J10U2", "J10U3" }));
            // Removed users drop out of the list, so both lines come back null.
            Assert.Equal(new string[] { null, null }, new[] { line("J10U2"), line("J10U3") });
        }

        [Fact]
        public void Job11_ControllersListsTheJoinedCallsigns()
        {
            var client = Connect("J11A", "Cap_111");
            Connect("J11B", "Cap_112");
            Connect("J11C");

            var controllers = Controllers(client).Split(',');

            // Only sessions that joined with a callsign appear, and the prefix filter keeps out
            // other tests' callsigns.
            Assert.Equal(new[] { "Cap_111", "Cap_112" }, controllers.Where(c => c.StartsWith("Cap_11")));
        }

        [Fact]
        public void Job12_ControlFlagsReachTheClientsOfTheirKey()
        {
            // UseRealHub moves these clients to another deployment, so the ALL flag below does not
            // reach clients of tests on the default one.
            Action<vStripsCommsHttp> secondDeployment = c => c.UseRealHub = true;
            var admin = Connect("J12ADM", null, secondDeployment);
            var client = Connect("J12A", "Cap_121", secondDeployment);
            var other = Connect("J12B", "Cap_122", secondDeployment);
            string clientFlags = null, otherFlags = null, all = null;
            client.ControlFlagsChanged += flags => clientFlags = string.Join(",", flags);
            other.ControlFlagsChanged += flags => otherFlags = string.Join(",", flags);
            admin.AllControlFlagsReceived += flags => all = flags;

            admin.AddDynamicControlFlag("J12A", "F1");
            admin.AddDynamicControlFlag("ALL", "G");
            // The flags under ALL come before the user's own, so J12A sees G,F1 although F1 was
            // added first, while the other client sees only G.
            Assert.True(Until(() => clientFlags == "G,F1" && otherFlags == "G", client, other));
            Assert.Equal(new[] { "G", "F1" }, client.ControlFlags);

            admin.RequestDynamicControlFlags();
            Assert.True(Until(() => all != null));
            // Each line is key:flags. Dictionary order is not fixed, so the lines are sorted
            // before the comparison.
            Assert.Equal(new[] { "ALL:G", "J12A:F1" }, all.Split('\n').OrderBy(f => f, StringComparer.Ordinal));

            admin.DeleteDynamicControlFlag("J12A", "F1");
            admin.DeleteDynamicControlFlag("ALL", "G");
            // When a key loses its last flag, the hub drops the key and sends an empty FLAGS line,
            // which the clients report as empty text.
            Assert.True(Until(() => clientFlags == "" && otherFlags == "", client, other));
        }

        [Fact]
        public void Job13_TracesReachTheirObserversUntilTheyStop()
        {
            var client = Connect("J13A", "Cap_131");
            var other = Connect("J13B", "Cap_132");
            var observer = Connect("J13O", "Cap_133");
            var toClient = Messages(client);
            var toObserver = Messages(observer);
            string names = null;
            observer.TraceFilesnamesReceived += list => names = string.Join(",", list.OrderBy(n => n, StringComparer.Ordinal));

            // Observing is not awaited, so the data is sent again until it arrives.
            observer.ObserveTraceData("J13A");
            // Observing J13A forwards only traces from that user id.
            Assert.True(Until(() => { client.SendTraceData("j13a", "one"); return toObserver.Contains("TRACE:J13A:j13a:one"); }, observer));
            observer.ObserveTraceData("ALL");
            // ALL forwards every user's traces, so J13B's traces now arrive.
            Assert.True(Until(() => { other.SendTraceData("j13b", "two"); return toObserver.Contains("TRACE:J13B:j13b:two"); }, observer));
            observer.AddTraceDataComment("j13a", "checked");
            observer.RequestTraceFilenames();
            // The comment call is not checked directly. The filename list shows both trace ids the
            // hub holds.
            Assert.True(Until(() => names == "j13a,j13b"));

            client.ObserveTraceData("ALL");
            // The client observes ALL so that its own traces come back to it, showing when the hub
            // has handled each one.
            Assert.True(Until(() => { client.SendTraceData("j13a", "seen"); return toClient.Contains("TRACE:J13A:j13a:seen"); }, client));
            observer.UnobserveTraceData();
            // Once the hub has passed a trace to the client, a message relayed after it reaches the
            // observer after anything queued for it before: by then the trace must not be there.
            bool relayed(string mark)
            {
                other.SendMessage(mark);
                return Until(() => toObserver.Contains(mark), observer);
            }
            var count = 0;
            // UnobserveTraceData is not awaited, so each round sends a fresh trace and a fresh
            // mark, and the loop ends only once a round shows the trace no longer forwarded.
            Assert.True(Until(() =>
            {
                var text = "after" + ++count;
                client.SendTraceData("j13a", text);
                return Until(() => toClient.Contains("TRACE:J13A:j13a:" + text), client)
                    && relayed("MARK" + count) && !toObserver.Contains("TRACE:J13A:j13a:" + text);
            }));
        }
    }
}
