/*
 * Base for responses tied to a session. It fixes the protocol version at 2.0, rejects a null or
 * empty session ID and requires that ID when parsing.
 */
using System;

using Newtonsoft.Json;

namespace Zennorio.Core.Api {

	public abstract class SessionResponseBase : EmptyRequestResponse {
		public SessionResponseBase(string sessionID) : base(2, 0) {
			if (string.IsNullOrEmpty(sessionID)) {
				throw new ArgumentException();
			}
			SessionID = sessionID;
		}

		[JsonProperty("sessionID", Required = Required.Always, Order = -2)]
		public string SessionID { get; }
	}
}
