/*
 * Stand-in for KKAPI and ExtensibleSaveFormat, which can't run here: the scene save/load events and
 * the per-scene extended data store that the plug-in uses. The stand-in Studio scene (Game.cs)
 * raises the events and writes the store into its scene file.
 */
using System;
using System.Collections.Generic;
using ExtensibleSaveFormat;
using Studio;

namespace KKAPI.Studio.SaveLoad
{
    public sealed class SceneLoadEventArgs : EventArgs
    {
        /// <summary>Each object's key in the saved scene mapped to the object made anew on load.</summary>
        public IReadOnlyDictionary<int, ObjectCtrlInfo> LoadedObjects { get; }

        public SceneLoadEventArgs(IReadOnlyDictionary<int, ObjectCtrlInfo> loadedObjects)
        {
            LoadedObjects = loadedObjects;
        }
    }

    public static class StudioSaveLoadApi
    {
        public static event EventHandler SceneSave;
        public static event EventHandler<SceneLoadEventArgs> SceneLoad;

        /// <summary>Host side: the scene is being saved; handlers write their extended data.</summary>
        public static void RaiseSceneSave()
        {
            SceneSave?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Host side: a scene was loaded and its extended data is in place.</summary>
        public static void RaiseSceneLoad(IReadOnlyDictionary<int, ObjectCtrlInfo> loadedObjects)
        {
            SceneLoad?.Invoke(null, new SceneLoadEventArgs(loadedObjects));
        }
    }
}

namespace ExtensibleSaveFormat
{
    public sealed class PluginData
    {
        public int version;
        public Dictionary<string, object> data = new Dictionary<string, object>();
    }

    public static class ExtendedSave
    {
        /// <summary>The current scene's data, by plug-in id.</summary>
        public static readonly Dictionary<string, PluginData> SceneData = new Dictionary<string, PluginData>();

        public static void SetSceneExtendedDataById(string id, PluginData extendedFormatData)
        {
            SceneData[id] = extendedFormatData;
        }

        public static PluginData GetSceneExtendedDataById(string id)
        {
            return SceneData.TryGetValue(id, out PluginData data) ? data : null;
        }
    }
}
