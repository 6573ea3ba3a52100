/*
 * Keeps a bounded undo stack of fragment versions, each holding its text, history id and temporary
 * document path.
 */
using System.Collections.Generic;

namespace ZENVEVAN.Core.Services;

public sealed record FragmentVersion(string Text, int HistoryId, string TempDocxPath);

public sealed class FragmentVersionHistory
{
    private readonly List<FragmentVersion> _versions = [];
    public bool CanUndo => _versions.Count > 0;
    public void Push(FragmentVersion version)
    {
        _versions.Add(version);
        // Past ten entries the oldest is dropped, so Undo can go back at most ten pushes.
        if (_versions.Count > 10) _versions.RemoveAt(0);
    }

    public FragmentVersion? Undo()
    {
        if (_versions.Count == 0) return null;
        var v = _versions[^1];
        _versions.RemoveAt(_versions.Count - 1);
        return v;
    }
    public void Clear() => _versions.Clear();
}
