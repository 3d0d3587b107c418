/*
 * Computes imito values through the native VeldetoApiWrapper, for byte arrays or UTF-8 strings,
 * and zeroes the temporary string bytes afterwards.
 */
namespace Lantevan.Lss.Integrity.Interop.Providers
{
	using Lantevan.WinNcc.NativeInterop;

	public static class ImitoProvider
	{
		public static byte[] CalculateImito(byte[] subject, uint? length = null)
		{
			var result = new byte[0];
			// When no length is given, the whole array is processed; the wrapper replaces the
			// empty result array through ref.
			VeldetoApiWrapper.CalculateMemoryImito(subject, length ?? (uint) subject.Length, ref result);

			return result;
		}

		public static byte[] CalculateImito(string subject)
		{
			var subjectBytes = System.Text.Encoding.UTF8.GetBytes(subject);
			var result = CalculateImito(subjectBytes);
			CleanArray(subjectBytes);
			return result;
		}

		private static void CleanArray(byte[] arrayToClean)
		{
			for (var i = 0; i < arrayToClean.Length; i++)
			{
				arrayToClean[i] = 0;
			}
		}
	}
}
