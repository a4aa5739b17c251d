/*
 * The reply to a login, carrying a success flag and a session ID under protocol version 2.0.
 * Unlike ResponseBase, it accepts a null or empty session ID.
 */
using Zennorio.Core.Api;
using Newtonsoft.Json;

namespace CalvoRa.Model.Common.WebAPI
{
  public class LoginResponse : EmptyRequestResponse
  {
    public LoginResponse(bool success, string sessionID)
        : base(2, 0)
    {
      this.Success = success;
      this.SessionID = sessionID;
    }

    [JsonProperty("success", Required = Required.Always)]
    public bool Success { get; }

    /// <summary>
    /// With Required.AllowNull, the JSON must contain the property, but its value may be null.
    /// </summary>
    [JsonProperty(ApiHelper.PropertyNames.SessionID, Required = Required.AllowNull)]
    public string SessionID { get; }
  }
}
