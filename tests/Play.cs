using System;
using System.IO;
using BepInEx.Configuration;
using StarPlatinumMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's own session, shared by every test: the plug-in is loaded once, since Harmony's
/// patches are global to the process, in a new folder, so the config file starts from its defaults.</summary>
static class Play
{
    public static Host Host;
    public static readonly string LoadLog;

    static Play()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        LoadLog = Capture(() => Host = new Host(false));
    }

    public static string Capture(Action act)
    {
        TextWriter old = Console.Out;
        StringWriter sw = new StringWriter();
        Console.SetOut(sw);
        try { act(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }

    /// <summary>Typed commands, as a player types them; returns what they printed.</summary>
    public static string Run(params string[] lines)
    {
        return Capture(() => { foreach (string l in lines) Host.Do(l); });
    }

    /// <summary>A new session after every cooldown has run out, as the server or a client.</summary>
    public static string Fresh(bool client = false)
    {
        Host.Client = client;
        return Run("start", "wait 30");
    }

    /// <summary>A new session in which the stand is bought at the terminal.</summary>
    public static string Bought(bool client = false)
    {
        return Fresh(client) + Run("sell 1000", "type star platinum", "type confirm");
    }

    /// <summary>Binds the mod's settings to a file that starts as text, runs check with its path, then
    /// binds them back to the session's file.</summary>
    public static void WithSettings(string text, Action<string> check)
    {
        string path = Path.GetFullPath("other.cfg");
        File.WriteAllText(path, text);
        try
        {
            StarPlatinumConfig.Bind(new ConfigFile(path, true));
            check(path);
        }
        finally { StarPlatinumConfig.Bind(new ConfigFile("BepInEx/config/local.starplatinum.cfg", true)); }
    }
}
