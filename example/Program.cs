// The engine's part: the player loop. Builds the main scene, starts the server as the server build
// would, runs frames in real time, types standard input's lines and prints the screen's texts.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Mirror;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        MainScene scene = MainScene.Build();
        scene.network.StartServer();
        ScreenPrinter screen = new ScreenPrinter();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string l = Console.ReadLine(); l != null; l = Console.ReadLine()) { lines.Add(l); }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0, nextInput = 0, end = double.MaxValue;
        while (clock.Elapsed.TotalSeconds < end)
        {
            Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            Host.Frame((float)(now - last));
            last = now;
            screen.Print(Console.Out);
            if (!scene.ReadyForInput || now < nextInput) { continue; }
            if (lines.TryTake(out string line))
            {
                scene.Type(line);
                nextInput = now + 0.5;
            }
            else if (lines.IsCompleted && end == double.MaxValue)
            {
                end = now + 3;
            }
        }
    }
}

public partial class MainScene
{
    public bool ReadyForInput => NetworkClient.isConnected && app.localPlayer != null;

    /// <summary>One line of keyboard: [K1+K2] presses keys together; on the title screen a line is the
    /// username and submit is clicked; afterwards it is typed into the chat input and Return is pressed.</summary>
    public void Type(string line)
    {
        Match chord = Regex.Match(line, @"^\[(.+)\]$");
        if (chord.Success)
        {
            Host.Press(chord.Groups[1].Value.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray());
        }
        else if (title.gameObject.activeInHierarchy)
        {
            title.usernameInput.text = line;
            title.submitButton.OnPointerClick(null);
        }
        else if (app.inputField.interactable)
        {
            app.inputField.text = line;
            Host.Press(KeyCode.Return);
        }
    }

    /// <summary>Runs frames with a fixed step, as tests do.</summary>
    public static void Run(float seconds, float step = 0.1f)
    {
        for (float t = 0; t < seconds; t += step) { Host.Frame(step); }
    }
}
