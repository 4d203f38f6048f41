// Stand-in for the Unity engine: UnityEngine.SceneManagement. Scenes are built in code and registered by name.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static string pending;

        // The program that starts the player says how each scene is built.
        public static void RegisterScene(string sceneName, Action build)
        {
            scenes[sceneName] = build;
        }

        // Destroys all objects and builds the scene. During a frame or a command it happens at the end of the
        // frame (like Unity); called from the host or a test between frames, at once.
        public static void LoadScene(string sceneName)
        {
            if (!scenes.ContainsKey(sceneName))
            {
                throw new ArgumentException("Scene '" + sceneName + "' is not registered.");
            }
            pending = sceneName;
            if (!Player.Busy)
            {
                LoadPending();
            }
        }

        internal static void LoadPending()
        {
            if (pending == null)
            {
                return;
            }
            string name = pending;
            pending = null;
            Lifecycle.DestroyAll();
            scenes[name]();
        }
    }
}
