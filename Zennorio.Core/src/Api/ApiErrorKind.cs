/*
 * Error categories for API calls, as an enum numbered implicitly from zero.
 */
namespace Zennorio.Core.Api
{
  public enum ApiErrorKind
  {
    UnknownHttpError, UnknownServerError,
    ServerNotFound, BadProtocol, BadSession, InternalServerError, LowWindPressure
  }
}
