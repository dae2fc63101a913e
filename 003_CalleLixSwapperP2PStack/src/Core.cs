/*
 * Provides one process-wide Core object that callers reach through CoreFactory.Create, which
 * stores the caller's settings on it and returns it. The static constructor builds default
 * settings from resource strings and the assembly version, creates the instance, registers two
 * file extensions with the ZALDETOR content-type and filter tables, and runs the internet
 * connection test. The private constructor loads banned address masks from an embedded CSV, hands
 * them to the socket server settings, and sets up the user-agent manager from an embedded pattern
 * file. Settings passed to Create replace the defaults for everyone holding the instance, and
 * later calls replace earlier ones.
 */
using System;
using System.Runtime.CompilerServices;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Collections;
using C1.C1Zip;
using UPNPLib;
using System.Windows.Forms;
using Swapper = CalleLix.Swapper;
using Interfaces = CalleLix.Swapper.P2PStack.Interfaces;
using ZALDETOR = CalleLix.ZALDETOR;
using Resources = System.Resources;
using Reflection = System.Reflection;
using System.Text;

namespace CalleLix.Swapper.P2PStack
{
  public sealed class CoreFactory
  {
    private CoreFactory() {}

    public static Interfaces.ICore Create(Interfaces.IAppSettings appSettings)
    {
      if (appSettings == null) throw new ArgumentNullException("appSettings");
      // Reading Core.Instance first runs the static constructor, so the defaults exist before this
      // overwrite; with several callers, the last one's settings are what AppSettings and
      // CreateUserAgentString use.
      Core.Instance.MostRecentAppSettings = appSettings;
      return Core.Instance;
    }
  }

  /// <summary>
  /// This is a singleton
  /// </summary>
  internal sealed class Core : MarshalByRefObject, Interfaces.ICore
  {
    // Need this because the client can pass in its own setttings for
    // multiinstances
    internal Interfaces.IAppSettings MostRecentAppSettings;

    /// <summary>
    /// Static constructor
    /// </summary>
    static Core()
    {
      // Instance is made here, after AppSettingsDefault is set, so the private constructor copies
      // the defaults into MostRecentAppSettings.
      var AppSettingsDefault = new P2PStack.Interfaces.AppSettingsBase(Guid.Empty);
      // RM is set by a static field initializer, and those run before the static constructor body,
      // so it is ready here.
      AppSettingsDefault.Name = RM.GetString("CoreAgent");
      AppSettingsDefault.UserAgent = RM.GetString("CoreAgent");
      AppSettingsDefault.VendorCode = RM.GetString("CoreVendorCode");
      AppSettingsDefault.Version = Reflection.Assembly.GetExecutingAssembly().GetName().Version;
      Core.AppSettingsDefault = AppSettingsDefault;
      Core.Instance = new Core();

      // Cache extensions
      CalleLix.ZALDETOR.ContentTypeStuff.RegisterExtension(".gp", "application/x-gnutella-packets");
      // The list is extended by appending, so the leading ';' separates the new extension from the
      // existing entries.
      CalleLix.ZALDETOR.Filters.FileExtensionFilter.Vs.SafeInterestingFiles += ";.gp";

      CalleLix.ZALDETOR.ContentTypeStuff.RegisterExtension(".swapfs", "application/x-swapper-fileserver");
      CalleLix.ZALDETOR.Filters.FileExtensionFilter.Vs.SafeInterestingFiles += ";.swapfs";
      ZALDETOR.Net.InternetConnectionManager.Instance.Test();
    }

    // Used for manual banning
    public readonly CalleLix.ZALDETOR.AddressMask BannedMasks = new CalleLix.ZALDETOR.AddressMask();

    /// <summary>
    /// Resource names are the default namespace plus a dot plus the name, e.g.
    /// "CalleLix.Swapper.P2PStack.general"; the stream is null when no such resource exists.
    /// </summary>
    internal static Stream GetEmbeddedResourceAsStream(string name) { return Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(DefaultNamespace + '.' + name); }
    /// <summary>
    /// When the resource is missing, this returns null instead of reading the stream, and the using
    /// block disposes the stream either way.
    /// </summary>
    internal static string GetEmbeddedResourceAsString(string name)
    {
      using (var s = GetEmbeddedResourceAsStream(name))
      {
        if (s == null) return null;
        return ZALDETOR.Stuff.StringFromStream(s);
      }
    }

