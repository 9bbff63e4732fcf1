// The start: does the Unity player's part for the game's scripts. It sets the application's paths, boots the
// engine stand-in, registers the scenes and prefabs, loads the first scene and runs 60 frames a second until
// Application.Quit, reading the host's typed commands (click, type, press, release, key, keyup, drag, wait, show, party, quit) on stdin.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Player
{
    public static class Program
    {
        public const float FrameTime = 1f / 60f;

        public static int Main(string[] args)
        {
            string scene = "Home";
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--scene") scene = args[i + 1];

            Setup(args.Contains("-batchmode", StringComparer.OrdinalIgnoreCase));
            Engine.Boot();
            Engine.LoadFirstScene(scene);

            var commands = new Commands(Console.Out);
            var input = new Thread(() => commands.ReadFrom(Console.In)) { IsBackground = true };
            input.Start();

            var clock = Stopwatch.StartNew();
            long frame = 0;
            while (!Engine.QuitRequested)
            {
                commands.RunDue();
                if (Engine.QuitRequested) break;
                Engine.Step(FrameTime);
                frame++;
                var ahead = TimeSpan.FromSeconds(frame * FrameTime) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
            }
            return Engine.ExitCode;
        }

        /// <summary>The player's paths and registrations; tests call it with their own data folder.</summary>
        public static void Setup(bool batchMode, string persistentDataPath = null)
        {
            Application.dataPath = FindAssets();
            if (persistentDataPath != null) Application.persistentDataPath = persistentDataPath;
            Application.isBatchMode = batchMode;
            foreach (var provider in SignIn.PlatformSignIn.Offered) LoginProviders.Register(provider);
            // The game's style sheets are not here, so the host names what they hide: the UI kit's pages until current,
            // its popups until open, and the hiding classes.
            UIToolkitHost.HiddenClasses.UnionWith(new[] { "is-hidden", "topbar--hidden", "overlay--hidden", "lb-me--hidden", "match--hidden", "hud-square--gone" });
            UIToolkitHost.HiddenByStyle = e => e.parent?.name switch
            {
                "Screens" => !e.ClassListContains(UITKScreen.CurrentClass),
                "Popups" => !e.ClassListContains(UITKPopup.OpenClass),
                _ => false,
            };
            Scenes.RegisterAll();
        }

        /// <summary>The project's Assets folder: beside the build or above the working folder.</summary>
        private static string FindAssets()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Assets")) && File.Exists(Path.Combine(dir.FullName, "Game.csproj")))
                        return Path.Combine(dir.FullName, "Assets");
            return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        }
    }
}
