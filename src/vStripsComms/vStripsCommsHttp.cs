using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace vStripsComms
{
    /// <summary>
    /// Create an instance of this class to start the connection to the comms server.
    /// The connection and communications are managed by a state machine.
    /// To shut down the connection, call the Stop method.
    /// </summary>
    public class vStripsCommsHttp
    {
        #region Properties
        /// <summary>
        /// Returns the underlying colour of the connection.
        /// </summary>
        public ConnectionColour ConnectionColour;

        /// <summary>
        /// This state machine records the status of the connection and communications and is used to trigger actions depending on
        /// status transitions.
        /// </summary>
        private StateMachine.StateMachine myMachine = new StateMachine.StateMachine();

        private object pollLock = new object();
        private bool pollInProgress;

        private HubClientHttp client;

        enum trigger
        {
            Start,
            ReadyToPoll,
            ReadyToLogin,
            ReadyToJoin,
            Failed,
            PassedAuth1,
            PassedAuth2,
            PassedPoll,
            PassedLogin,
            PassedJoin,
            PassedDeauth,
            Stop,

            RequestManifest,
            PassedRequestManifest,

            RequestUsers,
            PassedRequestUsers,
        }

        /// <summary>
        /// Gets/sets the login name of the user. This is a zero length string if the user doesn't have a login. This can include the seat
        /// number eg. "Cap_12" for Captain in seat 12.
        /// </summary>
        private string _loginName;

        private string _realName;

        /// <summary>
        /// Gets/sets the configured version of the calling software application.
        /// </summary>
        private string _thisVersion;

        /// <summary>
        /// Identifies the server deployment to target.
        /// </summary>
        private string serverType;

        /// <summary>
        /// Current aircraft/seat names. Prevents double-adding similar names.
        /// </summary>
        private Dictionary<string, char> _allSeats = new Dictionary<string, char>();

        /// <summary>
        /// List of seats currently connected on the server.
        /// </summary>
        private List<string> _serverSeats = new List<string>();

        /// <summary>
        /// Identifies the certificate of this user to the comms server.
        /// </summary>
        private string _uniqueId;

        /// <summary>
        /// Selects whether the live or the test server deployment is used.
        /// </summary>
        public TypeOfConnection ConnectionType;

        public bool UseRealHub;

        #endregion

        #region Data sent from comms on demand
        /// <summary>
        /// Event fired when comms receives a message.
        /// </summary>
        public event EventHandler vStripsMessageReceived;

        /// <summary>
        /// Event fired when the connection colour changes.
        /// </summary>
        public event EventHandler ConnectionColourChanged;

        /// <summary>
        /// Raised with true once logged in and with false after deauthentication.
        /// </summary>
        public event BoolEventHandler ManagementReadyEvent;

        /// <summary>
        /// Event fired when file manifest is received.
        /// </summary>
        public event StringEventHandler ManifestReceivedEvent;

        /// <summary>
        /// Called when we receive control flags.
        /// </summary>
        public event ControlFlagsChangedHandler ControlFlagsChanged;

        /// <summary>
        /// Called when we receive trace filenames.
        /// </summary>
        public event TraceFilesnamesReceivedHandler TraceFilesnamesReceived;

        /// <summary>
        /// Allows us to raise events for new file data available.
        /// </summary>
        public event NamedDataEventHandler FileReceivedEvent;

        /// <summary>
        /// User data received.
        /// </summary>
        public event StringEventHandler UsersReceivedEvent;

        /// <summary>
        /// Called when all control flags are received
        /// </summary>
        public event AllControlFlagsReceivedHandler AllControlFlagsReceived;

        /// <summary>
        /// Controller data received.
        /// </summary>
        public event StringEventHandler ControllersReceivedEvent;
        #endregion

        public event ExceptionRaisedHandler ExceptionRaised;
        public void ReportException(Exception ex, string s)
        {
            if (ExceptionRaised != null)
                ExceptionRaised(ex, s);
        }

        /// <summary>
        /// Called to do regular polling of the comms server
        /// </summary>
        public void DoPoll()
        {
            myMachine.Trigger(trigger.ReadyToPoll);
        }

        /// <summary>
        /// Starts the connection/communications
        /// </summary>
        public void Start()
        {
            // The server type is chosen from the id prefix first. When IsselleVio is true it
            // always uses "2", whatever the values of UseRealHub or ConnectionType.
            if (IsselleVio) serverType = "2";
            else if (UseRealHub) serverType = (ConnectionType == TypeOfConnection.Live) ? "0" : "1";
            else serverType = (ConnectionType == TypeOfConnection.Live) ? "2" : "3";

            // Seat state from an earlier session is discarded before the state machine is rebuilt.
            lock (_vStripSeatsLock)
            {
                _allSeats.Clear();
                _serverSeats.Clear();
            }

            initialiseStateMachine();

            // Without a unique id the machine is initialised but not started. Setting UniqueId
            // later fires Start.
            if (!string.IsNullOrEmpty(UniqueId))
            {
                // An existing client is reused, so the server type and id it was built with stay
                // in effect even if Start recomputes serverType.
                if (this.client == null)
                {
                    this.client = new HubClientHttp(this.UniqueId, this.serverType, this);
                }
                myMachine.Trigger(trigger.Start);
            }
        }

        /// <summary>
        /// Some on-ground action has caused a need to update the connection color
        /// </summary>
        public void LoginStateChanged(bool joined)
        {
            // The connection colour is green only when joined. Every other non-stopped state shows
            // amber, and Stop sets red.
            ConnectionColour = (joined ? ConnectionColour.Green : ConnectionColour.Amber);
            if (ConnectionColourChanged != null)
                ConnectionColourChanged(null, null);
        }

        /// <summary>
        /// Winding the connection down
        /// </summary>
        public void Stop()
        {
            // Stop is triggered first, so the polling stop and deauth run while the login name is
            // still set. Clearing LoginName afterwards happens outside any join state, so it does
            // not trigger a rejoin.
            myMachine.Trigger(trigger.Stop);
            LoginName = null;

            lock (_vStripSeatsLock)
            {
                _allSeats.Clear();
                _serverSeats.Clear();
            }
            ConnectionColour = ConnectionColour.Red;
            if (ConnectionColourChanged != null)
                ConnectionColourChanged(null, null);
        }

        /// <summary>
        /// Gets/sets the login name of the user. This is a zero length string if the user doesn't have a login. This can include the seat
        /// number eg. "Cap_12" for Captain in seat 12.
        /// </summary>
        public string LoginName
        {
            get
            {
                return _loginName;
            }
            set
            {
                // Setting the same name again does nothing. A changed name clears all seat
                // tracking and drops the colour to amber before any rejoin.
                if (value != _loginName)
                {
                    _loginName = value;
                    lock (_vStripSeatsLock)
                    {
                        _allSeats.Clear();
                        _serverSeats.Clear();
                    }
                    LoginStateChanged(false);

                    string currentState = this.myMachine.CurrentState;
                    // Joining again is only attempted from states that have a ReadyToJoin
                    // transition. In other states the new name is only stored, and sendLogin uses
                    // it after the next login.
                    if (currentState == "Active" || currentState == "LoggedIn")
                    {
                        this.myMachine.Trigger(trigger.ReadyToJoin);
                    }
                }
            }
        }

        public string RealName
        {
            get
            {
                // In selleVio mode the fixed name is returned and any stored real name is ignored.
                return IsselleVio ? "selleVio Aviation" : _realName;
            }
            set
            {
                _realName = value;
            }
        }

        /// <summary>
        /// Gets/sets the configured version of the calling software application.
        /// </summary>
        public string ThisVersion
        {
            get
            {
                return _thisVersion;
            }
            set
            {
                // Changing the version while authenticated starts a login. In any other state it
                // fires Failed, which sends the machine back to authentication or, from
                // SendingAuth1, retries after a delay.
                if (value != _thisVersion)
                {
                    _thisVersion = value;

                    if (this.myMachine.CurrentState == "Authenticated")
                    {
                        this.myMachine.Trigger(trigger.ReadyToLogin);
                    }
                    else
                        this.myMachine.Trigger(trigger.Failed);
                }
            }
        }

        /// <summary>
        /// Gets/sets the identity of the user connecting to the comms server.
        /// </summary>
        public string UniqueId
        {
            get
            {
                return _uniqueId;
            }
            set
            {
                _uniqueId = value;

                // The client can only be built once serverType is known, which Start sets. Setting
                // UniqueId before Start still fires the Start trigger, even though no client
                // exists yet.
                if (!string.IsNullOrEmpty(serverType) && this.client == null)
                {
                    this.client = new HubClientHttp(_uniqueId, serverType, this);
                }
                myMachine.Trigger(trigger.Start);
            }
        }

        /// <summary>
        /// Uses the unique id to determine which server type to contact.
        /// </summary>
        public bool IsselleVio
        {
            get
            {
                // The id prefix alone decides the selleVio mode, which also overrides RealName and
                // the server type.
                return (UniqueId ?? string.Empty).StartsWith("3200000000000000000000000000000");
            }
        }

        public string UserGroup
        {
            get
            {
                return this.client.UserGroup;
            }
        }

        public List<string> ControlFlags
        {
            get
            {
                return this.client.ControlFlags;
            }
        }

        #region Requests
        /// <summary>
        /// Converts an on/off state to its message suffix.
        /// </summary>
        /// <param name="state"></param>
        private string stateSuffix(bool state)
        {
            return state ? "1" : "0";
        }

        /// <summary>
        /// When communicating with selleVio Aviation's 'PsudoComms' service this can be used to change the server mode.
        /// </summary>
        /// <param name="mode">Text message specifying the mode: '?' (default) for ordinary operation or 'RELATED' when Linked ATC RElationship is pen-down.</param>
        public void SendBandBoxMode(string mode = "?")
        {
            SendMessage("BBMODE:" + mode);
        }

        /// <summary>
        /// Send block
        /// </summary>
        public void SendBlock(string container, bool on)
        {
            // The flag is sent as a single character, '1' for on and '0' for off, the same format
            // stateSuffix produces.
            char state = on ? '1' : '0';
            SendMessage(string.Format("BLOCK:{0}:{1}", container, state));
        }

        /// <summary>
        /// Send check
        /// </summary>
        public void SendCheck(string container, string checkName, bool on)
        {
            char state = on ? '1' : '0';
            SendMessage(string.Format("CHECK:{0}:{1}:{2}", container, checkName, state));
        }

        /// <summary>
        /// Send gap
        /// </summary>
        public void SendGap(string container, string checkName, bool on)
        {
            char state = on ? '1' : '0';
            SendMessage(string.Format("GAP:{0}:{1}:{2}", container, checkName, state));
        }

        /// <summary>
        /// Sends move request to comms server. For initiating a stand-up or pushback.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign.</param>
        /// <param name="toSlotName">Adla's frequency name.</param>
        public void SendMove(string callsign, string toSlotName, bool force = false)
        {
            // Without force the command is sent as "MOVE?", for example "MOVE?:ABC123:TWR". With
            // force it is "MOVE:ABC123:TWR".
            if (force)
                SendMessage("MOVE:" + callsign + ":" + toSlotName);
            else
                SendMessage("MOVE?:" + callsign + ":" + toSlotName);
        }

        /// <summary>
        /// Sends a Stand assignment message to the comms hub/server.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="stand">Note that this can include multiple stands specified together</param>
        /// <param name="rank">If -1 the parameter is ignored, otherwise it must be a single digit '1' to '9'.</param>
        public void SendStand(string callsign, string stand, int rank = -1)
        {
            // Any negative rank sends a plain STAND. Zero or above sends "STAND?" with the rank as
            // a third field, for example "STAND?:ABC123:5:2".
            if (rank < 0)
                SendMessage("STAND:" + callsign + ":" + stand);
            else
                SendMessage(string.Format("STAND?:{0}:{1}:{2}", callsign, stand, rank));
        }

        /// <summary>
        /// Sends depart message to the comms hub/server.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign.</param>
        public void SendDepart(string callsign)
        {
            SendMessage("DEPART:" + callsign);
        }

        /// <summary>
        /// Sends set atis comment to comms server.
        /// </summary>
        /// <param name="identifier">Alphabetic character identifier of the ATIS</param>
        /// <param name="atis">The message to be sent, including %X% substitutions for new ATIS lettering.</param>
        public void SendATIS(string identifier, string atis)
        {
            SendMessage("ATIS:" + identifier + ":" + atis);
        }

        /// <summary>
        /// Sends strip data to the hub/server.
        /// </summary>
        /// <param name="slotName">Frequency name where the strip is located.</param>
        /// <param name="callsign">Aircraft's callsign.</param>
        /// <param name="stripData">Contents of the text box under the strip.</param>
        public void SendStrip(string slotName, string callsign, string stripData)
        {
            SendMessage("STRIP:" + slotName + ":" + callsign + ":" + stripData);
        }

        /// <summary>
        /// Sends the offered state for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="state">On(true)/off(false) state.</param>
        public void SendOffered(string callsign, bool state)
        {
            SendMessage("OFFERED:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// Sends the transferred state for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="state">On(true)/off(false) state.</param>
        public void SendTransferred(string callsign, bool state)
        {
            SendMessage("TRANSFERRED:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// Sends a StartRequired message for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        public void SendStartRequired(string callsign)
        {
            SendMessage("STARTREQ:" + callsign);
        }

        /// <summary>
        /// Sends a StartApproved message for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        public void SendStartApproved(string callsign)
        {
            SendMessage("STARTAPP:" + callsign);
        }

        /// <summary>
        /// Sends a GoAround message for the strip,  with the boolean parameter as its current state.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        public void SendGoAround(string callsign, bool state)
        {
            SendMessage("GOAROUND:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// Send a cockstate message for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="cockState">1=COCK and 0=UNCOCK</param>
        public void SendCockState(string callsign, int cockState)
        {
            // The integer is written out as is, so any value other than 1 or 0 is passed to the
            // server unchanged.
            SendMessage(string.Format("COCK:{0}:{1}", callsign, cockState));
        }

        /// <summary>
        /// Sends Grey state for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="state">Grey on(true)/off(false)</param>
        public void SendGreyState(string callsign, bool state)
        {
            SendMessage("GREY:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// Sends ready for taxi in message to the comms hub/server.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        public void SendReadyForTaxiIn(string callsign)
        {
            SendMessage("TAXIIN:" + callsign);
        }

        /// <summary>
        /// Sets the estimated time of arrival for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="eta">ETA value in string-encoded HH:mm(local time) format or as an ISO(UTC) date+time value.</param>
        public void SendETA(string callsign, string eta)
        {
            SendMessage("ETA:" + callsign + ":" + eta);
        }

        /// <summary>
        /// Sets the actual time of arrival for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="ata">ATA value in string-encoded HH:mm(local time) format or as an ISO(UTC) date+time value.</param>
        public void SendATA(string callsign, string ata)
        {
            SendMessage("ATA:" + callsign + ":" + ata);
        }

        /// <summary>
        /// Sets the actual off-blocks time for the strip.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="aobt">AOBT value in string-encoded HH:mm(local time) format or as an ISO(UTC) date+time value.</param>
        public void SendAOBT(string callsign, string aobt)
        {
            SendMessage("AOBT:" + callsign + ":" + aobt);
        }

        /// <summary>
        /// Send 'at QNH' message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        public void SendQNH(string callsign)
        {
            SendMessage("QNH:" + callsign);
        }

        /// <summary>
        /// Send arrival runway message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="aRwy"></param>
        public void SendArrivalRunway(string callsign, string aRwy)
        {
            SendMessage("ARWY:" + callsign + ":" + aRwy);
        }

        /// <summary>
        /// Send departure runway message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="dRwy"></param>
        public void SendDepartureRunway(string callsign, string dRwy)
        {
            SendMessage("DRWY:" + callsign + ":" + dRwy);
        }

        /// <summary>
        /// Send 'cleared for takeoff' message
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="state"></param>
        public void SendClearedForTakeoffState(string callsign, bool state)
        {
            SendMessage("CFTO:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// Send 'cleared to cross' message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign.</param>
        /// <param name="state"></param>
        public void SendCrossingState(string callsign, bool state)
        {
            SendMessage("CROSS:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// Send clearance limit message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="clearanceLimit"></param>
        public void SendClearanceLimit(string callsign, string clearanceLimit)
        {
            SendMessage("LIMIT:" + callsign + ":" + clearanceLimit);
        }

        /// <summary>
        /// Send ATC remark message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign</param>
        /// <param name="atcRemark">ATC remark text.</param>
        public void SendATCRemark(string callsign, string atcRemark)
        {
            SendMessage("REMARK:" + callsign + ":" + atcRemark);
        }

        /// <summary>
        /// Send estimated CTOT (estimated because the departure runway can be changed).
        /// </summary>
        /// <param name="callsign">Aircraft's callsign.</param>
        /// <param name="ctot">CTOT value in string-encoded HH:mm(local time) format or as an ISO(UTC) date+time value.</param>
        public void SendCTOT(string callsign, string ctot)
        {
            SendMessage("CTOT:" + callsign + ":" + ctot);
        }

        /// <summary>
        /// CTOT, but with EVENT meaning when the user is departing from the event airfield. At normal UK airports this will 
        /// be treated like a normal message.
        /// </summary>
        /// <param name="callsign"></param>
        /// <param name="ctot"></param>
        public void SendEventCTOT(string callsign, string ctot)
        {
            SendMessage("ECTOT:" + callsign + ":" + ctot);
        }

        /// <summary>
        /// Send estimated elapsed time. The hub/server calculates CTOT using this value + the current UTC.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign.</param>
        /// <param name="eet">EET value string-encoded as 4 digit HHmm.</param>
        public void SendEET(string callsign, string eet)
        {
            SendMessage("EET:" + callsign + ":" + eet);
        }

        /// <summary>
        /// Send FAA ATC Position Services Type message.
        /// </summary>
        /// <param name="callsign">Aircraft's callsign.</param>
        /// <param name="pst">PST value.</param>
        public void SendPST(string callsign, string pst)
        {
            SendMessage("PST:" + callsign + ":" + pst);
        }

        /// <summary>
        /// AssignServiceType
        /// </summary>
        /// <param name="callsign"></param>
        /// <param name="serviceType"></param>
        public void SendServiceType(string callsign, string serviceType)
        {
            SendMessage("SERVICE:" + callsign + ":" + serviceType);
        }

        /// <summary>
        /// Frequency change
        /// </summary>
        /// <param name="callsign"></param>
        /// <param name="frequency"></param>
        public void SendFrequency(string callsign, string frequency)
        {
            SendMessage("FREQ:" + callsign + ":" + frequency);
        }

        /// <summary>
        /// On frequency aircraft
        /// </summary>
        /// <param name="callsign"></param>
        /// <param name="onFrequency"></param>
        public void SendOnFrequency(string callsign, string onFrequency)
        {
            SendMessage("ONFREQ:" + callsign + ":" + onFrequency);
        }

        /// <summary>
        /// Circuit State changed
        /// </summary>
        /// <param name="callsign"></param>
        /// <param name="state"></param>
        public void SendCircuitState(string callsign, bool state)
        {
            SendMessage("CCT:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// FAKE TEST MESSAGE.
        /// </summary>
        /// <param name="message"></param>
        public void SendFake(string message)
        {
            SendMessage("FAKE:" + message);
        }

        /// <summary>
        /// Send a message to another specified user.
        /// </summary>
        /// <param name="message"></param>
        public void SendPrivate(string message)
        {
            SendMessage("PRIVATE:" + message);
        }

        /// <summary>
        /// ACK message content.
        /// </summary>
        /// <param name="recipient"></param>
        public void SendAcknowledgement(string recipient)
        {
            SendMessage("ACK:" + recipient);
        }


        /// <summary>
        /// Sends a manifest request message to the server.
        /// </summary>
        public void RequestManifest()
        {
            myMachine.Trigger(trigger.RequestManifest);
        }

        /// <summary>
        /// Requests a single file from the server.
        /// </summary>
        /// <param name="name"></param>
        public void RequestFile(string name)
        {
            this.requestFile(name);
        }

        public void RequestFiles(List<string> names)
        {
            this.requestFiles(names);
        }

        public void RequestBatchFiles(List<string> names)
        {
            this.requestBatchFiles(names);
        }

        public void RequestUsers()
        {
            myMachine.Trigger(trigger.RequestUsers);
        }

        public void RequestControllers()
        {
            this.requestControllers();
        }

        public void BlockUser(string uid)
        {
            this.BlockUsers(new List<string> { uid });
        }

        public void UnblockUser(string uid)
        {
            this.UnblockUsers(new List<string> { uid });
        }

        public void BlockUsers(IEnumerable<string> uids)
        {
            this.AddUserFlag(uids, "BLOCKED");
        }

        public void UnblockUsers(IEnumerable<string> uids)
        {
            this.RemoveUserFlag(uids, "BLOCKED");
        }

        public void AddDynamicControlFlag(string key, string flag)
        {
            this.AddControlFlag(key, flag);
        }

        public void DeleteDynamicControlFlag(string key, string flag)
        {
            this.DeleteControlFlag(key, flag);
        }

        public void RequestDynamicControlFlags()
        {
            this.RequestControlFlags();
        }

        public void SendTraceData(string traceId, string traceData)
        {
            this.sendTraceData(traceId, traceData);
        }

        public void RequestTraceFilenames()
        {
            this.requestTraceFilenames();
        }

        /// <summary>
        /// Controllers will no longer see trace data server broadcasts until calling ObserveTraceData again.
        /// </summary>
        public void UnobserveTraceData()
        {
            // Observing with a null user id is how observation is turned off.
            this.observeTraceData(null);
        }

        /// <summary>
        /// Controllers can use this method to receive trace data server broadcasts associated with a user's PC.
        /// To receive trace data for all users use 'ALL' userId. To receive no trace data call UnobserveTraceData.
        /// </summary>
        /// <param name="userId"></param>
        public void ObserveTraceData(string userId)
        {
            this.observeTraceData(userId);
        }

        public void AddTraceDataComment(string traceId, string comment)
        {
            this.addTraceDataComment(traceId, comment);
        }
        #endregion

        private void initialiseStateMachine()
        {
            // On a timeout, polling is stopped before authentication restarts from Auth1.
            List<StateMachine.ActionHandler> timeoutActions = new List<StateMachine.ActionHandler>()
            {
                new StateMachine.ActionHandler(stopPolling),
                new StateMachine.ActionHandler(sendAuth1)
            };
            // On Stop, polling is stopped before the deauth request is sent.
            List<StateMachine.ActionHandler> endPollActions = new List<StateMachine.ActionHandler>()
            {
                new StateMachine.ActionHandler(stopPolling),
                new StateMachine.ActionHandler(sendDeauth)
            };

            myMachine.AddTransition("Initial", "SendingAuth1", trigger.Start, new StateMachine.ActionHandler(sendAuth1));
            // A destination of null keeps the current state, so a failed Auth1 retries Auth1 in
            // place after a 5 second delay.
            myMachine.AddTransition("SendingAuth1", null, trigger.Failed, new StateMachine.ActionHandler(sendDelayedAuth1));
            myMachine.AddTransition("SendingAuth1", "SendingAuth2", trigger.PassedAuth1, new StateMachine.ActionHandler(sendAuth2));
            myMachine.AddTransition("SendingAuth1", "Initial", trigger.Stop, endPollActions);
            // A failed Auth2 goes back to SendingAuth1 and retries there after the same delay,
            // rather than retrying Auth2 on its own.
            myMachine.AddTransition("SendingAuth2", "SendingAuth1", trigger.Failed, new StateMachine.ActionHandler(sendDelayedAuth1));
            myMachine.AddTransition("SendingAuth2", "Authenticated", trigger.PassedAuth2, new StateMachine.ActionHandler(startPolling));
            myMachine.AddTransition("SendingAuth2", "Initial", trigger.Stop, endPollActions);
            // Any failure after authentication, including a failed poll, sends the machine back to
            // SendingAuth1 and repeats the whole auth, login and join sequence.
            myMachine.AddTransition("Authenticated", "SendingAuth1", trigger.Failed, timeoutActions);
            // Polls are accepted in Authenticated, LoggedIn and Active. In any other state
            // ReadyToPoll has no transition.
            myMachine.AddTransition("Authenticated", null, trigger.ReadyToPoll, new StateMachine.ActionHandler(sendPoll));
            myMachine.AddTransition("Authenticated", "SendingLogin", trigger.ReadyToLogin, new StateMachine.ActionHandler(sendLogin));
            myMachine.AddTransition("Authenticated", "Initial", trigger.Stop, endPollActions);
            myMachine.AddTransition("SendingLogin", "SendingAuth1", trigger.Failed, timeoutActions);
            // Login and join successes have no actions. The follow-up steps happen in sendLogin
            // and sendJoin after the trigger has been processed.
            myMachine.AddTransition("SendingLogin", "LoggedIn", trigger.PassedLogin);
            myMachine.AddTransition("SendingLogin", "Initial", trigger.Stop, endPollActions);
            myMachine.AddTransition("LoggedIn", "SendingAuth1", trigger.Failed, timeoutActions);
            myMachine.AddTransition("LoggedIn", null, trigger.ReadyToPoll, new StateMachine.ActionHandler(sendPoll));
            // Manifest and user requests are only handled once logged in. From Active or any other
            // state they have no transition.
            myMachine.AddTransition("LoggedIn", null, trigger.RequestManifest, new StateMachine.ActionHandler(requestManifest));
            myMachine.AddTransition("LoggedIn", null, trigger.RequestUsers, new StateMachine.ActionHandler(requestUsers));
            myMachine.AddTransition("LoggedIn", "SendingJoin", trigger.ReadyToJoin, new StateMachine.ActionHandler(sendJoin));
            myMachine.AddTransition("LoggedIn", "Initial", trigger.Stop, endPollActions);
            myMachine.AddTransition("SendingJoin", "SendingAuth1", trigger.Failed, timeoutActions);
            myMachine.AddTransition("SendingJoin", "Active", trigger.PassedJoin);
            myMachine.AddTransition("SendingJoin", "Initial", trigger.Stop, endPollActions);
            myMachine.AddTransition("Active", "SendingAuth1", trigger.Failed, timeoutActions);
            myMachine.AddTransition("Active", null, trigger.ReadyToPoll, new StateMachine.ActionHandler(sendPoll));
            // Rejoining from Active goes through SendingJoin again, so the colour drops to amber
            // until the join succeeds.
            myMachine.AddTransition("Active", "SendingJoin", trigger.ReadyToJoin, new StateMachine.ActionHandler(sendJoin));
            myMachine.AddTransition("Active", "Initial", trigger.Stop, endPollActions);
        }

        private void sendDeauth(string from, string to, Enum trigger)
        {
            sendDeauth();
        }

        private void sendAuth1(string from, string to, Enum trigger)
        {
            sendAuth1(false);
        }

        private void sendDelayedAuth1(string from, string to, Enum trigger)
        {
            sendAuth1(true);
        }

        private void sendAuth2(string from, string to, Enum trigger)
        {
            sendAuth2();
        }

        private void sendLogin(string from, string to, Enum trigger)
        {
            sendLogin();
        }

        private void sendJoin(string from, string to, Enum trigger)
        {
            sendJoin();
        }

        private void sendPoll(string from, string to, Enum trigger)
        {
            sendPoll();
        }

        private void startPolling(string from, string to, Enum trigger)
        {
            startPolling();
        }

        private void stopPolling(string from, string to, Enum trigger)
        {
            stopPolling();
        }

        private void requestManifest(string from, string to, Enum trigger)
        {
            requestManifest();
        }

        private void requestUsers(string from, string to, Enum trigger)
        {
            requestUsers();
        }

        private async void sendDeauth()
        {
            bool result = await this.client.SendDeauth();
            trigger t = result ? trigger.PassedDeauth : trigger.Failed;

            if (t == trigger.Failed) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            myMachine.Trigger(t);

            // ManagementReadyEvent(false) is raised whether deauth succeeded or failed.
            if (ManagementReadyEvent != null)
                ManagementReadyEvent(false);
        }

        private async void sendAuth1(bool delay)
        {
            LoginStateChanged(false);
            // The colour drops to amber before the optional delay, so it stays amber for the whole
            // retry wait.
            if (delay) { await Task.Delay(5000); }

            bool result = await this.client.SendAuth1();
            trigger t = result ? trigger.PassedAuth1 : trigger.Failed;

            if (t == trigger.Failed) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            myMachine.Trigger(t);
        }

        private async void sendAuth2()
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed

            bool result = await this.client.SendAuth2();
            trigger t = result ? trigger.PassedAuth2 : trigger.Failed;

            if (t == trigger.Failed) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            myMachine.Trigger(t);
            // Once Auth2 has succeeded, login follows immediately, but only if a version has been
            // set. Otherwise login waits until ThisVersion is assigned.
            if (myMachine.CurrentState == "Authenticated" && !string.IsNullOrEmpty(this.ThisVersion))
            {
                // put straight in the login.
                myMachine.Trigger(trigger.ReadyToLogin);
            }
        }

        /// <summary>
        /// Sends login message to comms hub/server. The hub/server will reply with a list of seats.
        /// </summary>
        private async void sendLogin()
        {
            bool result = await this.client.SendLogin();
            trigger t = result ? trigger.PassedLogin : trigger.Failed;

            if (t == trigger.Failed) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            myMachine.Trigger(t);
            // The state is checked after the trigger because a failed login moves the machine
            // elsewhere, and then neither the ready event nor the join should fire.
            if (myMachine.CurrentState == "LoggedIn")
            {
                if (ManagementReadyEvent != null)
                    ManagementReadyEvent(true);

                // put straight in the join if we have a valid login name.
                if (!string.IsNullOrEmpty(this.LoginName))
                {
                    myMachine.Trigger(trigger.ReadyToJoin);
                }
            }
        }

        private async void sendPoll()
        {
            bool doPoll = false;
            lock (pollLock)
            {
                // Only one poll may be in flight. A ReadyToPoll that arrives while a poll is
                // running does nothing, and no Failed trigger is raised for it.
                doPoll = !pollInProgress;
                if (doPoll)
                    pollInProgress = true;
            }

            trigger t = trigger.Failed;
            if (doPoll)
            {
                Task<bool> pollTask = this.client.SendPoll();
                // The poll task is waited on synchronously instead of awaited, so the thread that
                // raised ReadyToPoll stays blocked until the poll returns.
                pollTask.Wait();
                if (pollTask.Result)
                    t = trigger.PassedPoll;

                if (t == trigger.Failed) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

                myMachine.Trigger(t);
                // The in-progress flag is cleared only after the state machine has processed the
                // result, so a poll triggered from inside that transition is skipped.
                lock (pollLock)
                {
                    pollInProgress = false;
                }
            }
        }

        private async void sendJoin()
        {
            LoginStateChanged(false);

            bool result = await this.client.SendJoin();
            trigger t = result ? trigger.PassedJoin : trigger.Failed;
            myMachine.Trigger(t);
            // The colour only turns green if the join trigger actually reached Active.
            if (myMachine.CurrentState == "Active")
            {
                LoginStateChanged(true);
            }
        }

        private async void startPolling()
        {
            await this.client.StartPoll();
        }

        private async void stopPolling()
        {
            await this.client.StopPoll();
        }

        private async void requestManifest()
        {
            bool result = await this.client.RequestManifest();
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (ManifestReceivedEvent != null)
                {
                    // The manifest is read from the client only after the request has succeeded.
                    // On failure the event is not raised.
                    ManifestReceivedEvent(this.client.ReceivedManifest);
                }
            }
        }

        private async void requestUsers()
        {
            bool result = await this.client.RequestUsers();
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }
        }

        /// <summary>
        /// Returns the server result. On success, subscribers receive the user list that the client
        /// holds after the change.
        /// </summary>
        public async Task<bool> ChangeUsersGroup(IEnumerable<string> userIds, string newGroup)
        {
            bool result = await this.client.ChangeUsersGroup(userIds, newGroup);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        private async Task<bool> requestControllers()
        {
            bool result = await this.client.RequestControllers();
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (ControllersReceivedEvent != null)
                {
                    ControllersReceivedEvent(this.client.Controllers);
                }
            }

            return result;
        }


        public async Task<bool> AddUserFlag(IEnumerable<string> userIds, string flag)
        {
            bool result = await this.client.AddUserFlag(userIds, flag);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public async Task<bool> RemoveUserFlag(IEnumerable<string> userIds, string flag)
        {
            bool result = await this.client.RemoveUserFlag(userIds, flag);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public async Task<bool> AddControlFlag(string key, string flag)
        {
            bool result = await this.client.AddDynamicFlag(key, flag);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            return result;
        }

        public async Task<bool> DeleteControlFlag(string key, string flag)
        {
            bool result = await this.client.DeleteDynamicFlag(key, flag);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            return result;
        }

        public async Task<bool> RequestControlFlags()
        {
            bool result = await this.client.RequestDynamicFlags();
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }
            else
            {
                if (AllControlFlagsReceived != null)
                {
                    AllControlFlagsReceived(this.client.AllControlFlags);
                }
            }

            return result;
        }

        public async Task<bool> SetUserName(string userId, string name)
        {
            bool result = await this.client.SetUserName(userId, name);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;


        }

        public async Task<bool> RemoveUserName(string userId, string name)
        {
            bool result = await this.client.RemoveUserName(userId, name);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public async Task<bool> FixUserName(string userId, string name)
        {
            bool result = await this.client.FixUserName(userId, name);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public async Task<bool> RemoveUser(string userId)
        {
            bool result = await this.client.RemoveUser(userId);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public async Task<bool> RemoveUsers(IEnumerable<string> userIds)
        {
            bool result = await this.client.RemoveUsers(userIds);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public async Task<bool> ConsolidateUsers(List<string> users)
        {
            bool result = await this.client.ConsolidateUsers(users);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        /// <summary>
        /// Restore a user's details from UID after they have been consolidated with another user.
        /// </summary>
        /// <param name="userId"></param>
        public async Task<bool> UnconsolidateUsers(string userId)
        {
            bool result = await this.client.UnconsolidateUsers(userId);
            if (!result) { CommsDebug?.Invoke(TraceLevel.Warning, "Server " + this.serverType + " : FAILED", null); }

            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        private async void requestFile(string name)
        {
            byte[] data = await this.client.RequestFile(name).ConfigureAwait(false);

            // A null or zero-length result is treated as a missing file and only logged, so
            // FileReceivedEvent is never raised with empty data.
            if (data != null && data.Length > 0)
            {
                if (FileReceivedEvent != null)
                {
                    FileReceivedEvent(name, data);
                }
            }
            else
            {
                CommsDebug?.Invoke(TraceLevel.Error, "Server " + this.serverType + " : No data received for file " + name, null);
            }
        }

        private async void requestFiles(List<string> names)
        {
            // taskFiles and tasks are parallel lists, so index i of one always matches index i of
            // the other. Both must be removed at the same index together.
            List<string> taskFiles = new List<string>();
            List<Task<byte[]>> tasks = new List<Task<byte[]>>();
            // The names list passed in is consumed by this loop and is empty when the method
            // finishes.
            while (names.Count > 0 || tasks.Count > 0)
            {
                // At most 3 file downloads run at once. Another download starts only when a slot
                // frees up.
                while (tasks.Count < 3 && names.Count > 0)
                {
                    string nextName = names[0];
                    names.RemoveAt(0);

                    taskFiles.Add(nextName);
                    tasks.Add(this.client.RequestFile(nextName));
                }

                Task[] ts = tasks.ToArray();
                // WaitAny blocks until one download finishes, and the await that follows then only
                // reads the result of a task that has already completed.
                int completedTaskIndex = Task.WaitAny(ts);
                byte[] data = await tasks[completedTaskIndex];
                string name = taskFiles[completedTaskIndex];
                tasks.RemoveAt(completedTaskIndex);
                taskFiles.RemoveAt(completedTaskIndex);

                if (data != null && data.Length > 0)
                {
                    // FileReceivedEvent is raised on a thread-pool thread, so handlers run
                    // concurrently with the rest of the loop and with each other, and are not
                    // guaranteed to run in the order the files were requested.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (Object o) 
                    {
                        if (FileReceivedEvent != null)
                        {
                            FileReceivedEvent(name, data);
                        }

                    }));
                }
                else
                {
                    CommsDebug?.Invoke(TraceLevel.Error, "Server " + this.serverType + " : No data received for file " + name, null);
                }
            }
        }

        private async void requestBatchFiles(List<string> names)
        {
            bool result = await this.client.RequestFiles(names).ConfigureAwait(false);

            if (result)
            {
                // We have a batch of file returned to the HubClient.
                Dictionary<string, byte[]> batchData = this.client.BatchData;
                // BatchData belongs to the client and is read here after the request has finished.
                // Each file is delivered on its own thread-pool item.
                foreach (string name in batchData.Keys)
                {
                    byte[] data = batchData[name];
                    if (data != null && data.Length > 0)
                    {
                        ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (Object o)
                        {
                            if (FileReceivedEvent != null)
                            {
                                FileReceivedEvent(name, data);
                            }

                        }));
                    }
                    else
                    {
                        CommsDebug?.Invoke(TraceLevel.Error, "Server " + this.serverType + " : No data received for file " + name, null);
                    }
                }
            }
        }

        public async Task<bool> AddNewFile(string name, string installPath, string remotePath, byte[] data)
        {
            return await this.client.AddNewFile(name, installPath, remotePath, data);
        }

        public async Task<bool> RemoveFile(string name)
        {
            return await this.client.RemoveFile(name);
        }

        public async Task<bool> ModifyFile(string name, byte[] data)
        {
            return await this.client.ModifyFile(name, data);
        }

        public async Task<bool> ReinstateFile(string name, string installPath, string remotePath, byte[] data)
        {
            return await this.client.ReinstateFile(name, installPath, remotePath, data);
        }

        /// <summary>
        /// Unlike the other user methods, a failure here is not written to CommsDebug. The event is
        /// raised only on success.
        /// </summary>
        public async Task<bool> SetUserPermission(string uid, string permission)
        {
            bool result = await this.client.SetUserPermission(uid, permission);
            if (result)
            {
                if (UsersReceivedEvent != null)
                {
                    UsersReceivedEvent(this.client.ReceivedUsers);
                }
            }

            return result;
        }

        public void AddAddresses(string names)
        {
            // Seats are only tracked while a login name is set. Otherwise the call does nothing.
            if (!string.IsNullOrEmpty(this.LoginName))
            {
                // The names are comma separated. Each one is trimmed and added only if it is not
                // already known, so duplicates are ignored.
                string[] aircraft = names.Split(',');
                lock (_vStripSeatsLock)
                {
                    foreach (string ac in aircraft)
                        addAddress(ac);
                }
            }
        }

        public void DelAddress(string name)
        {
            if (!string.IsNullOrEmpty(this.LoginName))
            {
                // Names are trimmed here the same way addAddress trims them, so both store and
                // remove the same key.
                name = name.Trim();

                lock (_vStripSeatsLock)
                {
                    if (_allSeats.ContainsKey(name))
                        _allSeats.Remove(name);
                }
            }
        }

        #region messaging
        public async void SendMessage(string message)
        {
            // The send is not awaited by callers, so success or failure is never reported back to
            // them.
            await this.client.SendMessage(message);
        }

        private async Task<bool> sendTraceData(string traceId, string traceData)
        {
            return await this.client.SendTraceData(traceId, traceData);
        }

        private async Task<bool> requestTraceFilenames()
        {
            bool result = await this.client.RequestTraceFilenames();
            if (result)
            {
                if (TraceFilesnamesReceived != null)
                {
                    // The event is raised only when the request succeeds.
                    TraceFilesnamesReceived(this.client.TraceFilenames);
                }
            }

            return result;
        }

        private async Task<bool> observeTraceData(string userId)
        {
            return await this.client.ObserveTraceData(userId);
        }

        private async Task<bool> addTraceDataComment(string traceId, string comment)
        {
            return await this.client.AddTraceDataComment(traceId, comment);
        }

        #endregion

        #region Status

        public List<string> ConnectionsStatus
        {
            get
            {
                CommsDebug?.Invoke(TraceLevel.Verbose, "Server " + this.serverType + " : Start", null);

                List<string> diag = new List<string>();
                List<string> res = new List<string>();
                // With no login name this returns an empty list, because seat tracking only
                // applies once the user has a login.
                if (!string.IsNullOrEmpty(this.LoginName))
                {
                    diag.Add("  LoginName = '" + this.LoginName + "'");

                    lock (_vStripSeatsLock)
                    {
                        // Prepend seat names with '+' or '-'. Overwriting missing.
                        foreach (string ac in _allSeats.Keys)
                        {
                            // Each entry is the state char followed by the name, so seat "12"
                            // marked connected becomes "+12".
                            string nac = string.Format("{0}{1}", _allSeats[ac], ac);
                            diag.Add("  Adding from _allSeats '" + nac + "'");
                            res.Add(nac);
                        }

                        // Server seats that the client has not added itself are reported as
                        // connected ('+') without being stored in _allSeats.
                        foreach (string ac in _serverSeats)
                        {
                            string s = "  Checking _serverSeats '" + ac + "'";
                            if (!_allSeats.ContainsKey(ac))
                            {
                                diag.Add(s + " Added");
                                res.Add("+" + ac);
                            }
                            else
                            {
                                diag.Add(s + " NOT Added");
                            }
                        }
                    }
                }

                // The first diag line is always the login name, so the list is only logged when at
                // least one seat line follows it.
                if (diag.Count > 1)
                    CommsDebug?.Invoke(TraceLevel.Info, null, diag);

                CommsDebug?.Invoke(TraceLevel.Verbose, "Server " + this.serverType + " : End", null);

                return res;
            }
        }
        #endregion

        #region message processing

        /// <summary>
        /// Passes a message received from the server to comms via an event
        /// </summary>
        /// <param name="message"></param>
        public void ProcessMessage(string message)
        {
            CommsDebug?.Invoke(TraceLevel.Verbose, "Server " + this.serverType + " : Start", null);
            CommsDebug?.Invoke(TraceLevel.Info, "Server " + this.serverType + " : Message \"" + message + "\"", null);

            // A message starting with '?' is the seat list from the server. Every known seat is
            // first marked '-', then re-marked '+' if it appears in the list, so seats that
            // dropped off the server end up '-' rather than being removed.
            if (message.StartsWith("?"))
            {
                lock (_vStripSeatsLock)
                {
                    List<string> keys = new List<string>();
                    keys.AddRange(_allSeats.Keys);
                    foreach (string ac in keys)
                        _allSeats[ac] = '-';

                    _serverSeats.Clear();

                    // Drops the '?' and then one more character, which is taken to be a separator.
                    // "?:12:14" becomes "12:14"; a bare "?" becomes empty and leaves every seat
                    // marked '-' with _serverSeats empty.
                    message = message.Substring(1);
                    if (!string.IsNullOrEmpty(message))
                        message = message.Substring(1);
                    if (!string.IsNullOrEmpty(message))
                    {
                        string[] split = message.Split(':');
                        bool after = false;
                        // Login name = Cap_12, extract the seat
                        string seat = string.Empty;
                        string loginName = this.LoginName;
                        if (!string.IsNullOrEmpty(loginName))
                        {
                            // The seat is the text after the first '_' in the login name, so
                            // "Cap_12" gives "12". With no '_' IndexOf returns -1 and the whole
                            // login name is used as the seat.
                            seat = loginName.Substring(loginName.IndexOf('_') + 1);
                        }
                        // The first entry equal to this user's own seat is skipped so it is not
                        // listed as another connected seat. Once it has been seen, 'after' lets
                        // any later duplicate of the same name through.
                        foreach (string sp in split)
                        {
                            if (sp != seat || after)
                            {
                                _serverSeats.Add(sp);
                                if (_allSeats.ContainsKey(sp))
                                    _allSeats[sp] = '+';
                            }
                            if (sp == seat)
                                after = true;
                        }
                    }
                }
            }
            else if (message == "WHO" && !string.IsNullOrEmpty(this.RealName))
            {
                SendMessage("IAM:" + RealName);
            }
            else if (message.StartsWith("FLAGS:"))
            {
                // FLAGS replaces the whole flag list instead of merging into it. "FLAGS:" with
                // nothing after the colon leaves the list empty, and subscribers are still
                // notified.
                this.client.ControlFlags.Clear();
                // 6 is the length of "FLAGS:".
                string s = message.Substring(6);
                if (!string.IsNullOrEmpty(s))
                    this.client.ControlFlags.AddRange(s.Split(','));

                if (ControlFlagsChanged != null)
                    ControlFlagsChanged(this.client.ControlFlags);
            }
            else
            {
                // Handler exceptions are caught and passed to ExceptionRaised so that a faulty
                // subscriber does not break message processing for the caller.
                try
                {
                    if (vStripsMessageReceived != null)
                        vStripsMessageReceived(message, null);
                }
                catch (Exception ex)
                {
                    this.ReportException(ex, "EXCEPTION : <> : ProcessMessage");
                }
            }

            CommsDebug?.Invoke(TraceLevel.Verbose, "Server " + this.serverType + " : End", null);
        }

        private void addAddress(string name)
        {
            name = name.Trim();

            // Hack to block ATIS hear when set to all.
            if (!name.EndsWith("ATIS"))
            {
                lock (_vStripSeatsLock)
                {
                    if (!_allSeats.ContainsKey(name))
                        _allSeats.Add(name, _serverSeats.Contains(name) ? '+' : '-');
                }
            }
        }


        #endregion

        #region Delegates

        /// <summary>
        /// This is used to pass connection/comms diagnostics up to the client side.
        /// </summary>
        public static event DebugDataHandler CommsDebug = null;
        public delegate void DebugDataHandler(TraceLevel level, string message, List<string> messageList, [CallerMemberName] string caller = null);

        public void ClientCommsDebug(TraceLevel level, string message, [CallerMemberName] string caller = null)
        {
            CommsDebug?.Invoke(level, "Server " + this.serverType + " : " + message, null, caller);
        }

        #endregion

        /// <summary>
        /// The lock is static and shared by every instance, so seat updates in separate connections
        /// serialise against each other. The lock is re-entrant, which lets AddAddresses call
        /// addAddress while already holding it.
        /// </summary>
        private static object _vStripSeatsLock = new object();

        /// <param name="value"></param>
        public delegate void BoolEventHandler(bool value);

        /// <summary>
        /// Delegate for receiving a string
        /// </summary>
        /// <param name="value">Contains the received text</param>
        public delegate void StringEventHandler(string value);

        /// <summary>
        /// Delegate for receiving named file data
        /// </summary>
        /// <param name="name">Name of the file</param>
        /// <param name="data">Contents of the file</param>
        public delegate void NamedDataEventHandler(string name, byte[] data);

        public delegate void ExceptionRaisedHandler(Exception ex, string s);

        /// <param name="flags"></param>
        public delegate void ControlFlagsChangedHandler(List<string> flags);

        /// <param name="names"></param>
        public delegate void TraceFilesnamesReceivedHandler(List<string> names);

        public delegate void AllControlFlagsReceivedHandler(string controlFlags);


    }
}
