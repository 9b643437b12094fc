/*
 * Runs one client session against a hub over HTTP POST. SendAuth1 obtains a session number and
 * builds a 16-byte client key and a 16-byte server key by hashing two nonces and a fixed secret.
 * Later requests carry the client key in their body, and each checked reply must start with the
 * server key. Every request goes through postAsyncWithRetry, which puts the hub address and server
 * number in front of the path. Most methods strip the key from the reply and keep the rest as text
 * in a public property, as raw bytes, or as '^'-separated messages handed back to the owning comms
 * object. Once StartPoll runs, a timer calls that owner every five seconds; public methods return
 * false or null instead of throwing and report exceptions to the owner, except RequestFile, which
 * prints them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace vStripsComms
{
    /// <summary>
    /// One instance belongs to one login: uid, serverId and the owner are fixed at construction,
    /// while sid and both keys are replaced each time SendAuth1 succeeds.
    /// </summary>
    class HubClientHttp
    {
        // The environment variable HUB_URL points the client at another hub.
        private string host = (Environment.GetEnvironmentVariable("HUB_URL") ?? @"http://hub.example:22224").TrimEnd('/');
        
        
        private delegate Task<bool> ActionMethod();
        

        /// <summary>
        /// Session number taken from the first four bytes of the AUTH/1 reply; it goes into the SID
        /// query value of every later request.
        /// </summary>
        private int sid;
        /// <summary>
        /// Alternates 0, 1, 0, ... and advances only after a poll whose reply passed the key check,
        /// so a failed poll is sent again with the same SEQ value.
        /// </summary>
        private int pollSequence;


        /// <summary>
        /// Raises PollTimer_Elapsed; it stays disabled until StartPoll sets the interval and
        /// enables it.
        /// </summary>
        private System.Timers.Timer pollTimer = new System.Timers.Timer();
        /// <summary>
        /// Filled by RequestFiles with file name mapped to file bytes; it is cleared at the start
        /// of each RequestFiles call, so it holds only the latest batch, or whatever was parsed
        /// before a failure.
        /// </summary>
        public Dictionary<string, byte[]> BatchData = new Dictionary<string, byte[]>();

        /// <summary>
        /// Text payload of the last successful RequestControllers; null when the hub sent only the
        /// key.
        /// </summary>
        public string Controllers;
        /// <summary>
        /// Starts as PUBLIC and is replaced by the LOGON reply payload; an empty payload leaves the
        /// previous value in place.
        /// </summary>
        public string UserGroup { get; private set; } = "PUBLIC";

        // specific for this client's login
        private string uid;

        /// <summary>
        /// Second path segment of every request URL, set once by the constructor.
        /// </summary>
        private string serverId = "0";

        /// <summary>
        /// Holds bytes 0-15 of the SHA-512 digest computed in SendAuth1. It is sent as the whole
        /// body, or as the start of the body, of every request after AUTH/1.
        /// </summary>
        private byte[] clientKey = new byte[16]; // send
        /// <summary>
        /// Holds bytes 16-31 of the same digest. Each reply is compared against it byte by byte
        /// before its payload is used; AUTH/2 and DEAUTH replies must equal it exactly.
        /// </summary>
        private byte[] serverKey = new byte[16]; // expect

        /// <summary>
        /// Owner that receives timer ticks, parsed messages and exception reports, and supplies
        /// ThisVersion and LoginName for the login and join requests.
        /// </summary>
        private vStripsCommsHttp vStripsComms;

        public List<string> ControlFlags { get; } = new List<string>();
        /// <summary>
        /// Raw text of the last successful FLAGS reply; an empty string when the hub sent only the
        /// key.
        /// </summary>
        public string AllControlFlags { get; private set; }
        /// <summary>
        /// Replaced as a whole, never appended to, by RequestTraceFilenames.
        /// </summary>
        public List<string> TraceFilenames { get; private set; } = new List<string>();

        /// <summary>
        /// Only stores the session identity and hooks the timer. No request is sent and polling
        /// does not start until the owner calls StartPoll.
        /// </summary>
        public HubClientHttp(string id, string serverNum, vStripsCommsHttp comms)
        {
            uid = id;
            serverId = serverNum;
            vStripsComms = comms;
            // Removing the handler before adding it keeps a single handler attached, so one tick
            // produces one DoPoll call.
            pollTimer.Elapsed -= PollTimer_Elapsed;
            pollTimer.Elapsed += PollTimer_Elapsed;
        }

        private void PollTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, because the timer has no synchronizing object, not on
            // the thread that called StartPoll. It only forwards the tick; what a poll does is
            // decided by the owner's DoPoll.
            vStripsComms.DoPoll();
        }

        /// <summary>
        /// Backing field for the client property, created lazily there.
        /// </summary>
        private HttpClient _client;

        /// <summary>
        /// Created on first use with a 20-second timeout; a timeout surfaces as an exception, which
        /// postAsyncWithRetry counts as a failed attempt. The setter can swap in another instance,
        /// and setting null makes the next read build a fresh one with the same timeout.
        /// </summary>
        private HttpClient client
        {
            get
            {
                if (_client == null)
                {
                    _client = new HttpClient()
                    {
                        Timeout = TimeSpan.FromSeconds(20)
                    };
                }

                return _client;
            }
            set
            {
                _client = value;
            }
        }

        /// <summary>
        /// Has no await, so it completes synchronously and the Task only wraps true. Calling it
        /// again while running just re-applies the same interval.
        /// </summary>
        public async Task<bool> StartPoll()
        {
            // Ticks come 5000 ms apart. AutoReset keeps its default of true, so ticks repeat until
            // StopPoll disables the timer.
            pollTimer.Interval = 5000;
            pollTimer.Enabled = true;
            return true;
        }

        public async Task<bool> StopPoll()
        {
            // Stops future ticks only; a DoPoll already running from an earlier tick is not
            // interrupted.
            pollTimer.Enabled = false;
            return true;
        }

        /// <summary>
        /// Percent-encodes a value for the query; a null value is sent empty.
        /// </summary>
        private static string escape(string value)
        {
            // EscapeDataString also encodes ',' and '&', so escaped values later joined with ','
            // are not mistaken for separators or for extra query parameters.
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Sends content to host/serverId/url and makes up to three attempts. Only a thrown
        /// exception, such as a network failure or the 20-second timeout, causes a retry, and the
        /// retry follows at once with no delay. An HTTP error status is not an exception, so it is
        /// returned to the caller like any other response.
        /// </summary>
        async Task<HttpResponseMessage> postAsyncWithRetry(string url, byte[] content)
        {
            // Retry
            int retryCount = 0;
            // Attempts 0 and 1 swallow their exception; attempt 2 rethrows it, so the caller's
            // catch sees only the final error.
            while (retryCount < 3)
            {
                try
                {
                    // Example: url POLL?SID=7&SEQ=1 with serverId 0 posts to host +
                    // "/0/POLL?SID=7&SEQ=1". A new ByteArrayContent is built on each attempt from
                    // the same byte array.
                    return await client.PostAsync(host + "/" + serverId + "/" + url, new ByteArrayContent(content)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The last try's failure goes to the caller, which reports it.
                    if (retryCount == 2)
                        throw;
                }

                retryCount++;
            }

            return null;
        }

        /// <summary>
        /// Posts the client key to POLL with the current sequence. The reply is the server key
        /// followed by zero or more '^'-separated messages, which go to the owner through
        /// processMessages.
        /// </summary>
        public async Task<bool> SendPoll()
        {
            try
            {
                var url = string.Format("POLL?SID={0}&SEQ={1}",
                                        sid, pollSequence);
                // Every checked request below follows this pattern: post, read the whole body,
                // reject a non-OK status or a short body, then compare the key prefix.
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                // Always 16, because serverKey is allocated once and SendAuth1 only copies into
                // it.
                var skLen = serverKey.Length;
                // A reply shorter than the key cannot contain it, so it is rejected here before
                // the comparison loop indexes past its end.
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed POLL : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                // Stops at the first differing byte; success stays true only if all 16 bytes
                // match. Example: if byte 3 differs, the loop ends after i = 3 with success false
                // and the payload is never decoded.
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed POLL");
                    return false;
                }

                // Example: a 16-byte key followed by "A^B" gives responseLen 19 and messagesLen 3,
                // decoded as UTF-8 from offset 16.
                var messagesLen = responseLen - skLen;
                if (messagesLen > 0)
                {
                    // messages waiting
                    var message = Encoding.UTF8.GetString(responseBytes, skLen, messagesLen);
                    // An exception while handling messages is reported but does not fail the poll,
                    // so the sequence still advances for this reply.
                    try
                    {
                        processMessages(message);
                    }
                    catch (Exception ex)
                    {
                        vStripsComms.ReportException(ex, "EXCEPTION : <> : SendPoll : processMessages");
                    }
                }

                // (0+1)&1 = 1 and (1+1)&1 = 0, so the value only ever alternates between 0 and 1.
                pollSequence = (pollSequence + 1) & 1;
                return true;
            }
            catch (Exception ex)
            {
                // Reached when all three attempts throw or on any other exception; pollSequence is
                // then left unchanged for the next poll.
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendPoll");
                return false;
            }
        }

        public string ReceivedManifest { get; private set; }


        /// <summary>
        /// Same checked exchange as SendPoll, but the payload after the key is stored in
        /// ReceivedManifest instead of being parsed into messages.
        /// </summary>
        public async Task<bool> RequestManifest()
        {
            try
            {
                var url = string.Format("MANIFEST?SID={0}",
                                        sid);
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REQUEST MANIFEST : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REQUEST MANIFEST");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                // An earlier manifest is overwritten with null when the reply carries only the
                // key, so after a successful call the property reflects this reply alone. A failed
                // call leaves the old value.
                ReceivedManifest = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RequestManifest");
                return false;
            }
        }

        public string ReceivedUsers { get; private set; }


        /// <summary>
        /// Fetches the user list text into ReceivedUsers. The admin user calls below store their
        /// replies in the same property, so it holds whichever of them succeeded last.
        /// </summary>
        public async Task<bool> RequestUsers()
        {
            try
            {
                var url = string.Format("ADMIN/USERS?SID={0}",
                                        sid);
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REQUEST USERS : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REQUEST USERS");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RequestUsers");
                return false;
            }
        }
        
        /// <summary>
        /// Each id is escaped before joining with ',', so an id containing a comma is sent as %2C
        /// and stays one id. An empty collection sends USERS with no value, and a null collection
        /// throws into the catch.
        /// </summary>
        public async Task<bool> ChangeUsersGroup(IEnumerable<string> userIds, string newGroup)
        {
            try
            {
                var url = string.Format("ADMIN/USER/GROUP?SID={0}&USERS={1}&GROUP={2}",
                                        sid, string.Join(",", userIds.Select(escape)), escape(newGroup));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed CHANGE USER GROUP : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed CHANGE USER GROUP");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                // As in the other user admin calls, the reply payload replaces ReceivedUsers, so a
                // successful change also refreshes the cached list.
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : ChangeUsersGroup");
                return false;
            }
        }
        /// <summary>
        /// Stores the payload after the key in Controllers; a key-only reply sets it to null, while
        /// a failed call keeps the old text.
        /// </summary>
        public async Task<bool> RequestControllers()
        {
            try
            {
                var url = string.Format("CONTROLLERS?SID={0}",
                                        sid);
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REQUEST CONTROLLERS : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REQUEST CONTROLLERS");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                Controllers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RequestControllers");
                return false;
            }
        }

        /// <summary>
        /// Same request shape as ChangeUsersGroup, with a FLAG value instead of GROUP; userIds is
        /// enumerated once, while the URL is built.
        /// </summary>
        public async Task<bool> AddUserFlag(IEnumerable<string> userIds, string flag)
        {
            try
            {
                var url = string.Format("ADMIN/USER/FLAG/ADD?SID={0}&USERS={1}&FLAG={2}",
                                        sid, string.Join(",", userIds.Select(escape)), escape(flag));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed ADD USER FLAG : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed ADD USER FLAG");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : AddUserFlag");
                return false;
            }
        }

        /// <summary>
        /// Mirrors AddUserFlag on the REMOVE path; the reply also replaces ReceivedUsers.
        /// </summary>
        public async Task<bool> RemoveUserFlag(IEnumerable<string> userIds, string flag)
        {
            try
            {
                var url = string.Format("ADMIN/USER/FLAG/REMOVE?SID={0}&USERS={1}&FLAG={2}",
                                        sid, string.Join(",", userIds.Select(escape)), escape(flag));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REMOVE USER FLAG : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REMOVE USER FLAG");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RemoveUserFlag");
                return false;
            }
        }

        /// <summary>
        /// Shared by SetUserName, RemoveUserName and FixUserName. The function value becomes a path
        /// segment and is not escaped, so it is limited to the fixed words those wrappers pass.
        /// </summary>
        private async Task<bool> modifyUserName(string userId, string name, string function)
        {
            try
            {
                // Example: function SET with user u1 and name Bob yields
                // ADMIN/USER/NAME/SET?SID=7&USER=u1&NAME=Bob.
                var url = string.Format("ADMIN/USER/NAME/{0}?SID={1}&USER={2}&NAME={3}",
                                        function, sid, escape(userId), escape(name));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed MODIFY USER NAME : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed MODIFY USER NAME");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : modifyUserName");
                return false;
            }
        }

        /// <summary>
        /// Each wrapper only chooses the path word. None of them can throw, because modifyUserName
        /// catches and reports its own exceptions and returns false.
        /// </summary>
        public async Task<bool> SetUserName(string userId, string name)
        {
            return await modifyUserName(userId, name, "SET");
        }

        /// <summary>
        /// Sends the name too, as NAME, even though the path word is REMOVE.
        /// </summary>
        public async Task<bool> RemoveUserName(string userId, string name)
        {
            return await modifyUserName(userId, name, "REMOVE");
        }

        public async Task<bool> FixUserName(string userId, string name)
        {
            return await modifyUserName(userId, name, "FIX");
        }
        /// <summary>
        /// Uses the same ADMIN/USER/REMOVE path as RemoveUsers, but with a single USER value
        /// instead of a USERS list.
        /// </summary>
        public async Task<bool> RemoveUser(string userId)
        {
            try
            {
                var url = string.Format("ADMIN/USER/REMOVE?SID={0}&USER={1}",
                                        sid, escape(userId));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REMOVE USER : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REMOVE USER");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RemoveUser");
                return false;
            }
        }

        /// <summary>
        /// List form of RemoveUser: ids are escaped and then joined with ','; the reply replaces
        /// ReceivedUsers.
        /// </summary>
        public async Task<bool> RemoveUsers(IEnumerable<string> userIds)
        {
            try
            {
                var url = string.Format("ADMIN/USER/REMOVE?SID={0}&USERS={1}",
                                        sid, string.Join(",", userIds.Select(escape)));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REMOVE USERS : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REMOVE USERS");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RemoveUsers");
                return false;
            }
        }

        /// <summary>
        /// Unlike the other list calls, ids are joined with '-' here. Example: ["a", "b"] sends
        /// USERS=a-b. A null list throws into the catch, which reports it.
        /// </summary>
        public async Task<bool> ConsolidateUsers(List<string> users)
        {
            try
            {
                var url = string.Format("ADMIN/USER/CONSOLIDATE?SID={0}&USERS={1}",
                                        sid, string.Join("-", users.Select(escape)));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed CONSOLIDATE USERS : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed CONSOLIDATE USERS");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : ConsolidateUsers");
                return false;
            }
        }

        /// <summary>
        /// Single-user counterpart of ConsolidateUsers that sends one USER value; the reply
        /// replaces ReceivedUsers.
        /// </summary>
        public async Task<bool> UnconsolidateUsers(string userId)
        {
            try
            {
                var url = string.Format("ADMIN/USER/UNCONSOLIDATE?SID={0}&USER={1}",
                                        sid, escape(userId));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed UNCONSOLIDATE USERS : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed UNCONSOLIDATE USERS");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : UnconsolidateUsers");
                return false;
            }
        }
        /// <summary>
        /// Only the status and key check decide the result; any payload after the key is ignored.
        /// </summary>
        public async Task<bool> RemoveFile(string name)
        {
            try
            {
                var url = string.Format("ADMIN/FILE/DELETE?SID={0}&FILE={1}",
                                        sid, escape(name));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REMOVE FILE : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REMOVE FILE");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RemoveFile");
                return false;
            }
        }

        /// <summary>
        /// The body is the 16-byte client key followed directly by the file bytes, so the file
        /// starts at offset 16. Example: 100 data bytes give a 116-byte body.
        /// </summary>
        public async Task<bool> AddNewFile(string name, string installPath, string remotePath, byte[] data)
        {
            try
            {
                // A null data array throws here; the catch reports it and the method returns
                // false.
                var newData = new byte[clientKey.Length + data.Length];
                clientKey.CopyTo(newData, 0);
                data.CopyTo(newData, clientKey.Length);

                // The name and both paths are escaped, so '/' or '\' inside them are sent encoded
                // rather than read as parts of the request path.
                var url = string.Format("ADMIN/FILE/ADD?SID={0}&FILE={1}&IPATH={2}&RPATH={3}",
                                        sid, escape(name), escape(installPath), escape(remotePath));
                var response = await postAsyncWithRetry(url, newData).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed ADD NEW FILE : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed ADD NEW FILE");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : AddNewFile");
                return false;
            }
        }
        
        /// <summary>
        /// Same body layout as AddNewFile, but only the file name travels in the query; no install
        /// or remote path is sent.
        /// </summary>
        public async Task<bool> ModifyFile(string name, byte[] data)
        {
            try
            {
                var newData = new byte[clientKey.Length + data.Length];
                clientKey.CopyTo(newData, 0);
                data.CopyTo(newData, clientKey.Length);

                var url = string.Format("ADMIN/FILE/MODIFY?SID={0}&FILE={1}",
                                        sid, escape(name));
                var response = await postAsyncWithRetry(url, newData).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed MODIFY FILE : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed MODIFY FILE");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : ModifyFile");
                return false;
            }
        }
        
        /// <summary>
        /// Same request shape and body layout as AddNewFile, on the REINSTATE path.
        /// </summary>
        public async Task<bool> ReinstateFile(string name, string installPath, string remotePath, byte[] data)
        {
            try
            {
                var newData = new byte[clientKey.Length + data.Length];
                clientKey.CopyTo(newData, 0);
                data.CopyTo(newData, clientKey.Length);

                var url = string.Format("ADMIN/FILE/REINSTATE?SID={0}&FILE={1}&IPATH={2}&RPATH={3}",
                                        sid, escape(name), escape(installPath), escape(remotePath));
                var response = await postAsyncWithRetry(url, newData).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed REINSTATE FILE : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed REINSTATE FILE");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : ReinstateFile");
                return false;
            }
        }
        /// <summary>
        /// The parameter uid hides the uid field, so the id sent is the argument and not this
        /// session's own login id.
        /// </summary>
        public async Task<bool> SetUserPermission(string uid, string permission)
        {
            try
            {
                var url = string.Format("ADMIN/USER/UAC?SID={0}&USER={1}&UAC={2}",
                                        sid, escape(uid), escape(permission));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed SET USER PERMISSION : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed SET USER PERMISSION");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                ReceivedUsers = messagesLen > 0 ? Encoding.UTF8.GetString(responseBytes, skLen, messagesLen) : null;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SetUserPermission");
                return false;
            }
        }

        /// <summary>
        /// The body is the client key followed by the UTF-8 message. The reply may carry queued
        /// messages, which are handled as in SendPoll, but pollSequence is not changed here.
        /// </summary>
        public async Task<bool> SendMessage(string message)
        {
            try
            {
                // A null message throws here; the catch reports it and the method returns false.
                var messageBytes = Encoding.UTF8.GetBytes(message);
                var data = new byte[clientKey.Length + messageBytes.Length];
                clientKey.CopyTo(data, 0);
                messageBytes.CopyTo(data, clientKey.Length);

                var url = string.Format("MESSAGE?SID={0}", sid);
                var response = await postAsyncWithRetry(url, data).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed MESSAGE : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed MESSAGE");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                if (messagesLen > 0)
                {
                    // messages waiting
                    var responseMessage = Encoding.UTF8.GetString(responseBytes, skLen, messagesLen);
                    try
                    {
                        processMessages(responseMessage);
                    }
                    catch (Exception ex)
                    {
                        vStripsComms.ReportException(ex, "EXCEPTION : <> : SendMessage : processMessages");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendMessage");
                return false;
            }
        }

        /// <summary>
        /// Accepts only a reply that is exactly the server key; a shorter reply or any payload
        /// after the key fails. sid and both keys are not cleared, so they stay in place until the
        /// next SendAuth1.
        /// </summary>
        public async Task<bool> SendDeauth()
        {
            try
            {
                var url = string.Format("DEAUTH?SID={0}", sid);
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                // Because the length must equal the key length, the loop below can safely use
                // responseBytes.Length as its bound.
                if (response.StatusCode != HttpStatusCode.OK || responseBytes.Length != serverKey.Length)
                {
                    Console.WriteLine(string.Format("Failed DEAUTH : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < responseBytes.Length; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed DEAUTH");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendDeauth");
                return false;
            }
        }

        /// <summary>
        /// First step of the handshake and the only request sent without a key. The body is a fresh
        /// 16-byte GUID nonce, and the reply gives sid and the server nonce from which both keys
        /// are computed. It must succeed before the others, since they send clientKey and check
        /// serverKey as set here.
        /// </summary>
        public async Task<bool> SendAuth1()
        {
            try
            {
                var url = @"AUTH/1";
                var clientNonce = Guid.NewGuid().ToByteArray();
                var response = await postAsyncWithRetry(url, clientNonce).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                // Needs at least 20 bytes: 4 for sid and 16 or more for the server nonce. No key
                // is checked, because none exists yet for this session.
                if (response.StatusCode != HttpStatusCode.OK || responseBytes.Length < 20)
                {
                    Console.WriteLine(string.Format("Failed AUTH1 : {0}", response.StatusCode));
                    return false;
                }
                // BitConverter reads the four bytes in the machine's byte order, which is
                // little-endian on common platforms.
                sid = BitConverter.ToInt32(responseBytes, 0);

                // Everything after sid counts as the nonce, so its length follows the reply: 20
                // bytes give 16, and 36 give 32.
                var serverNonce = new byte[responseBytes.Length - 4];
                Array.Copy(responseBytes, 4, serverNonce, 0, serverNonce.Length);

                // A fixed secret is mixed into the hash, so the two nonces exchanged in the clear
                // are not enough on their own to compute the keys.
                var appSecret = Encoding.UTF8.GetBytes(@"APP_SECRET_PLACEHOLDER");

                // Layout is client nonce (16 bytes), then server nonce, then secret. The order
                // matters, because any other order gives a different digest than the hub computes.
                var secureKeySource = new byte[clientNonce.Length + serverNonce.Length + appSecret.Length];
                clientNonce.CopyTo(secureKeySource, 0);
                serverNonce.CopyTo(secureKeySource, clientNonce.Length);
                appSecret.CopyTo(secureKeySource, clientNonce.Length + serverNonce.Length);

                using (var hasher = new SHA512Managed())
                {
                    // SHA-512 gives 64 bytes: bytes 0-15 become clientKey, bytes 16-31 become
                    // serverKey, and the remaining 32 are not kept. The arrays are overwritten in
                    // place, so both keys change together.
                    var secureKey = hasher.ComputeHash(secureKeySource);
                    Array.Copy(secureKey, clientKey, clientKey.Length);
                    Array.Copy(secureKey, clientKey.Length, serverKey, 0, serverKey.Length);
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendAuth1");
                return false;
            }
        }

        /// <summary>
        /// Second handshake step. It sends clientKey and accepts only a reply that is exactly
        /// serverKey, which shows both sides derived the same digest.
        /// </summary>
        public async Task<bool> SendAuth2()
        {
            try
            {
                var url = string.Format("AUTH/2?SID={0}", sid);
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                if (response.StatusCode != HttpStatusCode.OK || responseBytes.Length != serverKey.Length)
                {
                    Console.WriteLine(string.Format("Failed AUTH2 : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < responseBytes.Length; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed AUTH2");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendAuth2");
                return false;
            }
        }

        /// <summary>
        /// Runs after authentication and sends uid and the owner's ThisVersion, both escaped. The
        /// payload after the key is the user's group.
        /// </summary>
        public async Task<bool> SendLogin()
        {
            try
            {
                var url = string.Format("LOGON?SID={0}&UID={1}&VERSION={2}", sid, escape(uid), escape(vStripsComms.ThisVersion));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed LOGIN : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed LOGIN");
                    return false;
                }

                // Example: key plus "ADMIN" sets UserGroup to ADMIN, while a key-only reply keeps
                // PUBLIC or the group from an earlier login.
                var groupLen = responseLen - skLen;
                if (groupLen > 0)
                    UserGroup = Encoding.UTF8.GetString(responseBytes, skLen, groupLen);
                
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendLogin");
                return false;
            }
        }

        /// <summary>
        /// Sends the owner's LoginName as Callsign. As in SendPoll, any messages after the key go
        /// to processMessages, and a failure there is reported without failing the join.
        /// </summary>
        public async Task<bool> SendJoin()
        {
            try
            {
                var url = string.Format("JOIN?SID={0}&Callsign={1}", sid, escape(vStripsComms.LoginName));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                var responseLen = responseBytes.Length;
                var skLen = serverKey.Length;
                if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
                {
                    Console.WriteLine(string.Format("Failed JOIN : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < skLen; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed JOIN");
                    return false;
                }

                var messagesLen = responseLen - skLen;
                if (messagesLen > 0)
                {
                    // messages waiting
                    var message = Encoding.UTF8.GetString(responseBytes, skLen, messagesLen);
                    try
                    {
                        processMessages(message);
                    }
                    catch (Exception ex)
                    {
                        vStripsComms.ReportException(ex, "EXCEPTION : <> : SendJoin : processMessages");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendJoin");
                return false;
            }
        }
        /// <summary>
        /// Returns the bytes after the key. It returns null both on failure and for an empty file,
        /// so the result alone cannot tell those apart.
        /// </summary>
        public async Task<byte[]> RequestFile(string name)
        {
            try
            {
                var url = string.Format("FILE?SID={0}&FILE={1}", sid, escape(name));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                if (response.StatusCode != HttpStatusCode.OK || responseBytes.Length < serverKey.Length)
                {
                    Console.WriteLine(string.Format("Failed FILE : {0}", response.StatusCode));
                    return null;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < serverKey.Length; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed FILE");
                    return null;
                }

                var returnLen = responseBytes.Length - serverKey.Length;
                if (returnLen > 0)
                {
                    var ret = new byte[returnLen];
                    Array.Copy(responseBytes, serverKey.Length, ret, 0, ret.Length);
                    return ret;
                }

                return null;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this one prints the exception to the console instead
                // of reporting it to the owner.
                Console.WriteLine("EX RequestFile : " + name);
                // Walks the InnerException chain so the root cause is printed too, such as a
                // socket error wrapped in an HttpRequestException.
                while (ex != null)
                {
                    Console.WriteLine("    " + ex.Message);
                    ex = ex.InnerException;
                }

                return null;
            }
        }

        /// <summary>
        /// Reads one length-prefixed entry: a 4-byte length in machine byte order, then that many
        /// bytes, stored under name; it returns the index just past the entry. Example: index 16
        /// and length 3 copy bytes 20-22 and return 23.
        /// </summary>
        private int fillBatchData(string name, byte[] data, int index)
        {
            var len = BitConverter.ToInt32(data, index);
            index += 4;
            var file = new byte[len];
            // If the reply is shorter than the stated length, Array.Copy throws, and the catch in
            // RequestFiles reports it.
            Array.Copy(data, index, file, 0, len);

            // Assigned through the indexer, so a name listed twice keeps the later entry's bytes.
            BatchData[name] = file;

            return index + len;
        }

        /// <summary>
        /// Requests several files at once, with names escaped and joined with '!'. The reply holds
        /// no names, only length-prefixed entries, which are matched to names by position, so the
        /// hub must return them in the same order.
        /// </summary>
        public async Task<bool> RequestFiles(List<string> names)
        {
            // Cleared before the try, so after a failure BatchData holds nothing or only the
            // entries parsed before the error.
            BatchData.Clear();

            try
            {
                var url = string.Format("FILES?SID={0}&FILES={1}", sid, string.Join("!", names.Select(escape)));
                var response = await postAsyncWithRetry(url, clientKey).ConfigureAwait(false);
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                if (response.StatusCode != HttpStatusCode.OK || responseBytes.Length < serverKey.Length)
                {
                    Console.WriteLine(string.Format("Failed FILES : {0}", response.StatusCode));
                    return false;
                }

                // consume server key
                var success = true;
                for (var i = 0; success && i < serverKey.Length; ++i)
                    success = responseBytes[i] == serverKey[i];

                if (!success)
                {
                    Console.WriteLine("Failed FILES");
                    return false;
                }

                var returnLen = responseBytes.Length - serverKey.Length;
                if (returnLen > 0)
                {
                    var index = serverKey.Length;
                    foreach (var name in names)
                    {
                        index = fillBatchData(name, responseBytes, index);
                    }
                    // Any bytes after the last expected entry are ignored.
                    return true;
                }
                // A key-only reply counts as failure, even when names was empty.
                return false;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RequestFiles");
                return false;
            }
        }
        
        /// <summary>
        /// Posts the request and checks the server key. Returns the payload after the key, or null
        /// when the hub refused the request.
        /// </summary>
        private async Task<string> postChecked(string url, byte[] content, string name)
        {
            // Exceptions are not caught here; each caller's catch reports them under its own
            // method name.
            var response = await postAsyncWithRetry(url, content).ConfigureAwait(false);
            var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            var responseLen = responseBytes.Length;
            var skLen = serverKey.Length;
            if (response.StatusCode != HttpStatusCode.OK || responseLen < skLen)
            {
                Console.WriteLine(string.Format("Failed {0} : {1}", name, response.StatusCode));
                return null;
            }

            // consume server key
            var success = true;
            for (var i = 0; success && i < skLen; ++i)
                success = responseBytes[i] == serverKey[i];

            if (!success)
            {
                Console.WriteLine("Failed " + name);
                return null;
            }

            // An empty payload gives an empty string, not null, so callers that compare with null
            // treat a key-only reply as success.
            return Encoding.UTF8.GetString(responseBytes, skLen, responseLen - skLen);
        }

        public async Task<bool> AddDynamicFlag(string key, string flag)
        {
            try
            {
                var url = string.Format("ADMIN/FLAG/ADD?SID={0}&KEY={1}&FLAG={2}",
                                        sid, escape(key), escape(flag));
                // Success only means the hub accepted the request; the returned text is discarded.
                return await postChecked(url, clientKey, "ADD DYNAMIC FLAG").ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : AddDynamicFlag");
                return false;
            }
        }

        public async Task<bool> DeleteDynamicFlag(string key, string flag)
        {
            try
            {
                var url = string.Format("ADMIN/FLAG/DELETE?SID={0}&KEY={1}&FLAG={2}",
                                        sid, escape(key), escape(flag));
                // Same as AddDynamicFlag, on the DELETE path.
                return await postChecked(url, clientKey, "DELETE DYNAMIC FLAG").ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : DeleteDynamicFlag");
                return false;
            }
        }

        /// <summary>
        /// Stores the reply text in AllControlFlags. A key-only reply stores an empty string, while
        /// a failed call keeps the previous value.
        /// </summary>
        public async Task<bool> RequestDynamicFlags()
        {
            try
            {
                var url = string.Format("FLAGS?SID={0}", sid);
                var flags = await postChecked(url, clientKey, "REQUEST DYNAMIC FLAGS").ConfigureAwait(false);
                if (flags == null)
                    return false;

                AllControlFlags = flags;
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RequestDynamicFlags");
                return false;
            }
        }

        public async Task<bool> SendTraceData(string traceId, string traceData)
        {
            try
            {
                // The trace text travels UTF-8 encoded in the body after the client key; only the
                // trace id goes in the query.
                var traceBytes = Encoding.UTF8.GetBytes(traceData);
                var data = new byte[clientKey.Length + traceBytes.Length];
                clientKey.CopyTo(data, 0);
                traceBytes.CopyTo(data, clientKey.Length);

                var url = string.Format("TRACE?SID={0}&TRACE={1}", sid, escape(traceId));
                return await postChecked(url, data, "SEND TRACE DATA").ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : SendTraceData");
                return false;
            }
        }

        public async Task<bool> RequestTraceFilenames()
        {
            try
            {
                var url = string.Format("TRACE/FILES?SID={0}", sid);
                var names = await postChecked(url, clientKey, "REQUEST TRACE FILENAMES").ConfigureAwait(false);
                if (names == null)
                    return false;

                // An empty payload becomes an empty list rather than a list holding one empty
                // name; otherwise the text is split on ','. Example: "a,b" gives [a, b].
                TraceFilenames = names.Length > 0 ? names.Split(',').ToList() : new List<string>();
                return true;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : RequestTraceFilenames");
                return false;
            }
        }

        public async Task<bool> ObserveTraceData(string userId)
        {
            try
            {
                var url = string.Format("TRACE/OBSERVE?SID={0}&USER={1}", sid, escape(userId));
                // Only acceptance matters here; nothing from the reply is stored.
                return await postChecked(url, clientKey, "OBSERVE TRACE DATA").ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : ObserveTraceData");
                return false;
            }
        }

        public async Task<bool> AddTraceDataComment(string traceId, string comment)
        {
            try
            {
                // The comment text travels escaped in the query, not in the body, unlike the trace
                // data itself.
                var url = string.Format("TRACE/COMMENT?SID={0}&TRACE={1}&COMMENT={2}",
                                        sid, escape(traceId), escape(comment));
                return await postChecked(url, clientKey, "ADD TRACE DATA COMMENT").ConfigureAwait(false) != null;
            }
            catch (Exception ex)
            {
                vStripsComms.ReportException(ex, "EXCEPTION : <> : AddTraceDataComment");
                return false;
            }
        }

        /// <summary>
        /// Splits on '^' and passes each part to the owner in order. Empty parts are not skipped,
        /// so "A^^B" passes A, an empty string and B. Null or empty input sends nothing.
        /// </summary>
        private void processMessages(string rawMessage)
        {
            if (!string.IsNullOrEmpty(rawMessage))
            {
                var messages = rawMessage.Split('^');
                foreach (var message in messages)
                {
                    vStripsComms.ProcessMessage(message);
                }
            }
        }
    }
}
