// The host's part, and no more: what BepInEx's chainloader and Unity do to start the plugin.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    public static BaseUnityPlugin Start(string root)
    {
        Paths.SetRoot(root);
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MuckReforged.dll"));
        var type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var plugin = (BaseUnityPlugin)manager.AddComponent(type);
        Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        SceneManager.LoadScene("Menu");
        return plugin;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame();
    }

    static void Main()
    {
        Start(Path.Combine(Path.GetTempPath(), "muck-reforged-example"));
        Frames(300);
    }
}
