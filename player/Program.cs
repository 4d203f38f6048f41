// The start: reads the settings, registers and loads the scene "AppScene" and runs the player loop,
// one typed command a line from standard input.
using System;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string server = "http://127.0.0.1:5080/";
        string dataDir = "data";
        RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        SystemLanguage language = SystemLanguage.English;

        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--server": server = args[i + 1]; break;
                case "--data": dataDir = args[i + 1]; break;
                case "--platform": platform = Enum.Parse<RuntimePlatform>(args[i + 1], true); break;
                case "--language": language = Enum.Parse<SystemLanguage>(args[i + 1], true); break;
                default: Console.Error.WriteLine("unknown setting " + args[i]); return;
            }
        }

        AppScene.Start(server, dataDir, platform, language);
        Player.Run(Console.In);
    }
}
