/*
 * Backs the login screen. It checks the typed email, blocks repeated clicks, checks credentials
 * through the web API, and then opens either the input view or the configured initial project.
 * Remembered credentials are kept as DPAPI-encrypted JSON in an app-data file, and reads, writes
 * and deletes of that file share one lock. A successful login also starts a background taxonomy
 * load. News is shown from a cached CSV at construction and then refreshed from the server; rows
 * are parsed into per-language entries, rendered as Markdown for the best-matching culture, and
 * applied on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CsvHelper;
using CsvHelper.Configuration;
using Zennorio.Taxonomy2;
using Zennorio.Translation2;
using Mechanical3.Core;
using Mechanical3.DataStores;
using Mechanical3.DataStores.Json;
using Mechanical3.IO.FileSystems;
using Mechanical3.MVVM;

namespace CalvoRa.ViewModels
{
	public class LoginViewModel : PropertyChangedBase
	{
		static readonly FilePath fileName = FilePath.FromFileName("data.bin");
		/// <summary>
		/// Serializes Save, Load and Delete, including the static Load overload, so the credentials
		/// file is never read while half-written.
		/// </summary>
		static readonly object authenticationFileLock = new object();

		static readonly object taxLock = new object();
		/// <summary>
		/// Guarded by taxLock so that only one taxonomy load runs at a time across all instances.
		/// </summary>
		static bool isLoadingTaxDb = false;

		public Visibility NewsVisibility { get; private set; } = Visibility.Collapsed;

		readonly MainViewModel mainVM;
		readonly String appDataDirPath;
		readonly PropertyChangedActions propertyChange;
		/// <summary>
		/// Holds the last typed or remembered password outside a plain string field;
		/// TryGetLastPassword copies it out on demand.
		/// </summary>
		readonly SecureString lastPassword = new SecureString();

		public LoginViewModel(MainViewModel mainViewModel, String appDataDirPath)
		{
			this.mainVM = mainViewModel;
			this.appDataDirPath = appDataDirPath;

			propertyChange = new PropertyChangedActions();

			lastPassword = new SecureString();

			LoginCommand = new DelegateCommand(
				execute: async (object parameter) => await OnLoginButtonClickedAsync(parameter),
				canExecute: (object parameter) => IsValidEmail(Email));

			// The command's canExecute depends on Email, so each Email change must re-query it to
			// enable or disable the button.
			propertyChange.Register(this, "Email", () => LoginCommand.RaiseCanExecuteChanged());

			var (email, password) = Load();

			// The whitespace check is needed because the Email setter throws on blank input; with
			// no saved file, Load returns (null, null) and the fields stay empty.
			if (!string.IsNullOrWhiteSpace(email))
			{
				Email = email;
				SetLastPassword(password);
			}

			#region News

			LoadNewsFromAppDataFile();

			BeginLoadNewsFromServer();

			#endregion
		}

		#region Login

		public String Email
		{
			get { return _email; }

			set
			{
				// Input is trimmed before validation, so " a@b " is stored as "a@b" and setting
				// the same trimmed value raises no change event.
				value = value?.Trim();

				if (!IsValidEmail(value))
				{
					throw new ArgumentException("Invalid email!");
				}

				if (!String.Equals(_email, value, StringComparison.Ordinal))
				{
					_email = value;

					RaisePropertyChanged("Email");
				}
			}
		}
		String _email;

		public Boolean Remember
		{
			get { return mainVM.SettingsFileViewModel.RememberAccount; }

			set
			{
				// Turning Remember off deletes the stored file at once, not only at the next
				// login.
				if (mainVM.SettingsFileViewModel.RememberAccount != value)
				{
					mainVM.SettingsFileViewModel.RememberAccount = value;

					RaisePropertyChanged("Remember");

					if (!value)
					{
						Delete();
					}
				}
			}
		}

		Boolean IsValidEmail(String str)
		{
			if (str.NullOrWhiteSpace())
			{
				return false;
			}

			return true;
		}

		public DelegateCommand LoginCommand { get; }

		Int32 isLoginBusy;

		/// <summary>
		/// Atomically sets the flag and returns whether it was already set, so two overlapping
		/// clicks cannot both get past the check.
		/// </summary>
		Boolean SetLoginButtonBusy(Boolean newValue)
		{
			Int32 prevValue = Interlocked.Exchange(ref isLoginBusy, newValue ? 1 : 0);

			return prevValue != 0;
		}

		async Task OnLoginButtonClickedAsync(Object parameter)
		{
			Boolean wasAlreadyBusy = false;

			try
			{
				wasAlreadyBusy = SetLoginButtonBusy(true);

				// A second click while a login is running returns here; the finally block then
				// leaves the flag alone, because the first call still owns it.
				if (wasAlreadyBusy)
				{
					return;
				}

				var pb = (PasswordBox)parameter;

				var password = pb.Password;

				SetLastPassword(password);

				// Lets the UI process pending work before the busy view is shown.
				await UI.ReleaseAsync();

				BusyViewModel busyVM = mainVM.ShowBusyView(true);

				busyVM.ProgressString = Translation.Current.Get("BusyView", "Login");

				var (email, pass) = Load();

				// True only when both the email and the password just typed equal the saved pair,
				// byte for byte.
				Boolean typedSameAsSaved = string.Equals(Email, email, StringComparison.Ordinal) && string.Equals(TryGetLastPassword(), pass, StringComparison.Ordinal);

				var res = await mainVM.WebApi.TryAuthenticateAsync(CancellationToken.None);

				// A null IsValid means the API gave no verdict; in that case the login is accepted
				// only if the typed credentials match the saved ones.
				if (res.IsValid == true || (res.IsValid == null && typedSameAsSaved))
				{
					// Saving is skipped when the typed credentials already equal the file
					// contents, which avoids a needless rewrite.
					if (Remember && !typedSameAsSaved)
					{
						Save();
					}

					if (!Remember)
					{
						Delete();
					}

					// Runs in the background, so navigation below does not wait for the taxonomy.
					StartBgTaxLoad(appDataDirPath, res.IsValid == true);

					var initialProject = SettingsFileViewModel.InitialProjectPath;

					if (initialProject.NullOrEmpty())
					{
						mainVM.ShowInputView(true);
					}
					else
					{
						await mainVM.OpenProjectAsync(initialProject);
					}
				}
				else
				{
					await MessageBoxFactory.ShowInvalidEmailOrPasswordAsync(res.ErrorMessage);
					mainVM.ShowLoginView(false);
				}
			}
			catch (Exception ex)
			{
				MechanicalApp.EnqueueException(ex);
				mainVM.ShowLoginView(false);
			}
			finally
			{
				if (!wasAlreadyBusy)
				{
					SetLoginButtonBusy(false);
				}
			}
		}

		void SetLastPassword(string? password)
		{
			// Cleared first so that a shorter new password leaves none of the old characters
			// behind.
			lastPassword.Clear();

			if (!password.NullOrEmpty())
			{
				foreach (var c in password!)
				{
					lastPassword.AppendChar(c);
				}
			}
		}

		public string? TryGetLastPassword()
		{
			var ptr = IntPtr.Zero;
			try
			{
				// Copies the secure contents into unmanaged memory; the finally block zeroes and
				// frees that buffer even if the conversion throws.
				ptr = Marshal.SecureStringToGlobalAllocUnicode(lastPassword);

				return Marshal.PtrToStringUni(ptr);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(ptr);
			}
		}

		#endregion

		#region Save/Load/Delete

		/// <summary>
		/// Uses DPAPI with CurrentUser scope, so only the same Windows user account can decrypt the
		/// result; empty input is rejected.
		/// </summary>
		static Byte[] Encrypt(Byte[] data)
		{
			if (data.NullOrEmpty())
			{
				throw new ArgumentException().StoreFileLine();
			}

			return ProtectedData.Protect(data, optionalEntropy: null, DataProtectionScope.CurrentUser);
		}

		static Byte[] Decrypt(Byte[] data)
		{
			if (data.NullOrEmpty())
			{
				throw new ArgumentException().StoreFileLine();
			}

			return ProtectedData.Unprotect(data, optionalEntropy: null, DataProtectionScope.CurrentUser);
		}

		void Save()
		{
			try
			{
				lock (authenticationFileLock)
				{
					// The JSON object holds version, email and password, in that order; Load reads
					// the same keys in the same order.
					StringBuilder sb = new StringBuilder();

					var options = new DataStoreFileFormatWriterOptions();

					using (var dataStore = new DataStoreTextWriter(JsonFileFormatFactory.Default.CreateWriter(sb, options)))
					{
						dataStore.WriteObjectStart();
						dataStore.WriteValue<Int32>("version", FormatVersion);
						dataStore.WriteValue<String>("email", Email);
						dataStore.WriteValue<String?>("password", TryGetLastPassword());
						dataStore.WriteEnd();
					}

					// Encoded with the writer options' default encoding; Load decodes with a
					// freshly created options object, so both sides agree.
					Byte[] bytesJson = options.Encoding.GetBytes(sb.ToString());

					Byte[] bytesEncrypted = Encrypt(bytesJson);

					using (var stream = mainVM.AppDataFileSystem.CreateFile(fileName, overwrite: true))
					{
						stream.Write(bytesEncrypted, 0, bytesEncrypted.Length);
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are only logged, so a failed save never blocks the login.
				Log.Warn("Failed to save authentication data!", ex);
			}
		}

		(string? email, string? password) Load()
		{
			return Load(mainVM.AppDataFileSystem);
		}

		internal static (string? email, string? password) Load(IFileSystem appDataFileSystem)
		{
			try
			{
				lock (authenticationFileLock)
				{
					if (appDataFileSystem.Exists(fileName) == false)
					{
						return (null, null);
					}

					Byte[] bytesEncrypted;

					using (BinaryReader reader = new BinaryReader(appDataFileSystem.ReadFile(fileName)))
					{
						// Reads the whole file in one call, sized from the file system's reported
						// length.
						bytesEncrypted = reader.ReadBytes((Int32)appDataFileSystem.GetFileSize(fileName));
					}

					Byte[] bytesJson = Decrypt(bytesEncrypted);

					var options = new DataStoreFileFormatWriterOptions();

					String json = options.Encoding.GetString(bytesJson);

					using (var dataStore = new DataStoreTextReader(JsonFileFormatFactory.Default.CreateReader(json)))
					{
						dataStore.ReadObjectStart();

						var actualVersion = dataStore.ReadValue<Int32>("version");

						// A file written with another FormatVersion throws here; the outer catch
						// then returns (null, null), so the user must log in again.
						if (actualVersion != FormatVersion)
						{
							throw new FormatException("Unknown file format!").Store("expectedVersion", FormatVersion).Store("actualVersion", actualVersion);
						}

						var email = dataStore.ReadValue<String>("email");
						var pass = dataStore.ReadValue<String?>("password");

						dataStore.ReadEnd();

						try
						{
							var lastWriteTime = File.GetLastWriteTimeUtc(appDataFileSystem.ToHostPath(fileName));

							// Age is measured from the file's last write time, and each Save
							// refreshes it.
							var age = (DateTime.UtcNow - lastWriteTime);

							// Credentials where both email and password are the literal value
							// training expire: a file last written 31 days ago yields (null,
							// null), while one written 29 days ago is returned.
							if (String.Equals(email, "training", StringComparison.Ordinal) && String.Equals(pass, "training", StringComparison.Ordinal) && age >= TimeSpan.FromDays(30))
							{
								return (null, null);
							}
						}
						catch (Exception ex)
						{
							// An error in the expiry check is logged, and the credentials read
							// above are still returned.
							Log.Error("Login: training/training expiration code error", ex);
						}

						return (email!, pass);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Failed to load authentication data!", ex);

				return (null, null);
			}
		}

		void Delete()
		{
			try
			{
				lock (authenticationFileLock)
				{
					mainVM.AppDataFileSystem.Delete(fileName);
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Failed to delete file!", ex);
			}
		}

		static void TryLoadTaxDbSync(String appDataDir, Boolean checkInternet)
		{
			// The check and set happen under the lock, so a concurrent call sees the flag and
			// returns at once instead of loading a second time.
			lock (taxLock)
			{
				if (isLoadingTaxDb == true)
				{
					return;
				}

				isLoadingTaxDb = true;
			}

			try
			{
				LatestTaxonomy.LoadEmbedded();
				return;
			}
			catch (Exception ex)
			{
				Log.Error("Failed to update taxonomy database!", ex);
			}
			finally
			{
				// Reset in finally so that a failed load does not block later attempts.
				lock (taxLock)
				{
					isLoadingTaxDb = false;
				}
			}
		}

		static void StartBgTaxLoad(String appDataDir, Boolean checkInternet)
		{
			// Fire-and-forget on the thread pool; errors are logged inside TryLoadTaxDbSync, and
			// the discarded task is never awaited.
			_ = Task.Run(() => TryLoadTaxDbSync(appDataDir, checkInternet));
		}

		#endregion

		#region News

		public String? NewsMarkdown => _newsMarkdown;
		String? _newsMarkdown;

		static class Markdown
		{
			/// <summary>
			/// Two trailing spaces before a newline form a Markdown hard line break;
			/// VerticalSeparator stacks two of them to add blank space.
			/// </summary>
			internal static readonly string NewParagraph = "  " + Environment.NewLine;
			internal static readonly string VerticalSeparator = NewParagraph + NewParagraph;
		}

		void SetNewsMarkdown_CallFromUI(string? newMd)
		{
			// Whitespace-only news is normalized to null, so it hides the panel just like having
			// no news.
			if (string.IsNullOrWhiteSpace(newMd))
			{
				newMd = null;
			}

			// An unchanged value returns early, so no property-change events are raised.
			if (string.Equals(_newsMarkdown, newMd, StringComparison.Ordinal))
			{
				return;
			}

			_newsMarkdown = newMd;

			RaisePropertyChanged(nameof(NewsMarkdown));

			this.NewsVisibility = newMd is null ? Visibility.Collapsed : Visibility.Visible;

			RaisePropertyChanged(nameof(NewsVisibility));
		}

		/// <summary>
		/// Calls SetNewsMarkdown_CallFromUI on the GUI thread, with protection against errors.
		/// </summary>
		/// <param name="newMd"></param>
		void SafeSetNewsMarkdown(string? newMd)
		{
			try
			{
				// The returned task is discarded, so exceptions inside the delegate are caught and
				// logged there rather than surfacing later.
				var _ = UI.InvokeAsync(() =>
				{
					try
					{
						SetNewsMarkdown_CallFromUI(newMd);
					}
					catch (Exception ex)
					{
						Log.Error($"{nameof(SetNewsMarkdown_CallFromUI)} failed!", ex);
					}
				});
			}
			catch (Exception ex)
			{
				Log.Error("Failed to update news!", ex);
			}
		}

		string GetAppDataNewsPath()
		{
			// Passing null resolves the host path of the app-data root, so the news cache sits
			// next to the credentials file.
			string appDataPath = mainVM.AppDataFileSystem.ToHostPath(null);

			return Path.Combine(appDataPath, "news.csv");
		}

		void LoadNewsFromAppDataFile()
		{
			try
			{
				string newsFile = GetAppDataNewsPath();

				// Runs at construction, so the cached news is shown immediately while the server
				// download is in progress.
				if (!File.Exists(newsFile))
				{
					// We don't have any news
					return;
				}

				LoadNews(File.ReadAllText(newsFile));
			}
			catch (Exception ex)
			{
				Log.Error("Failed to load news from appdata!", ex);
			}
		}

		/// <summary>
		/// async void, started from the constructor; every exception must therefore be caught here,
		/// because no caller can observe it.
		/// </summary>
		async void BeginLoadNewsFromServer()
		{
			HttpStatusCode? statusCode = default;

			try
			{
				using HttpClient client = new HttpClient();

				using HttpResponseMessage response = await client.GetAsync(LatestNewsUrl, HttpCompletionOption.ResponseHeadersRead);

				statusCode = response.StatusCode;

				// A 404 means the server has no news, so the cached file is deleted and the panel
				// is hidden; a later startup will not show stale news.
				if (response.StatusCode == HttpStatusCode.NotFound)
				{
					string newsFile = GetAppDataNewsPath();

					if (File.Exists(newsFile))
					{
						File.Delete(newsFile);
					}

					SafeSetNewsMarkdown(null);

					return;
				}

				response.EnsureSuccessStatusCode();

				string? text = await response.Content.ReadAsStringAsync();

				// The cache is overwritten before parsing, so even text that fails to parse
				// replaces the previous cached copy.
				File.WriteAllText(GetAppDataNewsPath(), text);

				LoadNews(text);
			}
			catch (Exception ex)
			{
				Log.Warn($"Failed to download latest news!" + (statusCode.HasValue ? $" (status code: {statusCode})" : String.Empty), ex);

				return;
			}
		}

		const int FormatVersion = 1;
		const string LatestNewsUrl = "https://news.example/ralrivio/news.csv";

		void LoadNews(string csv)
		{
			string? markdown;

			try
			{
				var parsed = NewsEntry.Parse(csv, out CultureInfo[] languages);

				if (parsed == null || parsed.Length == 0 || languages == null || languages.Length == 0)
				{
					markdown = null;
				}
				else
				{
					var currentCulture = CultureInfo.CurrentCulture;

					// Culture fallback order is exact name, then two-letter language, then en-US,
					// then the first column language. For example, with current culture de-AT and
					// columns de-DE and en-US, the second step picks de-DE.
					var selectedLanguage = languages.FirstOrDefault(c => string.Equals(c.Name, CultureInfo.CurrentCulture.Name, StringComparison.Ordinal))
							?? languages.FirstOrDefault(c => string.Equals(c.TwoLetterISOLanguageName, CultureInfo.CurrentCulture.TwoLetterISOLanguageName, StringComparison.Ordinal))
							?? languages.FirstOrDefault(c => string.Equals(c.Name, "en-US", StringComparison.OrdinalIgnoreCase))
							?? languages.First();

					// Entries are rendered newest first, and each entry uses the selected language
					// or falls back to en-US.
					var markdowns = parsed.OrderByDescending(e => e.Timestamp).Select(e => e.GetTimestampedMarkdown(selectedLanguage)).ToArray();

					markdown = string.Join(Markdown.NewParagraph + Markdown.VerticalSeparator + Markdown.NewParagraph, markdowns);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Failed to load news!", ex);

				// On a parse error the method returns before updating, so the news already on
				// screen stays.
				return;
			}

			SafeSetNewsMarkdown(markdown);
		}

		private class NewsEntry
		{
			private NewsEntry(DateTime timestamp, ReadOnlyDictionary<CultureInfo, string> titleDict, ReadOnlyDictionary<CultureInfo, string> bodyDict)
			{
				// An Unspecified kind is rejected because ToUniversalTime would otherwise have to
				// guess the offset; Parse always supplies UTC.
				if (timestamp.Kind == DateTimeKind.Unspecified)
				{
					throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
				}

				Timestamp = timestamp.ToUniversalTime();
				TitleTranslations = titleDict ?? throw new ArgumentNullException(nameof(titleDict));
				BodyTranslations = bodyDict ?? throw new ArgumentNullException(nameof(bodyDict));
			}

			internal DateTime Timestamp { get; }
			internal ReadOnlyDictionary<CultureInfo, string> TitleTranslations { get; }
			internal ReadOnlyDictionary<CultureInfo, string> BodyTranslations { get; }

			private string? FindExactTranslation(CultureInfo culture, ReadOnlyDictionary<CultureInfo, string> dict)
			{
				if (!dict.TryGetValue(culture, out string? translation))
				{
					return null;
				}

				return translation;
			}

			internal string GetTimestampedMarkdown(CultureInfo culture)
			{
				// The date is stored in UTC but shown in the user's local time zone.
				var date = Timestamp.ToLocalTime().ToString("yyyy-MM-dd");

				var en = TitleTranslations.Keys
						.Concat(BodyTranslations.Keys) // Should not be necessary, but just to be safe
						.First(c => string.Equals(c.Name, "en-US", StringComparison.OrdinalIgnoreCase));

				// Title and body fall back to en-US independently, so an entry can have a
				// localized title with an English body.
				var title = FindExactTranslation(culture, TitleTranslations) ?? FindExactTranslation(en, TitleTranslations);

				var body = FindExactTranslation(culture, BodyTranslations) ?? FindExactTranslation(en, BodyTranslations);

				return $"#{title}{Markdown.NewParagraph}**{date}**{Markdown.NewParagraph}{Markdown.NewParagraph}{body}";
			}

			internal static NewsEntry[] Parse(string csv, out CultureInfo[] languages)
			{
				if (string.IsNullOrWhiteSpace(csv))
				{
					languages = Array.Empty<CultureInfo>();
					return Array.Empty<NewsEntry>();
				}

				var configuration = new CsvConfiguration(CultureInfo.InvariantCulture);

				using var parser = new CsvParser(new StringReader(csv), configuration);

				// The first record is the header: a date column followed by one culture name per
				// column.
				parser.Read();
				var header = parser.Record;

				if (!string.Equals(header[0], "date", StringComparison.OrdinalIgnoreCase))
				{
					throw new FormatException("Date column not found!");
				}

				var headerLanguages = header.Skip(1).Select(n => CultureInfo.GetCultureInfo(n)).ToArray();

				// A language may occupy several columns, for example title and body; languages
				// lists each culture once.
				languages = headerLanguages.Distinct().ToArray();

				var results = new List<NewsEntry>();

				while (parser.Read())
				{
					// Rows whose cells are all blank are skipped rather than treated as bad dates.
					if (parser.Record.All(string.IsNullOrWhiteSpace))
					{
						continue;
					}

					// Dates must match yyyy-MM-dd and are read as UTC midnight; any other value
					// makes the whole file fail.
					if (!DateTime.TryParseExact(parser.Record[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime timestamp))
					{
						throw new FormatException("Failed to parse timestamp: " + parser.Record[0]);
					}

					// Cells are paired with their header culture by column index and grouped by
					// culture name. With the header date,en-US,en-US,de-DE,de-DE, the first en-US
					// cell is the title and the last is the body; a culture with a single column
					// uses that cell as both.
					var translationGroups = parser.Record.Skip(1).Select((translation, languageIndex) => (translation: translation, language: headerLanguages[languageIndex]))
						.GroupBy(t => t.language.Name, StringComparer.Ordinal)
						.ToArray();

					var titleDict = translationGroups.ToDictionary(group => group.First().language, group => group.First().translation);
					var bodyDict = translationGroups.ToDictionary(group => group.First().language, group => group.Last().translation);

					results.Add(new NewsEntry(timestamp, new ReadOnlyDictionary<CultureInfo, string>(titleDict), new ReadOnlyDictionary<CultureInfo, string>(bodyDict)));
				}

				return results.ToArray();
			}
		}

		#endregion

	}
}
