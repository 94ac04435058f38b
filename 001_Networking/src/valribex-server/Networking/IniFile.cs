using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// A Windows .ini file, written as WritePrivateProfileString writes it: sections in brackets, key=value lines.
/// A value that cannot be written is left unwritten, as that call leaves it.
/// </summary>
public class IniFile
{
    public string path;

    public IniFile(string INIPath)
    {
        path = INIPath;
    }

    public void IniWriteValue(string Section, string Key, string Value)
    {
        try
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int section = lines.FindIndex(l => l.Trim().Equals("[" + Section + "]", StringComparison.OrdinalIgnoreCase));
            if (section < 0)
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            else
            {
                int end = lines.FindIndex(section + 1, l => l.Trim().StartsWith("["));
                if (end < 0)
                    end = lines.Count;
                int key = lines.FindIndex(section + 1, end - section - 1,
                    l => l.Split('=')[0].Trim().Equals(Key, StringComparison.OrdinalIgnoreCase));
                if (key < 0)
                    lines.Insert(end, Key + "=" + Value);
                else
                    lines[key] = Key + "=" + Value;
            }
            File.WriteAllLines(path, lines.ToArray());
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
