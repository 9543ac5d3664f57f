/*
 * Holds the result of rehashing a package: its content hash, download size and display version.
 */
using System;
namespace FENDANIA.Models.Shared.V1
{
	public class AppRehashReponse
	{
		[Obsolete("MD5 package hashing was retired; use ContentHash. Always null.")]
		public string HashValue { get; init; }
		public ContentHash ContentHash { get; init; }
		public long DownloadSize { get; init; }
		public string AppDisplayVersion { get; init; }
	}
}
