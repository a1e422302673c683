using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// The plug-in keeps static state: it starts once for this process, and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    static World() => Game.Start(new string[0]);

    public static ModelSkinController Prefab => Game.Model(Game.Body).GetComponent<ModelSkinController>();
    public static SkinDef Hoshino => Prefab.skins[1];

    // Another copy of Enforcer2Body's model, once the plug-in has started.
    public static GameObject Copy(bool withBody) => Game.Copy(withBody);

    // A copy of Enforcer2Body's model wearing the skin: a body's in a run (in combat, so no idle line), or the lobby's display model.
    public static GameObject Wear(bool withBody = true)
    {
        var model = Copy(withBody);
        if (withBody) BodyOf(model).outOfCombat = false;
        model.GetComponent<ModelSkinController>().ApplySkin(1);
        return model;
    }

    public static CharacterBody BodyOf(GameObject model) => model.GetComponent<CharacterModel>().body;

    // The sounds posted on source while act runs.
    public static string[] Posted(GameObject source, Action act)
    {
        var count = AkSoundEngine.posted.Count;
        act();
        return AkSoundEngine.posted.Skip(count).Where(p => p.gameObject == source).Select(p => p.eventName).ToArray();
    }

    public static void Frames(float seconds)
    {
        for (var t = 0f; t < seconds - 0.001f; t += 0.1f) Frame.Run(0.1f);
    }

    // Runs the example as its own process, as its users run it, and returns what it printed.
    public static string RunExample(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        foreach (var arg in args.Prepend(Path.Combine(AppContext.BaseDirectory, "example.dll"))) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
