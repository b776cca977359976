/*
 * Reads and writes files either as plain text or as a list of dictionaries packed with MsgPack and
 * stored as a hex string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsgPack;

// Files under CandyCave.persistentDataPath: plain text, or a list of entries kept as the hex text of their MsgPack.
public static class CandyCaveFile
{
    public static string LoadText(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllText(path);
    }

    public static void Save(string path, string text)
    {
        string directory = Path.GetDirectoryName(path);
        // For a bare file name, Path.GetDirectoryName gives an empty string and no directory is
        // made.
        if (directory != string.Empty)
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(path, text);
    }

    public static List<Dictionary<string, object>> Load(string path)
    {
        string text = LoadText(path);
        // A missing file gives null.
        if (text == null)
        {
            return null;
        }
        try
        {
            // The text is trimmed and then read as hex. The top level must be a list, and each
            // entry must be a dictionary.
            return ((List<object>)new BoxingPacker().Unpack(Convert.FromHexString(text.Trim()))).ConvertAll(entry => (Dictionary<string, object>)entry);
        }
        catch (Exception e)
        {
            // Bad hex, bad MsgPack or a wrong shape is logged and gives null, the same as a
            // missing file.
            CandyCave.Log("Could not read " + path + ": " + e.Message);
            return null;
        }
    }

    public static void Save(string path, List<Dictionary<string, object>> entries)
    {
        Save(path, Convert.ToHexString(new BoxingPacker().Pack(entries)));
    }
}
