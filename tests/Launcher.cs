using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>The game stand-in started the README's way, as a child process driven by typed commands.</summary>
sealed class Launcher : IDisposable
{
    readonly Process process;
    public string Startup { get; }

    public Launcher()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var dll = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", "Launcher", "bin", bin.Parent.Name, bin.Name, "Launcher.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        });
        Startup = Do("");
    }

    /// <summary>Sends one command and returns everything printed until it is done.</summary>
    public string Do(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.WriteLine("text END");
        var output = new StringBuilder();
        for (string line; (line = process.StandardOutput.ReadLine()) != "> text END";)
            output.AppendLine(line ?? throw new InvalidOperationException("The launcher stopped:\n" + output));
        process.StandardOutput.ReadLine();
        return output.ToString();
    }

    /// <summary>Loots from the map's spawner until the named item spawns, then picks it up.</summary>
    public string Grab(string kind, string name)
    {
        for (int i = 0; i < 100; i++)
        {
            var match = Regex.Match(Do("loot " + kind), "Spawned pickup (\\d+): " + name);
            if (match.Success) return Do("pickup " + match.Groups[1].Value);
        }
        throw new InvalidOperationException(name + " never spawned.");
    }

    /// <summary>The network id of the first pickup of that name that status lists.</summary>
    public string PickupId(string name) => Regex.Match(Do("status"), "(\\d+) " + name).Groups[1].Value;

    /// <summary>Orders the piece, waits for the drone, breaks the box and places the piece.</summary>
    public string Furnish(string name)
    {
        Do("store");
        Assert.Contains("drones on their way: 1", Do("buy " + name));
        Do("wait 4");
        Assert.Contains("Placement mode: True " + name, Do("open"));
        return Do("place");
    }

    public static double Number(string output, string pattern)
        => double.Parse(Regex.Match(output, pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill();
        process.Dispose();
    }
}
