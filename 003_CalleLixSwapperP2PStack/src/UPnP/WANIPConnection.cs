/*
 * Typed wrapper over a WANIPConnection UPnP service. Every property invokes a service action
 * through InvokeAction and picks one output by position, turning text outputs into enums with a
 * fallback value for unrecognised text. Nothing is cached: each read invokes the action again, so
 * reading ConnectionType and then PossibleConnectionTypes calls GetConnectionTypeInfo twice. The
 * methods send configuration and port-mapping actions, taking the mapping fields from a
 * WANIPPortMappingEntry.
 */
using System;
using System.Collections;
using System.Net;
using CalleLix.ZALDETOR;
using UPNPLib;

namespace CalleLix.Swapper.P2PStack.UPnP
{
  public partial class WANIPConnection : ServiceBase
  {
    public const string ServiceTypeIdentifier = "urn:upnp-org:serviceId:WANIPConnection";
    public WANIPConnection(UPNPLib.IUPnPService service)
      : base(service, WANIPConnection.ServiceTypeIdentifier)
    {
    }
    public WANIPConnectionTypes ConnectionType
    {
      get
      {
        string s;
        // Output 0 of GetConnectionTypeInfo is the current type; text that does not match a member
        // becomes Unconfigured.
        s = (string)InvokeAction("GetConnectionTypeInfo", new object[] {})[0];
        return (WANIPConnectionTypes)Stuff.ParseEnum(typeof(WANIPConnectionTypes), s, WANIPConnectionTypes.Unconfigured);
      }
    }
    public WANIPConnectionTypes PossibleConnectionTypes
    {
      get
      {
        string s;
        WANIPConnectionTypes t;
        // Output 1 is a comma-separated list. Each name is parsed and OR-ed into t, which starts
        // at 0, so two recognised names give both values combined. An unrecognised name
        // contributes Unconfigured.
        s = (string)InvokeAction("GetConnectionTypeInfo", new object[] {})[1];
        t = 0;
        foreach (string i in s.Split(','))
        {
          t |= (WANIPConnectionTypes)Stuff.ParseEnum(typeof(WANIPConnectionTypes), i, WANIPConnectionTypes.Unconfigured);
        }
        return t;
      }
    }
    public WANIPConnectionStatus ConnectionStatus
    {
      get
      {
        string s;
        s = (string)InvokeAction("GetStatusInfo", new object[] {})[0];
        return (WANIPConnectionStatus)Stuff.ParseEnum(typeof(WANIPConnectionStatus), s, WANIPConnectionStatus.Unconfigured);
      }
    }
    public TimeSpan Uptime
    {
      get
      {
        // Output 2 of GetStatusInfo is a count of seconds, converted to Int32 and then to a
        // TimeSpan.
        return new TimeSpan(0, 0, 0, Convert.ToInt32(InvokeAction("GetStatusInfo", new object[] {})[2]), 0);
      }
    }
    public WANIPLastConnectionError LastConnectionError
    {
      get
      {
        string s;
        s = (string)InvokeAction("GetStatusInfo", new object[] {})[1];
        // Output 1 of GetStatusInfo; unrecognised text maps to ERROR_UNKNOWN.
        return (WANIPLastConnectionError)Stuff.ParseEnum(typeof(WANIPLastConnectionError), s, WANIPLastConnectionError.ERROR_UNKNOWN);
      }
    }
    public int AutoDisconnectTime
    {
      get
      {
        // The action's outputs are discarded. The returned value comes from
        // QSVInt32("AutoDisconnectTime").
        InvokeAction("GetAutoDisconnectTime", new object[] {});
        return QSVInt32("AutoDisconnectTime");
      }
    }
    public bool RSIPAvailable
    {
      get
      {
        // RSIPAvailable and NATEnabled are outputs 0 and 1 of the same action. The direct bool
        // cast requires the outputs to arrive as boxed booleans.
        return (bool)InvokeAction("GetNATRSIPStatus", new object[] {})[0];
      }
    }
    public bool NATEnabled
    {
      get
      {
        return (bool)InvokeAction("GetNATRSIPStatus", new object[] {})[1];
      }
    }
    public System.Net.IPAddress ExternalIPAddress
    {
      get
      {
        IList oa;
        string s;
        oa = InvokeAction("GetExternalIPAddress", new object[] {});
        s = (string)oa[0];
        // IPAddress.Parse throws FormatException when the output is not a valid address text.
        return IPAddress.Parse(s);
      }
    }
    public int PortMappingNumberOfEntries
    {
      get
      {
        return QSVInt32("PortMappingNumberOfEntries");
      }
    }
    public void SetConnectionType(WANIPConnectionTypes type)
    {
      // The enum member name is sent as the action argument.
      InvokeAction("SetConnectionType", new object[] {type.ToString()});
    }
    public void RequestConnection()
    {
      InvokeAction("RequestConnection", new object[] {});
    }
    public void RequestTermination()
    {
      InvokeAction("RequestTermination", new object[] {});
    }
    public void ForceTermination()
    {
      InvokeAction("ForceTermination", new object[] {});
    }
    public void SetAutoDisconnectTime(int seconds)
    {
      InvokeAction("SetAutoDisconnectTime", new object[] {seconds});
    }
    public void SetIdleDisconnectTime(int seconds)
    {
      InvokeAction("SetIdleDisconnectTime", new object[] {seconds});
    }
    public void SetWarnDisconnectDelay(int seconds)
    {
      InvokeAction("SetWarnDisconnectDelay", new object[] {seconds});
    }
    public void AddPortMapping(WANIPPortMappingEntry e)
    {
      // Arguments go in the order the action expects. The ports are cast to ushort, so in the
      // default unchecked context 65536 wraps to 0. The lease is sent as whole seconds rounded by
      // Convert.ToUInt32, so 90.6 seconds becomes 91, and a negative lease throws
      // OverflowException.
      InvokeAction("AddPortMapping", new object[] {e.RemoteHost, (ushort)e.ExternalPort, e.PortMappingProtocol.ToString(), (ushort)e.InternalPort, e.InternalClient, e.PortMappingEnabled, e.PortMappingDescription, Convert.ToUInt32(e.PortMappingLeaseDuration.TotalSeconds)});
    }
    public void DeletePortMapping(string remoteHost, int externalPort, WANIPPortMappingProtocol portMappingProtocol)
    {
      InvokeAction("DeletePortMapping", new object[] {remoteHost, externalPort, portMappingProtocol.ToString()});
    }
  }
  /// <summary>
  /// Plain holder for the fields AddPortMapping sends. ToString serialises the listed fields
  /// through SimplePersist.
  /// </summary>
  public class WANIPPortMappingEntry
  {
    public string RemoteHost;
    public int ExternalPort;
    public WANIPPortMappingProtocol PortMappingProtocol;
    public int InternalPort;
    public string InternalClient;
    public bool PortMappingEnabled;
    public string PortMappingDescription;
    public TimeSpan PortMappingLeaseDuration;
    public override string ToString()
    {
      return SimplePersist.ToString(this, false, "RemoteHost", "ExternalPort", "PortMappingProtocol", "InternalClient", "InternalPort", "PortMappingEnabled", "PortMappingLeaseDuration", "PortMappingDescription");
    }
  }
}
