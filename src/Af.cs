using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace pnDragDrop
{
    /// <summary>
    /// Paths and file helpers for the hand-over to the host program.
    /// </summary>
    public class Af
    {
        /// <summary>
        /// Folder shared with the host, ending in a directory separator.
        /// </summary>
        public string TransferPath;
        public string TempPath;

        /// <summary>
        /// The host's position file "time;x;y;...".
        /// </summary>
        public string FileZuordnung;

        /// <summary>
        /// Reads TransferPath from App.config (relative to the program's folder) and creates it.
        /// </summary>
        public void App_Init(Form form)
        {
            string transfer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["TransferPath"]);
            TransferPath = Path.GetFullPath(transfer).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(TransferPath);

            TempPath = Path.GetTempPath();
            FileZuordnung = TransferPath + "Zuordnung.txt";
        }

        /// <summary>
        /// Replaces each character that Windows forbids in a file name with '_'.
        /// </summary>
        public string File_CleanName(string name)
        {
            var clean = new StringBuilder(name);
            for (int i = 0; i < clean.Length; i++)
            {
                if (clean[i] < ' ' || "\\/:*?\"<>|".IndexOf(clean[i]) >= 0)
                {
                    clean[i] = '_';
                }
            }
            return clean.ToString();
        }

        public void file_copy(string from, string to)
        {
            File.Copy(from, to, true);
        }

        /// <summary>
        /// Writes "filePath;relativeName" to TransferPath + file name + ".cmd", the host's cue to
        /// take the file.
        /// </summary>
        public void File_WriteCmd(string filePath, string relativeName)
        {
            File_WriteAllText(TransferPath + Path.GetFileName(filePath) + ".cmd", filePath + ";" + relativeName);
        }

        public void File_WriteAllText(string path, string text)
        {
            File.WriteAllText(path, text);
        }
    }
}
