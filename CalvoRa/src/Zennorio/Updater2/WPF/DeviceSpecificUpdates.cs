using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Zennorio.Updater2.WPF
{
	/// <summary>
	/// The "device_specific" object of update.json: system UUID -> file name of the update
	/// metadata that device gets instead (e.g. a beta or a pinned version), in the folder of
	/// update.json.
	/// </summary>
	public class DeviceSpecificUpdates
	{
		internal const string JsonKey = "device_specific";

		private readonly Dictionary<string, string> fileNamesByUuid;

		private DeviceSpecificUpdates(Dictionary<string, string> fileNamesByUuid)
		{
			this.fileNamesByUuid = fileNamesByUuid;
		}

		/// <summary>
		/// Null if update.json has no device specific updates.
		/// </summary>
		public static DeviceSpecificUpdates Parse(JObject updateJsonRoot)
		{
			if (updateJsonRoot == null)
			{
				throw new ArgumentNullException(nameof(updateJsonRoot));
			}

			if (!(updateJsonRoot[JsonKey] is JObject obj))
			{
				return null;
			}

			Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (JProperty property in obj.Properties())
			{
				string fileName = (string) property.Value;
				if (string.IsNullOrWhiteSpace(fileName))
				{
					throw new FormatException($"Invalid file name for device \"{property.Name}\"!");
				}

				dict[property.Name.Trim()] = fileName;
			}

			return new DeviceSpecificUpdates(dict);
		}

		public bool HasMatch(string uuid, out string fileName)
		{
			fileName = null;
			return !string.IsNullOrWhiteSpace(uuid) && fileNamesByUuid.TryGetValue(uuid.Trim(), out fileName);
		}

		/// <summary>
		/// Replaces the last path segment of <paramref name="url"/>, keeping its query:
		/// ("http://host/app/update.json?uid=1", "dev.json") gives "http://host/app/dev.json?uid=1".
		/// </summary>
		public static string ReplaceUrlFileName(string url, string fileName)
		{
			if (string.IsNullOrEmpty(url))
			{
				throw new ArgumentException("Invalid url!");
			}

			int queryStart = url.IndexOfAny(new[] { '?', '#' });
			string path = queryStart < 0 ? url : url.Substring(0, queryStart);
			string query = queryStart < 0 ? string.Empty : url.Substring(queryStart);
			return path.Remove(path.LastIndexOf('/') + 1) + fileName + query;
		}
	}
}
