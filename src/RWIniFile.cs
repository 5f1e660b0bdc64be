using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalraDex
{
    /// <summary>
    /// Writes values into the flashing tool's ini files with plain file I/O. Section and key names
    /// are matched without regard to case, and every line that is not written stays as it was.
    /// </summary>
    public class RWIniFile
    {
        public void IniWriteValue(string Section, string Key, string Value, string filePath)
        {
            List<string> lines = File.Exists(filePath) ? File.ReadAllLines(filePath, Encoding.Default).ToList() : new List<string>();
            // Index after the last non-blank line of the section, where a missing key goes.
            int insertAt = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    if (inSection)
                    {
                        break;
                    }
                    inSection = string.Equals(line.TrimStart('[').Split(']')[0].Trim(), Section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        insertAt = i + 1;
                    }
                }
                else if (inSection && line.Length > 0)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = Key + "=" + Value;
                        File.WriteAllLines(filePath, lines, Encoding.Default);
                        return;
                    }
                    insertAt = i + 1;
                }
            }
            if (insertAt < 0)
            {
                lines.Add("[" + Section + "]");
                insertAt = lines.Count;
            }
            lines.Insert(insertAt, Key + "=" + Value);
            File.WriteAllLines(filePath, lines, Encoding.Default);
        }
    }
}
