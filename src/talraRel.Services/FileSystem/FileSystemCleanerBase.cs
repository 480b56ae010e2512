using System;
using System.IO.Abstractions;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.FileSystem
{
    /// <summary>
    /// Cleans one data root: the subclass removes folders, then the listed files go, then the root
    /// itself if nothing remains.
    /// </summary>
    public abstract class FileSystemCleanerBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;

        /// <summary>
        /// Exact file names looked up directly in the root. Subclasses override this to replace the
        /// list, not to add to it.
        /// </summary>
        public virtual string[] FileNames { get; } = 
            {
                "LocalServiceConfig.json",
                "RemoteServiceConfig.xml"
            };

        protected FileSystemCleanerBase(IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        public void CleanupEmpowerDataInDirectory(string rootDirectory)
        {
            // A missing root is not an error; it is traced and skipped.
            if (!_fileSystem.Directory.Exists(rootDirectory))
            {
                _logWrapper.Trace("Folder '{0}' does not exist.", _stringAnonymizer.TryAnonymizePathOrUrl(rootDirectory));
                return;
            }
            // Order matters: folders and files must go first, otherwise DeleteDirectoryIfEmpty
            // finds content and keeps the root.
            RemoveEmpowerFoldersFromDirectory(rootDirectory);
            RemoveEmpowerFilesFromDirectory(rootDirectory);
            DeleteDirectoryIfEmpty(rootDirectory);
        }

        protected abstract void RemoveEmpowerFoldersFromDirectory(string rootDirectory);

        private void RemoveEmpowerFilesFromDirectory(string rootDirectory)
        {
            foreach (var file in FileNames)
            {
                // Declared before the try so the catch can log the path being deleted.
                var filePath = string.Empty;
                try
                {
                    filePath = _fileSystem.Path.Combine(rootDirectory, file);
                    // Absent files are skipped silently; only failures are logged.
                    if (_fileSystem.File.Exists(filePath))
                    {
                        _fileSystem.File.Delete(filePath);
                    }
                }
                catch (Exception e)
                {
                    _logWrapper.Error(e, "Failed to delete file '{0}'.", _stringAnonymizer.TryAnonymizePathOrUrl(filePath));
                }
            }
        }
        
        /// <summary>
        /// Returns false if anything remains or deletion fails. The delete is non-recursive, so it
        /// never removes content.
        /// </summary>
        public bool DeleteDirectoryIfEmpty(string directory)
        {
            try
            {
                // A missing directory makes GetFiles throw; that is logged and reported as false.
                if (_fileSystem.Directory.GetFiles(directory).Length != 0 || _fileSystem.Directory.GetDirectories(directory).Length != 0)
                {
                    return false;
                }
                _logWrapper.Trace("Deleting empty folder '{0}'.", _stringAnonymizer.TryAnonymizePathOrUrl(directory));
                _fileSystem.Directory.Delete(directory);
                return true;
            }
            catch (Exception e)
            {
                _logWrapper.Error(e, "Could not delete directory '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(directory));
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively, including content. It returns false for a missing directory and
        /// logs errors instead of throwing.
        /// </summary>
        public bool TryDeleteDirectory(string directory)
        {
            try
            {
                if (!_fileSystem.Directory.Exists(directory))
                {
                    _logWrapper.Trace("Directory '{0}' does not exist and cannot be deleted.", _stringAnonymizer.TryAnonymizePathOrUrl(directory));
                    return false;
                }
                _logWrapper.Trace("Deleting directory '{0}'.", _stringAnonymizer.TryAnonymizePathOrUrl(directory));
                _fileSystem.Directory.Delete(directory, true);
                return true;
            }
            catch (Exception e)
            {
                _logWrapper.Error(e, "Could not delete directory '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(directory));
                return false;
            }
        }

        /// <summary>
        /// Returns false for a missing file or on failure; errors are logged, not thrown.
        /// </summary>
        public bool TryDeleteFile(string filePath)
        {
            try
            {
                if (!_fileSystem.File.Exists(filePath))
                {
                    _logWrapper.Trace("File '{0}' does not exist and cannot be deleted", _stringAnonymizer.TryAnonymizePathOrUrl(filePath));
                    return false;
                }

                _logWrapper.Trace("Deleting file '{0}'.", _stringAnonymizer.TryAnonymizePathOrUrl(filePath));
                _fileSystem.File.Delete(filePath);
                return true;
            }
            catch (Exception e)
            {
                _logWrapper.Error(e, "Could not delete file '{0}'", _stringAnonymizer.TryAnonymizePathOrUrl(filePath));
                return false;
            }
        }
    }
}
