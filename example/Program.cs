namespace Lantevan.Lss.Integrity.Interop.Example
{
	using System;

	/// <summary>
	/// Hosts the checker: DIRECTORY SECONDS; checks at once, then every SECONDS until Enter.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			using (var checker = new IntegrityChecker(args[0], TimeSpan.FromSeconds(double.Parse(args[1]))))
			{
				checker.Check();
				Console.WriteLine("Integrity check passed: {0}", args[0]);
				checker.Start();
				Console.ReadLine();
			}
		}
	}
}
