/*
 * Receives UDP datagrams on a bound port and raises IncomingData once per datagram from an
 * accepted endpoint. Only one receive is pending at a time, into the shared AcceptorBuffer.
 * AcceptCB copies out the bytes, reports them, and calls AccepterBound to start the next receive.
 * Cancelling sends an empty datagram to the port from sClose so the pending receive completes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.ZALDETOR.Net
{
  public class SocketServerUdp : SocketServerBase
  {
    /// <summary>
    /// Size of the single receive buffer.
    /// </summary>
    public const uint MaxIncomingPacketSize = 4096;

    public class IncomingDataEventArgs : EventArgs
    {
      public readonly EndPoint ep;
      public readonly BufferOffset boData;
      public IncomingDataEventArgs(EndPoint ep, BufferOffset boData)
      {
        this.ep = ep;
        this.boData = boData;
      }
    }

    AsyncCallback cbAccept;
    /// <summary>
    /// Used only to send the wake-up datagram; the finalizer closes it.
    /// </summary>
    Socket sClose = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    readonly byte[] AcceptorBuffer = new byte[MaxIncomingPacketSize];

    public SocketServerUdp(int PortDesired, bool acceptIncomingInitial)
      : base(PortDesired, acceptIncomingInitial)
    {
    }
    protected override Socket CreateAndPrepAcceptingSocket(int Port)
    {
      Socket socketAccept = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
      IPEndPoint ep = new IPEndPoint(0, Port);
      socketAccept.Bind(ep);
      socketAccept.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
      return socketAccept;
    }
    protected override void CancelAcceptIncomingThump()
    {
      sClose.SendTo(new byte[0], new IPEndPoint(IPAddress.Loopback, PortActual));
    }
    ~SocketServerUdp()
    {
      sClose.Close();
    }

    protected override void AccepterBound()
    {
      byte[] ab = AcceptorBuffer;
      if (cbAccept == null)
      {
        cbAccept = new AsyncCallback(AcceptCB);
      }
      int n = 0;
      // A failing BeginReceiveFrom is retried every 50 ms without limit; the log fires at failure
      // counts 14, 29, 44 and so on.
      while (true)
      {
        EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
        try
        {
          arAccept = sAccept.BeginReceiveFrom(ab, 0, ab.Length, SocketFlags.None, ref ep, cbAccept, ab);
          return;
        }
        catch (Exception e)
        {
          ++n;
          if (n % 15 == 14)
          {
            WriteException(e, String.Format("{0} Consecutive exceptions during SocketServerUdp::AccepterBound::BeginReceiveFrom", n));
          }
          System.Threading.Thread.Sleep(50);
        }
      }
    }
    void AcceptCB(IAsyncResult ar)
    {
      arAccept = null;
      EndPoint epr;
      int nReceived;
      byte[] ab;
      try
      {
        epr = new IPEndPoint(0, 0);
        nReceived = sAccept.EndReceiveFrom(ar, ref epr);
        // The received bytes are taken from AcceptorBuffer here, before AccepterBound starts the
        // next receive into that same buffer.
        ab = Raw.Xerox(AcceptorBuffer, 0, nReceived);
        // A datagram arriving while cancelling is dropped, and the flag is cleared.
        if (AcceptIncomingCancelling)
        {
          AcceptIncomingCancelling = false;
          return;
        }
        IncomingConnection(epr, new BufferOffset(ab));
      }
      catch (SocketException e)
      {
        if (10004 != e.ErrorCode)
        {
          WriteLine("Accept Failed\n{0}", e);
        }
      }
      catch (Exception e)
      {
        WriteLine("{0}", e);
      }
      // Re-arming happens after any caught error too, so one bad datagram does not stop receiving.
      if (!ClosingResources && AcceptIncoming)
      {
        AccepterBound();
      }
    }

    virtual protected void IncomingConnection(EndPoint epr, BufferOffset bo)
    {
      // Nothing is raised without subscribers; ShouldAcceptIncoming gets no local endpoint here.
      if (IncomingData != null && ShouldAcceptIncoming(epr, null))
      {
        try
        {
          // Handler exceptions are swallowed so the receive loop keeps running.
          IncomingData(this, new IncomingDataEventArgs(epr, bo));
        }
        catch (Exception)
        {
          //Who cares
        }
      }
    }

    public delegate void IncomingDataEventHandler(object sender, IncomingDataEventArgs args);
    public event IncomingDataEventHandler IncomingData = null;
  }
}
