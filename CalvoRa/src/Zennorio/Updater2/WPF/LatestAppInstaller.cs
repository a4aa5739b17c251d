/*
 * Downloads and describes the newest installer release of an app. MetadataFileUrl builds an
 * update.json URL and appends client details as query parameters. DownloadLatestInfo fetches that
 * JSON and may follow a device-specific entry or a "regex_match" rule to a second JSON.
 * ParseJObject then turns the chosen JSON into a validated LatestAppInstaller. Downloads run one
 * at a time through DownloadJObject, which starts a background task and polls static state guarded
 * by a generation counter, while ToJson and SaveTo write instances back in the same JSON shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2.WPF
{
	public class LatestAppInstaller
	{
		/// <summary>
		/// Private copy of the constructor's mirror array; the Mirrors property hands out clones,
		/// so outside changes never reach it.
		/// </summary>
		private readonly string[] urls;

		/// <summary>
		/// Keeps whole seconds only, so fractional seconds are lost in a round trip. K writes "Z"
		/// for UTC values, which is what FromTimestamp gets since ReleaseDate is stored in UTC.
		/// </summary>
		private const string ReleaseDateFormat = "yyyy-MM-dd'T'HH:mm:ssK";

		/// <summary>
		/// Each product getter only joins a fixed base with "update.json"; GetFromBaseUrl adds the
		/// query string.
		/// </summary>
		public static class MetadataFileUrl
		{
			internal const string ArborSonic3DBase = "https://files.vendor-updates.example/arborsonic3d/";
			internal const string RalriVioBase = "https://files.vendor-updates.example/ralrivio/";
			internal const string LegacyPullingTestBase = "https://files.vendor-updates.example/pullingtest/";
			internal const string RootDetectorBase = "https://files.vendor-updates.example/rootdetector/";
			internal const string ArborElectroBase = "https://files.vendor-updates.example/arborelectro/";
			internal const string PortableLumberGraderBase = "https://files.vendor-updates.example/portablelumbergrader/";
			internal const string ZennorioTimerCompanionBase = "https://files.vendor-updates.example/zennorio-timer-companion/";

			public static string GetArborSonic3D(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(ArborSonic3DBase + "update.json", clientInfoDict);
			}

			public static string GetRalriVio(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(RalriVioBase + "update.json", clientInfoDict);
			}

			public static string GetArborElectro(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(ArborElectroBase + "update.json", clientInfoDict);
			}

			public static string GetRootDetector(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(RootDetectorBase + "update.json", clientInfoDict);
			}

			public static string GetLegacyPullingTest(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(LegacyPullingTestBase + "update.json", clientInfoDict);
			}

			public static string GetPortableLumberGrader(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(PortableLumberGraderBase + "update.json", clientInfoDict);
			}

			public static string GetZennorioTimerCompanion(Dictionary<string, string> clientInfoDict)
			{
				return GetFromBaseUrl(ZennorioTimerCompanionBase + "update.json", clientInfoDict);
			}

			/// <summary>
			/// Joins every pair as key=value with "&amp;" and URL-encodes only the values; keys go
			/// in as they are. Example: {version: "1.2", os: "Windows 10"} gives baseUrl +
			/// "?version=1.2&amp;os=Windows+10". An empty dictionary still leaves a trailing "?".
			/// </summary>
			internal static string GetFromBaseUrl(string baseUrl, Dictionary<string, string> clientInfoDict)
			{
				try
				{
					return $"{baseUrl}?{string.Join("&", clientInfoDict.Select(pair => pair.Key + "=" + WebUtility.UrlEncode(pair.Value)))}";
				}
				catch (Exception ex)
				{
					// ReSharper disable once EmptyGeneralCatchClause
					try
					{
						// Copies the pairs into the exception's data for the log, inside a
						// catch-all so a second failure here (for example a null dictionary)
						// cannot escape.
						foreach (KeyValuePair<string, string> pair in clientInfoDict)
						{
							ex.Data.SafeAdd(pair.Key, pair.Value);
						}
					}
					catch
					{
					}

					ZennorioUtils.RaiseSilentErrorLog("Failed to generate url parameters!", ex);
					// Falls back to the bare URL with no query, so the request can still be made
					// without client details.
					return baseUrl;
				}
			}

			/// <summary>
			/// Keys compare case-insensitively. If any probe throws, the entries added before it
			/// are kept and the later ones are missing, so callers can get a partial dictionary
			/// instead of an exception.
			/// </summary>
			public static Dictionary<string, string> GetClientInfoDict(
				Version currentVersion, string appDataDirPath)
			{
				Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				try
				{
					result.Add("is64os", Environment.Is64BitOperatingSystem.ToString());
					result.Add("uid", ZennorioUtils.TryGetSystemUUID(appDataDirPath));
					// A null version stays a null value; UrlEncode returns null for it, so the
					// query carries "version=" with nothing after it.
					result.Add("version", currentVersion?.ToString());
					// Always the lowercase "false", unlike is64os, which keeps bool.ToString
					// casing ("True"/"False").
					result.Add("debug", false.ToString().ToLowerInvariant());
					result.Add("os", Environment.OSVersion.VersionString);
					result.Add("osfriendly", ZennorioUtils.TryGetOSFriendlyVersion());
					result.Add("osbuildnumber", FormattableString.Invariant($"{ZennorioUtils.TryGetOsBuildNumber()}"));
					result.Add("osbuildnumber_ubr", FormattableString.Invariant($"{ZennorioUtils.TryGetOsBuildNumberUbr()}"));
					result.Add("culture", CultureInfo.CurrentCulture.Name);
					result.Add("timezone", TimeZoneInfo.Local.ToString());
					result.Add("region", RegionInfo.CurrentRegion.ThreeLetterISORegionName);
				}
				catch (Exception ex)
				{
					ZennorioUtils.RaiseSilentErrorLog("Failed to generate ClientInfoDict!", ex);
				}

				return result;
			}
		}

		public Version Version { get; }

		public DateTime ReleaseDate { get; }

		public string MD5 { get; }

		public string[] Mirrors => (string[]) urls.Clone();

		/// <summary>
		/// The versions for which this release should be offered as a downgrade, or null when the
		/// JSON had no such list.
		/// </summary>
		public Version[] OfferDowngradeFor { get; }

		public LatestAppInstaller(
			Version version, DateTime releaseDate, string md5, string[] mirrors, Version[] offerDowngradeFor = null)
		{
			if (version.Major == -1 || version.Minor == -1 || version.Revision != -1)
			{
				throw new ArgumentException(
					$"Invalid version: {version}! (either 2 or 3 fields required)");
			}

			// The kind must be Utc or Local so the conversion below has a defined meaning; the
			// stored ReleaseDate is therefore always UTC.
			if (releaseDate.Kind == DateTimeKind.Unspecified)
			{
				throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
			}

			if (string.IsNullOrEmpty(md5))
			{
				throw new ArgumentException("Invalid MD5 hash!");
			}

			if (mirrors == null || mirrors.Length == 0)
			{
				throw new ArgumentException("Must have at least one mirror to download from!");
			}

			foreach (string mirror in mirrors)
			{
				if (string.IsNullOrWhiteSpace(mirror))
				{
					throw new ArgumentException("Invalid mirror found!");
				}
			}

			Version = version ?? throw new ArgumentNullException(nameof(version));
			ReleaseDate = releaseDate.ToUniversalTime();
			MD5 = md5;
			// Cloned so later changes to the caller's array do not alter this instance.
			urls = (string[]) mirrors.Clone();
			OfferDowngradeFor = offerDowngradeFor;
		}

		/// <summary>
		/// Uses Version value equality, so 1.2 and 1.2.0 differ: "1.2" has Build -1 while "1.2.0"
		/// has Build 0. Returns false when no list was given.
		/// </summary>
		public bool OfferDowngrade(Version currentVersion)
		{
			if (currentVersion == null)
			{
				throw new ArgumentNullException(nameof(currentVersion));
			}

			Version[] versions = OfferDowngradeFor;
			if (versions == null)
			{
				return false;
			}

			return versions.Any(v => currentVersion == v);
		}

		public JObject ToJson()
		{
			JObject jsonObj = new JObject(
				new JProperty("version", Version.ToString()),
				new JProperty("releaseDate", FromTimestamp(ReleaseDate)),
				new JProperty("md5", MD5),
				new JProperty("mirrors", new JArray(urls))
			);

			// Writes the key only for a non-empty list, so a null list and an empty list both
			// produce JSON without "offerDowngradeFor", which ParseJObject reads back as null.
			if (OfferDowngradeFor?.Length >= 1)
			{
				jsonObj.Add(new JProperty("offerDowngradeFor",
					new JArray(OfferDowngradeFor.Select(v => v.ToString()).ToArray())));
			}

			return jsonObj;
		}

		public override string ToString()
		{
			return ToJson().ToString(Formatting.Indented);
		}

		public void SaveTo(string filePath)
		{
			File.WriteAllText(filePath, ToString());
		}

		internal static string FromTimestamp(DateTime dt)
		{
			if (dt.Kind == DateTimeKind.Unspecified)
			{
				throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
			}

			return dt.ToString(ReleaseDateFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// AdjustToUniversal converts any offset to UTC and returns a Utc-kind value, which the
		/// constructor accepts. A string not in the exact format throws FormatException.
		/// </summary>
		internal static DateTime ToTimestamp(string str)
		{
			return DateTime.ParseExact(str, ReleaseDateFormat,
				CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
		}

		/// <summary>
		/// Reads the shape ToJson writes. A missing or wrongly typed field surfaces as an exception
		/// from a cast, a parse or the constructor's checks, and DownloadLatestInfo catches all of
		/// them.
		/// </summary>
		private static LatestAppInstaller ParseJObject(JObject obj)
		{
			Version version = Version.Parse((string) obj["version"]);

			DateTime releaseDate = ToTimestamp((string) obj["releaseDate"]);

			string md5 = (string) obj["md5"];

			JArray mirrors = (JArray) obj["mirrors"];
			string[] mirrorUrls = mirrors.Select(token => (string) token).ToArray();

			Version[] offerDowngradeFor = null;
			if (obj.ContainsKey("offerDowngradeFor"))
			{
				JArray versionsArray = (JArray) obj["offerDowngradeFor"];
				offerDowngradeFor = versionsArray
					.Select(arrayItem => (string) arrayItem)
					.Select(str => Version.Parse(str))
					.ToArray();
			}

			var result = new LatestAppInstaller(version, releaseDate, md5, mirrorUrls, offerDowngradeFor);

			return result;
		}

		// Caller must ensure clientInfoDict is not null and updateJsonUrl is not null or empty
		private static string GetDownloadUrlFromJsonRegexMatch(string updateJsonUrl, JObject updateJsonRoot,
			Dictionary<string, string> clientInfoDict, IUpdaterIntegration updaterIntegration)
		{
			if (string.IsNullOrEmpty(updateJsonUrl))
			{
				throw new ArgumentException("Invalid url!");
			}

			if (clientInfoDict == null)
			{
				throw new ArgumentNullException(nameof(clientInfoDict));
			}

			// A missing or non-array "regex_match" means there are no rules and no redirect.
			JArray rules = GetJsonRegexMatchRules(updateJsonRoot);
			if (rules == null)
			{
				return null;
			}

			// Exceptions that FindFirstMatch reports through this callback are logged as warnings
			// instead of ending the lookup.
			string result = JsonRegexMatch.FindFirstMatch(clientInfoDict, rules,
				ex => { updaterIntegration?.LogWarning("Exception from updater json regex matching!", ex); });
			if (string.IsNullOrEmpty(result))
			{
				return null;
			}

			string resultUrl;
			if (result.StartsWith("http", StringComparison.Ordinal))
			{
				resultUrl = result;
			}
			else
			{
				resultUrl = updateJsonUrl.Remove(updateJsonUrl.LastIndexOf('/') + 1) + result;
			}

			// The client query is appended again, this time to the redirected URL.
			return MetadataFileUrl.GetFromBaseUrl(resultUrl, clientInfoDict);
		}

		private static JArray GetJsonRegexMatchRules(JObject updateJsonRoot)
		{
			if (updateJsonRoot == null)
			{
				throw new ArgumentNullException(nameof(updateJsonRoot));
			}

			if (!updateJsonRoot.ContainsKey("regex_match"))
			{
				return null;
			}

			JToken regexJToken = updateJsonRoot["regex_match"];
			if (regexJToken.Type != JTokenType.Array)
			{
				return null;
			}

			return (JArray) regexJToken;
		}

		/// <summary>
		/// Shared limit, used by the polling wait, both web request timeouts and the abort task.
		/// </summary>
		private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2.0);
		private static readonly object syncLock = new object();
		/// <summary>
		/// Result slot filled by the background task and read by the polling loop, always under
		/// syncLock. rawJsonSet separates "no result yet" from "finished with a null result" after
		/// a failed download.
		/// </summary>
		private static bool rawJsonSet = false;
		private static string rawJsonString = null;
		/// <summary>
		/// Incremented by each clear. Each task keeps the value it got, so a slow task from an
		/// earlier, timed-out download cannot fill the slot for a newer one.
		/// </summary>
		private static int rawJsonGeneration = 0;
		/// <summary>
		/// Lets only one DownloadJObject run at a time, since all of them share the single result
		/// slot.
		/// </summary>
		private static readonly object downloadLock = new object();

		/// <summary>
		/// Returns the new generation, which the download about to start must pass to SetRawJson.
		/// </summary>
		private static int ClearRawJsonString()
		{
			lock (syncLock)
			{
				rawJsonSet = false;
				rawJsonString = null;
				return ++rawJsonGeneration;
			}
		}

		private static void SetRawJson(int generation, string rawJson)
		{
			lock (syncLock)
			{
				// A late result of a download started before the last clear is dropped.
				if (generation != rawJsonGeneration)
					return;
				rawJsonSet = true;
				rawJsonString = rawJson;
			}
		}

		/// <summary>
		/// Returns true even when the stored result is null, which means the download finished but
		/// failed.
		/// </summary>
		private static bool IsRawJsonSet(out string rawJson)
		{
			lock (syncLock)
			{
				if (!rawJsonSet)
				{
					rawJson = null;
					return false;
				}

				rawJson = rawJsonString;
				return true;
			}
		}

		/// <summary>
		/// Precedence: a device-specific entry matching this machine's UUID wins, then a
		/// "regex_match" rule, then the root JSON itself. Each extra hop is a separate download
		/// with its own wait. Any failure, including timeouts and bad JSON, is logged through app
		/// and yields null, so callers must check for null.
		/// </summary>
		public static LatestAppInstaller DownloadLatestInfo(
			string defaultUrl, Dictionary<string, string> clientInfoDict, IUpdaterIntegration app, string appDataDirPath,
			string urlOverride = null)
		{
			if (app == null)
			{
				throw new ArgumentNullException(nameof(app));
			}

			try
			{
				// An empty override counts as no override.
				string url = string.IsNullOrEmpty(urlOverride) ? defaultUrl : urlOverride;

				JObject rootObj = DownloadJObject(url);

				DeviceSpecificUpdates deviceSpecificUpdates = DeviceSpecificUpdates.Parse(rootObj);
				if (deviceSpecificUpdates != null)
				{
					string uuid = ZennorioUtils.TryGetSystemUUID(appDataDirPath);
					if (deviceSpecificUpdates.HasMatch(uuid, out string fileName))
					{
						string deviceUrl = DeviceSpecificUpdates.ReplaceUrlFileName(url, fileName);

						JObject deviceRootObj = DownloadJObject(deviceUrl);

						return ParseJObject(deviceRootObj);
					}
				}

				// A regex redirect needs both a URL and client details; without them the root JSON
				// is used.
				string regexUrl = !string.IsNullOrEmpty(url) && clientInfoDict != null
					? GetDownloadUrlFromJsonRegexMatch(url, rootObj, clientInfoDict, app)
					: null;

				if (!string.IsNullOrEmpty(regexUrl))
				{
					JObject regexRes = DownloadJObject(regexUrl);

					return ParseJObject(regexRes);
				}

				return ParseJObject(rootObj);
			}
			catch (Exception ex)
			{
				app.LogError("Failed to get latest installer data!", ex);
				return null;
			}
		}

		// NOTE: Throws exception on error
		private static JObject DownloadJObject(string url)
		{
			string jsonString;
			// Blocks the calling thread for up to about two seconds, polling every 100 ms. A
			// download that would finish later still throws TimeoutException here.
			lock (downloadLock)
			{
				DownloadJsonInBackground(url);

				Stopwatch timeoutWatch = Stopwatch.StartNew();
				while (true)
				{
					if (timeoutWatch.Elapsed > DefaultTimeout)
					{
						throw new TimeoutException("Timeout while downloading json.");
					}

					if (IsRawJsonSet(out jsonString))
					{
						// We have the string
						break;
					}

					Thread.Sleep(100);
				}
			}

			// A null result means the background download failed, and the message says "null" or
			// "\"\"" to tell a failure from an empty body.
			if (string.IsNullOrEmpty(jsonString))
			{
				throw new FormatException("Unable to parse JSON string: " + (jsonString == null ? "null" : "\"\"") +
				                          "!");
			}

			using (JsonTextReader jsonTextReader = new JsonTextReader(new StringReader(jsonString)))
			{
				jsonTextReader.CloseInput = true;
				// Keeps dates as plain strings so ParseJObject can parse "releaseDate" with the
				// exact format. Otherwise Json.NET would turn them into DateTime values, and the
				// string cast would reformat them.
				jsonTextReader.DateParseHandling = DateParseHandling.None;

				JObject root = JObject.Load(jsonTextReader, new JsonLoadSettings
				{
					LineInfoHandling = LineInfoHandling.Load
				});

				return root;
			}
		}

		/// <summary>
		/// Errors never leave the task: they are logged and stored as null, which DownloadJObject
		/// turns into a FormatException.
		/// </summary>
		private static void DownloadJsonInBackground(string url)
		{
			// Clearing before the task starts keeps the poller from picking up the previous
			// download's result.
			int generation = ClearRawJsonString();

			Task.Factory.StartNew(() =>
			{
				try
				{
					string json = DownloadString(url);

					SetRawJson(generation, json);
				}
				catch (Exception ex)
				{
					ZennorioUtils.RaiseSilentErrorLog("Failed to download json file!", ex);
					SetRawJson(generation, null);
				}
			});
		}

		/// <summary>
		/// Follows redirects and applies the two-second limit to the response and to stream reads.
		/// It also schedules an abort after the same period to bound the whole request, including
		/// reading the body.
		/// </summary>
		internal static string DownloadString(string url)
		{
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
			request.AllowAutoRedirect = true;
			request.Timeout = (int) DefaultTimeout.TotalMilliseconds;
			request.ReadWriteTimeout = request.Timeout;

			Task _ = Task.Factory.StartNew(() => { Thread.Sleep(DefaultTimeout); })
				.ContinueWith(delegate
				{
					try
					{
						request?.Abort();
					}
					catch
					{}
				});
			HttpWebResponse response = (HttpWebResponse) request.GetResponse();

			using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
			{
				return streamReader.ReadToEnd();
			}
		}

		/// <summary>
		/// Returns lowercase hex without dashes, 32 characters; for example, hash bytes 0xAB 0x01
		/// start "ab01". The file is opened with FileShare.Read, so opening fails while another
		/// handle has it open for writing.
		/// </summary>
		public static string CalculateMD5(string filePath)
		{
			using (MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					byte[] hash = md5.ComputeHash(stream);
					return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
				}
			}
		}
	}
}
