/*
 * Error messages carrying a fixed protocol version of 2.0. The constructors reject a null or empty
 * error text, and the subclass also rejects a null or empty exception text. Both texts are
 * required when parsing, and Order -3 writes the error text after the version fields.
 */
using System;

using Newtonsoft.Json;

namespace Zennorio.Core.Api {

	public class ErrorResponse : EmptyRequestResponse {
		public ErrorResponse(string error) : base(2, 0) {
			if (string.IsNullOrEmpty(error)) {
				throw new ArgumentException();
			}
			Error = error;
		}

		[JsonProperty("error", Required = Required.Always, Order = -3)]
		public string Error { get; }
	}

	public class InternalServerErrorResponse : ErrorResponse {
		public InternalServerErrorResponse(string error, string exception) : base(error) {
			if (string.IsNullOrEmpty(exception)) {
				throw new ArgumentException();
			}
			Exception = exception;
		}

		[JsonProperty("exception", Required = Required.Always)]
		public string Exception { get; }
	}
}
