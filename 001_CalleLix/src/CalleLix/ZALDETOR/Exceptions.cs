/*
 * Defines exceptions derived from ZaldetorException. Each has the usual four constructors,
 * including a protected serialization constructor, so they survive serialization.
 * SingleCallException marks a method called more than once, as GetBuffer in DownloadURL does.
 * NotNowException is the base for calls made at the wrong time, so catching it also catches
 * InvalidTransitionException and CallOrderException.
 */
namespace CalleLix.ZALDETOR
{
  using System;
  using System.Runtime.Serialization;

  #region TestCodeException
  [Serializable]
  public class TestCodeException : ZaldetorException
  {
    public TestCodeException() { }

    public TestCodeException(string message) : base(message) { }

    public TestCodeException(string message, Exception inner)
      : base(message, inner) { }

    /// <summary>
    /// Required for deserializing a [Serializable] exception; protected so only the runtime and
    /// subclasses use it.
    /// </summary>
    protected TestCodeException(
     SerializationInfo info,
     StreamingContext context)
      : base(info, context) { }
  }
  #endregion

  #region SingleCallException
  [Serializable]
  public class SingleCallException : ZaldetorException
  {
    public SingleCallException() { }

    public SingleCallException(string message) : base(message) { }

    public SingleCallException(string message, Exception inner)
      : base(message, inner) { }

    protected SingleCallException(
     SerializationInfo info,
     StreamingContext context)
      : base(info, context) { }
  }
  #endregion

  #region NotNowException
  [Serializable]
  public class NotNowException : ZaldetorException
  {
    public NotNowException() { }

    public NotNowException(string message) : base(message) { }

    public NotNowException(string message, Exception inner)
      : base(message, inner) { }

    protected NotNowException(
     SerializationInfo info,
     StreamingContext context)
      : base(info, context) { }
  }

  [Serializable]
  public class InvalidTransitionException : NotNowException
  {
    public InvalidTransitionException() 
    { }
    /// <summary>
    /// Builds the message from the two state names: "Open" and "Closed" give "Cannot transition
    /// from Open to Closed".
    /// </summary>
    public InvalidTransitionException(string from, string to) : this(string.Format("Cannot transition from {0} to {1}", from, to)) { }

    public InvalidTransitionException(string message) : base(message) { }

    public InvalidTransitionException(string message, Exception inner)
      : base(message, inner) { }

    protected InvalidTransitionException(
     SerializationInfo info,
     StreamingContext context)
      : base(info, context) { }
  }

  [Serializable]
  public class CallOrderException : NotNowException
  {
    public CallOrderException() { }

    public CallOrderException(string message) : base(message) { }

    public CallOrderException(string message, Exception inner)
      : base(message, inner) { }

    protected CallOrderException(
     SerializationInfo info,
     StreamingContext context)
      : base(info, context) { }
  }
  #endregion
}
