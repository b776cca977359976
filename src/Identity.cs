using System;
using System.Collections.Generic;

// Who this player is, and what is kept for them between starts: a GUID made once (so the network ID stays the same),
// the wallet, the settings, the checkpoint and whether the tutorial was played.
public class Identity
{
    private string path;
    private Guid guid;

    public int candy = 0;
    public int gems = 0;
    public int checkpoint = 0;
    public bool sound = true;
    public bool music = true;
    public bool tutorialPlayed = false;

    public Identity()
    {
        path = CandyCave.persistentDataPath + "/identity.hex";
        List<Dictionary<string, object>> entries = CandyCaveFile.Load(path);
        if (entries != null && entries.Count > 0)
        {
            Dictionary<string, object> entry = entries[0];
            guid = new Guid((string)entry["guid"]);
            candy = (int)entry["candy"];
            gems = (int)entry["gems"];
            checkpoint = (int)entry["checkpoint"];
            sound = (bool)entry["sound"];
            music = (bool)entry["music"];
            tutorialPlayed = (bool)entry["tutorial"];
        }
        else
        {
            guid = Guid.NewGuid();
            Save();
        }
    }

    public void Save()
    {
        Map entry = new Map {
            {"guid", guid.ToString()},
            {"candy", candy},
            {"gems", gems},
            {"checkpoint", checkpoint},
            {"sound", sound},
            {"music", music},
            {"tutorial", tutorialPlayed}
        };
        CandyCaveFile.Save(path, new List<Dictionary<string, object>> { entry });
    }

    public byte[] GetGUIDBytes()
    {
        return guid.ToByteArray();
    }

    public int GetCandy()
    {
        return candy;
    }

    public int GetGems()
    {
        return gems;
    }
}
