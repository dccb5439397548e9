using System;

internal class DocumentRecord
{
	public string DirectoryPath { get; }
	public string FileName { get; }
	public DateTime LastWriteTime { get; }
	public int Revision { get; }
	public string Title { get; }
	public string Author { get; }

	public DocumentRecord(
		string DirectoryPath,
		string FileName,
		DateTime LastWriteTime,
		int Revision,
		string Title,
		string Author)
	{
		this.DirectoryPath = DirectoryPath;
		this.FileName = FileName;
		this.LastWriteTime = LastWriteTime;
		this.Revision = Revision;
		this.Title = Title;
		this.Author = Author;
	}
}
