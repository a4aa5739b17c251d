/*
 * Base of every API message, carrying the protocol version. Both fields are Required.Always, so
 * ParseMessage rejects JSON that lacks either one, and their negative Order values place them
 * first in the output.
 */
using Newtonsoft.Json;

namespace Zennorio.Core.Api {

	public class EmptyRequestResponse {
		public EmptyRequestResponse(int protocolMajor = ApiProtocol.CurrentMajor, int protocolMinor = ApiProtocol.CurrentMinor) {
			ProtocolMajor = protocolMajor;
			ProtocolMinor = protocolMinor;
		}

		[JsonProperty(ApiJson.PropertyName.ProtocolMajor, Required = Required.Always, Order = -5)]
		public int ProtocolMajor { get; private set; }

		[JsonProperty(ApiJson.PropertyName.ProtocolMinor, Required = Required.Always, Order = -4)]
		public int ProtocolMinor { get; private set; }
	}
}
