using System;

namespace Dradelor.Utils
{
    /// <summary>
    /// Asks the view for a folder; the handler sets SelectedFolder, left empty when none was chosen.
    /// </summary>
    public class BrowseFoldersEventArgs : EventArgs
    {
        public string SelectedFolder { get; set; }
    }
}
