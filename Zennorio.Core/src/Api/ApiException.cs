/*
 * Exception for API failures that carries an ApiErrorKind. When it is built from an ErrorResponse,
 * it also keeps the server's error text and, for internal server errors, the exception text. Both
 * public constructors route through one private constructor, which rejects undefined kinds.
 */
using System;

namespace Zennorio.Core.Api
{
	public class ApiException : Exception
	{
		private ApiException(string exceptionMessage, ApiErrorKind errorKind, Exception innerException, string errorResponseMessage, string internalServerErrorException)
			: base(exceptionMessage, innerException)
		{
			if (!Enum.IsDefined(typeof(ApiErrorKind), errorKind))
				throw new ArgumentException($"Invalid error kind: {errorKind}!");

			ErrorKind = errorKind;
			ServerErrorMessage = errorResponseMessage;
			InternalServerErrorException = internalServerErrorException;
		}

		public ApiException(ApiErrorKind errorKind, string exceptionMessage, Exception innerException)
			: this(exceptionMessage, errorKind, innerException, null, null)
		{ }

		/// <summary>
		/// GetErrorKind is evaluated twice, once for the message and once for the kind. A null
		/// response throws ArgumentNullException while these arguments are evaluated.
		/// </summary>
		public ApiException(ErrorResponse response)
			: this($"The server responded with an error: {GetErrorKind(response)}!", GetErrorKind(response), null, response?.Error, (response as InternalServerErrorResponse)?.Exception)
		{ }

		/// <summary>
		/// Checks run in a fixed order and the first match wins. Text matching none of them,
		/// including null, becomes UnknownServerError.
		/// </summary>
		private static ApiErrorKind GetErrorKind(ErrorResponse response)
		{
			if (response == null)
				throw new ArgumentNullException(nameof(response));

			if (ApiErrorMessage.IsBadProtocol(response.Error))
				return ApiErrorKind.BadProtocol;
			if (ApiErrorMessage.IsBadSession(response.Error))
				return ApiErrorKind.BadSession;
			{
				string _;
				if (ApiErrorMessage.IsLowWindPressure(response.Error, out _))
					return ApiErrorKind.LowWindPressure;
			}
			if (ApiErrorMessage.IsInternalServerError(response.Error))
				return ApiErrorKind.InternalServerError;

			return ApiErrorKind.UnknownServerError;
		}

		public ApiErrorKind ErrorKind { get; }

		public string ServerErrorMessage { get; }

		/// <summary>
		/// True only for exceptions built from a response with a non-empty Error. The kind-based
		/// constructor leaves ServerErrorMessage null.
		/// </summary>
		public bool IsServerErrorResponse => !string.IsNullOrEmpty(ServerErrorMessage);

		public string InternalServerErrorException { get; }
	}
}
