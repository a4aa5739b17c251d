/*
 * Enumerates the kinds of file that can be attached to an error report.
 */
namespace Zennorio.Core.ErrorReport
{
  public enum ErrorReportAttachedFileType
  {
    Mechanical3JsonLogFile,
    AppSettingsFile,
    UserProjectFile,
    PlatformInfoFile
  }
}
