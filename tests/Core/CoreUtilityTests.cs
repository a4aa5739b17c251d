using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using Zennorio.Core;

namespace CalvoRa.Tests.Core
{
	public class CoreUtilityTests
	{
		[Fact]
		public void ZipPathValidatesSplitsAndCombines()
		{
			Assert.True(ZipPath.IsFilePath("a/b/c.txt"));
			Assert.True(ZipPath.IsDirectoryPath("a/b/"));
			foreach (var bad in new[] { "", "/a", "a//b", "a/../b", "a/ /b", "a\\b", "c:d" })
				Assert.False(ZipPath.IsValidPath(bad), bad);

			Assert.Equal("a/b/c.txt", ZipPath.Combine("a/b/", "c.txt"));
			Assert.Throws<ArgumentException>(() => ZipPath.Combine("a/b", "c.txt"));
			Assert.Equal("a/", ZipPath.GetRootDirectoryPath("a/b/c.txt"));
			Assert.Null(ZipPath.GetRootDirectoryPath("c.txt"));
			Assert.Equal("dir", ZipPath.GetFileOrDirectoryName("sub/dir/"));
			Assert.Equal("a/b/", ZipPath.GetParentDirectoryPath("a/b/c/"));
			Assert.Null(ZipPath.GetParentDirectoryPath("a"));
			Assert.False(ZipPath.Comparer.Equals("A.txt", "a.txt"));
		}

		private static void WaitUntil(Func<bool> condition)
		{
			// well below the first, replaced delay of 5 s
			var deadline = DateTime.UtcNow.AddSeconds(3);
			while (!condition() && DateTime.UtcNow < deadline)
				Thread.Sleep(10);
			Assert.True(condition());
		}

		[Fact]
		public void DelayedDelegateRunsOnceAfterTheLastDelayUnlessCancelled()
		{
			int calls = 0;
			using (var delayed = new DelayedDelegate(() => Interlocked.Increment(ref calls)))
			{
				delayed.InvokeAfter(TimeSpan.FromSeconds(5));
				delayed.InvokeAfter(TimeSpan.FromMilliseconds(50));
				WaitUntil(() => calls == 1);

				delayed.InvokeAfter(TimeSpan.FromSeconds(1));
				delayed.Cancel();
				Assert.Throws<ArgumentOutOfRangeException>(() => delayed.InvokeAfter(TimeSpan.FromMilliseconds(-1)));
				delayed.InvokeAfter(TimeSpan.FromSeconds(1));
				delayed.Dispose();
				Thread.Sleep(1500);
				Assert.Equal(1, calls);
				Assert.Throws<ObjectDisposedException>(() => delayed.InvokeAfter(TimeSpan.Zero));
			}
		}

		[Fact]
		public void SingleAppInstanceMutexDetectsAnotherHolder()
		{
			var id = "calvora_test_" + Guid.NewGuid().ToString("N");
			var held = new ManualResetEventSlim();
			var release = new ManualResetEventSlim();
			var owner = new Thread(() =>
			{
				using (var first = new SingleAppInstanceMutex(id))
				{
					Assert.False(first.IsOtherInstanceRunning);
					held.Set();
					release.Wait();
				}
			});
			owner.Start();
			held.Wait();

			using (var second = new SingleAppInstanceMutex(id))
				Assert.True(second.IsOtherInstanceRunning);
			release.Set();
			owner.Join();
			using (var third = new SingleAppInstanceMutex(id))
				Assert.False(third.IsOtherInstanceRunning);
		}

		[Fact]
		public void MemoryStorageKeepsFilesAndReportsMissingOnes()
		{
			var storage = new MemoryStorage();
			{
				var dir = storage.RootDirectory.Combine("data", true);
				var file = dir.Combine("a.txt");
				Assert.ThrowsAny<IOException>(() => storage.OpenRead(file));
				storage.CreateDirectory(dir);
				using (var s = storage.OpenWrite(file))
					s.Write(Encoding.ASCII.GetBytes("abc"), 0, 3);
				storage.CopyFile(file, dir.Combine("b.txt"), false);

				Assert.Equal(2, storage.GetEntries(dir, true).Length);
				using (var r = new StreamReader(storage.OpenRead(dir.Combine("b.txt"))))
					Assert.Equal("abc", r.ReadToEnd());
				Assert.ThrowsAny<IOException>(() => storage.CopyFile(file, dir.Combine("b.txt"), false));
				storage.Delete(dir, true);
				Assert.False(storage.Exists(file));
			}
		}
	}
}
