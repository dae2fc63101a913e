/*
 * Static helpers over the UPNPLib interop types. They create a device finder, render devices and
 * services as XML text, and look up devices by type with one entry per unique device name. They
 * also flatten nested device trees and index every service by both its id and its type. The lookup
 * helpers share one pattern: collect into a ListDictionary keyed by UniqueDeviceName, then copy
 * the values into an array with Collection2Array.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Xml;
using UPNPLib;
using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.UPnP
{
  public sealed class UPnPStuff
  {
    private UPnPStuff()
    {
    }
    public sealed class Clsids
    {
      public static readonly Guid CLSID_UPnPDeviceFinder = new Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02");
      private Clsids()
      {
      }
    }
    public static UPNPLib.IUPnPDeviceFinder CreateDeviceFinder()
    {
      return new UPNPLib.UPnPDeviceFinder();
    }
    public static string ToString(UPNPLib.IUPnPDevice device)
    {
      return ToString(device, true, true);
    }
    /// <summary>
    /// Renders a device through a writer from Stuff.XmlTWCreate and returns what Stuff.XmlTWClose
    /// produces. The single-argument overload includes both child devices and services.
    /// </summary>
    public static string ToString(UPNPLib.IUPnPDevice device, bool printChildDevices, bool printServices)
    {
      XmlTextWriter w;
      w = Stuff.XmlTWCreate();
      ToString(w, device, printChildDevices, printServices);
      return Stuff.XmlTWClose(ref w);
    }
    /// <summary>
    /// Writes one IUPnPDevice element whose attributes mirror the device properties.
    /// ChildDeviceCount and ServiceCount are always written, even when the matching sub-elements
    /// are left out. Children are written by recursion with the same flags, so a whole subtree
    /// comes out nested.
    /// </summary>
    public static void ToString(XmlWriter w, UPNPLib.IUPnPDevice device, bool printChildDevices, bool printServices)
    {
      if (w == null)
      {
        throw new ArgumentNullException("w");
      }
      if (device == null)
      {
        throw new ArgumentNullException("device");
      }
      w.WriteStartElement("IUPnPDevice");
      w.WriteAttributeString("IsRootDevice", XmlConvert.ToString(device.IsRootDevice));
      w.WriteAttributeString("HasChildren", XmlConvert.ToString(device.HasChildren));
      w.WriteAttributeString("FriendlyName", device.FriendlyName);
      w.WriteAttributeString("Description", device.Description);
      w.WriteAttributeString("ManufacturerName", device.ManufacturerName);
      w.WriteAttributeString("ManufacturerURL", device.ManufacturerURL);
      w.WriteAttributeString("ModelName", device.ModelName);
      w.WriteAttributeString("ModelNumber", device.ModelNumber);
      w.WriteAttributeString("ModelURL", device.ModelURL);
      w.WriteAttributeString("PresentationURL", device.PresentationURL);
      w.WriteAttributeString("SerialNumber", device.SerialNumber);
      w.WriteAttributeString("UniqueDeviceName", device.UniqueDeviceName);
      w.WriteAttributeString("UPC", device.UPC);
      w.WriteAttributeString("ChildDeviceCount", device.Children.Count.ToString());
      w.WriteAttributeString("ServiceCount", device.Services.Count.ToString());
      // A Devices element appears only when the device has children and printChildDevices is set.
      if (device.HasChildren)
      {
        if (printChildDevices)
        {
          w.WriteStartElement("Devices");
          foreach (UPNPLib.IUPnPDevice childDevice in device.Children)
          {
            UPnPStuff.ToString(w, childDevice, printChildDevices, printServices);
          }
          w.WriteEndElement();
        }
      }
      // The Services element is written whenever printServices is set, so a device with no
      // services still gets an empty one.
      if (printServices)
      {
        w.WriteStartElement("Services");
        foreach (UPNPLib.IUPnPService service in device.Services)
        {
          UPnPStuff.ToString(w, service);
        }
        w.WriteEndElement();
      }
      w.WriteEndElement();
    }
    public static string ToString(UPNPLib.IUPnPService service)
    {
      XmlTextWriter w;
      w = Stuff.XmlTWCreate();
      ToString(w, service);
      return Stuff.XmlTWClose(ref w);
    }
    /// <summary>
    /// Writes the service's id, last transport status and type identifier as attributes of a single
    /// IUPnPService element.
    /// </summary>
    public static void ToString(XmlWriter w, UPNPLib.IUPnPService service)
    {
      w.WriteStartElement("IUPnPService");
      w.WriteAttributeString("Id", service.Id);
      w.WriteAttributeString("LastTransportStatus", service.LastTransportStatus.ToString());
      w.WriteAttributeString("ServiceTypeIdentifier", service.ServiceTypeIdentifier);
      w.WriteEndElement();
    }
    /// <summary>
    /// The array is sized from Count before enumerating, so the collection must yield exactly Count
    /// devices.
    /// </summary>
    public static UPNPLib.IUPnPDevice[] Collection2Array(ICollection deviceCollection)
    {
      UPNPLib.IUPnPDevice[] d;
      int i;
      d = new UPNPLib.IUPnPDevice[deviceCollection.Count];
      i = 0;
      foreach (UPNPLib.IUPnPDevice x in deviceCollection)
      {
        d[i++] = x;
      }
      return d;
    }
    public static UPNPLib.IUPnPDevice[] FindDevicesByType(UPNPLib.IUPnPDeviceFinder f, string typeUri)
    {
      IDictionary dds;
      if (f == null)
      {
        throw new ArgumentNullException("f");
      }
      dds = new ListDictionary();
      // Several results with the same UniqueDeviceName collapse into one entry. The later device
      // replaces the earlier value, but the ListDictionary keeps the position of the first one.
      foreach (UPNPLib.IUPnPDevice d in f.FindByType(typeUri, 0))
      {
        dds[d.UniqueDeviceName] = d;
      }
      return Collection2Array(dds.Values);
    }
    /// <summary>
    /// Depth-first: a parent is recorded before its children. A device reached twice keeps one
    /// slot, holding the last object seen.
    /// </summary>
    private static void FlattenDevices(ICollection devices, IDictionary deviceById)
    {
      if (deviceById == null)
      {
        throw new ArgumentNullException("deviceById");
      }
      foreach (UPNPLib.IUPnPDevice d in devices)
      {
        deviceById[d.UniqueDeviceName] = d;
        if (d.HasChildren)
        {
          // Children are converted with Stuff.Enumerable2List so that they can be passed as an
          // ICollection.
          FlattenDevices(Stuff.Enumerable2List(d.Children), deviceById);
        }
      }
    }
    public static UPNPLib.IUPnPDevice[] FlattenDevices(ICollection devices)
    {
      IDictionary dds;
      dds = new ListDictionary();
      FlattenDevices(devices, dds);
      return Collection2Array(dds.Values);
    }
    /// <summary>
    /// Every service in the flattened tree is stored twice, under its Id and under its
    /// ServiceTypeIdentifier, so callers can look it up by either key. When several devices share a
    /// key, the outcome depends on HashtableDuplicateIndex.
    /// </summary>
    public static HashtableDuplicateIndex GetServicesById(ICollection devices)
    {
      HashtableDuplicateIndex idx;
      idx = new HashtableDuplicateIndex(0, false);
      devices = FlattenDevices(devices);
      foreach (UPNPLib.IUPnPDevice d in devices)
      {
        foreach (UPNPLib.IUPnPService s in d.Services)
        {
          idx[s.Id] = s;
          idx[s.ServiceTypeIdentifier] = s;
        }
      }
      return idx;
    }
    public sealed class CommonDeviceNames
    {
      /// <summary>
      /// Values for the typeUri argument of FindDevicesByType. In SSDP, AllDevices and RootDevices
      /// are search targets rather than device types.
      /// </summary>
      public const string InternetGatewayDevice = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
      public const string AllDevices = "ssdp:all";
      public const string RootDevices = "upnp:rootdevice";
      public const string MediaRenderer = "urn:schemas-upnp-org:device:MediaRenderer:1";
      public const string MediaServer = "urn:schemas-upnp-org:device:MediaServer:1";
      public const string ContentDirectory = "urn:schemas-upnp-org:service:ContentDirectory:1";
      public const string ConnectionManager = "urn:schemas-upnp-org:service:ConnectionManager:1";
      private CommonDeviceNames()
      {
      }
    }
    /// <summary>
    /// Because of the Conditional attribute, calls to this method are compiled only into DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")]
    public static void Test()
    {
    }
  }
}
