using System;
using System.Collections.ObjectModel;
using LorreTro.Migration.Storage;

namespace LorreTro.Migration.EasyConvertor
{
    /// <summary>
    /// Provides information about file system.
    /// </summary>
    internal abstract class FileBrowser : IDisposable
    {
        /// <summary>
        /// Returns root nodes of the file tree.
        /// </summary>
        /// <returns>List of root nodes.</returns>
        public abstract ReadOnlyCollection<FileSystemEntry> GetRoots();

        /// <summary>
        /// Finds children os given directory.
        /// If directory is null, returns the roots of file tree.
        /// Otherwise, returns the files and directories inside the
        /// given diractory.
        /// </summary>
        /// <param name="root">The directory to list files for.</param>
        /// <returns>The directory tree nodes for the given root/</returns>
        public ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root)
        {
            // Goes through the filter overload, which in turn supplies FileBrowserOptions.None.
            return GetChildren(root, "");
        }

        /// <summary>
        /// Finds children os given directory with name fitting the given filter.
        /// If directory is null, returns the roots of file tree.
        /// Otherwise, returns the files and directories inside the
        /// given diractory.
        /// </summary>
        /// <param name="root">The directory to list files for.</param>
        /// <param name="filter">Filter for directory listing.</param>
        /// <returns>The directory tree nodes for the given root/</returns>
        public ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, string filter)
        {
            // Uses FileBrowserOptions.None, not the Options given to the constructor; callers
            // wanting those defaults must pass them explicitly.
            return GetChildren(root, FileBrowserOptions.None, filter);
        }

        /// <summary>
        /// Finds children os given directory with given browser options.
        /// If directory is null, returns the roots of file tree.
        /// Otherwise, returns the files and directories inside the
        /// given diractory.
        /// </summary>
        /// <param name="root">The directory to list files for.</param>
        /// <param name="options">Directory list options.</param>
        /// <returns>The directory tree nodes for the given root/</returns>
        public ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, FileBrowserOptions options)
        {
            // Passes an empty filter, as GetChildren(root) does, so both overloads reach the
            // abstract method with the same filter value.
            return GetChildren(root, options, "");
        }

        /// <summary>
        /// Finds children os given directory with given browser options and filter.
        /// If directory is null, returns the roots of file tree.
        /// Otherwise, returns the files and directories inside the
        /// given diractory.
        /// </summary>
        /// <param name="root">The directory to list files for.</param>
        /// <param name="options">Directory list options.</param>
        /// <param name="filter">Filter for directory listing.</param>
        /// <returns>The directory tree nodes for the given root/</returns>
        public abstract ReadOnlyCollection<FileSystemEntry> GetChildren(FileSystemEntry root, FileBrowserOptions options, string filter);

        /// <summary>
        /// Finds single file system entry by its path. Returns null if entry is not found.
        /// </summary>
        /// <param name="path">The path to file system entry.</param>
        /// <returns>Corresponding file system entry or null if cannot find it.</returns>
        public abstract FileSystemEntry FindDescendant(string path);

        /// <summary>
        /// Gets host URI
        /// </summary>
        public string HostURI { get; protected set; }

        /// <summary>
        /// Initializes new instance of FileBrowser class.
        /// </summary>
        /// <param name="defaultOptions">Default options value.</param>
        protected FileBrowser(FileBrowserOptions defaultOptions)
        {
            // Options has a private setter, so this is the only place it is set; derived classes
            // read it but cannot change it after construction.
            Options = defaultOptions;
        }

        /// <summary>
        /// Current options.
        /// </summary>
        protected FileBrowserOptions Options { get; private set; }

        /// <summary>
        /// Empty file system collection.
        /// </summary>
        protected ReadOnlyCollection<FileSystemEntry> EmptyFileSystemCollection { get { return new ReadOnlyCollection<FileSystemEntry>(new FileSystemEntry[] { }); } }

        /// <summary>
        /// Creates new directory, if top level directory does not exist - it will be autocreated. Expects valid path of new directory.
        /// </summary>
        /// <param name="directory_path">Directory path of folder to be created</param>
        /// <returns>Returns true if creation was successfull</returns>
        public abstract bool CreateDirectory(string directory_path);



        /// <summary>
        /// Disposes the object.
        /// </summary>
        ~FileBrowser()
        {
            // Runs only if Dispose was not called; passes false so overrides release only
            // unmanaged state, since managed objects they reference may already be finalized.
            Dispose(false);
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            // Passes true so overrides may release managed objects too.
            Dispose(true);
            // Called after Dispose(true) so that if that throws, the finalizer still runs; on
            // success the finalizer's Dispose(false) is skipped.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing">False when called from finalizer, otherwise should be true.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
