namespace BrowserSeguro;

/// <summary>
/// Idle clock of the protected session, on the Environment.TickCount64 clock. Only idle expiry
/// locks; switching windows does not.
/// </summary>
internal sealed class SessionActivity
{
    long last = Environment.TickCount64;

    // Milliseconds of inactivity before the session locks.
    internal long Timeout { get; set; } = 900000;

    internal void Reset(long now) => last = now;

    // An older input tick never moves the last activity back.
    internal void Observe(long tick) => last = Math.Max(last, tick);

    internal bool Expired(long now) => now - last >= Timeout;
}
