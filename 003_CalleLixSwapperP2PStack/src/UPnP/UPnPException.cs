/*
 * Converts COM exceptions raised by UPnP calls into UPnPException instances that carry a typed
 * error code. Translate takes the low 16 bits of the HRESULT. It maps 512–535 and 1280–1281
 * straight onto UPnPErrorCodes, and maps 600–899 to UPNP_E_ACTION_SPECIFIC with an offset code.
 * Any other exception comes back unchanged.
 */
using CalleLix.ZALDETOR;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace CalleLix.Swapper.P2PStack.UPnP
{
    [Serializable]
    public class UPnPException : ZaldetorException
    {
        public enum UPnPErrorCodes : int
        {
            UPNP_E_ACTION_SPECIFIC = 0x8888,
            UPNP_E_ROOT_ELEMENT_EXPECTED = 512,
            UPNP_E_DEVICE_ELEMENT_EXPECTED = 513,
            UPNP_E_SERVICE_ELEMENT_EXPECTED = 514,
            UPNP_E_SERVICE_NODE_INCOMPLETE = 515,
            UPNP_E_DEVICE_NODE_INCOMPLETE = 516,
            UPNP_E_ICON_ELEMENT_EXPECTED = 517,
            UPNP_E_ICON_NODE_INCOMPLETE = 518,
            UPNP_E_INVALID_ACTION = 519,
            UPNP_E_INVALID_ARGUMENTS = 520,
            UPNP_E_OUT_OF_SYNC = 521,
            UPNP_E_ACTION_REQUEST_FAILED = 528,
            UPNP_E_TRANSPORT_ERROR = 529,
            UPNP_E_VARIABLE_VALUE_UNKNOWN = 530,
            UPNP_E_INVALID_VARIABLE = 531,
            UPNP_E_DEVICE_ERROR = 532,
            UPNP_E_PROTOCOL_ERROR = 533,
            UPNP_E_ERROR_PROCESSING_RESPONSE = 534,
            UPNP_E_DEVICE_TIMEOUT = 535,
            UPNP_E_INVALID_DOCUMENT = 1280,
            UPNP_E_EVENT_SUBSCRIPTION_FAILED = 1281,
        }

        private const int FAULT_ACTION_SPECIFIC_BASE = 600;
        private const int FAULT_ACTION_SPECIFIC_MAX = 899;

        public UPnPErrorCodes Code;
        public int ActionSpecificCode;

        /// <summary>
        /// Returns null for null input. Returns the same exception object when it is not a
        /// COMException or its low word falls outside every recognised range. context becomes the
        /// message prefix.
        /// </summary>
        public static Exception Translate(Exception ex, string context)
        {
            if (ex == null) return null;
            if (!(ex is COMException)) return ex;
            var cex = (COMException)ex;
            // For example, HRESULT 0x80040208 keeps 0x0208 = 520, which casts to
            // UPNP_E_INVALID_ARGUMENTS.
            var n = cex.ErrorCode & 0xFFFF;
            if ((n >= 512 && n <= 535)||(n>= 1280 && n <= 1281))
            {
                var e=(UPnPErrorCodes)n;
                var rex = new UPnPException($"{context}: {e}", ex);
                rex.Code = e;
                ex = rex;
            }
            else
            {
                if (n >= FAULT_ACTION_SPECIFIC_BASE && n <= FAULT_ACTION_SPECIFIC_MAX)
                {
                    var e = UPnPErrorCodes.UPNP_E_ACTION_SPECIFIC;
                    var rex = new UPnPException($"{context}: {e}", ex);
                    rex.Code = e;
                    // Subtracts 168 from the low word, so n = 600 yields 432 and n = 899 yields
                    // 731.
                    rex.ActionSpecificCode = n - 168;
                    ex = rex;
                }
            }
            return ex;
        }

        /// <summary>
        /// Private, so instances come only from Translate, which fills Code after construction.
        /// </summary>
        private UPnPException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Deserialization constructor; it hands info and context straight to the base class.
        /// </summary>
        protected UPnPException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }
    }
}
