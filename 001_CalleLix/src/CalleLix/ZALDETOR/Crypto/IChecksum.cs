using System.Security.Cryptography;

namespace CalleLix.ZALDETOR.Crypto
{
	/// <summary>
	/// Running checksum: Update may be called repeatedly and Checksum reflects all bytes fed so
	/// far.
	/// </summary>
	public interface IChecksum
	{
		/// <summary>
		/// Returns the data checksum computed so far.
		/// </summary>
		long Checksum { get; }

		/// <summary>
		/// Updates the current checksum with the specified array of bytes.
		/// </summary>
		/// <param name = "buf">
		/// The buffer which contains the data
		/// </param>
		/// <param name = "offset">
		/// The offset which data starts at in buffer
		/// </param>
		/// <param name = "length">
		/// The number of bytes to use after offset
		/// </param>
		void Update(byte[] buf, int offset, int length);
	}
}
