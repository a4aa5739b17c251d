/*
 * The base class for requests, carrying a session ID under protocol version 2.0. Its constructor
 * rejects a null or empty session ID.
 */
using Zennorio.Core.Api;
using Mechanical3.Core;
using Newtonsoft.Json;

namespace CalvoRa.Model.Common.WebAPI
{
  public class RequestBase : EmptyRequestResponse
  {
    public RequestBase(string sessionID)
        : base(2, 0)
    {
      if (sessionID.NullOrEmpty())
        throw NamedArgumentException.Store(nameof(sessionID), sessionID);

      this.SessionID = sessionID;
    }

    /// <summary>
    /// Order -2 sorts before properties with no Order, which Newtonsoft treats as -1, so the
    /// session ID is written ahead of them.
    /// </summary>
    [JsonProperty(ApiHelper.PropertyNames.SessionID, Required = Required.Always, Order = -2)]
    public string SessionID { get; }
  }
}
