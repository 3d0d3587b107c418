/*
 * Verifies application files against MacFile.crg in the source directory, either once through
 * Check or periodically after Start creates a PeriodicalRunner that calls DoWork. Check reads the
 * list, takes out the list's record of itself, verifies that record's MAC over the remaining
 * lines, then verifies each listed file's bytes. Any exception is logged and ends the process
 * through Environment.FailFast.
 */
namespace Lantevan.Lss.Integrity.Interop
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	using Lantevan.Lss.Common;
	using Lantevan.Lss.Common.DotNet4Emulation;
	using Lantevan.Lss.Common.Extensions;
	using Lantevan.Lss.Common.PeriodicalRunners;
	using Lantevan.Lss.Integrity.Interop.Providers;

	using NLog;

	public sealed class IntegrityChecker : IPeriodicalRunner, IDisposable
	{
		private const string MacFileName = "MacFile.crg";

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly TimeSpan checkPeriod;

		private readonly TimeSpan integrityCheckTimeout = TimeSpan.FromMinutes(10);

		private readonly string macFilePath;

		private readonly string sourceDirectoryPath;

		private PeriodicalRunner periodicalRunner;

		public IntegrityChecker(string sourceDirectoryPath, TimeSpan checkPeriod)
		{
			// Null, empty and whitespace-only paths are all rejected with ArgumentNullException.
			if (sourceDirectoryPath.IsNullOrWhiteSpace())
			{
				throw new ArgumentNullException();
			}

			this.macFilePath = Path.Combine(sourceDirectoryPath, MacFileName);
			this.sourceDirectoryPath = sourceDirectoryPath;
			this.checkPeriod = checkPeriod;
		}

		public void Check()
		{
			try
			{
				var macFileLines = this.GetMacFileContent();

				string crgLine = this.GetCrgLine(macFileLines);

				// The self record is removed before hashing because its MAC covers only the other
				// lines.
				macFileLines.Remove(crgLine);

				CheckCrgFile(macFileLines, crgLine);

				this.CheckAllFiles(macFileLines);
			}
			catch (Exception e)
			{
				logger.Error("Нарушена целостность приложения!");
				logger.Error(e);
				// FailFast ends the process at once, without running finally blocks or returning
				// to the periodic runner.
				Environment.FailFast("Нарушена целостность приложения!");
			}
		}

		public void Start()
		{
			this.periodicalRunner = new PeriodicalRunner(this, this.checkPeriod, this.integrityCheckTimeout);
		}

		public void Dispose()
		{
			this.periodicalRunner.SafeDispose();
		}

		public void DoWork()
		{
			this.Check();
		}

		private static byte[] CalculateImito(string subject)
		{
			var subjectBytes = System.Text.Encoding.UTF8.GetBytes(subject);
			var result = ImitoProvider.CalculateImito(subjectBytes);
			CleanArray(subjectBytes);
			return result;
		}

		private static void CheckCrgFile(IEnumerable<string> fileLines, string crgLine)
		{
			// The lines are joined with no separator or line endings. The expected MAC is the last
			// space-separated token of the self record; a record without spaces yields the whole
			// line.
			if (!MacEquals(string.Join(string.Empty, fileLines.ToArray()), crgLine.Split(' ').LastOrDefault()))
			{
				throw new IntegrityCheckException();
			}
		}

		private static void CleanArray(byte[] arrayToClean)
		{
			for (int i = 0; i < arrayToClean.Length; i++)
			{
				arrayToClean[i] = 0;
			}
		}

		private static bool MacEquals(byte[] buffer, string mac)
		{
			if (string.IsNullOrEmpty(mac))
			{
				return false;
			}

			// Only the first four bytes of the computed value are compared, read in machine byte
			// order; for example, on little-endian hardware the text 1A2B3C4D matches computed
			// bytes 4D 3C 2B 1A.
			int integrityMac = int.Parse(mac, NumberStyles.HexNumber);
			byte[] calculatedMacBytes = ImitoProvider.CalculateImito(buffer);
			return BitConverter.ToInt32(calculatedMacBytes, 0) == integrityMac;
		}

		private static bool MacEquals(string buffer, string mac)
		{
			// If only the self record was present, the joined text is empty and the check fails
			// here.
			if (string.IsNullOrEmpty(buffer) || string.IsNullOrEmpty(mac))
			{
				return false;
			}

			int integrityMac = int.Parse(mac, NumberStyles.HexNumber);
			byte[] calculatedMacBytes = CalculateImito(buffer);
			return BitConverter.ToInt32(calculatedMacBytes, 0) == integrityMac;
		}

		private void CheckAllFiles(IEnumerable<string> fileLines)
		{
			foreach (var fileLine in fileLines)
			{
				// Each line holds a file name relative to the source directory, one space, then
				// the hex MAC.
				var filenameAndMac = fileLine.Split(' ');
				var filePath = Path.Combine(this.sourceDirectoryPath, filenameAndMac[0]);
				if (!MacEquals(File.ReadAllBytes(filePath), filenameAndMac[1]))
				{
					throw new IntegrityCheckException(string.Format("Для файла {0} проверка КЦ не прошла", fileLine));
				}
			}
		}

		private string GetCrgLine(IEnumerable<string> fileLines)
		{
			var fileName = Path.GetFileName(this.macFilePath);
			// The self record is the first line that contains "MacFile.crg" anywhere in its text.
			var macRecord = fileLines.FirstOrDefault(line => line.Contains(fileName));
			if (macRecord.IsNullOrWhiteSpace())
			{
				throw new IntegrityCheckException("Файл КЦ не содержит записи о самом себе");
			}

			return macRecord;
		}

		private List<string> GetMacFileContent()
		{
			var macFileLines = File.ReadAllLines(this.macFilePath).ToList();
			// An empty list file fails the check instead of passing with nothing verified.
			if (!macFileLines.Any())
			{
				throw new IntegrityCheckException("Файл КЦ пуст");
			}

			return macFileLines;
		}
	}
}
