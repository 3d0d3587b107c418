namespace Lantevan.Lss.Common.Extensions
{
	using System;

	public static class DisposableExtensions
	{
		/// <summary>
		/// Disposes the object; does nothing on null.
		/// </summary>
		public static void SafeDispose(this IDisposable disposable)
		{
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
	}
}
