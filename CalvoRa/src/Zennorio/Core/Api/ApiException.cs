using System;

namespace Zennorio.Core.Api {
	/// <summary />
	public class ApiException : Exception {
		ApiException(string exceptionMessage, ApiErrorKind errorKind, Exception innerException, string errorResponseMessage, string internalServerErrorException) : base(exceptionMessage, innerException) {
			if (!Enum.IsDefined(typeof(ApiErrorKind), errorKind)) {
				throw new ArgumentException(string.Format("Invalid error kind: {0}!", errorKind));
			}

			this.ErrorKind = errorKind;
			this.ServerErrorMessage = errorResponseMessage;
			this.InternalServerErrorException = internalServerErrorException;
		}
		public ApiException(ApiErrorKind errorKind, string exceptionMessage, Exception innerException) : this(exceptionMessage, errorKind, innerException, null, null) {
		}
		/// <summary>
		/// GetErrorKind throws ArgumentNullException on a null response before the base constructor
		/// runs.
		/// </summary>
		public ApiException(ErrorResponse response) : this(string.Format("The server responded with an error: {0}!", GetErrorKind(response)), GetErrorKind(response), null, response?.Error, (response as InternalServerErrorResponse)?.Exception) {
		}

		/// <summary>
		/// The checks run in order and the first match wins; messages matching none become
		/// UnknownServerError.
		/// </summary>
		static ApiErrorKind GetErrorKind(ErrorResponse response) {
			if (response == null) {
				throw new ArgumentNullException("response");
			}

			if (ApiErrorMessage.IsBadProtocol(response.Error)) {
				return ApiErrorKind.BadProtocol;
			}
			if (ApiErrorMessage.IsBadSession(response.Error)) {
				return ApiErrorKind.BadSession;
			}
			if (ApiErrorMessage.IsLowWindPressure(response.Error, out _)) {
				return ApiErrorKind.LowWindPressure;
			}
			if (ApiErrorMessage.IsInternalServerError(response.Error)) {
				return ApiErrorKind.InternalServerError;
			}

			return ApiErrorKind.UnknownServerError;
		}


		public ApiErrorKind ErrorKind { get; }
		/// <summary>
		/// Not null if the exception is caused by a public error from the server.
		/// </summary>
		public string ServerErrorMessage { get; }
		/// <summary>
		/// Represents whether this exception is caused by a public error from the server.
		/// </summary>
		public bool IsServerErrorResponse => !string.IsNullOrEmpty(ServerErrorMessage);
		/// <summary>
		/// Represents the stack trace in which the exception was thrown in the server, if applicaple. This error is usually thrown as a 500 status code message.
		/// Note that this is not necessarily a stack trace - the server can decide to send anything it wishes to this property. Therefore, clients should not rely on this
		///		to pinpoint server issues.
		/// </summary>
		public string InternalServerErrorException { get; }
	}
}
