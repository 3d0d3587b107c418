/*
 * Exception for failed application integrity checks; it is serializable and offers the three
 * standard exception constructors.
 */
namespace Lantevan.Lss.Integrity.Interop
{
	using System;

	[Serializable]
	public sealed class IntegrityCheckException : Exception
	{
		public IntegrityCheckException()
		{
		}

		public IntegrityCheckException(string message)
			: base(message)
		{
		}

		public IntegrityCheckException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
