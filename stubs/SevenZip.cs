// Stand-in for the SevenZipSharp library and its native 7z.dll, which cannot be had here:
// only the members that ZipManager calls. It writes real zip archives through
// System.IO.Compression.
using System.IO;
using System.IO.Compression;

namespace SevenZip
{
	public enum OutArchiveFormat { Zip }

	public enum CompressionLevel { Normal }

	public enum CompressionMode { Create }

	public abstract class SevenZipBase
	{
		// There is no native library to load.
		public static void SetLibraryPath(string libraryPath)
		{
		}
	}

	public class SevenZipCompressor : SevenZipBase
	{
		public OutArchiveFormat ArchiveFormat { get; set; }
		public CompressionLevel CompressionLevel { get; set; }
		public CompressionMode CompressionMode { get; set; }
		public bool PreserveDirectoryRoot { get; set; }
		public bool FastCompression { get; set; }

		public void CompressDirectory(string directory, string archiveName)
		{
			ZipFile.CreateFromDirectory(directory, archiveName,
				FastCompression ? System.IO.Compression.CompressionLevel.Fastest : System.IO.Compression.CompressionLevel.Optimal,
				PreserveDirectoryRoot);
		}
	}
}
