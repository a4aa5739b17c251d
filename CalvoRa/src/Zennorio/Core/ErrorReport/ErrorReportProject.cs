/*
 * Wraps a ProjectArchive holding one ErrorReportComponent that is registered when the project is
 * constructed, and exposes that report and the archive's file helper; disposing the project
 * disposes the archive.
 */
namespace Zennorio.Core.ErrorReport {
	public class ErrorReportProject : System.IDisposable {
		/// <param name="tmpStorageDirectoryPath">the directory path in the <paramref name="temporaryStorage"/></param>
		public ErrorReportProject(IZipFactory factory, IPlatformStorage temporaryStorage, IStoragePath tmpStorageDirectoryPath) {
			this.project = new ProjectArchive(factory, temporaryStorage, tmpStorageDirectoryPath);

			this.Report = new ErrorReportComponent("errorReport");
			this.project.Components.Add(this.Report);
		}

		public void Dispose() {
			this.project.Dispose();
		}
		public ErrorReportComponent Report { get; }
		public ProjectArchive.FileHelper File {
			get { return this.project.File; }
		}

		readonly ProjectArchive project;
	}
}
