using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Serialization;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Disk
{
    /// <summary>
    /// The disk side of deploy: writes the schema artifacts of the site as .uda files in
    /// ~/data/revision, and runs the operations that marker files in ~/data trigger.
    /// </summary>
    /// <remarks>
    /// <para>Marker files, named by the operation: "deploy" reads the artifact files into the site
    /// (its content may be a <see cref="DiskReadTriggerPayload"/> naming who triggered it),
    /// "deploy-export" writes all artifacts to disk, "deploy-clearsignatures" and
    /// "deploy-setsignatures" clear and rebuild the signatures; "deploy-on-start" asks for a read
    /// when the site starts. While an operation runs "deploy-progress" exists, and it ends with
    /// "deploy-complete" or "deploy-failed" (a <see cref="FailedMarker"/>).</para>
    /// </remarks>
    public class DiskService : IDiskEntityService, IDisposable
    {
        /// <summary>
        /// Marker asking for a read of the artifact files.
        /// </summary>
        private const string DeployMarker = "deploy";
        private const string ExportMarker = "deploy-export";
        private const string ClearSignaturesMarker = "deploy-clearsignatures";
        private const string SetSignaturesMarker = "deploy-setsignatures";
        private const string OnStartMarker = "deploy-on-start";
        private const string ProgressMarker = "deploy-progress";
        private const string CompleteMarker = "deploy-complete";
        private const string FailedMarkerName = "deploy-failed";

        private const string StateVirtualPath = "~/data";
        private const string ArtifactVirtualPath = "~/data/revision";

        /// <summary>
        /// The trigger markers, in the order they are handled when several exist.
        /// </summary>
        private static readonly string[] TriggerMarkers = { DeployMarker, ExportMarker, ClearSignaturesMarker, SetSignaturesMarker };

        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
        // lets whoever writes a marker finish (the dashboard creates it twice) before it is read
        private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(250);

        private readonly CurrentEnvironment _environment;
        private readonly IDiskWorkItemFactory _diskWorkItemFactory;
        private readonly IArtifactFileSystem _artifactFileSystem;
        private readonly IDeploySettings _deploySettings;
        private readonly ILogger _logger;

        private readonly object _locker = new object();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private FileSystemWatcher _watcher;
        private Timer _pollTimer;
        private DateTime _retryAfter = DateTime.MinValue;
        private bool _booted;
        private bool _disposed;

        /// <summary>
        /// Raised when artifact files have been written.
        /// </summary>
        public static event EventHandler<DiskFilesEventArgs> FilesWritten;

        /// <summary>
        /// Raised when artifact files have been deleted.
        /// </summary>
        public static event EventHandler<DiskFilesEventArgs> FilesDeleted;

        /// <summary>
        /// Raised when a read of the artifact files has ended.
        /// </summary>
        public static event EventHandler<DiskTriggeredEventArgs> Triggered;

        public DiskService(CurrentEnvironment environment, IDiskWorkItemFactory diskWorkItemFactory, IArtifactFileSystem artifactFileSystem, IDeploySettings deploySettings, ILogger logger)
        {
            _environment = environment;
            _diskWorkItemFactory = diskWorkItemFactory;
            _artifactFileSystem = artifactFileSystem;
            _deploySettings = deploySettings;
            _logger = logger;

            // the schema of the CMS itself is always written to disk
            foreach (var entityType in DeployConstants.CoreDiskEntityTypes)
                RegisterDiskEntityType(entityType, true);
        }

        #region Static helpers

        /// <summary>
        /// Gets the state directory (~/data), where the marker files are; creates it if needed.
        /// </summary>
        public static string GetStateDirectory() => EnsureDirectory(StateVirtualPath);

        /// <summary>
        /// Gets the artifact directory (~/data/revision), where the .uda files are; creates it if
        /// needed.
        /// </summary>
        public static string GetArtifactDirectory() => EnsureDirectory(ArtifactVirtualPath);

        private static string EnsureDirectory(string virtualPath)
        {
            var path = IOHelper.MapPath(virtualPath);
            if (string.IsNullOrWhiteSpace(path))
                throw new DirectoryNotFoundException($"Could not map directory \"{virtualPath}\".");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Reads the artifacts of all the .uda files of a directory.
        /// </summary>
        public static IEnumerable<IArtifact> ReadArtifacts(string directory)
            => ReadArtifacts(directory, ArtifactJsonConvert.DeserializeObject);

        /// <summary>
        /// Reads the artifacts of all the .uda files of a directory, reading Udis of the known
        /// types only.
        /// </summary>
        public static IEnumerable<IArtifact> ReadKnownTypeArtifacts(string directory)
            => ReadArtifacts(directory, ArtifactJsonConvert.DeserializeKnownTypeObject);

        private static IEnumerable<IArtifact> ReadArtifacts(string directory, Func<string, IArtifact> deserialize)
        {
            if (!Directory.Exists(directory))
                yield break;

            foreach (var file in Directory.GetFiles(directory, "*.uda").OrderBy(x => x, StringComparer.Ordinal))
            {
                IArtifact artifact;
                try
                {
                    artifact = deserialize(File.ReadAllText(file, Encoding.UTF8));
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Could not read artifact file \"{Path.GetFileName(file)}\" (see inner exception).", e);
                }

                if (artifact != null)
                    yield return artifact;
            }
        }

        /// <summary>
        /// Writes a marker file, empty or with a content, in the state directory.
        /// </summary>
        public static void WriteMarker(string name, string content = null)
            => WriteMarkerFile(GetStateDirectory(), name, content);

        /// <summary>
        /// Gets a value indicating whether a marker file exists in the state directory.
        /// </summary>
        public static bool MarkerExists(string name)
            => File.Exists(Path.Combine(GetStateDirectory(), name));

        /// <summary>
        /// Deletes a marker file if it exists, after handing its content to an action; the marker
        /// is in the state directory unless a virtual directory is given.
        /// </summary>
        /// <returns>Whether the marker existed.</returns>
        public static bool DeleteMarkerFileIfExists(string name, Action<Stream> onExists = null, string directory = null)
        {
            var path = Path.Combine(string.IsNullOrWhiteSpace(directory) ? GetStateDirectory() : IOHelper.MapPath(directory), name);
            if (!File.Exists(path))
                return false;

            if (onExists != null)
            {
                using (var stream = File.OpenRead(path))
                    onExists(stream);
            }

            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Writes the "deploy" marker, naming who triggers the read.
        /// </summary>
        public static void WriteDiskReadTriggerMarker(string trigger)
            => WriteMarker(DeployMarker, JsonConvert.SerializeObject(new DiskReadTriggerPayload { Trigger = trigger }));

        private static void WriteMarkerFile(string directory, string name, string content)
        {
            File.WriteAllText(Path.Combine(directory, name), content ?? string.Empty, new UTF8Encoding(false));
        }

        private static void DeleteMarkerFile(string directory, string name)
        {
            var path = Path.Combine(directory, name);
            if (File.Exists(path))
                File.Delete(path);
        }

        #endregion

        #region Artifacts

        /// <inheritdoc />
        public void WriteArtifacts(IEnumerable<IArtifact> artifacts)
        {
            var references = new List<DiskFileReference>();
            foreach (var artifact in artifacts)
            {
                if (artifact == null)
                    continue;

                var path = _artifactFileSystem.GetArtifactFilePath(artifact);
                var json = ArtifactJsonConvert.SerializeObject(artifact, true);

                // unchanged files are not written again, so that they are not reported either
                if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == json)
                    continue;

                var directory = Path.GetDirectoryName(path);
                if (directory != null && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(path, json, new UTF8Encoding(false));

                references.Add(new DiskFileReference(artifact.Name, artifact.Udi.EntityType, new[] { path }));
            }

            if (references.Count > 0)
                FilesWritten?.Invoke(this, CreateEventArgs(references));
        }

        /// <inheritdoc />
        public Task WriteArtifactsAsync(IEnumerable<IArtifact> artifacts)
        {
            WriteArtifacts(artifacts);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public void DeleteArtifacts(IEnumerable<IArtifact> artifacts)
        {
            var references = new List<DiskFileReference>();
            foreach (var artifact in artifacts)
            {
                if (artifact == null)
                    continue;

                var path = _artifactFileSystem.GetArtifactFilePath(artifact);
                if (!File.Exists(path))
                    continue;

                File.Delete(path);
                references.Add(new DiskFileReference(artifact.Name, artifact.Udi.EntityType, new[] { path }));
            }

            if (references.Count > 0)
                FilesDeleted?.Invoke(this, CreateEventArgs(references));
        }

        private static DiskFilesEventArgs CreateEventArgs(IEnumerable<DiskFileReference> references)
        {
            // the files are changed on behalf of the user of the current request, if any
            var userName = System.Web.HttpContext.Current?.User?.Identity?.Name ?? string.Empty;
            return new DiskFilesEventArgs(references, string.Empty, userName);
        }

        /// <inheritdoc />
        public void RegisterDiskEntityType(string entityType)
            => RegisterDiskEntityType(entityType, false);

        private static void RegisterDiskEntityType(string entityType, bool isUmbracoEntity)
        {
            lock (DeployConstants.DiskEntityTypes)
            {
                if (DeployConstants.DiskEntityTypes.Any(x => x.EntityType == entityType) == false)
                    DeployConstants.DiskEntityTypes.Add(DeployDiskRegisteredEntityTypeDetail.WithType(entityType, isUmbracoEntity));
            }
        }

        #endregion

        #region Operations

        /// <inheritdoc />
        public async Task ProcessDiskReadAsync(Guid id, string statePath, string artifactPath, string eventTrigger)
        {
            var work = _diskWorkItemFactory.CreateDiskRead(id, _environment, eventTrigger);
            work.Path = artifactPath;

            try
            {
                await RunAsync(work, statePath, eventTrigger).ConfigureAwait(false);
            }
            catch (EnvironmentBusyException)
            {
                Triggered?.Invoke(this, new DiskTriggeredEventArgs(DiskTriggeredResult.Retry, typeof(EnvironmentBusyException).FullName));
                throw;
            }
            catch (Exception e)
            {
                Triggered?.Invoke(this, new DiskTriggeredEventArgs(DiskTriggeredResult.Failed, e.GetType().FullName));
                throw;
            }

            // a site due for initialization has now been initialized
            DeleteMarkerFile(statePath, OnStartMarker);
            Triggered?.Invoke(this, new DiskTriggeredEventArgs(DiskTriggeredResult.Succeeded));
        }

        /// <summary>
        /// Runs an operation in the work environment and waits for its end, keeping the progress,
        /// complete and failed markers of the state directory.
        /// </summary>
        private async Task RunAsync(IWorkItem work, string statePath, string sender)
        {
            DeleteMarkerFile(statePath, CompleteMarker);
            DeleteMarkerFile(statePath, FailedMarkerName);
            WriteMarkerFile(statePath, ProgressMarker, null);

            try
            {
                var task = _environment.Worker.Begin(work, _deploySettings.DiskOperationsTimeout);
                if (task == null)
                    throw new InvalidOperationException("The work environment could not run the operation (it is not installed, or has terminated).");

                await task.TerminatedAwaitable.ConfigureAwait(false);

                if (work.Status != WorkStatus.Completed)
                {
                    if (work.Exception != null)
                        throw new DeployException($"The {work.GetType().Name} operation has ended with status {work.Status}.", work.Exception);
                    throw new DeployException($"The {work.GetType().Name} operation has ended with status {work.Status}.");
                }

                WriteMarkerFile(statePath, CompleteMarker, null);
                _logger.Info<DiskService>("Disk operation {Operation} ({Trigger}) has completed.", work.GetType().Name, sender);
            }
            catch (EnvironmentBusyException)
            {
                // nothing has run: the operation is retried later
                throw;
            }
            catch (Exception e)
            {
                _logger.Error<DiskService>(e, "Disk operation {Operation} ({Trigger}) has failed.", work.GetType().Name, sender);
                WriteMarkerFile(statePath, FailedMarkerName, CreateFailedMarker(e, sender));
                throw;
            }
            finally
            {
                DeleteMarkerFile(statePath, ProgressMarker);
            }
        }

        private static string CreateFailedMarker(Exception e, string sender)
        {
            var marker = new FailedMarker { Message = e.Message, Ex = e, Sender = sender };
            try
            {
                return marker.ToJson();
            }
            catch (Exception)
            {
                // an exception that cannot be serialized is reported by its message
                marker.Ex = null;
                return marker.ToJson();
            }
        }

        /// <inheritdoc />
        public Task BootAsync()
        {
            lock (_locker)
            {
                if (_booted || _disposed)
                    return Task.CompletedTask;
                _booted = true;
            }

            var statePath = GetStateDirectory();
            GetArtifactDirectory();

            // a site due for initialization reads its artifact files once it has started
            if (File.Exists(Path.Combine(statePath, OnStartMarker)) && !File.Exists(Path.Combine(statePath, DeployMarker)))
                WriteMarkerFile(statePath, DeployMarker, JsonConvert.SerializeObject(new DiskReadTriggerPayload { Trigger = OnStartMarker }));

            try
            {
                _watcher = new FileSystemWatcher(statePath, "deploy*")
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                _watcher.Created += (sender, args) => Signal();
                _watcher.Changed += (sender, args) => Signal();
                _watcher.Renamed += (sender, args) => Signal();
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                // the poll below still finds the markers
                _logger.Warn<DiskService>("Could not watch the state directory: {Message}", e.Message);
                _watcher = null;
            }

            _pollTimer = new Timer(_ => Signal(), null, PollInterval, PollInterval);

            Task.Run(() => PumpAsync(statePath));
            Signal();

            _logger.Info<DiskService>("Disk service has started, watching {StatePath}.", statePath);
            return Task.CompletedTask;
        }

        private void Signal()
        {
            lock (_locker)
            {
                if (_disposed || _signal.CurrentCount > 0)
                    return;
                _signal.Release();
            }
        }

        /// <summary>
        /// Handles the trigger markers one at a time, each time it is signalled.
        /// </summary>
        private async Task PumpAsync(string statePath)
        {
            while (true)
            {
                await _signal.WaitAsync().ConfigureAwait(false);
                await Task.Delay(SettleDelay).ConfigureAwait(false);
                if (_disposed)
                    return;
                if (DateTime.UtcNow < _retryAfter)
                    continue;

                try
                {
                    await HandleMarkersAsync(statePath).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error<DiskService>(e, "Failed to handle the deploy markers.");
                }
            }
        }

        private async Task HandleMarkersAsync(string statePath)
        {
            foreach (var marker in TriggerMarkers)
            {
                var path = Path.Combine(statePath, marker);
                if (!File.Exists(path))
                    continue;

                // another operation is running: try again later, the marker stays
                if (_environment.Worker.Busy)
                {
                    _retryAfter = DateTime.UtcNow + RetryDelay;
                    return;
                }

                string content;
                try
                {
                    // read without keeping a writer of the marker out
                    using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8))
                        content = reader.ReadToEnd();
                    File.Delete(path);
                }
                catch (IOException)
                {
                    // still being written: next signal
                    return;
                }

                try
                {
                    await HandleMarkerAsync(marker, content, statePath).ConfigureAwait(false);
                }
                catch (EnvironmentBusyException)
                {
                    // put the marker back and try again later
                    WriteMarkerFile(statePath, marker, content);
                    _retryAfter = DateTime.UtcNow + RetryDelay;
                    return;
                }
                catch (Exception)
                {
                    // logged, and reported by the failed marker
                }

                // one operation per pass, the next pass sees the markers written meanwhile
                Signal();
                return;
            }
        }

        private Task HandleMarkerAsync(string marker, string content, string statePath)
        {
            switch (marker)
            {
                case DeployMarker:
                    return ProcessDiskReadAsync(Guid.NewGuid(), statePath, GetArtifactDirectory(), GetTrigger(content, marker));

                case ExportMarker:
                    var dump = _diskWorkItemFactory.CreateDiskDump(_environment, this);
                    dump.Path = GetArtifactDirectory();
                    dump.EntityTypes = DeployConstants.DiskEntityTypes
                        .Select(x => x.EntityType)
                        .Except(_deploySettings.ExcludedEntityTypes ?? new List<string>())
                        .ToList();
                    return RunAsync(dump, statePath, marker);

                case ClearSignaturesMarker:
                    return RunAsync(_diskWorkItemFactory.CreateClearSignatures(), statePath, marker);

                case SetSignaturesMarker:
                    if (!(_diskWorkItemFactory is DiskWorkItemFactory factory))
                        throw new NotSupportedException("The disk work item factory cannot create the set signatures operation.");
                    return RunAsync(factory.CreateSetSignatures(), statePath, marker);

                default:
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Gets who triggered a read from the content of its marker; an empty marker (as written
        /// by a git hook) is named after the marker.
        /// </summary>
        private static string GetTrigger(string content, string marker)
        {
            if (string.IsNullOrWhiteSpace(content) || content.TrimStart().StartsWith("{") == false)
                return marker;
            try
            {
                var payload = JsonConvert.DeserializeObject<DiskReadTriggerPayload>(content);
                return string.IsNullOrWhiteSpace(payload?.Trigger) ? marker : payload.Trigger;
            }
            catch (JsonException)
            {
                return marker;
            }
        }

        /// <summary>
        /// Stops watching the state directory.
        /// </summary>
        public void Dispose()
        {
            lock (_locker)
            {
                if (_disposed)
                    return;
                _disposed = true;
                _signal.Release();
            }

            _pollTimer?.Dispose();
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
            }
        }

        #endregion
    }
}
