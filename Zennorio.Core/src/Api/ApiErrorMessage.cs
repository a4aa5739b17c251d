/*
 * Builds and recognizes the error texts exchanged with the server. There are fixed texts for
 * protocol and session failures, a prefixed text carrying a wind speed, and a prefixed text
 * carrying an internal error ID. Every check compares ordinally, so case must match exactly.
 */
using System;
using System.Globalization;

namespace Zennorio.Core.Api
{
	public static class ApiErrorMessage
	{
		// [!] WARNING: All strings should be compared in a case-sensitive manner!
		private const StringComparison DefaultComparison = StringComparison.Ordinal;

		public const string BadProtocol = "Invalid protocol version!";
		public const string BadSession = "Invalid session ID!";

		private const string lowWindPressurePrefix = "Wind pressure is too low: ";

		/// <summary>
		/// The message is trimmed before comparing, so surrounding whitespace is tolerated, and
		/// null gives false. IsLowWindPressure does not trim.
		/// </summary>
		public static bool IsBadProtocol(string errorMessage) => string.Equals(errorMessage?.Trim(), BadProtocol, DefaultComparison);

		public static bool IsBadSession(string errorMessage) => string.Equals(errorMessage?.Trim(), BadSession, DefaultComparison);

		/// <summary>
		/// Uses invariant culture and at most one decimal, so 12.34f gives "12.3" and 12f gives
		/// "12". IsLowWindPressure returns everything after the prefix, for example "12.3 km/h".
		/// </summary>
		public static string GetLowWindPressure(float maxWindSpeedInKmh) => string.Format(CultureInfo.InvariantCulture, "Wind pressure is too low: {0:0.#} km/h", maxWindSpeedInKmh);

		public static bool IsLowWindPressure(string errorMessage, out string maxWindSpeedInKmh)
		{
			if (!string.IsNullOrEmpty(errorMessage) && errorMessage.StartsWith(lowWindPressurePrefix, DefaultComparison))
			{
				maxWindSpeedInKmh = errorMessage.Substring(lowWindPressurePrefix.Length);
				return true;
			}

			maxWindSpeedInKmh = null;
			return false;
		}

		public static string GetInternalServerError(string errorID) => "Internal server error (ID: " + errorID + ")";
		
		public static bool IsInternalServerError(string errorMessage) => errorMessage?.StartsWith("Internal server error (ID: ", DefaultComparison) ?? false;
	}
}
