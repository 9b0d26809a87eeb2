using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

// The mod's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileNor.Tests;

/// <summary>
/// Starts the host stand-in (stubs/Host) in a folder of its own, as a player would: it loads the
/// built mod from its Mods folder, runs the commands and saves the preferences there.
/// </summary>
internal sealed class HostRun
{
    private static readonly string HostDll = typeof(HostRun).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDll").Value;

    public readonly string Dir = Directory.CreateTempSubdirectory("prilenor-").FullName;

    public string CfgPath => Path.Combine(Dir, "UserData", "MelonPreferences.cfg");

    /// <summary>Runs the host on the commands, one a line, and returns what it printed.</summary>
    public string Run(string commands)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{HostDll}\"")
        {
            WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        using Process p = Process.Start(psi);
        p.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.DoesNotContain("[ERROR]", output);
        Assert.DoesNotContain("error: ", output);
        return output;
    }

    /// <summary>One run in a new folder; commands are separated by "; ".</summary>
    public static string Play(string commands) => new HostRun().Run(commands);

    /// <summary>Every value printed under a "name: value" line, in order.</summary>
    public static List<string> Values(string output, string key) => output.Split('\n')
        .Where(l => l.StartsWith(key + ": ")).Select(l => l.Substring(key.Length + 2).Trim()).ToList();

    /// <summary>The numbers in a printed value, e.g. "(1.00, 2.00, 3.00)" or "RGBA(...)".</summary>
    public static float[] Numbers(string value) => System.Text.RegularExpressions.Regex
        .Matches(value, @"-?\d+(\.\d+)?").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

    public static Vector3 Vec(string value)
    {
        float[] n = Numbers(value);
        return new Vector3(n[0], n[1], n[2]);
    }

    /// <summary>The player's position at each status.</summary>
    public static List<Vector3> Positions(string output) => Values(output, "position").Select(Vec).ToList();

    /// <summary>Each printed "show NAME" block, as its lines.</summary>
    public static List<string[]> Shows(string output, string name)
    {
        var blocks = new List<string[]>();
        string[] lines = output.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith(name + ": active ")) continue;
            int j = i + 1;
            while (j < lines.Length && lines[j].StartsWith(" ")) j++;
            blocks.Add(lines[i..j]);
        }
        return blocks;
    }

    /// <summary>The value after "key" on the first line of the block that holds it.</summary>
    public static string Field(string[] block, string key)
    {
        string line = block.First(l => l.Contains(key));
        return line.Substring(line.IndexOf(key, StringComparison.Ordinal) + key.Length).Trim();
    }

    /// <summary>A material property from a show block, e.g. "_NormalStrength".</summary>
    public static float Prop(string[] block, string name) => float.Parse(Field(block, name + " = "), CultureInfo.InvariantCulture);

    /// <summary>The lowest and highest vertex y of the shown mesh.</summary>
    public static (float Lo, float Hi) YRange(string[] block)
    {
        float[] n = Numbers(Field(block, "vertices, y "));
        return (n[0], n[1]);
    }
}
