// Part of the working replacement for the cloud files dialog library: the dialog window itself, a
// plain WPF window. It lists a folder through the caller's navigation, goes into a folder on a
// double click and back up through the path above the list, and returns the chosen file, or for a
// save the name typed and the package check box.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AcCloudFilesDialog.Interfaces;
using Names = AcCloudFilesDialog.Interfaces.DialogLocalizationStringNames;

namespace AcCloudFilesDialog.Views
{
    public class CloudDialog : Window
    {
        private readonly IFileSystemNavigation _navigation;
        private readonly IDialogLocalization _localization;
        private readonly IErrorDialog _errorDialog;
        private readonly bool _isSave;
        private readonly List<IFileSystemItem> _path;
        private readonly ComboBox _pathBox = new ComboBox();
        private readonly ListBox _list = new ListBox();
        private readonly TextBox _name = new TextBox();
        private readonly CheckBox _package = new CheckBox();

        public CloudDialog(IFileSystemNavigation navigation, IDialogLocalization localization, IErrorDialog errorDialog,
            List<IFileSystemItem> path, bool isSave, bool hasDependencies)
        {
            _navigation = navigation;
            _localization = localization;
            _errorDialog = errorDialog;
            _isSave = isSave;
            _path = path.Where(i => i.IsFolder).ToList();
            _name.Text = path.LastOrDefault(i => !i.IsFolder)?.Name ?? "";
            Title = Text(isSave ? Names.SaveDialogTitle : Names.OpenDialogTitle);
            Width = 640;
            Height = 480;

            _list.DisplayMemberPath = nameof(IFileSystemItem.Name);
            _list.MouseDoubleClick += (s, e) => OnItemChosen();
            _list.SelectionChanged += (s, e) => { if (_list.SelectedItem is IFileSystemItem { IsFolder: false } file) _name.Text = file.Name; };
            _pathBox.SelectionChanged += (s, e) => OnPathChosen();
            _name.ToolTip = Text(Names.ForbiddenCharactersToolTipText);
            _package.Content = Text(Names.PackageReferencedFilesWithDrawingText);
            _package.Visibility = isSave && hasDependencies ? Visibility.Visible : Visibility.Collapsed;

            var ok = new Button { Content = Text(isSave ? Names.SaveButtonLabel : Names.OpenButtonLabel), IsDefault = true, MinWidth = 80 };
            ok.Click += (s, e) => OnItemChosen();
            var cancel = new Button { Content = Text(Names.CancelButtonLabel), IsCancel = true, MinWidth = 80 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new DockPanel { Margin = new Thickness(8) };
            AddDocked(panel, new Label { Content = Text(isSave ? Names.SaveInText : Names.OpenFromText) }, Dock.Top);
            AddDocked(panel, _pathBox, Dock.Top);
            AddDocked(panel, buttons, Dock.Bottom);
            AddDocked(panel, _package, Dock.Bottom);
            AddDocked(panel, _name, Dock.Bottom);
            AddDocked(panel, new Label { Content = Text(Names.FileNameText) }, Dock.Bottom);
            panel.Children.Add(_list);
            Content = panel;
            Loaded += (s, e) => ShowFolder();
        }

        public IFileSystemItem SelectedFile { get; private set; }
        public IFileSystemItem Folder => _path.LastOrDefault();
        public string FileName { get; private set; }
        public bool Package => _package.IsChecked == true && _package.Visibility == Visibility.Visible;

        private string Text(Names name) => _localization.GetString(name);

        private static void AddDocked(DockPanel panel, UIElement element, Dock dock)
        {
            DockPanel.SetDock(element, dock);
            panel.Children.Add(element);
        }

        /// <summary>
        /// Lists the folder at the end of the path; a navigation error goes to the error dialog,
        /// which retries or closes the dialog.
        /// </summary>
        private async void ShowFolder()
        {
            _pathBox.ItemsSource = _path.Select(i => i.Name).ToList();
            _pathBox.SelectedIndex = _path.Count - 1;
            while (true)
            {
                try
                {
                    var items = await _navigation.ListFolderAsync(Folder);
                    _list.ItemsSource = _isSave ? items : items.Where(i => i.IsFolder || IsDrawing(i.Name)).ToList();
                    return;
                }
                catch (UserCanceledException)
                {
                    DialogResult = false;
                    return;
                }
                catch (FileSystemNavigationException ex)
                {
                    if (_errorDialog.ShowErrorDialog(ex) == ErrorDialogResult.Cancel)
                    {
                        DialogResult = false;
                        return;
                    }
                }
            }
        }

        private static bool IsDrawing(string name)
        {
            var extension = Path.GetExtension(name).ToLowerInvariant();
            return extension == ".dwg" || extension == ".dwgzip";
        }

        private void OnPathChosen()
        {
            if (_pathBox.SelectedIndex >= 0 && _pathBox.SelectedIndex < _path.Count - 1)
            {
                _path.RemoveRange(_pathBox.SelectedIndex + 1, _path.Count - _pathBox.SelectedIndex - 1);
                ShowFolder();
            }
        }

        private void OnItemChosen()
        {
            if (_list.SelectedItem is IFileSystemItem { IsFolder: true } folder)
            {
                _path.Add(folder);
                ShowFolder();
                return;
            }
            if (!_isSave)
            {
                SelectedFile = _list.SelectedItem as IFileSystemItem;
                if (SelectedFile is { IsFolder: false })
                    DialogResult = true;
                return;
            }
            var name = _name.Text.Trim();
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show(this, Text(Names.ForbiddenCharactersToolTipText), Title);
                return;
            }
            FileName = Path.ChangeExtension(name, Package ? ".dwgzip" : ".dwg");
            SelectedFile = (_list.ItemsSource as IEnumerable<IFileSystemItem>)?
                .FirstOrDefault(i => !i.IsFolder && string.Equals(i.Name, FileName, StringComparison.OrdinalIgnoreCase));
            if (SelectedFile != null && MessageBox.Show(this, Text(Names.SaveOverwriteFileConfirmationText),
                    Text(Names.SaveOverwriteFileConfirmationCaption), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            DialogResult = true;
        }
    }
}
