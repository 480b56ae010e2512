/*
 * Deletes each top-level subdirectory of a root whose name matches a fixed prefix pattern. This is
 * the cleaner's override of the folder step in FileSystemCleanerBase.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using mio.Common.Core.Helper;
using mio.Common.Core.Logging;

namespace talraRel.Services.FileSystem
{
    public class CydaDexFileSystemCleaner : FileSystemCleanerBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogWrapper _logWrapper;
        private readonly IStringAnonymizer _stringAnonymizer;

        public CydaDexFileSystemCleaner(IFileSystem fileSystem, ILogWrapper logWrapper, IStringAnonymizer stringAnonymizer)
            : base(fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
            _stringAnonymizer = stringAnonymizer;
        }

        protected override void RemoveEmpowerFoldersFromDirectory(string rootDirectory)
        {
            // Only direct children are searched. This listing is outside the try, so a failure
            // here reaches the caller.
            var innerDirectories = _fileSystem.Directory.GetDirectories(rootDirectory,"empower*", SearchOption.TopDirectoryOnly);
            foreach (var folderPath in innerDirectories)
            {
                // Each folder is deleted recursively in its own try, so one failure is logged and
                // the rest are still attempted.
                try
                {
                    _logWrapper.Trace("Deleting folder {0}", _stringAnonymizer.TryAnonymizePathOrUrl(folderPath));
                    _fileSystem.Directory.Delete(folderPath, true);
                }
                catch (Exception e)
                {
                    _logWrapper.Error(e, "Failed to delete folder {0}.", _stringAnonymizer.TryAnonymizePathOrUrl(folderPath));
                }
            }
        }
    }
}
