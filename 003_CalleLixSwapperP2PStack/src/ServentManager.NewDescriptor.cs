/*
 * Raises events for each descriptor sent or received over a set of connections.
 * NotifyNewDescriptor returns early when there are no connections or no subscribers. Otherwise it
 * copies the connection list into an array and builds one NewDescriptorEventArgs shared by all
 * handlers. NewDescriptor always fires, and then the incoming or the outgoing event fires
 * depending on the direction flag.
 */
using System;
using System.Net;
using System.Collections;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace CalleLix.Swapper.P2PStack
{
    public partial class ServentManager
    {
        public delegate void NewDescriptorEventHandler(Object sender, NewDescriptorEventArgs e);
        public class NewDescriptorEventArgs : EventArgs
        {
            public readonly DescriptorHeader dh;
            public readonly Payload p;
            public readonly bool Incoming;
            public readonly IList cs;
            public readonly IServent servent;
            public readonly System.Net.EndPoint ep;
            public NewDescriptorEventArgs(IServent servent, System.Net.EndPoint ep, IList cs, DescriptorHeader dh, Payload p, bool Incoming, object Originator)
            {
                this.servent = servent;
                this.ep = ep;
                this.dh = dh;
                this.p = p;
                this.Incoming = Incoming;
                this.cs = cs;
            }
        }
        public event NewDescriptorEventHandler NewDescriptor;
        public event NewDescriptorEventHandler NewIncomingDescriptor;
        public event NewDescriptorEventHandler NewOutgoingDescriptor;

        /// <summary>
        /// The connection list is copied before any handler runs, so handlers get a snapshot that
        /// later changes to cs do not alter.
        /// </summary>
        internal void NotifyNewDescriptor(IServent servent, System.Net.EndPoint ep, IList cs, DescriptorHeader dh, Payload p, bool Incoming, object Originator)
        {
            if (cs.Count <= 0)
            {
                return;
            }
            // There are no event handlers
            if (NewDescriptor == null && NewIncomingDescriptor == null && NewOutgoingDescriptor == null)
            {
                return;
            }

            object[] conns = new object[cs.Count];
            cs.CopyTo(conns, 0);
            NewDescriptorEventArgs args = new NewDescriptorEventArgs(servent, ep, conns, dh, p, Incoming, Originator);
            // All three events share one try block. If an earlier handler throws, the later events
            // are skipped for this descriptor, and the exception is published rather than passed
            // back to the caller.
            try
            {
                if (NewDescriptor != null)
                {
                    NewDescriptor(this, args);
                }

                if (NewIncomingDescriptor != null)
                {
                    if (Incoming)
                        NewIncomingDescriptor(this, args);
                }

                if (NewOutgoingDescriptor != null)
                {
                    if (!Incoming)
                        NewOutgoingDescriptor(this, args);
                }

            }
            catch (Exception e)
            {
                ExceptionManager.Publish(e);
            }
        }
    }
}
