/*
 * Tests the imito helper, the periodic runner and the integrity checker end to end. Directory
 * tests build two files plus a MacFile.crg that lists each file's imito and ends with a record
 * covering the earlier lines. The failure tests damage that directory and run the example host as
 * a separate process. The class itself is the runner's work item, and xUnit makes a new instance
 * for each test, so its counters start fresh every time.
 */
namespace Lantevan.Lss.Integrity.Interop.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Threading;

	using Lantevan.Lss.Common.PeriodicalRunners;
	using Lantevan.Lss.Integrity.Interop.Providers;

	using NLog;
	using NLog.Targets;

	using Xunit;

	public class IntegrityCheckerTests : IPeriodicalRunner
	{
		/// <summary>
		/// Incremented atomically because runs happen on the runner's background thread while the
		/// test thread reads it.
		/// </summary>
		private int runs;

		/// <summary>
		/// Stays zero unless a test sets it; a longer value makes each run outlast the runner's
		/// timeout.
		/// </summary>
		private TimeSpan workTime;

		void IPeriodicalRunner.DoWork()
		{
			Interlocked.Increment(ref this.runs);
			Thread.Sleep(this.workTime);
		}

		[Fact]
		public void ImitoCoversPrefixStringBytesAndEveryByte()
		{
			var data = Encoding.UTF8.GetBytes("проверка imito");
			// The length overload must MAC only the first 10 bytes, matching a copy of that
			// prefix.
			Assert.Equal(ImitoProvider.CalculateImito(data.Take(10).ToArray()), ImitoProvider.CalculateImito(data, 10));
			var before = ImitoProvider.CalculateImito(data);
			// The string overload must equal the MAC of the string's UTF-8 bytes.
			Assert.Equal(before, ImitoProvider.CalculateImito("проверка imito"));
			// Flipping a single bit must change the MAC.
			data[3] ^= 1;
			Assert.NotEqual(before, ImitoProvider.CalculateImito(data));
		}

		[Fact]
		public void CheckPassesOnIntactDirectory()
		{
			// A directory of white space only must be rejected.
			Assert.Throws<ArgumentNullException>(() => new IntegrityChecker(" ", TimeSpan.FromMinutes(1)));
			using (var checker = new IntegrityChecker(MakeDirectory(), TimeSpan.FromMinutes(1)))
			{
				checker.Check();
			}
		}

		[Fact]
		public void RunnerRepeatsUntilDisposed()
		{
			var runner = new PeriodicalRunner(this, TimeSpan.FromMilliseconds(10), TimeSpan.FromSeconds(1));
			SpinWait.SpinUntil(() => this.runs >= 3, TimeSpan.FromSeconds(10));
			runner.Dispose();
			var after = this.runs;
			// No run may start after Dispose returns, so the count must stay fixed across this
			// pause.
			Thread.Sleep(100);
			Assert.True(after >= 3);
			Assert.Equal(after, this.runs);
		}

		[Fact]
		public void RunnerLogsRunThatOutlastsTimeout()
		{
			var memory = new MemoryTarget();
			LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteTo(memory));
			// 300 ms of work against a 50 ms timeout makes the timer log, and Dispose then waits
			// for the run to end.
			this.workTime = TimeSpan.FromMilliseconds(300);
			using (new PeriodicalRunner(this, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(50)))
			{
				SpinWait.SpinUntil(() => memory.Logs.Count > 0, TimeSpan.FromSeconds(10));
			}

			Assert.Contains("did not end within", memory.Logs.FirstOrDefault());
		}

		[Theory]
		[InlineData("changed", "Для файла a.txt")]
		[InlineData("no self-record", "Файл КЦ не содержит записи о самом себе")]
		[InlineData("empty", "Файл КЦ пуст")]
		[InlineData("deleted", "FileNotFoundException")]
		public void ExampleEndsProcessOnFailure(string fault, string reason)
		{
			var directory = MakeDirectory();
			var macFile = Path.Combine(directory, "MacFile.crg");
			switch (fault)
			{
				case "changed": File.AppendAllText(Path.Combine(directory, "a.txt"), "!"); break;
				// Drops the last line, which is the MacFile.crg self-record.
				case "no self-record": File.WriteAllLines(macFile, File.ReadAllLines(macFile).SkipLast(1)); break;
				case "empty": File.WriteAllText(macFile, string.Empty); break;
				// Removes a listed file, so reading it fails.
				default: File.Delete(Path.Combine(directory, "b.txt")); break;
			}

			var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Lantevan.Lss.Integrity.Interop.Example.dll"), directory, "1" })
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
			};
			using (var process = Process.Start(start))
			{
				// With input closed, the host's ReadLine returns at once if the check passes, so
				// the test can't hang.
				process.StandardInput.Close();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.NotEqual(0, process.ExitCode);
				Assert.Contains("Нарушена целостность приложения!", output);
				Assert.Contains(reason, output);
			}
		}

		private static string MakeDirectory()
		{
			var directory = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(directory, "a.txt"), "first file");
			File.WriteAllText(Path.Combine(directory, "b.txt"), "второй файл");
			var lines = new[] { "a.txt", "b.txt" }.Select(name => name + " " + Hex(ImitoProvider.CalculateImito(File.ReadAllBytes(Path.Combine(directory, name))))).ToList();
			// The self-record is the imito of the earlier lines joined with no separator.
			lines.Add("MacFile.crg " + Hex(ImitoProvider.CalculateImito(string.Concat(lines))));
			File.WriteAllLines(Path.Combine(directory, "MacFile.crg"), lines);
			return directory;
		}

		private static string Hex(byte[] imito)
		{
			// Reads the 4 bytes as an Int32 in machine byte order and prints unpadded upper-case
			// hex; on little-endian, 0A 00 00 00 gives "A".
			return BitConverter.ToInt32(imito, 0).ToString("X");
		}
	}
}
