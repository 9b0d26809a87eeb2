// The host stand-in: plays MelonLoader (loads the mods in its Mods folder, applies their Harmony
// patches, calls their callbacks in MelonLoader's order, saves the preferences) and the game (its
// world, frame loop and typed commands). See shared/HOST.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace Host;

internal static class Program
{
    private static readonly List<MelonMod> s_mods = new List<MelonMod>();
    private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
    private static string[] s_keys = new string[0];
    private static int s_clock = 1200;

    private static int Main()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        World.Boot();
        LoadMods(Path.Combine(AppContext.BaseDirectory, "Mods"));
        LoadScene("Menu");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line == "quit") break;
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) { Console.WriteLine($"error: {line}: {e.Message}"); }
        }
        MelonPreferences.Save();
        return 0;
    }

    private static void LoadMods(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p))
        {
            Assembly asm = Assembly.LoadFrom(path);
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) continue;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            new Harmony(info.Name).PatchAll(asm);
            Console.WriteLine($"Melon loaded: {info.Name} v{info.Version} by {info.Author}");
            s_mods.Add(mod);
            Call(mod, m => m.OnInitializeMelon());
        }
    }

    /// <summary>A mod's callback; as MelonLoader does, an exception is logged and play goes on.</summary>
    private static void Call(MelonMod mod, Action<MelonMod> a)
    {
        try { a(mod); }
        catch (Exception e) { mod.LoggerInstance.Warning("[ERROR] " + e); }
    }

    private static void LoadScene(string name)
    {
        foreach (GameObject go in UnityEngine.Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Kept).ToList())
            UnityEngine.Object.Destroy(go);
        if (TimeManager.InstanceExists) s_clock = TimeManager.Instance.CurrentTime;
        if (name == "Main") World.BuildMain(s_clock);
        int index = name == "Menu" ? 0 : name == "Main" ? 1 : 2;
        foreach (MelonMod m in s_mods) Call(m, x => x.OnSceneWasLoaded(index, name));
        foreach (MelonMod m in s_mods) Call(m, x => x.OnSceneWasInitialized(index, name));
    }

    /// <summary>Calls a Unity message (Update, LateUpdate) on every active, enabled behaviour that has it.</summary>
    private static void Message(string name)
    {
        foreach (MonoBehaviour mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!mb.isActiveAndEnabled) continue;
            var key = (mb.GetType(), name);
            if (!s_messages.TryGetValue(key, out MethodInfo mi))
                s_messages[key] = mi = mb.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            mi?.Invoke(mb, null);
        }
    }

    private static void Frame()
    {
        // Every frame here is a fixed 1/60 s, unlike the running game, whose frame time varies.
        Time.Advance(1f / 60f);
        GameInput.BeginFrame(s_keys);
        Message("Update");
        foreach (CharacterController cc in UnityEngine.Object.FindObjectsOfType<CharacterController>()) cc.CheckTriggers();
        foreach (MelonMod m in s_mods) Call(m, x => x.OnUpdate());
        Message("LateUpdate");
        foreach (MelonMod m in s_mods) Call(m, x => x.OnLateUpdate());
        Camera.main?.Render();
        GUI.Drawn.Clear();
        // OnGUI runs once a frame here. Unity calls OnGUI once for each GUI event, at least layout
        // and repaint, so under MelonLoader a mod gets several calls a frame.
        foreach (MelonMod m in s_mods) Call(m, x => x.OnGUI());
    }

    private static void Run(string[] a)
    {
        switch (a[0])
        {
            case "scene": LoadScene(a[1]); break;
            case "input": s_keys = a.Skip(1).ToArray(); break;
            case "frames":
                for (int i = int.Parse(a[1]); i > 0; i--) Frame();
                break;
            case "look":
                PlayerCamera pc = PlayerCamera.Instance;
                pc.Yaw = float.Parse(a[1]);
                pc.Pitch = float.Parse(a[2]);
                pc.LateUpdate();
                break;
            case "time":
                s_clock = int.Parse(a[1]);
                if (TimeManager.InstanceExists) TimeManager.Instance.CurrentTime = s_clock;
                break;
            case "quality":
                Settings.Instance.GraphicsSettings.GraphicsQuality = (EGraphicsQuality)int.Parse(a[1]);
                break;
            case "set":
                MelonPreferences.Categories.First(c => c.Identifier == "PrileNor").GetEntry(a[1]).ValueText = a[2];
                break;
            case "teleport":
                PlayerMovement.Instance.Teleport(new Vector3(float.Parse(a[1]), float.Parse(a[2]), float.Parse(a[3])), true);
                break;
            case "status": Print.Status(); break;
            case "objects": Print.Objects(); break;
            case "show": Print.Show(string.Join(' ', a.Skip(1))); break;
            default: Console.WriteLine("unknown command: " + a[0]); break;
        }
    }
}
