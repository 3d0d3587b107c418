namespace Lantevan.Lss.Common.DotNet4Emulation
{
	public static class StringExtensions
	{
		/// <summary>
		/// True for null, empty or white space only.
		/// </summary>
		public static bool IsNullOrWhiteSpace(this string value)
		{
			return string.IsNullOrWhiteSpace(value);
		}
	}
}
