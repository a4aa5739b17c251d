using System;
using Zennorio.Core.HardwareInfo;

namespace Zennorio.Core.ErrorReport
{
   public static class ErrorReportComponentExtensions
   {
      /// <summary>
      /// Sets general error description along with the basic computer WMI properties.
      /// It is meant to be used when logging errors reported by end users.
      /// Products usually capture the manufacturer and model when sold along with their serial numbers.
      /// </summary>
      public static void SetError(this ErrorReportComponent component,
         string userEmail, string appName, string appVersion, DateTime timestamp,
         string label, string description, bool isCrash)
      {
         // Runs the computer queries synchronously on the calling thread before the report is
         // filled in.
         var computer = ComputerInfo.Search();
         string computerModel = ReplaceNullWithUnknown(computer.ManufacturerAndModel);
         string computerSn = ReplaceNullWithUnknown(computer.ID);
         string osNameAndVersion = ReplaceNullWithUnknown(computer.OSNameAndVersion);
         component.SetError(userEmail, computerModel, computerSn, osNameAndVersion,
            appName, appVersion, timestamp, label, description, isCrash);
         // Attached after SetError so that the JSON includes the results of the ComputerInfo
         // search just made.
         AddWmiDebugFile(component);
      }


      /// <summary>
      /// Sets general error description along with the basic computer WMI properties and captures the exception's stack trace text.
      /// It is meant to be used when logging errors reported by the software runtime crashes or errors.
      /// Products usually capture the manufacturer and model when sold along with their serial numbers.
      /// </summary>
      public static void SetError(this ErrorReportComponent component,
        string userEmail, string appName, string appVersion, Exception exception, bool isCrash)
      {
         var computer = ComputerInfo.Search();
         string computerModel = ReplaceNullWithUnknown(computer.ManufacturerAndModel);
         string computerSn = ReplaceNullWithUnknown(computer.ID);
         string osNameAndVersion = ReplaceNullWithUnknown(computer.OSNameAndVersion);
         component.SetError(userEmail, computerModel, computerSn, osNameAndVersion,
              appName, appVersion, exception, isCrash);
         AddWmiDebugFile(component);
      }


      /// <summary>
      /// Only null and empty become "Unknown"; whitespace-only values are passed through.
      /// </summary>
      private static string ReplaceNullWithUnknown(string str) => string.IsNullOrEmpty(str) ? "Unknown" : str;


      /// <summary>
      /// Attaches the last WMI query results to the error report as a JSON file.
      /// </summary>
      private static void AddWmiDebugFile(ErrorReportComponent component)
      {
         // Either collection may be null; null collections are skipped by ToJSON.
         var array = WmiHelper.Result.ToJSON(SerialPortInfo.LastWmiResults, ComputerInfo.WmiResults);
         component.AttachFile(ErrorReportAttachedFileType.JSON, array, "wmi.json");
      }
   }
}
