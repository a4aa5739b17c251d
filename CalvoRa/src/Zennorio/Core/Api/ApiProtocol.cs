/*
 * Two versions are compatible only when the major numbers match and the client minor is not above
 * the server minor. For example, client 2.0 with server 2.1 passes, client 2.1 with server 2.0
 * fails, and a major below 1 always fails.
 */
namespace Zennorio.Core.Api {

    public static class ApiProtocol {
        public const int CurrentMajor = 2;
        public const int CurrentMinor = 0;
        
        public static bool AreProtocolsCompatible(int clientMajor, int clientMinor, int serverMajor, int serverMinor) {
            if (clientMajor < 1 || serverMajor < 1 || clientMinor < 0 || serverMinor < 0) {
                return false;
            }
            return
                clientMajor == serverMajor &&
                clientMinor <= serverMinor;
        }
    }
}
