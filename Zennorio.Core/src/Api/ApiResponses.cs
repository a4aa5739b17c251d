using System;

using Newtonsoft.Json;

namespace Zennorio.Core.Api
{
  /// <summary>
  /// A response message for API requests where there is no required additional payload.
  /// <para>Some requests have a response type that inherits from this type.</para>
  /// </summary>
  public class EmptyRequestResponse
  {
    /// <param name="protocolMajor">A server should respond with its protocol major and minor versions (<see cref="ApiProtocol.CurrentMajor"/>,
    /// <see cref="ApiProtocol.CurrentMinor"/>).</param>
    public EmptyRequestResponse(int protocolMajor = ApiProtocol.CurrentMajor, int protocolMinor = ApiProtocol.CurrentMinor)
    {
      // Required.Always means a message missing either version fails to parse, which ParseMessage
      // turns into a FormatException.
      ProtocolMajor = protocolMajor;
      ProtocolMinor = protocolMinor;
    }

    /// <summary>
    /// A negative Order puts the protocol fields first in the output, ahead of properties with the
    /// default order.
    /// </summary>
    [JsonProperty(ApiJson.PropertyName.ProtocolMajor, Required = Required.Always, Order = -5)]
    public int ProtocolMajor { get; private set; }
    [JsonProperty(ApiJson.PropertyName.ProtocolMinor, Required = Required.Always, Order = -4)]
    public int ProtocolMinor { get; private set; }
  }

  /// <summary>
  /// The server may respond with an error message if the session ID is invalid, the client and server protocols are incompatible
  /// or if another internal error happened server-side. 
  /// </summary>
  public class ErrorResponse : EmptyRequestResponse
  {
    [System.Diagnostics.DebuggerNonUserCode]
    public ErrorResponse(string error)
    {
      // A null or empty error is rejected, so a parsed ErrorResponse always has some text.
      if (string.IsNullOrEmpty(error))
        throw new ArgumentException();
      Error = error;
    }

    [JsonProperty("error", Required = Required.Always, Order = -3)]
    public string Error { get; }
  }

  public class InternalServerErrorResponse : ErrorResponse
  {
    [System.Diagnostics.DebuggerNonUserCode]
    public InternalServerErrorResponse(string error, string exception) : base(error)
    {
      if (string.IsNullOrEmpty(exception))
        throw new ArgumentException();
      Exception = exception;
    }

    [JsonProperty("exception", Required = Required.Always)]
    public string Exception { get; }
  }

  /// <summary>
  /// Every session response must carry a non-empty session ID.
  /// </summary>
  public abstract class SessionResponseBase : EmptyRequestResponse
  {
    public SessionResponseBase(string sessionID)
    {
      if (string.IsNullOrEmpty(sessionID))
        throw new ArgumentException();
      SessionID = sessionID;
    }

    [JsonProperty(ApiJson.PropertyName.SessionID, Required = Required.Always, Order = -2)]
    public string SessionID { get; }
  }

  public class TimeResponse : EmptyRequestResponse
  {
    public TimeResponse(DateTime timestamp)
    {
      if (timestamp.Kind == DateTimeKind.Unspecified)
        throw new ArgumentException($"{nameof(DateTimeKind)}.{nameof(DateTimeKind.Unspecified)} is not supported!");
      // Stored as UTC, so a local input is written with a "Z" suffix and seconds precision.
      Timestamp = timestamp.ToUniversalTime();
    }

    [JsonProperty("timestamp", Required = Required.Always), JsonConverter(typeof(ApiJson.ISO8601Converter.SecondsPrecision))]
    public DateTime Timestamp { get; }
  }
}
