// Stand-in for the native crypto wrapper, which can't be had here: it computes the
// GOST 28147-89 MAC (imito) with BouncyCastle under a fixed key held here in place of the
// native library's key.
namespace Lantevan.WinNcc.NativeInterop
{
	using System;

	using Org.BouncyCastle.Crypto.Macs;
	using Org.BouncyCastle.Crypto.Parameters;

	public static class VeldetoApiWrapper
	{
		private static readonly byte[] Key = Convert.FromHexString("000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F");

		/// <summary>
		/// Sets imito to the 4-byte GOST 28147-89 MAC of the first length bytes of data.
		/// </summary>
		public static void CalculateMemoryImito(byte[] data, uint length, ref byte[] imito)
		{
			var mac = new Gost28147Mac();
			mac.Init(new KeyParameter(Key));
			mac.BlockUpdate(data, 0, (int) length);
			imito = new byte[mac.GetMacSize()];
			mac.DoFinal(imito, 0);
		}
	}
}
