using System;
using RoR2;

namespace ChallengingUnlocks;

internal class Entry
{
    public string Id;
    public string Mod;
    public string Body;
    public string Token;
    public string Title;
    public string Desc;
    public Kind Kind;
    public object[] Args;
    public string[] Scenes;
    public string SceneDesc;
    public object[] SceneArgs;
    public bool ScenesActive;
    /// <summary>
    /// Stays None until something assigns the resolved body.
    /// </summary>
    public BodyIndex BodyIdx = BodyIndex.None;

    public Entry(string id, string mod, string body, string token, string title, string desc, Kind kind)
    {
        Id = id;
        Mod = mod;
        Body = body;
        Token = token;
        Title = title;
        Desc = desc;
        Kind = kind;
    }

    /// <summary>
    /// Args must hold index n. Convert accepts other boxed number types, and 2.5 becomes 2 because
    /// it rounds to even.
    /// </summary>
    public int I(int n)
    {
        return Convert.ToInt32(Args[n]);
    }

    public float F(int n)
    {
        return Convert.ToSingle(Args[n]);
    }

    public bool B(int n)
    {
        return Convert.ToBoolean(Args[n]);
    }
}
