using System.Numerics;
using Zennorio.Core.Api;
using Newtonsoft.Json;

namespace CalvoRa.Model.Common.WebAPI
{
	/// <summary>
	/// Login API response.
	/// </summary>
	public class LoginResponse : EmptyRequestResponse
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LoginResponse"/> class.
		/// </summary>
		/// <param name="success">if set to <c>true</c> [success] - the login was successful.</param>
		/// <param name="sessionID">The session identifier.</param>
		public LoginResponse(bool success, string sessionID) : base(2, 0) { this.Success = success; this.SessionID = sessionID; }

		/// <summary>
		/// Gets a value indicating whether the login attempt was successful.
		/// </summary>
		[JsonProperty("success", Required = Required.Always)]
		public bool Success { get; }

		/// <summary>
		/// Gets the session identifier.
		/// </summary>
		[JsonProperty("sessionID", Required = Required.AllowNull)]
		public string SessionID { get; }
	}

	/// <summary>
	/// Login API request.
	/// </summary>
	public class LoginRequest : EmptyRequestResponse
	{/// <summary>
	 /// Initializes a new instance of the <see cref="LoginRequest"/> class.
	 /// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// <param name="platformName">Name of the platform.</param>
		/// <param name="platformVersion">The platform version.</param>
		public LoginRequest(string userName, string password, string platformName, string platformVersion) : base(2, 0)
		{
			// No checks are done here; null values fail only at serialization time because every
			// property is Required.Always.
			this.UserName = userName;
			this.Password = password;
			this.PlatformName = platformName;
			// The request carries the platform name and version alongside the credentials,
			// protocol 2.0 as in all messages here.
			this.PlatformVersion = platformVersion;
		}

		/// <summary>
		/// Gets the name of the user.
		/// </summary>
		[JsonProperty("userName", Required = Required.Always)]
		public string UserName { get; }

		/// <summary>
		/// Gets the password (in plaintext).
		/// </summary>
		[JsonProperty("password", Required = Required.Always)]
		public string Password { get; }

		/// <summary>
		/// Gets the name of the GUI platform.
		/// </summary>
		[JsonProperty("platformName", Required = Required.Always)]
		public string PlatformName { get; }

		/// <summary>
		/// Gets the GUI platform version.
		/// </summary>
		[JsonProperty("platformVersion", Required = Required.Always)]
		public string PlatformVersion { get; }
	}
}
