/*
 * Holds one unlock entry's definition: identifiers, text, kind, positional arguments and optional
 * scene data. BodyIdx starts as None.
 */
using System;
using RoR2;

namespace ChallengingUnlocks;

internal class Entry
{
    public string Id, Mod, Body, Token, Title, Desc;
    public Kind Kind;
    public object[] Args;
    public string[] Scenes;
    public string SceneDesc;
    public object[] SceneArgs;
    public bool ScenesActive;
    public BodyIndex BodyIdx = BodyIndex.None;

    public Entry(string id, string mod, string body, string token, string title, string desc, Kind kind)
    {
        Id = id; Mod = mod; Body = body; Token = token; Title = title; Desc = desc; Kind = kind;
    }

    /// <summary>
    /// Read Args by position through Convert; an index past the end throws, as does a value that
    /// Convert cannot turn into the type.
    /// </summary>
    public int I(int n) { return Convert.ToInt32(Args[n]); }
    public float F(int n) { return Convert.ToSingle(Args[n]); }
    public bool B(int n) { return Convert.ToBoolean(Args[n]); }
}
