/*
 * Watches a directory tree for created or changed .cs files and emits a FileChanged signal
 * carrying each file's full path. The watcher exists only after InitializeAsync runs on an
 * existing directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DalneTor.AgenticCore.Agents
{
    public class ObserverAgent : IHyenAgent
    {
        private readonly string _watchPath;
        private readonly AgentSignalBus _bus;
        private FileSystemWatcher? _watcher;

        public string Name => "ObserverAgent";
        public string Description => "Monitors file system for changes and triggers events.";

        public ObserverAgent(string watchPath, AgentSignalBus bus)
        {
            _watchPath = watchPath;
            _bus = bus;
        }

        public Task InitializeAsync()
        {
            // When the directory is missing, no watcher is created and no events ever fire.
            // ShutdownAsync copes with this through the null-conditional dispose.
            if (!Directory.Exists(_watchPath)) 
            {
                return Task.CompletedTask;
            }

            _watcher = new FileSystemWatcher(_watchPath);
            _watcher.IncludeSubdirectories = true;
            _watcher.Filter = "*.cs"; // Focus on code for now
            
            // These handlers are async lambdas on event delegates, so the watcher does not wait
            // for EmitAsync, and events can overlap. Renames and deletions are not subscribed.
            _watcher.Created += async (s, e) => await HandleFileEvent(e, "Created");
            _watcher.Changed += async (s, e) => await HandleFileEvent(e, "Changed");
            
            _watcher.EnableRaisingEvents = true;
            return Task.CompletedTask;
        }

        private async Task HandleFileEvent(FileSystemEventArgs e, string changeType)
        {
            // "bin" and "obj" are matched as whole folder names of the path under the watched folder.
            var folders = (e.Name ?? "").Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A relative name of src/bin/Foo.cs splits into src, bin and Foo.cs and is dropped,
            // while src/binary/Foo.cs is kept. ".git" is a substring test on the full path, so a
            // folder such as .github also matches.
            if (e.FullPath.Contains(".git") || folders.Contains("bin") || folders.Contains("obj")) return;

            await _bus.EmitAsync(new AgentSignal
            {
                Type = SignalType.FileChanged,
                SourceAgent = Name,
                Message = $"File {changeType}: {e.Name}",
                Payload = e.FullPath
            });
        }

        public Task HandleSignalAsync(AgentSignal signal) => Task.CompletedTask;

        public Task ShutdownAsync()
        {
            _watcher?.Dispose();
            return Task.CompletedTask;
        }
    }
}
