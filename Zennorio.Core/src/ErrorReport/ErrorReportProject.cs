/*
 * Wraps a project archive created with a single ErrorReportComponent registered. It exposes that
 * report and the archive's file helper, and disposing the wrapper disposes the archive.
 */
using Zennorio.Core.ProjectArchive;

namespace Zennorio.Core.ErrorReport
{
	public class ErrorReportProject : System.IDisposable
	{
		private readonly ProjectArchive.ProjectArchive project;

		public ErrorReportProject(IZipFactory factory, IPlatformStorage temporaryStorage, IStoragePath tmpStorageDirectoryPath)
		{
			project = new ProjectArchive.ProjectArchive(factory, temporaryStorage, tmpStorageDirectoryPath);
			Report = new ErrorReportComponent();
			project.Components.Add(Report);
		}

		public void Dispose()
		{
			project.Dispose();
		}

		public ErrorReportComponent Report { get; }

		public ProjectArchive.ProjectArchive.FileHelper File => project.File;
	}
}
