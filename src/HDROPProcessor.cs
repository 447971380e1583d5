using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading.Tasks;

namespace DragDrop
{
    /// <summary>
    /// Reads the CF_HDROP file list that the new mail client offers for a dragged mail.
    /// </summary>
    public static class HDROPProcessor
    {
        private const short CF_HDROP = 15;
        private const int S_OK = 0;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, uint cch);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);

        /// <summary>
        /// Returns the first listed file, or null when the data holds no file list. The data is
        /// read before the task completes, as the source may free it at EndOperation.
        /// </summary>
        public static Task<EmailData> TryProcessHDROPData(IDataObject data)
        {
            var format = new FORMATETC
            {
                cfFormat = CF_HDROP,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };
            if (data.QueryGetData(ref format) != S_OK)
            {
                return Task.FromResult<EmailData>(null);
            }

            STGMEDIUM medium;
            data.GetData(ref format, out medium);
            try
            {
                if (DragQueryFile(medium.unionmember, 0xFFFFFFFF, null, 0) == 0)
                {
                    return Task.FromResult<EmailData>(null);
                }

                var name = new StringBuilder((int)DragQueryFile(medium.unionmember, 0, null, 0) + 1);
                DragQueryFile(medium.unionmember, 0, name, (uint)name.Capacity);

                // The mail client names the file after the mail's subject.
                var file = new FileInfo(name.ToString());
                return Task.FromResult(new EmailData
                {
                    FilePath = file.FullName,
                    FileType = file.Extension,
                    FileSize = file.Length,
                    Subject = Path.GetFileNameWithoutExtension(file.Name)
                });
            }
            finally
            {
                ReleaseStgMedium(ref medium);
            }
        }
    }
}
