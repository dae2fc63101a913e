using System.Text;

using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Extensions
{
	/// <summary>
	/// One extension block of a message, legacy or GGEP (ExtensionBase implements it).
	/// </summary>
	public interface IExtension
	{
		ExtensionID ID { get; }
		/// <summary>
		/// Bytes Write puts out: header and data.
		/// </summary>
		int TotalLength { get; }
		BufferOffset Header();
		BufferOffset DataAsByte();
		bool DataIsText { get; }
		/// <summary>
		/// The decoded data, or null when the ID has no decoder or the data did not decode.
		/// </summary>
		IExtensionData ED { get; }
		string DataAsString(Decoder d);
		string DataAsHuman();
		/// <summary>
		/// Returns the number of bytes written at offset.
		/// </summary>
		int Write(byte[] buf, int offset);
	}

	/// <summary>
	/// The decoded contents of an extension (ExtensionDataBase implements it).
	/// </summary>
	public interface IExtensionData
	{
		BufferOffset GetRawData();
		ExtensionID ID_get();
		bool Validate();
	}

	/// <summary>
	/// Decoded data that can show itself as readable text.
	/// </summary>
	public interface IDataAsHuman
	{
		string DataAsHuman();
	}
}
