namespace SevenZipSharper.Interop.Archive;

/// <summary>What the engine asks an extract callback to do with an item.</summary>
internal enum AskMode
{
	Extract = 0,
	Test = 1,
	Skip = 2,
}

/// <summary>The outcome the engine reports for one item.</summary>
internal enum OperationResult
{
	Ok = 0,
	UnsupportedMethod = 1,
	DataError = 2,
	CrcError = 3,
	Unavailable = 4,
	UnexpectedEnd = 5,
	DataAfterEnd = 6,
	IsNotArc = 7,
	HeadersError = 8,
	WrongPassword = 9,
}

/// <summary>The item properties an update callback is asked for.</summary>
internal enum ItemPropId : uint
{
	NoProperty = 0,
	MainSubfile = 1,
	HandlerItemIndex = 2,
	Path = 3,
	Name = 4,
	Extension = 5,
	IsDirectory = 6,
	Size = 7,
	PackedSize = 8,
	Attributes = 9,
	CreationTime = 10,
	LastAccessTime = 11,
	LastWriteTime = 12,
	Solid = 13,
	Commented = 14,
	Encrypted = 15,
	IsAnti = 21,
}
