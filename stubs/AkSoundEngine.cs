// Stand-in for the game's sound engine (a device): prints and keeps what it is sent.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    public static readonly List<(string eventName, GameObject gameObject)> posted = new List<(string, GameObject)>();
    public static readonly Dictionary<string, float> rtpcValues = new Dictionary<string, float>();

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        Console.WriteLine($"[Sound] {eventName} on {gameObject?.name}");
        posted.Add((eventName, gameObject));
        return (uint)posted.Count;
    }

    public static void SetRTPCValue(string name, float value)
    {
        Console.WriteLine($"[Sound] {name} = {value}");
        rtpcValues[name] = value;
    }
}
