namespace LorreTro.Migration.Storage
{
	/// <summary>
	/// One file or folder of a <see cref="LorreTro.Migration.EasyConvertor.FileBrowser"/>.
	/// </summary>
	internal sealed class FileSystemEntry
	{
		public FileSystemEntry(string name, string path, bool isDirectory)
		{
			Name = name;
			Path = path;
			IsDirectory = isDirectory;
		}

		public string Name { get; private set; }

		/// <summary>
		/// The full path on the browsed host.
		/// </summary>
		public string Path { get; private set; }

		public bool IsDirectory { get; private set; }
	}

	/// <summary>
	/// What a file browser lists.
	/// </summary>
	internal enum FileBrowserOptions
	{
		None = 0,
		DirectoriesOnly = 1
	}
}
