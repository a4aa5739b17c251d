/*
 * Carries a user's login credentials and the client platform name and version as a request object
 * whose four properties serialize under fixed JSON names.
 */
using Zennorio.Core.Api;
using Newtonsoft.Json;

namespace CalvoRa.Model.Common.WebAPI
{
    public class LoginRequest : EmptyRequestResponse
    {
        public LoginRequest(string userName, string password, string platformName, string platformVersion)
            : base(2, 0)
        {
            this.UserName = userName;
            this.Password = password;
            this.PlatformName = platformName;
            this.PlatformVersion = platformVersion;
        }

        /// <summary>
        /// Required.Always makes Json.NET reject a missing or null value, so every constructor
        /// argument must be non-null for the request to serialize.
        /// </summary>
        [JsonProperty("userName", Required = Required.Always)]
        public string UserName { get; }

        [JsonProperty("password", Required = Required.Always)]
        public string Password { get; }

        [JsonProperty("platformName", Required = Required.Always)]
        public string PlatformName { get; }

        [JsonProperty("platformVersion", Required = Required.Always)]
        public string PlatformVersion { get; }
    }
}
