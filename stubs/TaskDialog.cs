// Stand-in for the host's task dialogs. A dialog is read by id from the definitions file that a
// pack URI names (a component resource of an assembly, read without WPF), its %Name% placeholders
// are filled from the caller's map, and Show prints it and answers through Responder, which only a
// test or the start example sets; without one it answers with the definition's default button.
// Every dialog shown is recorded in Shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Loader;
using System.Xml.Linq;

namespace Autodesk.Windows
{
    public class TaskDialog
    {
        public static Func<TaskDialog, int> Responder { get; set; }
        public static List<TaskDialog> Shown { get; } = new();
        public static HideableDialogSettings HideableDialogSettingsDictionary { get; } = new();

        public string Id { get; private set; }
        public string WindowTitle { get; private set; } = "";
        public string MainInstruction { get; private set; } = "";
        public string ContentText { get; private set; } = "";
        public string ExpandedText { get; private set; } = "";
        public string VerificationText { get; private set; } = "";
        public bool VerificationChecked { get; set; }
        public Dictionary<int, string> Buttons { get; } = new();
        public int DefaultButton { get; private set; }

        /// <summary>
        /// Reads the definition of id from the file that uri names and fills its placeholders. An
        /// id that the file doesn't define throws.
        /// </summary>
        public static TaskDialog CreateFromFile(Uri uri, string id, Dictionary<string, string> map)
        {
            if (uri == Autodesk.AutoCAD.Internal.AcadTaskDialogs.Source())
                return new TaskDialog { Id = id };

            var definition = ReadDefinitions(uri).Elements("TaskDialog").FirstOrDefault(e => (string)e.Attribute("Id") == id)
                ?? throw new ArgumentException($"No task dialog '{id}' in {uri}");
            string Fill(string text)
            {
                foreach (var pair in map ?? new Dictionary<string, string>())
                    text = text.Replace("%" + pair.Key + "%", pair.Value);
                return text;
            }
            var dialog = new TaskDialog
            {
                Id = id,
                WindowTitle = Fill((string)definition.Element("WindowTitle") ?? ""),
                MainInstruction = Fill((string)definition.Element("MainInstruction") ?? ""),
                ContentText = Fill((string)definition.Element("Content") ?? ""),
                ExpandedText = Fill((string)definition.Element("ExpandedText") ?? ""),
                VerificationText = Fill((string)definition.Element("Verification") ?? ""),
                VerificationChecked = (bool?)definition.Element("Verification")?.Attribute("Checked") ?? false,
                DefaultButton = (int)definition.Attribute("DefaultButton"),
            };
            foreach (var button in definition.Elements("Button"))
                dialog.Buttons[(int)button.Attribute("Id")] = Fill(button.Value);
            return dialog;
        }

        /// <summary>
        /// A pack URI "/Assembly;component/path" names a resource in Assembly.g.resources, the
        /// resource that holds an assembly's component files.
        /// </summary>
        private static XElement ReadDefinitions(Uri uri)
        {
            var parts = uri.OriginalString.TrimStart('/').Split(";component/");
            var context = AssemblyLoadContext.GetLoadContext(typeof(TaskDialog).Assembly);
            var assembly = context.Assemblies.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .First(a => a.GetName().Name == parts[0]);
            using var resources = new ResourceReader(assembly.GetManifestResourceStream(parts[0] + ".g.resources"));
            foreach (DictionaryEntry entry in resources)
            {
                if (string.Equals((string)entry.Key, parts[1], StringComparison.OrdinalIgnoreCase))
                    return XElement.Load((Stream)entry.Value);
            }
            throw new FileNotFoundException("Task dialog definitions not found", uri.OriginalString);
        }

        /// <summary>
        /// A result remembered for this id is returned without asking. Otherwise the dialog is
        /// printed and answered by Responder, or by its default button.
        /// </summary>
        public int Show(IntPtr owner, out bool verificationChecked, out int radioButtonResult)
        {
            radioButtonResult = 0;
            int remembered = HideableDialogSettingsDictionary.GetResult(Id);
            if (remembered > 0)
            {
                verificationChecked = VerificationChecked;
                return remembered;
            }
            Shown.Add(this);
            Console.WriteLine($"[task dialog {Id}] {WindowTitle}: {MainInstruction} {ContentText} {ExpandedText}".TrimEnd());
            int result = Responder?.Invoke(this) ?? DefaultButton;
            verificationChecked = VerificationChecked;
            return result;
        }
    }

    /// <summary>
    /// Results remembered by dialog id for this session; -1 means none.
    /// </summary>
    public class HideableDialogSettings
    {
        private readonly Dictionary<string, int> _results = new();

        public bool ContainsKey(string id) => _results.ContainsKey(id);
        public bool Remove(string id) => _results.Remove(id);
        public void Add(TaskDialog dialog) => _results[dialog.Id] = -1;
        public int GetResult(string id) => _results.TryGetValue(id, out var result) ? result : -1;
        public void SetResult(string id, int result) => _results[id] = result;
    }
}
