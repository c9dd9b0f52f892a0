/*
 * Starts the host program as a user does, `dotnet Host.dll DIR`, on a folder of its own, and talks
 * to it one command at a time: the output of each command ends with its status line, so the state
 * file can be read between commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ExpressionSaver.Tests;

sealed class HostProgram : IDisposable
{
    readonly Process _process;
    public readonly string Dir;

    // cfg and state, when given, are written as the settings and state files before the start.
    public HostProgram(string cfg = null, string state = null, string dir = null)
    {
        Dir = dir ?? Directory.CreateTempSubdirectory("expressionsaver").FullName;
        if (cfg != null) File.WriteAllText(Path.Combine(Dir, "example.expressionsaver.cfg"), cfg);
        if (state != null) File.WriteAllText(StatePath, state);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add(Dir);
        _process = Process.Start(start);
    }

    public string StatePath => Path.Combine(Dir, "example.expressionsaver.txt");
    public string State => File.Exists(StatePath) ? File.ReadAllText(StatePath) : "";
    public string Cfg => File.ReadAllText(Path.Combine(Dir, "example.expressionsaver.cfg"));

    // The status line of the last command: the face, the game's look and its reserved controls.
    public string Status { get; private set; }

    // What the host printed for these commands, up to the last one's status line.
    public string Do(params string[] commands)
    {
        var output = new StringBuilder();
        foreach (string command in commands)
        {
            _process.StandardInput.WriteLine(command);
            string line;
            do
            {
                line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the host ended:\n" + output);
                output.AppendLine(line);
            } while (!line.StartsWith("face:"));
            Status = line;
        }
        return output.ToString();
    }

    // Ends the input, as a user's quit does, and returns what the host printed after.
    public string Quit()
    {
        _process.StandardInput.Close();
        string rest = _process.StandardOutput.ReadToEnd();
        _process.WaitForExit();
        return rest;
    }

    public void Dispose()
    {
        if (!_process.HasExited) Quit();
        _process.Dispose();
    }
}
