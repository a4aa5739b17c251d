/*
 * Wraps three modal file-system dialogs: a folder picker from the Windows API Code Pack, and the
 * Microsoft.Win32 open and save dialogs. Each method returns true with the chosen path in its out
 * parameter, or false with a null path when the user cancels.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalvoRa
{
	public static class WindowsDialog
	{
		public static bool OpenFolderDialog(string title, string initialDirectory, string defaultDirectory, out string selectedFolder)
		{
			// IsFolderPicker below turns this open dialog into a folder chooser. On OK, its
			// FileName holds the folder path.
			Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog ofd = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();

			ofd.Title = title;
			ofd.InitialDirectory = initialDirectory;
			ofd.AddToMostRecentlyUsedList = false;
			ofd.AllowNonFileSystemItems = false;
			ofd.DefaultDirectory = defaultDirectory;
			ofd.EnsureFileExists = true;
			ofd.EnsurePathExists = true;
			ofd.EnsureReadOnly = false;
			ofd.EnsureValidNames = true;
			ofd.Multiselect = false;
			ofd.ShowPlacesList = true;
			ofd.IsFolderPicker = true;

			if (ofd.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
			{
				selectedFolder = ofd.FileName;
				return true;
			}
			else
			{
				// A cancelled or closed picker reports no folder.
				selectedFolder = null;
				return false;
			}
		}

		public static bool OpenFileDialog(string title, string filter, out string selectedFile)
		{
			OpenFileDialog ofd = new OpenFileDialog();

			ofd.Title = title;
			ofd.Filter = filter;
			ofd.CheckFileExists = true;
			ofd.Multiselect = false;

			// ShowDialog returns a nullable bool, and null is treated like cancel.
			if (ofd.ShowDialog().GetValueOrDefault())
			{
				selectedFile = ofd.FileName;
				return true;
			}
			else
			{
				selectedFile = null;
				return false;
			}
		}

		public static bool SaveFileDialog(string title, string filter, out string selectedFile, out int selectedFilterIndex)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Title = title;
			saveFileDialog.Filter = filter;

			var dr = saveFileDialog.ShowDialog();
			// FilterIndex is 1-based, so with the filter "CSV|*.csv|PDF|*.pdf" choosing PDF gives
			// 2. If any check fails, the index is -1 and the path is null.
			if (dr.GetValueOrDefault() && !string.IsNullOrEmpty(saveFileDialog.FileName) && saveFileDialog.FilterIndex >= 1)
			{
				selectedFile = saveFileDialog.FileName;  // Returns the file path of the saved file.
				selectedFilterIndex = saveFileDialog.FilterIndex;
				return true;
			}
			else
			{
				selectedFile = null;
				selectedFilterIndex = -1;
				return false;
			}
		}
	}
}
