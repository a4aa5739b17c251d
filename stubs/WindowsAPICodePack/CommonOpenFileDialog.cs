// Stand-in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog (Windows API Code Pack):
// a folder or file picker shown with the WinForms FolderBrowserDialog / OpenFileDialog.
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum CommonFileDialogResult
	{
		None = 0,
		Ok = 1,
		Cancel = 2,
	}

	public class CommonOpenFileDialog
	{
		public string Title { get; set; }

		/// <summary>Folder shown first; when empty, <see cref="DefaultDirectory"/> is used.</summary>
		public string InitialDirectory { get; set; }

		public string DefaultDirectory { get; set; }

		/// <summary>The WinForms dialogs leave the recent-items list to Windows.</summary>
		public bool AddToMostRecentlyUsedList { get; set; } = true;

		/// <summary>Only file-system items can be picked with the WinForms dialogs.</summary>
		public bool AllowNonFileSystemItems { get; set; }

		public bool EnsureFileExists { get; set; }

		public bool EnsurePathExists { get; set; }

		public bool EnsureReadOnly { get; set; }

		public bool EnsureValidNames { get; set; }

		public bool Multiselect { get; set; }

		/// <summary>The WinForms dialogs always show the places bar.</summary>
		public bool ShowPlacesList { get; set; } = true;

		public bool IsFolderPicker { get; set; }

		/// <summary>The picked folder or file; null before a confirmed dialog.</summary>
		public string FileName { get; private set; }

		public CommonFileDialogResult ShowDialog()
		{
			string startDir = !string.IsNullOrEmpty(InitialDirectory) ? InitialDirectory : DefaultDirectory;

			if (IsFolderPicker)
			{
				using (var dialog = new FolderBrowserDialog())
				{
					dialog.Description = Title;
					if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir))
						dialog.SelectedPath = startDir;

					// The folder browser returns only existing folders, so EnsurePathExists and
					// EnsureFileExists hold by themselves.
					if (dialog.ShowDialog() != DialogResult.OK)
						return CommonFileDialogResult.Cancel;

					FileName = dialog.SelectedPath;
					return CommonFileDialogResult.Ok;
				}
			}
			else
			{
				using (var dialog = new OpenFileDialog())
				{
					dialog.Title = Title;
					dialog.InitialDirectory = startDir;
					dialog.CheckFileExists = EnsureFileExists;
					dialog.CheckPathExists = EnsurePathExists;
					dialog.ValidateNames = EnsureValidNames;
					dialog.ReadOnlyChecked = EnsureReadOnly;
					dialog.Multiselect = Multiselect;

					if (dialog.ShowDialog() != DialogResult.OK)
						return CommonFileDialogResult.Cancel;

					FileName = dialog.FileName;
					return CommonFileDialogResult.Ok;
				}
			}
		}
	}
}
