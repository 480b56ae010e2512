/*
 * Deletes top-level folders with product-specific names from a given root directory, logging each
 * deletion and each failure instead of throwing. It supplies this folder rule and the FileNames
 * list to FileSystemCleanerBase, whose constructor receives the same file system, logger and
 * anonymizer.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Abstractions;

namespace talraRel.Services.FileSystem
{
    public class EmpowerFileSystemCleaner : FileSystemCleanerBase
    {
        private readonly IFileSystem _fileSystem;
        private readonly mio.Common.Core.Logging.ILogWrapper _logWrapper;
        /// <summary>
        /// Entries are lower case because they are compared against the lower-cased folder name, so
        /// "Empower Docs" matches "empower docs".
        /// </summary>
        private readonly string[] _folderNames = { "charts", "slides", "sync", "logs", "data", "branding", "productmanifests", "empower sheets", "empower mails", "empower docs", "eav", "sheets", "docs", "mails", "tokenstore", "autoupdater", "webview", "loader", "temp", "automation", "autoupdate", "autoupdatermanifests" };

        /// <summary>
        /// File names handed to the base class; how and where they are matched is decided there.
        /// </summary>
        public override string[] FileNames { get; } = new[] { "LocalServiceConfig.json", "RemoteServiceConfig.xml", "LicenseKey.txt", "license.key", "empowerDevice.dat", "syncstatus.json" };

        public EmpowerFileSystemCleaner(IFileSystem fileSystem, mio.Common.Core.Logging.ILogWrapper logWrapper, mio.Common.Core.Helper.IStringAnonymizer stringAnonymizer) : base(fileSystem, logWrapper, stringAnonymizer)
        {
            _fileSystem = fileSystem;
            _logWrapper = logWrapper;
        }

        protected override void RemoveEmpowerFoldersFromDirectory(string rootDirectory)
        {
            // Only direct children are examined, but a match is deleted with its whole subtree; a
            // listed name nested inside an unlisted folder is left alone.
            foreach (var directory in _fileSystem.Directory.GetDirectories(rootDirectory, "*", SearchOption.TopDirectoryOnly))
            {
                // The try is per folder, so one failing delete, such as a locked file, is logged
                // and the loop moves on to the next folder.
                try
                {
                    var directoryName = _fileSystem.Path.GetFileName(directory);

                    // Example: "C:\x\Sync" gives "Sync", lower-cased to "sync", which is listed
                    // and deleted; "synced" is not.
                    if (_folderNames.Contains(directoryName.ToLower()))
                    {
                        _logWrapper.Trace($"Deleting folder {directory}");
                        _fileSystem.Directory.Delete(directory, true);
                    }
                }
                catch (Exception ex)
                {
                    _logWrapper.Error(ex, $"Failed to delete folder {directory}.");
                }
            }
        }
    }
}
