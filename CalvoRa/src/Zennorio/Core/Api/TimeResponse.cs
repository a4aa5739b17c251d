/*
 * Holds a server timestamp, which is stored in UTC after rejecting an Unspecified Kind.
 * SecondsPrecision serializes it with seconds, so any fraction of a second is not written to JSON.
 */
using System;

using Zennorio.Core.Api;
using Newtonsoft.Json;

namespace Zennorio.Core.Api {

	public class TimeResponse : EmptyRequestResponse {
		public TimeResponse(DateTime timestamp) : base(2, 0) {
			if (timestamp.Kind == DateTimeKind.Unspecified) {
				throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
			}
			Timestamp = timestamp.ToUniversalTime();
		}

		[JsonProperty("timestamp", Required = Required.Always), JsonConverter(typeof(ApiJson.ISO8601Converter.SecondsPrecision))]
		public DateTime Timestamp { get; }
	}
}
