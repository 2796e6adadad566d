using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ATEMcontrol.Kern.Atem;

/// <summary>
/// Rückgabewerte der Rückrufe an das Anschlusspaket.
/// </summary>
internal static class RueckrufFenster
{
    /// <summary>Der Aufruf ist gelungen.</summary>
    public const int S_OK = 0;
}

/// <summary>
/// Rückrufe für Sperren und Übertragungen: das Gegenstück setzt ein
/// Ereignis, auf das der Aufrufer mit Frist wartet.
/// </summary>
[ComVisible(true)]
public sealed class SperrRueckruf : IBMDSwitcherLockCallback, IDisposable
{
    private readonly ManualResetEventSlim _erhalten = new(false);

    /// <summary>
    /// Setting the event can happen on an SDK thread while Warte blocks on another; returning 0
    /// tells COM the call succeeded.
    /// </summary>
    public int Obtained()
    {
        _erhalten.Set();
        return 0;
    }

    /// <summary>
    /// Returns false when the lock is not obtained within the time limit; the event is never reset,
    /// so one instance serves one lock request.
    /// </summary>
    public bool Warte(TimeSpan frist) => _erhalten.Wait(frist);

    public void Dispose() => _erhalten.Dispose();
}

[ComVisible(true)]
public sealed class UebertragungsRueckruf : IBMDSwitcherStillsCallback, IDisposable
{
    private uint _ergebnis;
    private readonly ManualResetEventSlim _fertig = new(false);

    public uint Ergebnis => _ergebnis;

    /// <summary>
    /// Only the three final events set the result and release the waiter; all other event types are
    /// ignored.
    /// </summary>
    public int Notify(uint eventType, IBMDSwitcherFrame? frame, int index)
    {
        switch (eventType)
        {
            case 0x636D7074: // 'cmpt'
            case 0x636E636C: // 'cncl'
            case 0x6661696C: // 'fail'
                // Written before Set so a waiter that wakes up reads the final event code.
                _ergebnis = eventType;
                _fertig.Set();
                break;
        }

        return 0;
    }

    /// <summary>
    /// After true, Ergebnis holds the FourCC of complete, cancel or fail.
    /// </summary>
    public bool Warte(TimeSpan frist) => _fertig.Wait(frist);

    public void Dispose() => _fertig.Dispose();
}
