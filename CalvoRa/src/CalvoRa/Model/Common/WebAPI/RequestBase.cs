using System.Numerics;
using Zennorio.Core.Api;
using Mechanical3.Core;
using Newtonsoft.Json;

namespace CalvoRa.Model.Common.WebAPI
{
	/// <summary>
	/// API message request.
	/// </summary>
	public class RequestBase : EmptyRequestResponse
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RequestBase"/> class.
		/// </summary>
		/// <param name="sessionID">The session identifier.</param>
		public RequestBase(string sessionID)
			: base(2, 0)
		{
			// Null and empty are both rejected, so every request carries a usable session
			// identifier.
			if (sessionID.NullOrEmpty())
			{
				throw NamedArgumentException.Store(nameof(sessionID), sessionID, null);
			}
			else
			{
				// Order -2 puts sessionID ahead of default-ordered properties in the written JSON.
				this.SessionID = sessionID;
			}
		}

		/// <summary>
		/// Gets the session identifier.
		/// </summary>
		[JsonProperty("sessionID", Required = Required.Always, Order = -2)]
		public string SessionID { get; }
	}

	/// <summary>
	/// API message response containing the session identifier.
	/// </summary>
	public abstract class ResponseBase : EmptyRequestResponse
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ResponseBase"/> class.
		/// </summary>
		/// <param name="sessionID">The session identifier.</param>
		public ResponseBase(string sessionID)
			: base(2, 0)
		{
			// Same rule as RequestBase: every response derived from this requires a non-empty
			// session identifier.
			if (sessionID.NullOrEmpty())
			{
				throw NamedArgumentException.Store(nameof(sessionID), sessionID, null);
			}
			else
			{
				// Required.Always makes deserialization fail when the sessionID property is absent
				// or null.
				this.SessionID = sessionID;
			}
		}

		/// <summary>
		/// Gets the session identifier.
		/// </summary>
		[JsonProperty("sessionID", Required = Required.Always, Order = -2)]
		public string SessionID { get; }
	}
}
