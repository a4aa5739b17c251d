using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zennorio.Core;

namespace CalvoRa.Tests.Core
{
	public class StorageAndZipTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "calvora_tests_" + Guid.NewGuid().ToString("N"));

		public StorageAndZipTests() => Directory.CreateDirectory(dir);

		public void Dispose() => Directory.Delete(dir, true);

		[Fact]
		public void DotNetStorageListsTopLevelOrAllEntries()
		{
			File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "b");
			var storage = new DotNetStorage(dir);

			var top = storage.GetEntries(storage.RootDirectory, true);
			var all = storage.GetEntries(storage.RootDirectory, false);

			Assert.Equal(new[] { "a.txt", "sub" }, top.Select(e => e.Name).OrderBy(n => n));
			Assert.True(top.Single(e => e.Name == "sub").IsDirectory);
			Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, all.Select(e => e.Name).OrderBy(n => n));
		}

		[Fact]
		public void SharpZipLibFactoryReadsBackWrittenEntries()
		{
			var zipPath = Path.Combine(dir, "test.zip");
			var data = Encoding.UTF8.GetBytes("hello zip");
			using (var writer = SharpZipLibFactory.Default.WriteTo(File.Create(zipPath)))
			{
				writer.WriteFile("folder/hello.txt", data.Length, s => s.Write(data, 0, data.Length));
				writer.WriteFile("empty.bin", 0, s => { });
			}

			using (var reader = SharpZipLibFactory.Default.ReadFrom(File.OpenRead(zipPath)))
			{
				Assert.True(reader.Read());
				Assert.Equal("folder/hello.txt", reader.Path);
				using (var sr = new StreamReader(reader.OpenFile()))
					Assert.Equal("hello zip", sr.ReadToEnd());
				Assert.True(reader.Read());
				Assert.Equal("empty.bin", reader.Path);
				Assert.False(reader.Read());
			}
		}
	}
}
