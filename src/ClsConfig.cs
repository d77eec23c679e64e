/*
 * Reads key=value lines from a fixed path into the shared ConfigList, trimming values and trimming
 * and upper-casing keys; it returns false when the file is missing.
 */
using System;
using System.Collections;
using System.IO;

namespace BrireLor
{
    class ClsConfig
    {
        public static Hashtable ConfigList = new Hashtable();

        public static bool ConfigReadFile()
        {
            string path = @"c:\belmerix\dbconfig.txt";
            if (!File.Exists(path))
                return false;
            foreach (string line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                // A line with no = or starting with = is skipped, and a repeated key keeps its
                // last value.
                if (i > 0)
                    ConfigList[line.Substring(0, i).Trim().ToUpper()] = line.Substring(i + 1).Trim();
            }
            return true;
        }
    }
}
