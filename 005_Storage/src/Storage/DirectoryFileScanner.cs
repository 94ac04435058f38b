using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Storage
{
    /// <summary>
    /// Collects the files under a folder (and its subfolders) whose names match a pattern.
    /// </summary>
    public class DirectoryFileScanner
    {
        private readonly Regex _pattern;
        private readonly List<FileInfo> _fileList = new List<FileInfo>();

        public DirectoryFileScanner(string regex)
        {
            _pattern = new Regex(regex, RegexOptions.IgnoreCase);
        }

        public List<FileInfo> FileList
        {
            get { return _fileList; }
        }

        public void WalkDirectory(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            if (!dir.Exists)
                return;
            foreach (FileInfo f in dir.GetFiles())
            {
                if (_pattern.IsMatch(f.Name))
                    _fileList.Add(f);
            }
            foreach (DirectoryInfo d in dir.GetDirectories())
                WalkDirectory(d.FullName);
        }
    }
}
