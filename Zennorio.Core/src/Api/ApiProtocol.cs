namespace Zennorio.Core.Api
{
  public static class ApiProtocol
  {
    /// <summary>
    /// A client is able to communicate with servers with the same protocol major version and an equal or newer protocol minor version.
    /// </summary>
    public const int CurrentMajor = 2, CurrentMinor = 0;

    public static bool AreProtocolsCompatible(int clientMajor, int clientMinor, int serverMajor, int serverMinor)
    {
      // Major versions below 1 and negative minors are never compatible.
      if (clientMajor < 1 || serverMajor < 1 || clientMinor < 0 || serverMinor < 0)
        return false;
      // Example: client 2.0 works with server 2.3, but client 2.3 does not work with server 2.0,
      // and nothing crosses major versions.
      return clientMajor == serverMajor && clientMinor <= serverMinor;
    }
  }
}
