using Mechanical3.Core;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Threading;

namespace CalvoRa.Model.Common.WebAPI
{
  public static class ApiHelper
  {
    private const int TRUE = 1;
    private const int FALSE = 0;

    /// <summary>
    /// Guarantees the defaults are installed before any ApiHelper member is used.
    /// </summary>
    static ApiHelper()
    {
      SetDefaultJsonSettings();
    }

    private static int defaultJsonSettingsSet = FALSE;
    public static void SetDefaultJsonSettings()
    {
      // CompareExchange makes the assignment happen only once, even with concurrent callers. Later
      // calls do nothing, so defaults replaced elsewhere are not overwritten.
      if (Interlocked.CompareExchange(ref defaultJsonSettingsSet, TRUE, FALSE) == FALSE)
      {
        // Process-wide: this affects every JsonConvert call that relies on the default settings.
        JsonConvert.DefaultSettings = () =>
        {
          return new JsonSerializerSettings()
          {
            // NOTE: Newtonsoft.Json.JsonSerializer.Serialize will write doubles using invariant culture!
            Culture = CultureInfo.InvariantCulture,

            DateTimeZoneHandling = DateTimeZoneHandling.Utc,  // Converts DateTime values to UTC.

            DateFormatHandling = DateFormatHandling.IsoDateFormat,  // Serializes e.g. "2016-11-08T15:26:53.1015831Z".  // Writer-only.

            DateParseHandling = DateParseHandling.None,  // Date strings are not parsed into DateTime values automatically.

            Formatting = Formatting.None,  // Writer-only.
          };
        };
      }
    }

    public static class PropertyNames
    {
      public const string ProtocolMajor = "protocolMajor";  // Number.
      public const string ProtocolMinor = "protocolMinor";  // Number.
      public const string SessionID = "sessionID";          // String.
    }
  }
}
