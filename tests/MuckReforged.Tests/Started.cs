/*
 * Builds the shared plugin lazily on first use and makes packets the way registered handlers
 * receive them. Test parallelization is turned off so that tests sharing this one instance and
 * Unity's static state run one at a time.
 */
using System;
using System.IO;
using MuckReforged;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuckReforged.Tests;

// The plugin, started once for the whole run as the example starts it.
static class Started
{
    static readonly Lazy<Plugin> plugin = new(() =>
    {
        // The process id keeps this run's temporary root apart from other runs.
        string root = Path.Combine(Path.GetTempPath(), "muck-reforged-tests-" + Environment.ProcessId);
        var started = (Plugin)Host.Start(root);
        Host.Frames(2);
        return started;
    });

    internal static Plugin Plugin => plugin.Value;

    // A packet holding the values, as a registered handler reads it.
    internal static Packet Written(params object[] values)
    {
        var packet = new Packet();
        foreach (object value in values)
            switch (value)
            {
                case bool flag: packet.Write(flag); break;
                case byte small: packet.Write(small); break;
                case int number: packet.Write(number); break;
                case long wide: packet.Write(wide); break;
                case float real: packet.Write(real); break;
                case string text: packet.Write(text); break;
                case Vector3 vector: packet.Write(vector); break;
            }
        // Rewrapping the written bytes gives a fresh packet that reads from its start. Values of
        // any other type are skipped and nothing is written for them.
        return new Packet(packet.ToArray());
    }
}
