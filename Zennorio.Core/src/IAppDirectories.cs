/*
 * Exposes four directory locations as read-only strings for platform code to supply.
 */
namespace Zennorio.Core
{
  public interface IAppDirectories
  {
    string ProgramFiles { get; }
    string AppData { get; }
    string DefaultUserData { get; }
    string TemporaryFiles { get; }
  }
}
