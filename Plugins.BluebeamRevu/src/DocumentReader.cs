using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
	/// <summary>
	/// Deserializes the recent document list.
	/// </summary>
	public static DocumentRecord[] ReadDocuments(BinaryReader br)
	{
		var version = br.ReadUInt32();
		var identifier = br.ReadInt64();
		uint count = br.ReadUInt32();
		return Enumerable.Range(1, (int)count)
			.Select(_ =>
			{
				var character = br.ReadInt64();
				var someByte = br.ReadBoolean();
				return ReadSerializedRecord(br);
			})
			.ToArray();
	}

	private static DocumentRecord ReadSerializedRecord(BinaryReader br)
	{
		string directoryPath = br.ReadString();
		string fileName = br.ReadString();
		DateTime lastWriteTime = new(br.ReadInt64());
		int revision = br.ReadInt32();
		string title = br.ReadString();
		string author = br.ReadString().Trim();

		return new DocumentRecord(
			directoryPath,
			fileName,
			lastWriteTime,
			revision,
			title,
			author
		);
	}
}
