// Stand-in for WindowsAPICodePack's file dialog (not served by NuGet here): the members the
// wizard calls, handed on to WPF's Microsoft.Win32.OpenFileDialog.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonFileDialogFilter
    {
        public string DisplayName { get; set; }
        public List<string> Extensions { get; } = new List<string>();
    }

    public class CommonOpenFileDialog
    {
        private readonly string _title;

        public CommonOpenFileDialog(string title)
        {
            _title = title;
        }

        /// <summary>
        /// This is passed on as InitialDirectory, which WPF opens whenever it is set, while the
        /// code pack's DefaultDirectory applies only when no recently used folder exists.
        /// </summary>
        public string DefaultDirectory { get; set; }
        public List<CommonFileDialogFilter> Filters { get; } = new List<CommonFileDialogFilter>();
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            var dialog = new OpenFileDialog
            {
                Title = _title,
                InitialDirectory = DefaultDirectory,
                // "ATW Archive (*.zip)|*.zip"
                Filter = string.Join("|", Filters.Select(f => string.Format("{0} ({1})|{1}",
                    f.DisplayName, string.Join(";", f.Extensions.Select(x => "*." + x)))))
            };
            if (dialog.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = dialog.FileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
