// Stand-in for the host CAD program's API (application services, documents, editor, runtime,
// host registry and internal services) that the plug-in calls. It does not draw or edit drawings:
// it keeps documents and system variables in memory, carries out the save commands the plug-in
// issues by writing the drawing's file, and runs posted work on the caller's thread as the host's
// main loop would.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [Flags]
    public enum CommandFlags { Modal = 0, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName, CommandFlags flags = CommandFlags.Modal)
        {
            GlobalName = globalName;
        }
        public string GlobalName { get; }
    }

    public enum ErrorStatus { OtherError = 1, InvalidInput, NullObjectId, FileNotFound }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>
    /// The host's main loop. Every instance posts to the one queue, and Run works it off on the
    /// calling thread until no async operation started under it is still running.
    /// </summary>
    public class SynchronizationContext : System.Threading.SynchronizationContext
    {
        private static readonly BlockingCollection<(SendOrPostCallback callback, object state)> _queue = new();
        private static int _operations;

        public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        public override System.Threading.SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref _operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

        /// <summary>
        /// Works off posted work until the queue is empty and no operation is outstanding. An
        /// exception that escapes posted work (an async void command that failed) is printed, as
        /// the host reports it, and the loop goes on.
        /// </summary>
        public static void Run()
        {
            var prior = Current;
            SetSynchronizationContext(new SynchronizationContext());
            try
            {
                while (Volatile.Read(ref _operations) > 0 || _queue.Count > 0)
                {
                    if (!_queue.TryTake(out var work, 50))
                        continue;
                    try
                    {
                        work.callback(work.state);
                    }
                    catch (System.Exception ex)
                    {
                        Console.Error.WriteLine("Unhandled exception in a command: " + ex.GetBaseException().Message);
                    }
                }
            }
            finally
            {
                SetSynchronizationContext(prior);
            }
        }
    }

    public class ProgressMeter : IDisposable
    {
        public void SetLimit(int max) { }
        public void Start(string displayString) { }
        public void MeterProgress() { }
        public void Stop() { }
        public void Dispose() { }
    }

    /// <summary>
    /// The host's registry, held in memory. The product root key that HostApplicationServices
    /// names is present under CurrentUser, as in an installed host.
    /// </summary>
    public static class Registry
    {
        public static RegistryKey CurrentUser { get; } = CreateCurrentUser();

        private static RegistryKey CreateCurrentUser()
        {
            var root = new RegistryKey();
            root.CreateSubKey(HostApplicationServices.Current.MachineRegistryProductRootKey);
            return root;
        }
    }

    public class RegistryKey
    {
        private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            var key = this;
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                lock (key._subKeys)
                {
                    if (!key._subKeys.TryGetValue(part, out key))
                        return null;
                }
            }
            return key;
        }

        public RegistryKey CreateSubKey(string name)
        {
            var key = this;
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                lock (key._subKeys)
                {
                    if (!key._subKeys.TryGetValue(part, out var sub))
                        key._subKeys[part] = sub = new RegistryKey();
                    key = sub;
                }
            }
            return key;
        }

        public object GetValue(string name)
        {
            lock (_values)
                return _values.TryGetValue(name, out var value) ? value : null;
        }

        public void SetValue(string name, object value)
        {
            lock (_values)
                _values[name] = value;
        }

        public void Close() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    using Autodesk.AutoCAD.Runtime;

    public static class Application
    {
        private static readonly Dictionary<string, object> _systemVariables = new(StringComparer.OrdinalIgnoreCase)
        {
            { "*SDI", (short)0 },
            { "FILEDIA", (short)1 },
            { "CMDECHO", (short)1 },
            { "LOCALE", "ENU" },
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static HostWindow MainWindow { get; } = new HostWindow();

        public static object GetSystemVariable(string name)
        {
            lock (_systemVariables)
            {
                if (!_systemVariables.TryGetValue(name, out var value))
                    throw new Runtime.Exception(ErrorStatus.InvalidInput);
                return value;
            }
        }

        /// <summary>
        /// The value is converted to the variable's own type, so a short stays a short.
        /// </summary>
        public static void SetSystemVariable(string name, object value)
        {
            lock (_systemVariables)
            {
                var current = GetSystemVariable(name);
                _systemVariables[name] = Convert.ChangeType(value, current.GetType());
            }
        }

        public static void ShowAlertDialog(string message) => Console.WriteLine("[alert] " + message);

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    using Autodesk.AutoCAD.Runtime;

    /// <summary>
    /// The same application as Core.Application, as the host exposes it to UI code.
    /// </summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static HostWindow MainWindow => Core.Application.MainWindow;
        public static HostWindow NonInPlaceMainWindow => Core.Application.MainWindow;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
    }

    public class HostWindow
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public enum DocumentSaveFormat { Native }

    public class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> _documents = new();

        public Document MdiActiveDocument { get; set; }
        public DocumentSaveFormat DefaultFormatForSave => DocumentSaveFormat.Native;
        public bool IsApplicationContext => false;

        /// <summary>
        /// Opens the drawing at path as a new document and makes it the active one.
        /// </summary>
        public void AppContextOpenDocument(string fileName)
        {
            if (!File.Exists(fileName))
                throw new Runtime.Exception(ErrorStatus.FileNotFound);
            var document = new Document(fileName);
            lock (_documents)
                _documents.Add(document);
            MdiActiveDocument = document;
        }

        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);

        public IEnumerator<Document> GetEnumerator()
        {
            lock (_documents)
                return _documents.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public class Document
    {
        internal Document(string fileName)
        {
            Name = fileName;
            Database = new Database(fileName);
            Editor = new Editor(this);
        }

        public string Name { get; internal set; }
        public Database Database { get; }
        public Editor Editor { get; }
        public event CommandEventHandler CommandEnded;

        /// <summary>
        /// Runs the command line at once: its first line is the command and its arguments, the
        /// lines after it answer its prompts.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var line = command.Split('\n')[0].Trim();
            var name = line.Split(' ')[0];
            var rest = line.Substring(name.Length).Trim();
            // An argument that starts with an underscore is the file format; the file name follows.
            if (rest.StartsWith("_") && rest.Contains(' '))
                rest = rest.Substring(rest.IndexOf(' ') + 1).Trim();
            Editor.Command(name, rest);
        }

        internal void Execute(string commandName, string[] arguments)
        {
            switch (commandName)
            {
                case "SAVEAS":
                    var target = arguments.First(a => Path.IsPathRooted(a));
                    if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(Database.Filename), StringComparison.Ordinal))
                        File.Copy(Database.Filename, target, true);
                    Database.Filename = target;
                    Name = target;
                    break;
                case "QSAVE":
                    File.WriteAllBytes(Database.Filename, File.ReadAllBytes(Database.Filename));
                    break;
                default:
                    throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            CommandEnded?.Invoke(this, new CommandEventArgs(commandName));
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public class Editor
    {
        private readonly Document _document;
        internal Editor(Document document) { _document = document; }

        /// <summary>
        /// Carries out _SAVEAS and _QSAVE: the drawing's file is written and CommandEnded is raised
        /// with the global command name.
        /// </summary>
        public void Command(params object[] parameter)
        {
            var name = Convert.ToString(parameter[0]).TrimStart('_', '.').ToUpperInvariant();
            _document.Execute(name, parameter.Skip(1).Select(Convert.ToString).ToArray());
        }

        public Task CommandAsync(params object[] parameter)
        {
            Command(parameter);
            return Task.CompletedTask;
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public delegate void WebMobileRecentDocsCallback(string path);

    public static class WebMobileRecentDocs
    {
        private static bool _suppressed;

        public static WebMobileRecentDocsCallback OpenCallback { get; set; }
        public static List<string> RecentDocuments { get; } = new();

        public static void SupressRecentDocuments(bool suppress) => _suppressed = suppress;

        public static void AddRecentDocument(string path)
        {
            if (!_suppressed)
                RecentDocuments.Add(path);
        }
    }

    public class DMFileData
    {
        public string mstrID;
        public string mstrRelPath;
    }

    public delegate bool GetDMFileItemCallback(string filePath, DMFileData fileData);

    public static class DMFileUtil
    {
        public static GetDMFileItemCallback GetDMFileCallback { get; set; }
    }

    public static class AcadTaskDialogs
    {
        private static readonly Uri _source = new Uri("/HostTaskDialogs", UriKind.Relative);

        /// <summary>
        /// The host's own dialog definitions, which the host holds without a file.
        /// </summary>
        public static Uri Source() => _source;
    }
}

namespace Autodesk.Windows
{
    public class RibbonItemEventArgs : EventArgs
    {
    }
}
