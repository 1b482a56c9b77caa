using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoHammerBuildMenu.Tests
{
    /// <summary>The plug-in as the host loads it, once in a fresh folder, and a new world for each test.</summary>
    internal static class Session
    {
        static Session()
        {
            string folder = Path.Combine(Path.GetTempPath(), "nhbm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
        }

        public static string ConfigPath => Path.Combine("BepInEx", "config", "nohammerbuildmenu.cfg");

        public static World NewWorld()
        {
            World world = World.Create();
            // The grid switch and the worn phantom hammer outlive a world, as they outlive the player in the game.
            Type plugin = World.Plugins.First().GetType();
            plugin.GetField("GridEnabled", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            plugin.GetField("_phantomHammer", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            return world;
        }

        /// <summary>A new world with the phantom hammer in hand and the wall selected.</summary>
        public static World HammerWorld()
        {
            World world = NewWorld();
            world.Play("Mouse1", "select=wood_wall");
            return world;
        }

        public static string[] Play(this World world, params string[] frames) => frames.Select(world.Frame).ToArray();

        public static ConfigEntry<T> Setting<T>(string section, string key) => World.Plugins.First().Config.Bind(section, key, default(T), "");

        /// <summary>Runs the action with a setting changed, and sets it back after.</summary>
        public static void With<T>(string section, string key, T value, Action action)
        {
            ConfigEntry<T> entry = Setting<T>(section, key);
            T before = entry.Value;
            entry.Value = value;
            try
            {
                action();
            }
            finally
            {
                entry.Value = before;
            }
        }
    }
}
