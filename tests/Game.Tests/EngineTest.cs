// Test helpers: each test starts from a fresh engine and its own PlayerPrefs folder, and runs frames as the player does.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            Engine.Reset();
            Directory.CreateDirectory(DataFolder);
            Player.Program.Setup(false, DataFolder);
            Engine.Boot();
        }

        /// <summary>Runs frames of the player's length for <paramref name="seconds"/> of game time.</summary>
        protected static void Run(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / Player.Program.FrameTime);
            for (int i = 0; i < frames; i++) Engine.Step(Player.Program.FrameTime);
        }

        /// <summary>Runs frames until <paramref name="done"/> holds, giving servers real time to answer.</summary>
        protected static void RunUntil(Func<bool> done, float timeoutSeconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > timeoutSeconds) throw new TimeoutException("condition not met in time");
                Engine.Step(Player.Program.FrameTime);
                Thread.Sleep(1);
            }
        }

        /// <summary>A click on the shown element of that name (a button first), then time for a fade and the debounce.</summary>
        protected static void Click(string name)
        {
            var target = new[] { UIToolkitHost.Find<Button>(name), UIToolkitHost.Find(name) }.FirstOrDefault(UIToolkitHost.IsShown);
            Assert.True(UIToolkitHost.Click(target), $"nothing shown called '{name}' takes a click");
            Run(0.6f);
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
