using System.Collections.Specialized;
using ZALDETORWeb = CalleLix.ZALDETOR.WebHelpers;

namespace CalleLix.Swapper.P2PStack
{
  // nvResponse is passed back from the handler to the server so that the server can return manageable headers to the client
  public interface IWebHandler
  {
    /// <summary>
    /// Name identifies the handler; HandleWebRequest returns true only when it produced a response.
    /// </summary>
    string Name { get; }
    bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, ZALDETORWeb.RequestInfo ri, NameValueCollection nvResponse);
  }

  public abstract class WebHandlerBase : CalleLix.ZALDETOR.BaseDisposable, IWebHandler
  {
    /// <summary>
    /// Shared empty array for callers with no handlers.
    /// </summary>
    public static IWebHandler[] None = new IWebHandler[0];

    string name;

    public abstract bool HandleWebRequest(ServentWebserver ws, ConnectionWebserver conn, ZALDETORWeb.RequestInfo ri, NameValueCollection nvResponse);
    public bool WebHandlerActive = false;

    protected WebHandlerBase(string name)
    {
      // Goes through the virtual setter, so a derived override runs before the derived constructor
      // body.
      this.Name = name;
    }

    public virtual string Name
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return name; }
      [System.Diagnostics.DebuggerStepThrough]
      set { name = value; }
    }
  }
}
