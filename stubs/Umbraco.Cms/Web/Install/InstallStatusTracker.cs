// Stand-in for the host CMS: tracks which install steps are complete, in memory and on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Newtonsoft.Json;
using Umbraco.Web.Install.Models;

namespace Umbraco.Web.Install
{
    /// <summary>
    /// Tracks the steps of an installation and which are complete. The status is kept in memory
    /// and in a file of the installation (<c>~/App_Data/TEMP/Install/install_{id}.txt</c>), so that
    /// it outlives an application restart.
    /// </summary>
    public static class InstallStatusTracker
    {
        private static readonly object Locker = new object();
        private static List<InstallTrackingItem> _steps = new List<InstallTrackingItem>();

        /// <summary>
        /// Starts tracking the given steps for an installation, unless its file already tracks
        /// them; returns the status.
        /// </summary>
        public static IEnumerable<InstallTrackingItem> Initialize(Guid installId, IEnumerable<InstallSetupStep> steps)
        {
            lock (Locker)
            {
                var file = GetFile(installId);
                var stepNames = steps.Select(x => x.Name).ToList();
                var existing = Read(file);
                if (existing != null && existing.Select(x => x.Name).SequenceEqual(stepNames))
                {
                    _steps = existing;
                }
                else
                {
                    ClearFiles();
                    _steps = stepNames.Select((name, index) => new InstallTrackingItem(name, index)).ToList();
                    Write(file, _steps);
                }

                return _steps.ToList();
            }
        }

        /// <summary>
        /// Reads the status of an installation from its file (empty when there is none).
        /// </summary>
        public static IEnumerable<InstallTrackingItem> InitializeFromFile(Guid installId)
        {
            lock (Locker)
            {
                _steps = Read(GetFile(installId)) ?? new List<InstallTrackingItem>();
                return _steps.ToList();
            }
        }

        /// <summary>
        /// Gets the status of the installation being tracked.
        /// </summary>
        public static IEnumerable<InstallTrackingItem> GetStatus()
        {
            lock (Locker)
            {
                return _steps.OrderBy(x => x.ServerOrder).ToList();
            }
        }

        /// <summary>
        /// Marks a step complete, with the data it saved.
        /// </summary>
        public static void SetComplete(Guid installId, string name, IDictionary<string, object> additionalData = null)
        {
            lock (Locker)
            {
                var item = _steps.FirstOrDefault(x => x.Name == name);
                if (item == null)
                    throw new InvalidOperationException("No install step named " + name + " is tracked.");

                item.IsComplete = true;
                if (additionalData != null)
                    item.AdditionalData = new Dictionary<string, object>(additionalData);
                Write(GetFile(installId), _steps);
            }
        }

        /// <summary>
        /// Stops tracking, and deletes the status files.
        /// </summary>
        public static void Reset()
        {
            lock (Locker)
            {
                _steps = new List<InstallTrackingItem>();
                ClearFiles();
            }
        }

        private static string GetFolder()
        {
            return HostingEnvironment.MapPath("~/App_Data/TEMP/Install")
                   ?? Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data", "TEMP", "Install");
        }

        private static string GetFile(Guid installId)
        {
            return Path.Combine(GetFolder(), "install_" + installId.ToString("N") + ".txt");
        }

        private static List<InstallTrackingItem> Read(string file)
        {
            return File.Exists(file)
                ? JsonConvert.DeserializeObject<List<InstallTrackingItem>>(File.ReadAllText(file))
                : null;
        }

        private static void Write(string file, List<InstallTrackingItem> steps)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonConvert.SerializeObject(steps));
        }

        private static void ClearFiles()
        {
            var folder = GetFolder();
            if (Directory.Exists(folder) == false)
                return;
            foreach (var file in Directory.GetFiles(folder, "install_*.txt"))
                File.Delete(file);
        }
    }
}