    internal const string DefaultNamespace = "CalleLix.Swapper.P2PStack";
    public static readonly Resources.ResourceManager RM = new Resources.ResourceManager(DefaultNamespace + ".general", Reflection.Assembly.GetExecutingAssembly());

    private readonly Guid sessionId = Guid.NewGuid();
    private static readonly Interfaces.IAppSettings AppSettingsDefault;

    public static readonly Core Instance;

    // Mark as private to ensure singleton
    private Core()
    {
      MostRecentAppSettings = AppSettingsDefault;

      var ips = Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
        "CalleLix.Swapper.P2PStack.BannedMasks.csv");
      var v = ZALDETOR.Stuff.StringFromStream(ips);

      // BannedMasks already exists because its field initializer runs before this constructor
      // body; this fixed mask goes in ahead of the entries read from BannedMasks.csv.
      BannedMasks.Masks.Add(new CalleLix.ZALDETOR.AddressMask.Item("212.0.0.0", "0.255.255.255"));

      // Various other bad dudes
      var ls = ZALDETOR.AddressMask.Item.Load(v);
      BannedMasks.Masks.AddRange(ls);

      // Publishes the combined mask list to SocketServerBase.Vs once the fixed mask and the CSV
      // entries are both in place.
      ZALDETOR.Net.SocketServerBase.Vs.BannedMasks = BannedMasks;

      UserAgentManager = new UserAgentManager("CalleLix.Swapper.P2PStack.UserAgentPatterns.txt");
    }

    private event System.EventHandler shutdownSignalled;

    /// <summary>
    /// The Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
    /// calls cannot lose a handler through the non-atomic delegate update.
    /// </summary>
    public event EventHandler ShutdownSignalled
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { shutdownSignalled += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { shutdownSignalled -= value; }
    }

    public void Shutdown()
    {
      // Subscribers run before AppExit, so their handlers get to act before the application exits.
      ZALDETOR.Stuff.InvokeEvent(shutdownSignalled, this, EventArgs.Empty);
      ZALDETOR.Stuff.AppExit();
    }

    public readonly UserAgentManager UserAgentManager;

    public string License { get { return RM.GetString("CoreLicense"); } }
    public string Credits { get { return RM.GetString("CoreCredits"); } }

    public Version Version { get { return Reflection.Assembly.GetExecutingAssembly().GetName().Version; } }

    public string CreateUserAgentString(string[] extraOptions)
    {
      ArrayList opts = new ArrayList();
      // The first option pairs the CoreAgent resource string with this assembly's version; the
      // second is the OS major.minor, e.g. "Win 6.1".
      opts.Add(string.Format("{0} {1}", RM.GetString("CoreAgent"), ZALDETOR.Format.Version(Version, 2)));
      opts.Add(string.Format("Win {0}.{1}", System.Environment.OSVersion.Version.Major, System.Environment.OSVersion.Version.Minor));
      if (extraOptions != null)
      {
        foreach (string s in extraOptions)
        {
          opts.Add(s);
        }
      }
      // Extra options are appended after the two built-in ones, and a null array is allowed. With
      // Name "App", DebugMode on and one extra "X", the result reads "App <version>d (<agent>
      // <version>; Win 6.1; X)".
      return string.Format("{0} {1}{2} ({3})", AppSettings.Name, ZALDETOR.Format.Version(AppSettings.Version, 2),
        AppSettings.DebugMode ? "d" : "", ZALDETOR.Format.List(opts, "; "));
    }

    public Interfaces.IAppSettings AppSettings
    {
      [DebuggerStepThrough]
      get { return MostRecentAppSettings; }
    }
    /// <summary>
    /// Generated once per Core, and because Core is a singleton it stays the same for the
    /// instance's lifetime.
    /// </summary>
    public Guid SessionId { [DebuggerStepThrough]get { return sessionId; } }

    /// <summary>
    /// Always throws NotSupportedException, so no caller can get a file system here.
    /// </summary>
    public Interfaces.IFileSystem LocalFileSystem { get { throw new NotSupportedException(); } }

    #region Dispose

    public void Dispose()
    {
      // Nothing to dispose right now
    }

    #endregion
  }
}
