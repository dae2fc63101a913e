using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

using CalleLix.ZALDETOR;
using CalleLix.ZALDETOR.Net;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.Swapper.P2PStack
{
    /// <summary>
    /// Abstract base class that describes a connection to either a Gnutella client
    /// or a file transfer / browsing context.
    /// </summary>
    public abstract class Connection : ITraceMini, IDisposable, IFieldApplicator
    {
        /// <summary>
        /// Unique id assigned to this Connection for Debug purposes
        /// </summary>
        [FieldApplicatorField(NamedFields.ID)]
        public readonly int ID;
        /// <summary>
        /// Source of my unique IDs
        /// </summary>
        private static int s_ID=0;
        /// <summary>
        /// tc of when this object is created
        /// </summary>
        public readonly int tcCreated = Environment.TickCount;

        /// <summary>
        /// Once the tick count passes this value, this connection will close itself
        /// </summary>
        protected int tcSuicide = int.MaxValue;

        /// <summary>
        /// The DateTime of creation for debug purposes
        /// </summary>
        public readonly DateTime dtCreated = DateTime.Now;

        /// <summary>
        /// Tracing prefix
        /// </summary>
        protected readonly string TracePrefix;

        /// <summary>
        /// If this connection was instantiated in response to incoming request or if we made the outgoing request
        /// </summary>
        [FieldApplicatorField("Origin", false)]
        public Origin origin = Origin.NoInit;

        /// <summary>
        /// Identifies either a file upload or file download or handshake connection
        /// </summary>
        [FieldApplicatorField(NamedFields.Type)]
        public Type type = Type.NoInit;

        /// <summary>
        /// Serventparent
        /// </summary>
        public readonly IServent ServentParent;

        /// <summary>
        /// Pointer back to the connection manager that instantiated me
        /// </summary>
        protected readonly ConnectionList connections;

        /// <summary>
        /// State object for logging statistics
        /// </summary>
        public Stats stats;

        private Connection.State state_p = Connection.State.NoInit;

        private int tcState = Environment.TickCount;

        /// <summary>
        /// On State Change
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnStateChanged(StateChangedEventArgs e)
        {
            // The timestamp and the new state are stored before anyone is notified, so listeners
            // and Maintenance's timeouts already see the new state and its start time.
            tcState = Environment.TickCount;
            state_p = e.stateNew;
            ServentBase sb;
            if (null != (sb = servent as ServentBase))
            {
                sb.ConnectionStateChangedEvent.NotifySimpleEvent(sb, this);
            }
            if (ServentBase.Vs.LogManyStats && HeadersRemote!=null)
            {
                try
                {
                    if (state_p == State.Active || state_p == State.Active_Wait)
                    {
                        foreach (string name in HeadersRemote.Keys)
                        {
                            // Each header name is counted once per transition into Active or
                            // Active_Wait. A connection going Active_Wait to Active counts its
                            // headers twice.
                            stats.Parent.Increment("Header " + name, 1L, tcState);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
            }
            // ActiveConnection reads state_p, which has just been updated, so this counts entries
            // into Active, not entries into Active_Wait.
            if (ActiveConnection)
            {
                stats.Increment("Active Connections");
            }

            if (null != stateChangedEvent)
            {
                stateChangedEvent(this, e);
            }
        }

        /// <summary>
        /// State of this connection (NoInit, Connecting, Negotiating, Active, Closed, Any)
        /// </summary>
        [FieldApplicatorField(NamedFields.State)]
        public State state
        {
            [DebuggerStepThrough]
            get { return state_p; }
            set
            {
                // Assigning the current state fires nothing, so StateChanged only sees real
                // transitions. This check runs outside the mutex, so it reads state_p unlocked.
                if (value == state_p)
                    return;
                // The mutex serialises transitions, so OnStateChanged and every StateChanged
                // handler run while m is held. A handler that waits on another thread needing m
                // can deadlock.
                m.WaitOne();
                try
                {
                    // Closed is terminal: once here, no later assignment can move the state
                    // elsewhere, and the setter only logs the attempt. Close relies on this so a
                    // closed connection stays closed.
                    if (State.Closed == state_p)
                    {
                        WriteLine("Someone attempted to revive connection from the graveyard!");
                        return;
                    }
                    StateChangedEventArgs args;
                    args = new StateChangedEventArgs(state_p, value);
                    OnStateChanged(args);
                }
                catch (Exception exLocal)
                {
                    ExceptionManager.Publish(exLocal);
                }
                finally
                {
                    m.ReleaseMutex();
                }
            }
        }

        private StateChangedEventHandler stateChangedEvent;
        /// <summary>
        /// Fires whenever the state of the connection changes
        /// </summary>
        public event StateChangedEventHandler StateChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { stateChangedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { stateChangedEvent -= value; }
        }

        /// <summary>
        /// The tc at which the connection state was last changed
        /// </summary>
        public int StateChangedAt
        {
            [DebuggerStepThrough]
            get { return tcState; }
        }

        
        /// <summary>
        /// True if this state == Active
        /// </summary>
        public bool ActiveConnection
        {
            [DebuggerStepThrough]
            get { return state == State.Active; }
            set
            {
                if (value)
                    state = State.Active;
                else
                    Close("someone set ActiveConnection=false");
            }
        }

        protected int MaintenanceCalls=0;

        private int tcFlushTask = 0;

        private int closeCount = 0;

        private DbgMutex m_p;
        /// <summary>
        /// Mutex describing when the socket is ready for outgoing data and another reader
        /// </summary>
        protected DbgMutex m
        {
            [DebuggerStepThrough]
            get { return m_p; }
            set { if (null == value) throw new ArgumentNullException("value", "You must set this to a valid mutex"); m_p = value; }
        }

        /// <summary>
        /// This single-element array and weak reference are created once per connection and reused,
        /// so callers need not allocate them again.
        /// </summary>
        public readonly Connection[] csThis;
        public readonly System.WeakReference wrThis;

        /// <summary>
        /// Protected because most users should extend ServentBase
        /// </summary>
        /// <param name="servent"></param>
        protected Connection(ServentBase servent)
            : this(servent, servent.connections, new Stats(servent.stats))
        {
        }

        /// <summary>
        /// If there is an exception, no cleanup is done
        /// </summary>
        /// <param name="connections"></param>
        /// <param name="stats">Can be null</param>
        protected Connection(IServent servent, ConnectionList connections, Stats stats)
        {
            if (null == servent)
                throw new ArgumentNullException("servent");
            if (null == connections)
                throw new ArgumentNullException("connections");
            // A null stats becomes Stats.BitBucket, so later stats calls need no null checks.
            if (null == stats)
                stats = Stats.BitBucket;
            // Interlocked keeps IDs unique when connections are built on several threads. The
            // first connection gets 1.
            ID = Interlocked.Increment(ref s_ID);
            csThis = new Connection[] { this };
            wrThis = new WeakReference(this);
            m = new DbgMutex(this);
            TracePrefix = string.Format("Conn#{0:G5} ", ID);

            this.connections = connections;
            this.stats = stats;
            ServentParent = servent;
            servent.stats.Increment("Connection Objects Created");
            // Registration comes last, after every field is set. If an earlier line throws, the
            // object is never added to the list and, as the summary says, nothing is undone.
            connections.Add(this);
        }

        ~Connection()
        {
            // This runs with fromDestructor true, so DisposeCallout skips the destructed counter
            // for objects that were only finalized.
            Dispose(true);
        }

        /// <summary>
        /// This way subclasses don't override the destructor
        /// </summary>
        protected virtual void DisposeCallout(bool fromDestructor)
        {
            if (!fromDestructor && null != stats)
            {
                stats.Increment("Connection Objects Destructed");
            }
        }
        int DisposeCalls = 0;
        private void Dispose(bool fromDestructor)
        {
            // Only allow one dispose call
            if (1 != Interlocked.Increment(ref DisposeCalls))
                return;
            try
            {
                // Exceptions from the subclass hook are swallowed, so a failure can never escape a
                // finalizer.
                DisposeCallout(fromDestructor);
            }
            catch (Exception)
            {
            }
            if (!fromDestructor)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Doesn't set this.servent to null because the threads may still be running
        /// and may need to reference it.  Weak references are no good since this may
        /// go out of scope and still be referenced by mulitple threads
        /// </summary>
        public void Dispose()
        {
            Dispose(false);
        }

        /// <summary>
        /// An error message if one exists
        /// </summary>
        [FieldApplicatorField(NamedFields.Message)]
        public virtual string Message
        {
            get { return ""; }
        }

        /// <summary>
        /// The state is set to closed if the connection is ever closed
        /// The server removes connections from its queue once they are closed
        /// </summary>
        public virtual void Maintenance(MaintenanceFlags flags, int tc)
        {
            MaintenanceCalls++;
            // With a tc of 25000 and the last flush at 12000, the gap is 13000 > 10000, so
            // FlushTask runs and the mark moves to 25000. The subtraction form keeps working
            // across TickCount wrap-around.
            if (tc - tcFlushTask > 10000)
            {
                FlushTask();
                tcFlushTask = tc;
            }
            string Msg = null;
            switch (state)
            {
                /* This typically means the host can't make a connection */
                case State.Connecting:
                    // The 500 ms margin gives the socket's own connect timeout a chance to fire
                    // first. With Connect at 6000, a connection still Connecting 6501 ms after
                    // entering that state is closed here.
                    if (tc - StateChangedAt > Connection.Timeouts.Connect + 500)
                    {
                        Msg = "Timeout Connecting";
                    }
                    break;
                /* This typically means that the host has stopped sending data in mid handshake */
                case State.Negotiating:
                    if (tc - StateChangedAt > Timeouts.Negotiating + 500)
                    {
                        Msg = "Timeout Negotiating";
                    }
                    break;
                default:
                    break;
            }
            // This is a plain comparison, not a difference, so it does not survive TickCount
            // wrap-around. It never fires while tcSuicide keeps its default of int.MaxValue.
            if (tc > tcSuicide)
            {
                Msg = "Suicide";
            }
            if (null != Msg)
            {
                Close(Msg);
            }
        }

        /// <summary>
        /// This is used to have a slightly more specialized version of FlushTask which gets fired every now and then
        /// </summary>
        protected virtual void FlushTask()
        {
            stats.Increment("FlushTask");
        }

        #region TransferStats
        public class TransferStats
        {
            public long BytesDesired;
            public long BytesProcessed;
            public long Rate;
            public double Percent
            {
                // If BytesDesired is 0, this gives NaN or Infinity, never an exception. For
                // example, 512 of 2048 bytes gives 0.25, a fraction rather than a percentage.
                get { return (double)BytesProcessed / (double)BytesDesired; }
            }
            public TransferStats(long BytesDesired, long BytesProcessed, long Rate)
            {
                this.BytesDesired = BytesDesired;
                this.BytesProcessed = BytesProcessed;
                this.Rate = Rate;
            }
        }
        /// <summary>
        /// Returns stuffs used for progress / transfer rate / whatever bars in the UI
        /// A default null result is returned if this is not relevent
        /// </summary>
        /// <returns>null, if not applicable</returns>
        public virtual TransferStats GetTransferStats()
        {
            return null;
        }
        #endregion

        #region Close
        /// <summary>
        /// These are mutable statics shared by every connection. A change affects the timeout
        /// checks on the next Maintenance call.
        /// </summary>
        public sealed class Timeouts
        {
            public static int Connect = 6000;
            public static int Negotiating = 10000;
        }

        /// <summary>
        /// Closes the connection and sets the connection state to STATE_CLOSED
        /// closing a connection in this mannery forces a cleanup.
        /// </summary>
        /// <param name="dbgmsg">DBG message to be associated with this close</param>
        /// <returns></returns>
        public virtual bool Close(string dbgmsg)
        {
            State StateOld;
            StateOld = state;
            // Setting Closed here is a no-op when the state is already Closed, so a repeated Close
            // never fires StateChanged a second time.
            state = State.Closed;
            // Only the first Close call does the bookkeeping: one stats entry, one removal from
            // the connection list and one log message. Later or concurrent calls still force the
            // state to Closed but return false.
            if (1 == Interlocked.Increment(ref closeCount))
            {
                stats.Increment("Closed> State:" + StateOld + " Msg:" + dbgmsg);
                servent.stats.Increment("Connection Objects Closed");
                connections.Remove(this);
                /** We do this calls here because in the heap case it does not get done
                 *  by our parent
                 */
                CLog cl = new CLog(this, dbgmsg);
                serventManager.FireNewLog(new LogMessage[] { cl });
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The MachineID assigned to any given ip address
        /// </summary>
        /// <param name="Addr">IpAddress</param>
        /// <returns>RemoteMachineID</returns>
        public static int RemoteMachineIDFromAddr(IPAddress Addr)
        {
            return Addr.GetHashCode();
        }

        /// <summary>
        /// The MachineID of the remote end point
        /// </summary>
        public abstract int RemoteMachineID { get; }
        /// <summary>
        /// A USEFUL id for determining which servents are actually virtual copies of this one
        /// and perhaps even keeping multiiple connections to the same host via a strange connection to cyclic
        /// connection to us or any of their virtual servents
        /// </summary>
        public abstract int RemoteMachineServiceID { get; }
        /// <summary>
        /// A formerly USEFUL id for determining which servents are actually virtual copies of this one
        /// and perhaps even keeping multiiple connections to the same host via a strange connection to cyclic
        /// connection to us or any of their virtual servents
        /// </summary>
        public abstract string RemoteMachineServiceIDReadable { get; }

        /// <summary>
        /// The servent that opened this connection as part of some work.
        /// If this is an incoming connection then this is the servent that gets it.
        /// </summary>
        public virtual IServent servent
        {
            get { return ServentParent; }
        }

        /// <summary>
        /// Returns the servent manager of whatever servent holds this
        /// </summary>
        public virtual ServentManager serventManager
        {
            // Any parent that is not a ServentManager must be a ServentBase, or this cast throws.
            get { return ServentParent is ServentManager ? (ServentManager)ServentParent : ((ServentBase)ServentParent).serventManager; }
        }

        /// <summary>
        /// The endpoint that describes whom this connection is open to.
        /// </summary>
        public virtual IPEndPoint RemoteHost
        {
            get { return SocketSleeve.Vs.ipepEmpty; }
        }

        /// <summary>
        /// True if the remote host is local or in the subnet of that of the local host
        /// </summary>
        public bool IsRemoteHostLocalOrSubnet
        {
            get { return NetworkAdapter.IsAddressInSubnetOrLocal(RemoteHost.Address); }
        }

        /// <summary>
        /// True if the remote host is in the same local machine
        /// </summary>
        public bool IsRemoteHostLocal
        {
            get { return NetworkAdapter.IsAddressFromLocalHost(RemoteHost.Address); }
        }

        /// <summary>
        /// Contains key/value pairs of Connection-Specific headers.  These are usually
        /// useful informatino for debug purposes and to delegates to determining the "type"
        /// of connection.  If the underlying protocol stack ore client does not provide
        /// such information, then null is returned
        /// </summary>
        public virtual NameValueCollection HeadersRemote
        {
            get { return null; }
        }

        /// <summary>
        /// Cache out the results so ss.LocalHost is only accessed once by each derived class
        /// rather than each time the method overrides us.
        /// 
        /// Never returns null.
        /// </summary>
        /// <param name="ss"></param>
        /// <returns></returns>
        protected IPAddress LocalAddr(SocketSleeve ss)
        {
            if (null == LocalAddr_p)
            {
                try
                {
                    var ep = ss.LocalHost;
                    // An endpoint whose address is not initialised is cached as loopback. A
                    // failure is not cached: the empty address is returned and the next call tries
                    // the socket again.
                    LocalAddr_p = Stuff.IsIpAddressInitialized(ep.Address) ? ep.Address : IPAddress.Loopback;
                }
                catch (Exception)
                {
                    return SocketSleeve.Vs.ipepEmpty.Address;
                }
            }
            return LocalAddr_p;
        }
        private IPAddress LocalAddr_p = null;

        /// <summary>
        /// The external address of the servent as known by the servent manager
        /// </summary>
        public virtual IPAddress ServentAddress 
        {
            get { return serventManager.ServentAddressExternal; }
        }
        
        /// <summary>
        /// The name of the client who responded to our initial connection request
        /// </summary>
        [FieldApplicatorField(NamedFields.UserAgent,false)]
        public virtual string UserAgent
        {
            get { return UserAgent_p; }
            set
            {
                // In the cases when we just want to read this value + rather not
                // it be changed, then we (for now) put in a gaurd in base.
                if (null != value && value.Length>0 && 0==UserAgent_p.Length)
                {
                    UserAgent_p = value;
                    stats.Parent.Increment("User Agent: " + UserAgent_p);
                }
            }
        }

        private UserAgentManager.UserAgent UA_p = null;
        /// <summary>
        /// Gets the userAgent as a ua structure
        /// </summary>
        public UserAgentManager.UserAgent UA
        {
            get
            {
                if (null == UA_p)
                {
                    // This is parsed once on first read. If UserAgent is set later, the cached
                    // result does not follow it.
                    UA_p = Core.Instance.UserAgentManager.Parse(UserAgent);
                }
                return UA_p;
            }
        }
        private string UserAgent_p = "";

        #region ToString
        /// <summary>
        /// Dumps the contents of this Connection into XML
        /// </summary>
        /// <returns></returns>
        public virtual string ToStringAVPairs(bool verbose)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(" ID=\"{0}\"", ID);
            sb.AppendFormat(" ServentID=\"{0}\"",ServentParent.ID);
            sb.AppendFormat(" state=\"{0}\"", state);
            sb.AppendFormat(" origin=\"{0}\"", origin);
            sb.AppendFormat(" type=\"{0}\"", type);
            sb.AppendFormat(" tcCreated=\"{0}\"", tcCreated);
            sb.AppendFormat(" RemoteMachineServiceID=\"{0}\"", RemoteMachineServiceIDReadable);
            if (null != UserAgent)
            {
                sb.AppendFormat(" User-Agent=\"{0}\"", UserAgent);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Allows classes to tack on children to the node
        /// </summary>
        /// <returns></returns>
        public virtual string ToStringChildNodes(bool verbose)
        {
            StringBuilder sb = new StringBuilder();
            if (verbose)
            {
                NameValueCollection nvc = HeadersRemote;
                if (null != nvc && nvc.Count > 0)
                {
                    sb.Append("\t<RemoteHeaders>\n");
                    sb.Append(Format.NameValueCollection(nvc, "\t\t<name=\"{0}\" val=\"{1}\"/>\n"));
                    sb.Append("\t</RemoteHeaders>\n");
                }
                if (stats.Count > 0)
                {
                    sb.Append(Format.Indent(stats));
                    sb.Append("\n");
                }
            }
            return sb.ToString();
        }

        public virtual string ToString(bool verbose)
        {
            string ChildNodesXML = ToStringChildNodes(verbose);
            StringBuilder sb = new StringBuilder();
            // The element name is the full runtime type name, so subclasses get their own tag. The
            // element is self-closing when there are no child nodes.
            sb.AppendFormat("<{0}",GetType());
            sb.Append(this.ToStringAVPairs(verbose));
            if (0 < ChildNodesXML.Length)
            {
                sb.Append(">\n");
                sb.Append(Format.Indent(ChildNodesXML));
                sb.AppendFormat("\n</{0}>", GetType());
            }
            else
            {
                sb.Append(" />");
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return ToString(false);
        }
        #endregion

        #region ITraceMini Members
        public void WriteBlock(string title, string s)
        {
            DebugMessages.WriteBlock(TracePrefix + title, s);
        }

        public void WriteLine(string s)
        {
            DebugMessages.WriteLine(TracePrefix + s);
        }

        public void WriteException(Exception ex, string s)
        {
            DebugMessages.WriteException(ex, TracePrefix+"\n"+s);
        }

        public void WriteException(Exception ex)
        {
            DebugMessages.WriteException(ex, TracePrefix);
        }
        #endregion

        #region IFieldApplicator
        public sealed class NamedFields
        {
            public const string ID = "ConnectionID";
            public const string State = "State";
            public const string Type = "Type";
            public const string UserAgent = "UserAgent";
            public const string Message = "Message";

            private NamedFields()
            {
            }
        }

        private IDictionary FieldBackingStore = null;

        public string[] FieldNames { get { return FieldApplicatorFieldAttribute.FieldNames(this, FieldBackingStore); } }

        public bool FieldGet(string FieldName, out Object Val) { return FieldApplicatorFieldAttribute.FieldGet(FieldName, out Val, this, FieldBackingStore); }

        public void FieldSet(string FieldName, Object Val)
        {
            // Names the attribute helper cannot apply go into a backing dictionary. The dictionary
            // is created lazily on the first miss, and the set is retried against it only at that
            // moment.
            if (!FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this, FieldBackingStore))
            {
                if (null == FieldBackingStore)
                {
                    FieldBackingStore = new HybridDictionary();
                    FieldApplicatorFieldAttribute.FieldSet(FieldName, Val, this, FieldBackingStore);
                }
            }
        }
        #endregion

        #region StateChanged
        /// <summary>
        /// Describes a transition from one connection state to another
        /// </summary>
        public class StateChangedEventArgs : EventArgs
        {
            public Connection.State stateOld;
            public Connection.State stateNew;

            public StateChangedEventArgs(Connection.State stateOld, Connection.State stateNew)
            {
                this.stateNew = stateNew;
                this.stateOld = stateOld;
            }
        }

        public delegate void StateChangedEventHandler(object sender, Connection.StateChangedEventArgs e);
        #endregion

        #region Enums
        [Flags]
        public enum MaintenanceFlags : int
        {
            KillLame = 1,
        }

        public enum Origin : int
        {
            NoInit = 0,
            Out = 1,
            In = 2,
            None = NoInit,
            Unsolicited = In,
        }

        /// <summary>
        /// The numeric order follows the connection's lifecycle, with Closed as the final state.
        /// Any is a value for filters and is never assigned by this class.
        /// </summary>
        public enum State : byte
        {
            NoInit = 0,
            Connecting = 1,
            Negotiating = 2,
            Active_Wait = 3,
            Active = 4,
            Closed = 5,
            Any = 6,
            Initial = NoInit,
            Opened = NoInit,
            Sending = Active,
            Open = Active,
            Requested = Active_Wait,
        }

        public enum Type : int
        {
            NoInit = 0,
            Unknown = 1,
            Gnutella = 2,
            Upload = 3,
            Download = 4,
            Any = 5,
        }
        #endregion

        #region CLog
        public class CLog : LogMessage
        {
            public readonly int cID;
            public readonly Connection.Type cType;
            public readonly string cRemoteMachineServiceIDReadable;
            public readonly WeakReference wrc;

            public CLog(Connection c, string Message) : base(Message)
            {
                cID = c.ID;
                cType = c.type;
                cRemoteMachineServiceIDReadable = c.RemoteMachineServiceIDReadable;
                // Only a weak reference is kept, so a log entry never keeps a closed connection
                // alive. Alive reports whether it has been collected yet.
                wrc = c.wrThis;
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<CLog ");
                sb.AppendFormat("Time=\"{0}\" ", dt);
                sb.AppendFormat("ID=\"{0}\" ", cID);
                sb.AppendFormat("Alive=\"{0}\" ", wrc.IsAlive);
                sb.AppendFormat("Type=\"{0}\" ", cType);
                sb.AppendFormat("Host=\"{0}\" ", cRemoteMachineServiceIDReadable);
                sb.AppendFormat("Message=\"{0}\" ", Message);
                sb.Append("/>");
                return sb.ToString();
            }
        }
        #endregion
    }
    /// <summary>
    /// A message to be sent from servents and mangers describing some sort of occurance.
    /// TIME, ConnectionID, ClientType, ClientAddr, ClientPort
    /// Implemented for logging to console, files, and fancy tree-views
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// The time of object creation
        /// </summary>
        public readonly DateTime dt = DateTime.Now;
        /// <summary>
        /// We simply describe the state of the object that did the logging, and allow the recipient to decifer the extra-class informationd
        /// </summary>
        public readonly string Message;
        /// <summary>
        /// Creates a new instance of LogMessage
        /// </summary>
        /// <param name="Message"></param>
        public LogMessage(string Message)
        {
            this.Message = Message;
        }

        /// <summary>
        /// Describes what LogMessages have been generated and typicallly is used for
        /// a fair amount of stuff in the UI
        /// </summary>
        public class LogMessageEventArgs : EventArgs
        {
            /// <summary>
            /// So this delegate has a reference to them
            /// </summary>
            public readonly LogMessage[] Logs;
            /// <summary>
            /// Creates a new instance of this class
            /// </summary>
            /// <param name="logs"></param>
            public LogMessageEventArgs(LogMessage[] logs)
            {
                Logs = logs;
            }
        }
        /// <summary>
        /// Fire when new logs are available
        /// </summary>
        public delegate void LogMessageEventHandler(object sender, LogMessageEventArgs e);
    }
}
