// Working replacement for the native cloud file system library. The "server" is a folder on this
// machine: the setting STUB_CLOUD_SERVER names it, and by default it lies beside the cache folder.
// Its folder tree is what the storage lists; a hidden file in it keeps each item's remote id,
// version and custom properties. The cache folder keeps what this client knows: local ids, user
// properties such as ACAD360/LOCALPATH, and the server version each local copy was based on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace AcCloudFsMgd
{
    public enum CCFSReachability { CCFS_Reachable, CCFS_Offline }

    public enum CCFSACAD360Env { CCFS_ACAD360_prod, CCFS_ACAD360_qa }

    // The numbers are the internal codes that the errors carry in Data["InternalCode"].
    public enum CCFSCloudStorageErrorCode { CCFSCloudStorageNotConnected = 1, CCFSCloudStorageOffline = 2, CCFSCloudStorageDownloadTimeout = 9 }

    public enum CCFSCloudFileContextErrorCode { CCFSCloudFileContextUpToDate = 20, CCFSCloudFileContextNotFound = 21, CCFSCloudFileContextOffline = 22 }

    public enum CCFSCloudConflictResolverErrorCode { CCFSCloudConflictResolverCanceled = 30 }

    public abstract class CCFSError<TCode> where TCode : struct, Enum
    {
        protected CCFSError(TCode code, string message)
        {
            Code = code;
            Message = message;
            Data = new Dictionary<string, object> { { "InternalCode", Convert.ToInt64(code) } };
        }

        public TCode Code { get; }
        public Dictionary<string, object> Data { get; }
        public string Message { get; }
    }

    public class CCFSCloudStorageError : CCFSError<CCFSCloudStorageErrorCode>
    {
        public CCFSCloudStorageError(CCFSCloudStorageErrorCode code, string message) : base(code, message) { }
    }

    public class CCFSCloudFileContextError : CCFSError<CCFSCloudFileContextErrorCode>
    {
        public CCFSCloudFileContextError(CCFSCloudFileContextErrorCode code, string message) : base(code, message) { }
    }

    public class CCFSCloudConflictResolverError : CCFSError<CCFSCloudConflictResolverErrorCode>
    {
        public CCFSCloudConflictResolverError() : base(CCFSCloudConflictResolverErrorCode.CCFSCloudConflictResolverCanceled, "The conflict was not resolved.") { }
    }

    public class CCFSCloudStorageException : Exception
    {
        private readonly CCFSCloudStorageError _error;
        public CCFSCloudStorageException(CCFSCloudStorageError error) : base(error.Message) { _error = error; }
        public CCFSCloudStorageError getErrorCode() => _error;
    }

    public class CCFSCloudFileContextException : Exception
    {
        private readonly CCFSCloudFileContextError _error;
        public CCFSCloudFileContextException(CCFSCloudFileContextError error) : base(error.Message) { _error = error; }
        public CCFSCloudFileContextError getErrorCode() => _error;
    }

    public class CCFSCloudConflictResolverException : Exception
    {
        private readonly CCFSCloudConflictResolverError _error;
        public CCFSCloudConflictResolverException(CCFSCloudConflictResolverError error) : base(error.Message) { _error = error; }
        public CCFSCloudConflictResolverError getErrorCode() => _error;
    }

    public abstract class CFSLoggerStrategy
    {
        public abstract void raw(string message);
        public abstract void debug(string file, int line, string message);
        public abstract void error(string file, int line, string message);
        public abstract void info(string file, int line, string message);
        public abstract void warn(string file, int line, string message);
    }

    public static class CFSLogger
    {
        private static CFSLoggerStrategy _strategy;

        public static void SetLoggerStrategy(CFSLoggerStrategy strategy) => _strategy = strategy;

        internal static void Info(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _strategy?.info(Path.GetFileName(file), line, message);
        }
    }

    public class CCFSCloudStorageItem
    {
        internal CCFSCloudStorageItem(long id, string relativePath, bool isFolder) { Id = id; RelativePath = relativePath; IsFolder = isFolder; }

        internal string RelativePath { get; }
        internal Dictionary<string, string> CustomProperties { get; set; } = new();

        public long Id { get; }
        public string RemoteId { get; internal set; }
        public string Name => Path.GetFileName(RelativePath);
        public bool IsFolder { get; }
        public DateTime LastModified { get; internal set; }
        public long Size { get; internal set; }

        public string GetCustomProperty(string name) => CustomProperties.TryGetValue(name, out var value) ? value : "";
    }

    public class CCFSCloudStorageVersion
    {
        internal CCFSCloudStorageVersion(CCFSCloudStorageItem item, string path, int number)
        {
            Item = item;
            FilePath = path;
            Number = number;
            CreationTime = File.GetLastWriteTimeUtc(path);
        }

        internal string FilePath { get; }
        internal int Number { get; }

        public CCFSCloudStorageItem Item { get; }
        public DateTime CreationTime { get; }
    }

    public class CCFSCreateItemResult
    {
        internal CCFSCreateItemResult(CCFSCloudStorageItem item) { Item = item; }
        public CCFSCloudStorageItem Item { get; }
    }

    public class CCFSCloudStorage
    {
        internal const string NewItemRemoteId = "new_item";
        private const string UserPropertyApp = "ACAD360";

        internal sealed class ServerEntry
        {
            public string RemoteId { get; set; }
            public int Version { get; set; }
            public long Stamp { get; set; }
            public Dictionary<string, string> Properties { get; set; } = new();
        }

        internal sealed class ClientEntry
        {
            public string RemoteId { get; set; }
            public string RelativePath { get; set; }
            public bool IsFolder { get; set; }
            public int BaseVersion { get; set; }
            public long LocalStamp { get; set; }
            public Dictionary<string, string> UserProperties { get; set; } = new();
        }

        private readonly object _lock = new();
        private readonly string _serverFolder;
        private readonly string _serverMetaFile;
        private readonly string _clientMetaFile;
        private readonly Dictionary<string, ServerEntry> _server;
        private readonly Dictionary<long, ClientEntry> _client;
        private readonly Dictionary<string, string> _userValues = new();
        private CCFSReachability _reachability = CCFSReachability.CCFS_Reachable;
        private bool _connected;

        public CCFSCloudStorage(string cacheFolder, CCFSACAD360Env environment)
        {
            _serverFolder = Environment.GetEnvironmentVariable("STUB_CLOUD_SERVER") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cacheFolder)), "server");
            Directory.CreateDirectory(_serverFolder);
            _serverMetaFile = Path.Combine(_serverFolder, ".items.json");
            _clientMetaFile = Path.Combine(cacheFolder, "items.json");
            _server = Load<Dictionary<string, ServerEntry>>(_serverMetaFile);
            _client = Load<Dictionary<long, ClientEntry>>(_clientMetaFile);
        }

        private static T Load<T>(string file) where T : new()
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file)) : new T();
        }

        private void SaveMeta()
        {
            File.WriteAllText(_serverMetaFile, JsonSerializer.Serialize(_server));
            File.WriteAllText(_clientMetaFile, JsonSerializer.Serialize(_client));
        }

        internal bool IsOffline => _reachability == CCFSReachability.CCFS_Offline;

        public void setReachability(CCFSReachability reachability) => _reachability = reachability;

        public Task ConnectToACAD360OxygenAsync(string token, string locale, string userAgent, bool useOxygen, Dictionary<string, string> headers)
        {
            RequireServer(false);
            if (string.IsNullOrEmpty(token))
                throw new CCFSCloudStorageException(new CCFSCloudStorageError(CCFSCloudStorageErrorCode.CCFSCloudStorageNotConnected, "No access token."));
            _connected = true;
            _userValues["user_locale"] = locale;
            CFSLogger.Info($"Connected to {_serverFolder} as {userAgent}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The connected user's value for key, "" when there is none.
        /// </summary>
        public string getACAD360MappingValue(string key) => _connected && _userValues.TryGetValue(key, out var value) ? value : "";

        public void setACAD360MappingValue(string key, string value) => _userValues[key] = value;

        internal void RequireServer(bool connected = true)
        {
            if (IsOffline)
                throw new CCFSCloudStorageException(new CCFSCloudStorageError(CCFSCloudStorageErrorCode.CCFSCloudStorageOffline, "The cloud storage is offline."));
            if (connected && !_connected)
                throw new CCFSCloudStorageException(new CCFSCloudStorageError(CCFSCloudStorageErrorCode.CCFSCloudStorageNotConnected, "The cloud storage is not connected."));
        }

        internal string ServerPath(CCFSCloudStorageItem item) => Path.Combine(_serverFolder, item.RelativePath);

        private static long Stamp(string path) => File.GetLastWriteTimeUtc(path).Ticks ^ new FileInfo(path).Length;

        /// <summary>
        /// The server's record of a path. A file that changed on the server since it was last seen
        /// gets its next version.
        /// </summary>
        private ServerEntry ServerRecord(string relativePath)
        {
            var full = Path.Combine(_serverFolder, relativePath);
            bool isFile = File.Exists(full);
            if (!_server.TryGetValue(relativePath, out var entry))
            {
                _server[relativePath] = entry = new ServerEntry { RemoteId = Guid.NewGuid().ToString("N"), Version = isFile ? 1 : 0 };
                if (isFile)
                    entry.Stamp = Stamp(full);
            }
            else if (isFile && entry.Stamp != Stamp(full))
            {
                entry.Version++;
                entry.Stamp = Stamp(full);
            }
            return entry;
        }

        private CCFSCloudStorageItem ItemFor(string relativePath, bool isFolder)
        {
            var server = ServerRecord(relativePath);
            var pair = _client.FirstOrDefault(c => c.Value.RemoteId == server.RemoteId);
            if (pair.Value == null)
            {
                pair = new KeyValuePair<long, ClientEntry>(NextId(),
                    new ClientEntry { RemoteId = server.RemoteId, IsFolder = isFolder });
                _client[pair.Key] = pair.Value;
            }
            pair.Value.RelativePath = relativePath;
            return ToItem(pair.Key, pair.Value);
        }

        private long NextId() => _client.Count == 0 ? 1 : _client.Keys.Max() + 1;

        private CCFSCloudStorageItem ToItem(long id, ClientEntry client)
        {
            var item = new CCFSCloudStorageItem(id, client.RelativePath, client.IsFolder) { RemoteId = client.RemoteId };
            var full = Path.Combine(_serverFolder, client.RelativePath);
            if (client.RemoteId != NewItemRemoteId && _server.TryGetValue(client.RelativePath, out var server))
            {
                item.CustomProperties = new Dictionary<string, string>(server.Properties) { ["version_id"] = server.Version.ToString() };
                item.LastModified = File.GetLastWriteTime(full);
                item.Size = client.IsFolder || !File.Exists(full) ? 0 : new FileInfo(full).Length;
            }
            return item;
        }

        internal ClientEntry Client(CCFSCloudStorageItem item) => _client[item.Id];

        private List<CCFSCloudStorageItem> List(string relativeFolder)
        {
            lock (_lock)
            {
                var folder = Path.Combine(_serverFolder, relativeFolder);
                var items = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .Where(d => !Path.GetFileName(d).StartsWith("."))
                    .Select(d => ItemFor(Path.GetRelativePath(_serverFolder, d), true)).ToList();
                if (relativeFolder.Length > 0)
                {
                    items.AddRange(Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .Where(f => !Path.GetFileName(f).StartsWith("."))
                        .Select(f => ItemFor(Path.GetRelativePath(_serverFolder, f), false)));
                }
                SaveMeta();
                return items;
            }
        }

        /// <summary>
        /// The roots are the folders at the top of the server folder.
        /// </summary>
        public Task<List<CCFSCloudStorageItem>> ListRootsAsync()
        {
            RequireServer();
            return Task.FromResult(List(""));
        }

        public Task<List<CCFSCloudStorageItem>> ListFolderAsync(CCFSCloudStorageItem folder)
        {
            RequireServer();
            return Task.FromResult(List(folder.RelativePath));
        }

        /// <summary>
        /// A root's parent is null.
        /// </summary>
        public CCFSCloudStorageItem getParentItem(CCFSCloudStorageItem item)
        {
            var parent = Path.GetDirectoryName(item.RelativePath);
            if (string.IsNullOrEmpty(parent))
                return null;
            lock (_lock)
                return ItemFor(parent, true);
        }

        public string getItemUserProperty(CCFSCloudStorageItem item, string name)
        {
            lock (_lock)
                return _client.TryGetValue(item.Id, out var client) && client.UserProperties.TryGetValue(UserPropertyApp + "/" + name, out var value) ? value : "";
        }

        internal void SetItemUserProperty(CCFSCloudStorageItem item, string name, string value)
        {
            lock (_lock)
            {
                Client(item).UserProperties[UserPropertyApp + "/" + name] = value;
                SaveMeta();
            }
        }

        /// <summary>
        /// Values match ignoring case and whether the path separators are / or \.
        /// </summary>
        public List<CCFSCloudStorageItem> findItemsByUserPropery(string app, string name, string value)
        {
            static string Normal(string text) => text.Replace('/', '\\').ToLowerInvariant();
            lock (_lock)
            {
                return _client.Where(c => c.Value.UserProperties.TryGetValue(app + "/" + name, out var v) && Normal(v) == Normal(value))
                    .Select(c => ToItem(c.Key, c.Value)).ToList();
            }
        }

        /// <summary>
        /// Adds an item to a folder. It reaches the server with its first commit, and until then its
        /// remote id is new_item.
        /// </summary>
        public Task<CCFSCreateItemResult> CreateItemAsync(CCFSCloudStorageItem folder, string name, string localPath, bool isFile)
        {
            RequireServer();
            lock (_lock)
            {
                long id = NextId();
                var client = new ClientEntry { RemoteId = NewItemRemoteId, RelativePath = Path.Combine(folder.RelativePath, name), IsFolder = !isFile };
                _client[id] = client;
                SaveMeta();
                return Task.FromResult(new CCFSCreateItemResult(ToItem(id, client)));
            }
        }

        internal CCFSCloudStorageVersion RemoteVersion(CCFSCloudStorageItem item)
        {
            lock (_lock)
            {
                var version = new CCFSCloudStorageVersion(item, ServerPath(item), ServerRecord(item.RelativePath).Version);
                SaveMeta();
                return version;
            }
        }

        internal CCFSCloudStorageVersion LocalVersion(CCFSCloudStorageItem item, string localPath)
        {
            lock (_lock)
                return new CCFSCloudStorageVersion(item, localPath, Client(item).BaseVersion);
        }

        /// <summary>
        /// Uploads the file as the item's next version on the server.
        /// </summary>
        internal CCFSCloudStorageVersion Upload(CCFSCloudStorageItem item, string localPath)
        {
            RequireServer();
            lock (_lock)
            {
                var target = ServerPath(item);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var server = ServerRecord(item.RelativePath);
                File.Copy(localPath, target, true);
                File.SetAttributes(target, FileAttributes.Normal);
                File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
                server.Version++;
                server.Stamp = Stamp(target);
                var client = Client(item);
                client.RemoteId = item.RemoteId = server.RemoteId;
                item.Size = new FileInfo(target).Length;
                item.LastModified = File.GetLastWriteTime(target);
                item.CustomProperties["version_id"] = server.Version.ToString();
                SaveMeta();
                CFSLogger.Info($"Uploaded {item.RelativePath} as version {server.Version}");
                return new CCFSCloudStorageVersion(item, target, server.Version);
            }
        }

        /// <summary>
        /// Adds a file to the server as a new item next to item.
        /// </summary>
        internal CCFSCloudStorageVersion UploadCopy(CCFSCloudStorageItem item, string sourcePath, string newName)
        {
            RequireServer();
            lock (_lock)
            {
                var relative = Path.Combine(Path.GetDirectoryName(item.RelativePath), newName);
                File.Copy(sourcePath, Path.Combine(_serverFolder, relative), false);
                var copy = ItemFor(relative, false);
                SaveMeta();
                return new CCFSCloudStorageVersion(copy, ServerPath(copy), ServerRecord(relative).Version);
            }
        }

        /// <summary>
        /// Records that the copy at localPath holds the given server version.
        /// </summary>
        internal void Synced(CCFSCloudStorageItem item, string localPath, int version)
        {
            lock (_lock)
            {
                var client = Client(item);
                client.BaseVersion = version;
                client.LocalStamp = File.Exists(localPath) ? Stamp(localPath) : 0;
                SaveMeta();
            }
        }

        internal bool LocalChanged(CCFSCloudStorageItem item, string localPath)
        {
            lock (_lock)
                return File.Exists(localPath) && Client(item).LocalStamp != Stamp(localPath);
        }
    }

    public class CCFSCloudFileContext
    {
        private readonly CCFSCloudStorage _storage;
        private readonly CCFSCloudStorageItem _item;
        private readonly string _workPath;

        public CCFSCloudFileContext(CCFSCloudStorage storage, CCFSCloudStorageItem item, string workPath)
        {
            _storage = storage;
            _item = item;
            _workPath = workPath;
        }

        public string getLocalPath() => _workPath;

        private bool IsLocalCopy => string.Equals(_storage.getItemUserProperty(_item, "LOCALPATH").Replace('\\', '/'), _workPath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

        private static void Download(string from, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (File.Exists(to))
                File.SetAttributes(to, FileAttributes.Normal);
            File.Copy(from, to, true);
        }

        /// <summary>
        /// Brings the item to the work path. A local copy with changes of its own is kept; if the
        /// server moved on since that copy's version, both versions go to onConflict, and the
        /// version it returns is the one the copy now holds. Offline, the local copy is used.
        /// </summary>
        public async Task OpenAsync(string tag, Func<CCFSCloudStorageVersion, CCFSCloudStorageVersion, Task<CCFSCloudStorageVersion>> onConflict, IProgress<double> progress)
        {
            if (_storage.IsOffline)
            {
                if (!File.Exists(_workPath))
                    throw new CCFSCloudFileContextException(new CCFSCloudFileContextError(CCFSCloudFileContextErrorCode.CCFSCloudFileContextOffline, "Offline, and there is no local copy of " + _item.Name));
            }
            else if (_item.RemoteId != CCFSCloudStorage.NewItemRemoteId)
            {
                _storage.RequireServer();
                if (!File.Exists(_storage.ServerPath(_item)))
                    throw new CCFSCloudFileContextException(new CCFSCloudFileContextError(CCFSCloudFileContextErrorCode.CCFSCloudFileContextNotFound, _item.Name + " is not on the server."));
                var remote = _storage.RemoteVersion(_item);
                bool localChanged = IsLocalCopy && _storage.LocalChanged(_item, _workPath);
                var local = _storage.LocalVersion(_item, _workPath);
                if (!localChanged)
                {
                    Download(remote.FilePath, _workPath);
                    _storage.Synced(_item, _workPath, remote.Number);
                }
                else if (remote.Number != local.Number)
                {
                    var chosen = await onConflict(local, remote);
                    _storage.Synced(_item, _workPath, chosen.Number);
                }
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_workPath));
            }
            _storage.SetItemUserProperty(_item, "LOCALPATH", _workPath);
            progress?.Report(1.0);
        }

        /// <summary>
        /// The work file holds the changes to commit.
        /// </summary>
        public void Save()
        {
            if (!File.Exists(_workPath))
                throw new CCFSCloudFileContextException(new CCFSCloudFileContextError(CCFSCloudFileContextErrorCode.CCFSCloudFileContextNotFound, _workPath + " does not exist."));
        }

        /// <summary>
        /// Uploads the work file as the next version. If the server moved on since the version the
        /// work file is based on, both versions go to onConflict instead.
        /// </summary>
        public async Task CommitAsync(string tags, Func<CCFSCloudStorageVersion, CCFSCloudStorageVersion, Task<CCFSCloudStorageVersion>> onConflict)
        {
            _storage.RequireServer();
            Save();
            var local = _storage.LocalVersion(_item, _workPath);
            bool onServer = _item.RemoteId != CCFSCloudStorage.NewItemRemoteId && File.Exists(_storage.ServerPath(_item));
            var remote = onServer ? _storage.RemoteVersion(_item) : null;
            var chosen = remote != null && remote.Number != local.Number ? await onConflict(local, remote) : _storage.Upload(_item, _workPath);
            _storage.Synced(_item, _workPath, chosen.Number);
            _storage.SetItemUserProperty(_item, "LOCALPATH", _workPath);
        }

        public void Close() { }
    }

    /// <summary>
    /// Settles a conflict between a local version and the server's version of the same item.
    /// </summary>
    public class CCFSCloudConflictResolver
    {
        private readonly CCFSCloudStorage _storage;
        private readonly CCFSCloudStorageVersion _local;
        private readonly CCFSCloudStorageVersion _remote;

        public CCFSCloudConflictResolver(CCFSCloudStorage storage, CCFSCloudStorageVersion localVersion, CCFSCloudStorageVersion remoteVersion)
        {
            _storage = storage;
            _local = localVersion;
            _remote = remoteVersion;
        }

        /// <summary>
        /// The local version becomes the server's next version.
        /// </summary>
        public Task<CCFSCloudStorageVersion> ResolveByOverwritingRemoteVersionAsync()
        {
            return Task.FromResult(_storage.Upload(_remote.Item, _local.FilePath));
        }

        /// <summary>
        /// The local copy is replaced by the server's version.
        /// </summary>
        public Task<CCFSCloudStorageVersion> ResolveByDiscardingLocalChangesAsync()
        {
            _storage.RequireServer();
            File.SetAttributes(_local.FilePath, FileAttributes.Normal);
            File.Copy(_remote.FilePath, _local.FilePath, true);
            return Task.FromResult(_remote);
        }

        /// <summary>
        /// The server's version is kept as a new item named newName, and the local version becomes
        /// the item's next version. The first version returned is the item's.
        /// </summary>
        public Task<List<CCFSCloudStorageVersion>> ResolveByRenamingRemoteVersionAsync(string newName)
        {
            var copy = _storage.UploadCopy(_remote.Item, _remote.FilePath, newName);
            return Task.FromResult(new List<CCFSCloudStorageVersion> { _storage.Upload(_remote.Item, _local.FilePath), copy });
        }

        /// <summary>
        /// The local version is kept as a new item named newName, and the local copy is replaced by
        /// the server's version. The first version returned is the item's.
        /// </summary>
        public async Task<List<CCFSCloudStorageVersion>> ResolveByRenamingLocalVersionAsync(string newName)
        {
            var copy = _storage.UploadCopy(_remote.Item, _local.FilePath, newName);
            return new List<CCFSCloudStorageVersion> { await ResolveByDiscardingLocalChangesAsync(), copy };
        }
    }
}
