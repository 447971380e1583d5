/*
 * Holds the mail fields and file details extracted from one drop; the form formats them into a
 * summary and copies the file at FilePath.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices.ComTypes;

namespace DragDrop
{
    public class EmailData
    {
        public string Subject { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public long FileSize { get; set; }
    }
}
