using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// The cloud portal stand-in (stubs/CloudPortal), started on a free port of 127.0.0.1 with the given users.
    /// </summary>
    public sealed class Portal : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly string _users = Path.GetTempFileName();

        /// <param name="users">The users file's lines: site, username, password, access level.</param>
        public Portal(params string[] users)
        {
            File.WriteAllLines(_users, users);
            Port = Site.FreePort();
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{Site.Built("CloudPortal")}\" --port {Port} --users \"{_users}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Site.WaitForListener(_process, Port, () => Output);
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        /// <summary>
        /// The requests that the portal answered.
        /// </summary>
        public string Output
        {
            get
            {
                lock (_output)
                    return _output.ToString();
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            File.Delete(_users);
        }
    }
}
