/*
 * Stages files on disk under App_Data/TEMP/TempSource, in a subfolder named by this instance's id,
 * naming each file by a fresh Guid and mapping the caller's StringUdi to that Guid in memory.
 * Create or CreateAsync starts a file and registers its udi, Append or AppendAsync extends a
 * registered one, and the read methods open it through GetFileStream. GetFiles and GetFilesAsync
 * hand each staged file to the IFileType for its entity type and then drop the udi from the map,
 * while Clear deletes the whole subfolder. The map is a plain Dictionary with no locking and lives
 * only in this instance, so a new instance with the same id finds none of the earlier files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;

namespace Umbraco.Deploy.Environments
{
    internal class TempFileSource : IFileSource
    {
        private readonly string _root;
        private readonly Guid _id;
        /// <summary>
        /// Maps each udi to the Guid file name on disk; an entry is added only after the file has
        /// been fully written.
        /// </summary>
        private readonly Dictionary<StringUdi, Guid> _files = new Dictionary<StringUdi, Guid>();

        public TempFileSource(Guid id)
        {
            _root = IOHelper.MapPath("~/App_Data/TEMP/TempSource");
            _id = id;
        }

        /// <summary>
        /// Example: instance id A and file id B give &lt;root&gt;/A/B, so all files of one instance
        /// sit in one flat folder, which Clear relies on.
        /// </summary>
        private string GetFullPath(Guid fileId) => Path.Combine(_root, _id.ToString(), fileId.ToString());

        public Stream GetFileStream(StringUdi udi)
        {
            // Returns null rather than throwing, both for an unknown udi and for a file that is no
            // longer on disk.
            if (!_files.TryGetValue(udi, out var guid)) return null;
            if (!File.Exists(GetFullPath(guid))) return null;
            return File.OpenRead(GetFullPath(guid));
        }

        /// <summary>
        /// Completes synchronously; the token is not consulted.
        /// </summary>
        public Task<Stream> GetFileStreamAsync(StringUdi udi, CancellationToken token) => Task.FromResult(GetFileStream(udi));

        public Guid Create(StringUdi udi, Stream stream)
        {
            // A udi can be created only once; further data for it must go through Append.
            if (_files.ContainsKey(udi)) throw new InvalidOperationException($"Existing file {udi}.");

            var guid = Guid.NewGuid();
            var path = GetFullPath(guid);
            var directory = Path.GetDirectoryName(path);
            if (directory == null) throw new NullReferenceException("Path cannot be null.");
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // CreateNew throws if a file with this Guid name already exists rather than
            // overwriting it.
            using (var fStream = File.Open(path, FileMode.CreateNew, FileAccess.Write))
            {
                stream.CopyTo(fStream);
            }

            // Registered only after the copy completes, so a failed copy leaves the udi
            // unregistered and Create may be called again.
            _files[udi] = guid;
            return guid;
        }

        public void Append(StringUdi udi, Stream stream)
        {
            if (!_files.TryGetValue(udi, out var guid))
                throw new FileNotFoundException($"Unknown file {udi}.", udi.Id);

            // Append mode writes after the existing bytes, so chunks must arrive in order to
            // rebuild the file.
            using (var fStream = File.Open(GetFullPath(guid), FileMode.Append, FileAccess.Write))
            {
                stream.CopyTo(fStream);
            }
        }

        /// <summary>
        /// Same steps as Create, with the copy awaited.
        /// </summary>
        public async Task<Guid> CreateAsync(StringUdi udi, Stream stream)
        {
            if (_files.ContainsKey(udi)) throw new InvalidOperationException($"Existing file {udi}.");

            var fileId = Guid.NewGuid();
            var path = GetFullPath(fileId);
            var directory = Path.GetDirectoryName(path);
            if (directory == null) throw new NullReferenceException("Path cannot be null.");
            if (! Directory.Exists(directory)) Directory.CreateDirectory(directory);

            using (var fStream = File.Open(path, FileMode.CreateNew, FileAccess.Write))
            {
                await stream.CopyToAsync(fStream);
            }

            _files[udi] = fileId;
            return fileId;
        }

        public async Task AppendAsync(StringUdi udi, Stream stream)
        {
            if (!_files.TryGetValue(udi, out var guid))
                throw new FileNotFoundException($"Unknown file {udi}.", udi.Id);

            var path = GetFullPath(guid);
            using (var fStream = File.Open(path, FileMode.Append, FileAccess.Write))
            {
                await stream.CopyToAsync(fStream);
            }
        }

        public void Clear()
        {
            // Deletes every file in the instance folder and then the folder itself; if nothing was
            // ever created the folder does not exist and Directory.GetFiles throws.
            var path = Path.Combine(_root, _id.ToString());
            foreach (var f in Directory.GetFiles(path)) File.Delete(f);
            Directory.Delete(path);
            _files.Clear();
        }

        public string GetFileContent(StringUdi udi)
        {
            // Reads the whole file as text using StreamReader's default encoding, UTF-8 unless a
            // byte order mark says otherwise.
            using (var stream = GetFileStream(udi))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public async Task<string> GetFileContentAsync(StringUdi udi, CancellationToken token)
        {
            using (var stream = GetFileStream(udi))
            using (var reader = new StreamReader(stream))
                return await reader.ReadToEndAsync();
        }

        public long GetFileLength(StringUdi udi)
        {
            // The length comes from opening a read stream, which is disposed right after.
            using (var stream = GetFileStream(udi))
                return stream.Length;
        }

        public Task<long> GetFileLengthAsync(StringUdi udi, CancellationToken token) => Task.FromResult(GetFileLength(udi));

        public void GetFiles(IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes)
        {
            // For each udi in turn: look it up, find its file type, check the file is on disk,
            // hand it over, then unregister it; a failure part-way leaves the earlier udis already
            // delivered and removed.
            foreach (var udi in udis)
            {
                if (!_files.TryGetValue(udi, out var guid))
                    throw new FileNotFoundException($"Could not get file \"{udi}\".", udi.Id);

                // fileTypes contains an IFileType for every and each registered UdiType (built-in & IUdiDetailSource)
                // something must be wrong if we don't find one.
                if (!fileTypes.Contains(udi.EntityType))
                    throw new InvalidOperationException($"Could not get file type for \"{udi}\".");
                var fileType = fileTypes[udi.EntityType];

                var filePath = GetFullPath(guid);
                if (! File.Exists(filePath))
                    throw new FileNotFoundException($"Could not get file \"{udi}\".", udi.Id);

                // Types that accept a physical path take the file by path and the temp file stays
                // until Clear; other types receive a stream and the temp file is deleted here.
                if (fileType.CanSetPhysical)
                {
                    // copy file to target
                    fileType.Set(udi, filePath, false);
                }
                else
                {
                    using (var stream = GetFileStream(udi))
                        fileType.SetStream(udi, stream);

                    // Deleted after the using block so the read handle is closed first; deleting a
                    // file that is still open fails on Windows.
                    File.Delete(GetFullPath(guid));
                }

                _files.Remove(udi);
            }
        }

        /// <summary>
        /// Same steps as GetFiles, but the stream hand-off is awaited and the token is passed to
        /// SetStreamAsync.
        /// </summary>
        public async Task GetFilesAsync(IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes, CancellationToken token)
        {
            foreach (var udi in udis)
            {
                if (!_files.TryGetValue(udi, out var guid))
                    throw new FileNotFoundException($"Could not get file \"{udi}\".", udi.Id);

                // fileTypes contains an IFileType for every and each registered UdiType (built-in & IUdiDetailSource)
                // something must be wrong if we don't find one.
                if (!fileTypes.Contains(udi.EntityType))
                    throw new InvalidOperationException($"Could not get file type for \"{udi}\".");
                var fileType = fileTypes[udi.EntityType];

                var filePath = GetFullPath(guid);
                if (! File.Exists(filePath))
                    throw new FileNotFoundException($"Could not get file \"{udi}\".", udi.Id);

                if (fileType.CanSetPhysical)
                {
                    // copy file to target
                    fileType.Set(udi, filePath, false);
                }
                else
                {
                    using (var stream = GetFileStream(udi))
                    {
                        // GetFileStream returns null if the file vanished after the File.Exists
                        // check; that case is reported the same way as a missing file.
                        if (stream == null) throw new FileNotFoundException($"Could not get file \"{udi}\".", udi.Id);
                        await fileType.SetStreamAsync(udi, stream, token);
                    }

                    File.Delete(GetFullPath(guid));
                }

                _files.Remove(udi);
            }
        }
    }
}
