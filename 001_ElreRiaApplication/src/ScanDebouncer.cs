namespace ElreRia.Application;

/// <summary>Anti-rebond des codes-barres : deux lectures du même code à moins de
/// WindowMs l'une de l'autre sont une seule. Un deuxième exemplaire réel = code différent.
/// Application-only : pas d'I/O, pas d'horloge interne — le clock est passé en paramètre.</summary>
public sealed class ScanDebouncer
{
    private string? _last;
    private long _lastTicks;

    /// <param name="windowMs">Fenêtre de temps en ms entre deux lectures identiques considérées comme un seul scan.</param>
    public ScanDebouncer(int windowMs) => WindowMs = windowMs;

    public int WindowMs { get; set; }

    /// <summary>Retourne true si la lecture est acceptée (nouveau scan), false si c'est un rebond.</summary>
    public bool Accept(string code, long nowTicks)
    {
        // The window is measured from the last read, not the last accepted one, so reads of the
        // same code every 300 ms with a 500 ms window stay rejected for as long as they continue.
        var duplicate = code == _last &&
            TimeSpan.FromTicks(nowTicks - _lastTicks).TotalMilliseconds < WindowMs;
        // On met à jour _last à chaque appel (doublon ou pas) :
        // une salve code A / code A / code A donne accepté, rejeté, rejeté.
        _last = code;
        _lastTicks = nowTicks;
        return !duplicate;
    }
}
