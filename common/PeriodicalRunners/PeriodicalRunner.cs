namespace Lantevan.Lss.Common.PeriodicalRunners
{
	using System;
	using System.Threading;

	using NLog;

	/// <summary>
	/// Calls <see cref="IPeriodicalRunner.DoWork"/> on a background thread every period, the first
	/// time one period after construction, until disposed. A run that has not ended within the
	/// timeout is logged as an error; the next one follows once it ends.
	/// </summary>
	public sealed class PeriodicalRunner : IDisposable
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly TimeSpan period;

		private readonly IPeriodicalRunner runner;

		private readonly ManualResetEvent stopped = new ManualResetEvent(false);

		private readonly Thread thread;

		private readonly TimeSpan timeout;

		public PeriodicalRunner(IPeriodicalRunner runner, TimeSpan period, TimeSpan timeout)
		{
			this.runner = runner;
			this.period = period;
			this.timeout = timeout;
			this.thread = new Thread(this.Run) { IsBackground = true };
			this.thread.Start();
		}

		/// <summary>
		/// Stops the runs, waiting for one in progress to end; no run starts after it returns.
		/// </summary>
		public void Dispose()
		{
			this.stopped.Set();
			this.thread.Join();
		}

		private void Run()
		{
			while (!this.stopped.WaitOne(this.period))
			{
				using (new Timer(_ => logger.Error("{0} did not end within {1}", this.runner, this.timeout), null, this.timeout, Timeout.InfiniteTimeSpan))
				{
					this.runner.DoWork();
				}
			}
		}
	}
}
