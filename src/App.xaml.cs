/*
 * Keeps the launcher to one running process through a named mutex that the static field holds only
 * while this process owns it. OnStartup creates the mutex already owned, or, if another process
 * holds it, waits up to five seconds before showing a hint dialog and shutting down. OnExit and
 * ReleaseInstanceMutex both release the mutex and then clear the field, so whichever runs first
 * does the release and the other does nothing.
 */
using System.Threading;
using System.Windows;

namespace LandeRia;

/// <summary>
/// App-Start-Codepfad: erzwingt Prozess-Singleton (Named Mutex) und räumt den Mutex beim Launcher-Selbstupdate frei.
/// </summary>
public partial class App : Application
{
    // Prozess-globaler Named Mutex: solange eine laufende Instanz ihn hält, startet keine zweite Instanz.
    private static Mutex? _instanceMutex;

    /// <summary>
    /// Lets another process take the mutex before this one exits; errors from the release are
    /// ignored.
    /// </summary>
    public static void ReleaseInstanceMutex()
    {
        try { _instanceMutex?.ReleaseMutex(); } catch { }
        _instanceMutex = null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Prozess-Singleton: bei fehlgeschlagenem Anlegen/Kurz-Retry keine zweite Instanz starten.
        _instanceMutex = new Mutex(initiallyOwned: true, "LandeRia_SingleInstance_v1", out bool created);
        // A false value means the name already existed, but the handle is still opened, so this
        // process can wait on it.
        if (!created)
        {
            try
            {
                // Kurz warten (max 5 s): ein eigenes Selbstupdate kann den Mutex verzögert freigeben, bevor die neue Instanz ihn holt.
                created = _instanceMutex.WaitOne(5000);
            }
            catch (AbandonedMutexException)
            {
                created = true; // Vorgänger-Instanz ist ohne Freigabe beendet worden (Crash) – der Mutex gehört jetzt uns.
            }
            catch { created = false; }
            if (!created)
            {
                _instanceMutex = null; // nicht gehaltenen Mutex nicht freigeben
            }
        }
        // Covers both a wait that ran out and a wait that threw some other error.
        if (!created)
        {
            new HintWindow("Der FenveRa Launcher läuft bereits.").ShowDialog();
            Shutdown();
            // Returning here skips base.OnStartup, so the Startup event is not raised for this
            // instance.
            return;
        }
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { _instanceMutex?.ReleaseMutex(); } catch { }
        _instanceMutex = null;
        base.OnExit(e);
    }
}
