/*
 * A reply that pairs a session ID with a model result. ResponseBase checks the session ID, and
 * this constructor refuses a null result.
 */
using Mechanical3.Core;
using Newtonsoft.Json;
using System;

namespace CalvoRa.Model.Common.WebAPI
{
  public class ModelResultResponse : ResponseBase
  {
    public ModelResultResponse(string sessionID, ModelResult result)
        : base(sessionID)
    {
      if (result == null)
        throw new ArgumentNullException(nameof(result)).StoreFileLine();

      this.Result = result;
    }

    [JsonProperty("result", Required = Required.Always)]
    public ModelResult Result { get; }
  }
}
