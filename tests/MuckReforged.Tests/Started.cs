using System;
using System.IO;
using MuckReforged;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuckReforged.Tests;

// The plugin, started once for the whole run as the example starts it.
static class Started
{
    static readonly Lazy<Plugin> plugin = new(() =>
    {
        string root = Path.Combine(Path.GetTempPath(), "muck-reforged-tests-" + Environment.ProcessId);
        var started = (Plugin)Host.Start(root);
        Host.Frames(2);
        return started;
    });

    internal static Plugin Plugin => plugin.Value;
}
