using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennorio.Core;

namespace CalvoRa.Tests.Core
{
	public class ProjectArchiveTests
	{
		private sealed class NoteComponent : ProjectComponentBase
		{
			public NoteComponent(string name = "notes") : base("Note", name) { }
			public bool Saveable = true;
			public string Text;
			public int LoadedVersion = -1;
			public void SetText(string text) { Text = text; MarkAsChanged(); }
			public DataFilesCollection Files => DataFiles;
			public override bool CanSave => Saveable;
			protected override bool IsRequiredComponent => Saveable;
			protected override void OnReset() => Text = null;
			protected override void OnLoading(int version, JObject json) { LoadedVersion = version; Text = (string)json["text"]; }
			protected override void OnSaving(out int version, out JObject json) { version = 3; json = new JObject(new JProperty("text", Text)); }
			protected override void OnSaved() { }
		}

		private static string ReadText(NoteComponent c, string path)
		{
			string text = null;
			c.Files.ReadFile(path, s => text = new StreamReader(s).ReadToEnd());
			return text;
		}

		[Fact]
		public void ComponentStateAndFilesSurviveSaveAndLoad()
		{
			var storage = new MemoryStorage();
			var projectPath = storage.RootDirectory.Combine("project.zip");
			var tmpDir = storage.RootDirectory.Combine("tmp", true);

			var note = new NoteComponent();
			var draft = new NoteComponent("draft") { Saveable = false };
			using (var project = new ProjectArchive(SharpZipLibFactory.Default, storage, tmpDir))
			{
				project.Components.Add(note);
				project.Components.Add(draft);
				note.SetText("oak, leaning");
				draft.SetText("not saved yet");
				// Files with the same name in two subdirectories keep their own paths.
				var trees = storage.RootDirectory.Combine("trees", true);
				foreach (var tree in new[] { "oak", "elm" })
				{
					storage.CreateDirectory(trees.Combine(tree, true));
					using (var s = storage.OpenWrite(trees.Combine(tree, true).Combine("data.txt")))
						s.Write(Encoding.UTF8.GetBytes(tree), 0, 3);
				}
				note.Files.PrepareAddDirectoryFiles(storage, trees, false, "trees/");
				note.Files.PrepareAddFile(new MemoryStream(Encoding.UTF8.GetBytes("raw")), "raw/data.txt");
				Assert.True(project.Components.HaveChanged);
				project.File.Storage = storage;
				project.File.Path = projectPath;
				project.File.Save();
				Assert.False(note.HasChanged);
				// An optional component that cannot save keeps its changes.
				Assert.True(draft.HasChanged);
			}

			var loaded = new NoteComponent();
			using (var project = new ProjectArchive(SharpZipLibFactory.Default, storage, storage.RootDirectory.Combine("tmp2", true)))
			{
				project.Components.Add(loaded);
				project.File.Storage = storage;
				project.File.Path = projectPath;
				project.File.Load();

				Assert.Equal("oak, leaning", loaded.Text);
				Assert.Equal(3, loaded.LoadedVersion);
				Assert.Equal("raw", ReadText(loaded, "raw/data.txt"));
				Assert.Equal("oak", ReadText(loaded, "trees/oak/data.txt"));
				Assert.Equal("elm", ReadText(loaded, "trees/elm/data.txt"));
				var info = Assert.Single(project.Components.GetComponentInfos(true, false));
				Assert.Equal("notes", info.ComponentName);
				Assert.Equal("oak, leaning", (string)project.Archive.ParseJsonFile(info.ComponentName + "/Note.json")["text"]);
			}
		}

		[Fact]
		public void DamagedOrMissingProjectFileFailsToLoad()
		{
			var storage = new MemoryStorage();
			var path = storage.RootDirectory.Combine("broken.zip");
			using (var s = storage.OpenWrite(path))
				s.Write(Encoding.ASCII.GetBytes("this is not a zip archive"), 0, 25);

			using (var project = new ProjectArchive(SharpZipLibFactory.Default, storage, storage.RootDirectory.Combine("tmp", true)))
			{
				var note = new NoteComponent();
				project.Components.Add(note);
				project.File.Storage = storage;
				project.File.Path = path;
				Assert.ThrowsAny<Exception>(() => project.File.Load());
				Assert.Null(note.Text);
				project.File.Path = storage.RootDirectory.Combine("missing.zip");
				Assert.Throws<FileNotFoundException>(() => project.File.Load());
			}
		}
	}
}
