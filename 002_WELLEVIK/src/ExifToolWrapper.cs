using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace WELLEVIK
{
    /// <summary>
    /// Reads a photo's tags with exiftool: exiftool.exe beside the program where there is one,
    /// else the exiftool on the PATH. The tags are exiftool's short names with its printed values,
    /// as "exiftool -s" gives them.
    /// </summary>
    internal class ExifToolWrapper
    {
        private List<ExifTagItem> _Tags = new List<ExifTagItem>();

        /// <summary>
        /// With group set, each tag also gets its group name (exiftool -G). A file or program that
        /// can't be read leaves no tags.
        /// </summary>
        public void Run(string file, bool group)
        {
            _Tags.Clear();
            string path = Path.Combine(Program.Path, "exiftool.exe");
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = File.Exists(path) ? path : "exiftool";
                    process.StartInfo.Arguments = (group ? "-s -G " : "-s ") + "\"" + file + "\"";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.StandardError.ReadToEndAsync();

                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        ExifTagItem tag = new ExifTagItem();
                        if (group && line.StartsWith("["))
                        {
                            int end = line.IndexOf(']');
                            if (end < 0) continue;
                            tag.group = line.Substring(1, end - 1);
                            line = line.Substring(end + 1);
                        }
                        int colon = line.IndexOf(": ");
                        if (colon < 0) continue;
                        tag.name = line.Substring(0, colon).Trim();
                        tag.value = line.Substring(colon + 2);
                        _Tags.Add(tag);
                    }
                    process.WaitForExit();
                }
            }
            catch
            {
                _Tags.Clear();
            }
        }

        public ExifTagItem? Find(string name)
        {
            foreach (ExifTagItem tag in _Tags)
            {
                if (tag.name == name)
                    return tag;
            }
            return null;
        }
    }
}
