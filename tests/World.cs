using System;
using System.IO;
using System.Text.RegularExpressions;
using NearbyStore.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NearbyStore.Tests;

/// <summary>
/// The example host with its output captured; everything made is destroyed after each test, which
/// unloads the plug-in and its patches.
/// </summary>
public abstract class World : IDisposable
{
    private readonly TextWriter console = System.Console.Out;
    private readonly StringWriter output = new();
    protected readonly Host host;

    protected World()
    {
        System.Console.SetOut(output);
        host = new Host();
    }

    protected string Output => output.ToString().Replace("\r", "");

    protected int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;

    protected void Run(params string[] commands)
    {
        foreach (string command in commands) host.Execute(command);
    }

    public void Dispose()
    {
        foreach (Transform transform in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (transform && transform.parent is null) UnityEngine.Object.Destroy(transform.gameObject);
        System.Console.SetOut(console);
    }
}
