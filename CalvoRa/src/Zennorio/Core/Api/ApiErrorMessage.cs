/*
 * Builds and recognizes the error strings exchanged with the server, so that a message made by a
 * Get method is matched by its paired Is method using ordinal comparison.
 */
using System;
using System.Globalization;

namespace Zennorio.Core.Api {
	public static class ApiErrorMessage {
		public const string BadProtocol = "Invalid protocol version!";
		public const string BadSession = "Invalid session ID!";

		const string lowWindPressurePrefix = "Wind pressure is too low: ";
		const StringComparison DefaultComparison = StringComparison.Ordinal;


		public static bool IsBadProtocol(string errorMessage) {
			return string.Equals(errorMessage?.Trim(), BadProtocol, DefaultComparison);
		}
		public static bool IsBadSession(string errorMessage) {
			return string.Equals(errorMessage?.Trim(), BadSession, DefaultComparison);
		}
		/// <summary>
		/// Invariant culture with the 0.# format keeps at most one decimal, e.g. 12.34 gives "12.3
		/// km/h" and 12 gives "12 km/h"; the literal must keep starting with lowWindPressurePrefix,
		/// or IsLowWindPressure stops matching.
		/// </summary>
		public static string GetLowWindPressure(float maxWindSpeedInKmh) {
			return string.Format(CultureInfo.InvariantCulture, "Wind pressure is too low: {0:0.#} km/h", maxWindSpeedInKmh);
		}
		/// <summary>
		/// Nothing is trimmed here, unlike the exact checks above; the out value is the whole rest
		/// of the message with its unit, e.g. "12.3 km/h", and null when false is returned.
		/// </summary>
		public static bool IsLowWindPressure(string errorMessage, out string maxWindSpeedInKmh) {
			if (!string.IsNullOrEmpty(errorMessage) && errorMessage.StartsWith(lowWindPressurePrefix, DefaultComparison)) {
				maxWindSpeedInKmh = errorMessage.Substring(lowWindPressurePrefix.Length);
				return true;
			} else {
				maxWindSpeedInKmh = null;
				return false;
			}
		}
		public static string GetInternalServerError(string errorID) {
			return "Internal server error (ID: " + errorID + ")";
		}
		public static bool IsInternalServerError(string errorMessage) {
			return errorMessage?.StartsWith("Internal server error (ID: ", DefaultComparison) ?? false;
		}
	}
}
