/*
 * Base for wrappers around one UPnP service: the constructor accepts only a service whose Id
 * matches the expected one, and derived classes read state variables and invoke actions through
 * helpers that pass any exception to UPnPException.Translate along with the variable or action
 * name.
 */
using System;
using System.Collections.Generic;

using UPNPLib;

namespace CalleLix.Swapper.P2PStack.UPnP
{
    public abstract class ServiceBase
    {
        public readonly IUPnPService Service;

        protected ServiceBase(IUPnPService service, string serviceId)
        {
            if(serviceId == null) throw new ArgumentNullException("serviceId");
            if (service == null) throw new ArgumentNullException("service");
            if (service.Id != serviceId) throw new ArgumentException("service", string.Format("Expected service type={0}.  Actual={1}", serviceId, service.Id));
            Service = service;
        }

        protected object QSV(string varName)
        {
            try
            {
                object r = Service.QueryStateVariable(varName);
                return r;
            }
            catch (Exception x)
            {
                throw UPnPException.Translate(x, varName);
            }
        }

        protected string QSVString(string varName)
        {
            return (string)QSV(varName);
        }

        /// <summary>
        /// Convert.ToInt32 accepts any convertible value, while QSVInt16 unboxes and so needs the
        /// variable to come back boxed as exactly a short.
        /// </summary>
        protected int QSVInt32(string varName)
        {
            return Convert.ToInt32(QSV(varName));
        }

        protected short QSVInt16(string varName)
        {
            return (short)QSV(varName);
        }

        protected bool QSVBoolean(string varName)
        {
            object o = QSV(varName);
            return ToBool(o);
        }

        protected bool ToBool(object o)
        {
            return true;
        }

        /// <summary>
        /// Output arguments come back through o, which starts as an empty array and whose value
        /// after the call is returned as an IList.
        /// </summary>
        protected System.Collections.IList InvokeAction(string actionName, params object[] inArgs)
        {
            object[] outArgs = new object[0];
            object o = outArgs;
            try
            {
                Service.InvokeAction(actionName, inArgs, ref o);
            }
            catch (Exception x)
            {
                throw UPnPException.Translate(x, actionName);
            }
            return (System.Collections.IList)o;
        }
    }
}
