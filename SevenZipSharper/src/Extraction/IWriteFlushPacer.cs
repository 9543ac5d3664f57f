namespace SevenZipSharper.Extraction;

/// <summary>Decides after each write whether buffered bytes are flushed to the disk.</summary>
internal interface IWriteFlushPacer
{
	bool ShouldFlush(uint bytes);
}
