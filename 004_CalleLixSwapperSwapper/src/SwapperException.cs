/*
 * Exception type for this component, deriving from ZaldetorException; each constructor passes
 * straight through to the base, and the protected one supports serialization.
 */
#region Using directives

using System;
using System.Runtime.Serialization;
using CalleLix.ZALDETOR;

#endregion

namespace CalleLix.Swapper.Swapper
{
  [Serializable]
  public class SwapperException : ZaldetorException
  {
    public SwapperException()
    {
    }
    public SwapperException(string message)
        : base(message)
    {
    }
    public SwapperException(string message, Exception inner)
        : base(message, inner)
    {
    }
    protected SwapperException(SerializationInfo info, StreamingContext context)
        : 
        base(info, context)
    {
    }
  }
}
