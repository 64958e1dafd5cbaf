/*
 * Holds the per-user data paths under the local application data folder and runs setup before any
 * other code in the assembly. The module initializer runs three steps in order: it turns off power
 * throttling and asks for a 1 ms timer, unpacks the embedded native DLLs and loads them from the
 * data folder, and adds the embedded signing certificate to the user's trusted publishers.
 * EnsureDataDir separately moves old data files from the exe folder. The setup methods catch their
 * own errors, so a failed step does not stop startup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LandeRia;

/// <summary>
/// Zentrale, schreibbare Daten-/Lauf-Pfade (%LOCALAPPDATA%\LandeRia)
/// sowie Migration alter Datendateien.
/// </summary>
internal static class AppPaths
{
    // Schreibbare Daten-/Lauf-Pfade unter %LOCALAPPDATA%\LandeRia.
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeRia");
    /// <summary>
    /// These paths are rebuilt from DataDir on each access and do not create any folder themselves.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string LogFile => Path.Combine(DataDir, "launcher.log");
    public static string LauncherVerFile => Path.Combine(DataDir, ".launcher_ver");
    public static string UpdatesDir => Path.Combine(DataDir, "updates");
    public static string DlStateFile => Path.Combine(DataDir, "dlstate.json"); // Download-Resume (SHA+Offset je Datei)

    // Cross-Process-Marker: je Arbeitsverzeichnis ein eigener Marker, Schlüssel aus dem SHA256 des normalisierten Pfads.
    public static string MarkersDir => Path.Combine(DataDir, "markers");

    /// <summary>Liefert den Pfad eines Markers für ein Arbeitsverzeichnis: letzter Pfad-Name (max. 24 Zeichen) zur Lesbarkeit
    /// + die ersten 12 Hex-Zeichen des SHA256 des normalisierten Pfads + Marker-Name.</summary>
    public static string MarkerPath(string markerName, string scopeDir)
    {
        try { Directory.CreateDirectory(MarkersDir); } catch { }
        // Full path, trailing separators removed and lower-cased, so "C:\Games\Brino\" and
        // "c:\games\brino" both give the key "c:\games\brino" and the same hash.
        string key = Path.GetFullPath(scopeDir).TrimEnd('\\', '/').ToLowerInvariant();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        string leaf = Path.GetFileName(key);
        // A folder name of 30 characters keeps its first 24; a drive root such as "c:" gives an
        // empty leaf, so the name starts with "_".
        if (leaf.Length > 24) leaf = leaf[..24];
        // The marker name is appended straight after the 12 hex characters, with no separator.
        return Path.Combine(MarkersDir, leaf + "_" + hash[..12] + markerName);
    }

    /// <summary>
    /// The same list drives both extraction and loading, and its order is the load order.
    /// </summary>
    private static readonly string[] NativeDllNames = ["wpfgfx_cor3.dll", "PresentationNative_cor3.dll", "D3DCompiler_47_cor3.dll",
                                                       "PenImc_cor3.dll", "vcruntime140_cor3.dll", "DirectWriteForwarder.dll", "WebView2Loader.dll"];

    // Migration: Datendateien aus dem alten Layout (Verzeichnis der exe) nach DataDir verschieben,
    // sofern dort noch keine gleichnamige Datei liegt.
    public static void EnsureDataDir()
    {
        try { Directory.CreateDirectory(DataDir); } catch { return; }
        // If the process path is unknown, the empty string yields no directory and the app base
        // directory is used instead.
        string oldExeDir = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? AppContext.BaseDirectory;
        string[] dataFiles = ["settings.json", ".launcher_ver", "launcher.log", "variant.txt", "features_variant.txt"];
        foreach (string f in dataFiles)
        {
            try
            {
                string src = Path.Combine(oldExeDir, f), dst = Path.Combine(DataDir, f);
                // An existing file in DataDir wins and the old copy is left where it is; each file
                // is tried on its own, so one failure does not stop the rest.
                if (File.Exists(src) && !File.Exists(dst)) File.Move(src, dst);
            }
            catch { }
        }
    }

    // Native Bibliotheken werden als eingebettete Ressourcen einmalig nach %LOCALAPPDATA%\LandeRia\native\ entpackt
    // (nur bei abweichender Größe neu geschrieben) und von dort geladen.

    public static void EnsureNativeDlls()
    {
        string nativeDir = Path.Combine(DataDir, "native");
        var asm = typeof(AppPaths).Assembly;
        try { Directory.CreateDirectory(nativeDir); } catch { return; }
        foreach (string dll in NativeDllNames)
        {
            try
            {
                string dst = Path.Combine(nativeDir, dll);
                string resName = "LandeRia.Resources.native." + dll;
                using var res = asm.GetManifestResourceStream(resName);
                // A DLL with no embedded resource is skipped here, and its later load attempt
                // fails silently.
                if (res == null) continue;
                // Files are compared by length alone, so an existing file of the same size is kept
                // as it is.
                if (File.Exists(dst) && new FileInfo(dst).Length == res.Length) continue; // bereits entpackt/identisch
                // FileMode.Create truncates an older copy of a different size before it is
                // rewritten.
                using var fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
                res.CopyTo(fs);
            }
            catch { }
        }
        // Adds the native folder to the process-wide DLL search path, so that a load by bare name
        // from WPF or from one of these DLLs can find the extracted files.
        try { SetDefaultDllDirectories(LOAD_LIBRARY_SEARCH_DEFAULT_DIRS | LOAD_LIBRARY_SEARCH_USER_DIRS); AddDllDirectory(nativeDir); } catch { }
        // Loading starts only after all files are written, so a DLL that depends on another from
        // the list finds it on disk.
        foreach (string dll in NativeDllNames)
        {
            try { NativeLibrary.Load(Path.Combine(nativeDir, dll)); } catch { }
        }
    }

    // Früh im Prozess: Prozess-Tuning, native DLLs entpacken/laden, Publisher-Zertifikat registrieren.

    [ModuleInitializer]
    internal static void ModuleInit()
    {
        // Extraction runs before any WPF code, so the native files are in place when the framework
        // first needs them.
        TuneProcess();
        EnsureNativeDlls();
        EnsureTrustedPublisherCert();
    }

    // Prozess-Tuning: Power-Throttling (Timer-Auflösung, Ausführungsgeschwindigkeit) abschalten und 1-ms-Timer anfordern.
    private const int ProcessPowerThrottling = 4;
    private const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    /// <summary>
    /// Field order must match the Win32 structure, three 32-bit values for a size of 12 bytes,
    /// which is the size passed to SetProcessInformation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct PROCESS_POWER_THROTTLING_STATE { public uint Version; public uint ControlMask; public uint StateMask; }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessInformation(IntPtr hProcess, int processInformationClass, ref PROCESS_POWER_THROTTLING_STATE processInformation, int processInformationSize);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint uMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetDefaultDllDirectories(uint directoryFlags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr AddDllDirectory(string newDirectory);
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;
    private const uint LOAD_LIBRARY_SEARCH_USER_DIRS    = 0x00000400;

    private static void TuneProcess()
    {
        try
        {
            var ppt = new PROCESS_POWER_THROTTLING_STATE {
                Version = 1, // PROCESS_POWER_THROTTLING_CURRENT_VERSION
                ControlMask = PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION | PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = 0 // 0 = Drosselung für die gesetzten Bits abschalten
            };
            // The return value is not checked, so if the call fails the process simply keeps the
            // default throttling.
            SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref ppt, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        }
        catch { } // fail-safe: lieber ohne Tuning starten
        // No matching timeEndPeriod is called, so the 1 ms request stays in effect until the
        // process ends.
        try { timeBeginPeriod(1); } catch { } // nicht-fatal
    }

    // Eigenes Code-Signing-Zertifikat idempotent in CurrentUser\TrustedPublisher importieren (ohne Admin-Rechte).

    public static void EnsureTrustedPublisherCert()
    {
        try
        {
            using var stream = typeof(AppPaths).Assembly.GetManifestResourceStream("LandeRia.Resources.fenvera_codesign.cer");
            if (stream == null) return; // Build ohne Zertifikats-Ressource
            using var ms = new MemoryStream(); stream.CopyTo(ms);
            var cert = new X509Certificate2(ms.ToArray());
            using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Contains compares certificates by issuer and serial number, so repeated starts do
            // not add a second copy.
            if (!store.Certificates.Contains(cert)) store.Add(cert);
        }
        catch { } // nicht-fatal
    }
}
