// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: times a
// plug-in's start-up phase and says how long it took, or that it stopped without completing.
using System.Diagnostics;

namespace ForgeCore;

public sealed class StartupTiming : IDisposable
{
    private readonly string _pluginId;
    private readonly Action<string> _log;
    private readonly string _phase;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _said;

    public StartupTiming(string pluginId, Action<string> log, string phase)
    {
        _pluginId = pluginId;
        _log = log;
        _phase = phase;
    }

    /// <summary>Says the phase ended with the given outcome, and its time.</summary>
    public void Complete(string outcome)
    {
        if (_said) return;
        _said = true;
        _log($"{_pluginId} {_phase}: {outcome} in {_clock.Elapsed.TotalMilliseconds:0} ms");
    }

    /// <summary>Leaving the phase without Complete (it threw) is said too.</summary>
    public void Dispose()
    {
        if (_said) return;
        _said = true;
        _log($"{_pluginId} {_phase}: stopped without completing after {_clock.Elapsed.TotalMilliseconds:0} ms");
    }
}
