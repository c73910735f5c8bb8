// The host's part, played through the stand-ins in stubs/: BepInEx's preloader and chainloader load
// what the BepInEx folder holds, the game creates what it has once a world is loaded, and the engine
// runs a few seconds of frames. It makes no API calls of its own: the mods a user installs do.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalmeVik.Example
{
    public static class GameHost
    {
        public static int Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx"));

            // Three seconds of unscaled time at twenty frames a second.
            for (int i = 0; i < 60; i++)
            {
                Engine.Frame(0.05f);
            }

            // Quitting destroys the plugins, as the engine does.
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                UnityEngine.Object.Destroy(info.Instance);
            }
            return 0;
        }

        /// <summary>Runs the patchers and the plugins of a BepInEx folder, then loads a world.</summary>
        public static void Start(string root)
        {
            Preloader.Run(root);
            Chainloader.Start();

            Localization.Initialize();
            var game = new GameObject("_GameMain");
            game.AddComponent<MessageHud>();
            game.AddComponent<UnifiedPopup>();
            game.AddComponent<TextInput>();
            game.AddComponent<Hud>();
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            SceneManager.LoadScene("main");
        }
    }
}
