using System;

namespace AutoSaveExpert
{
    /// <summary>
    /// An application the user can run us in, e.g. AutoCAD or BricsCAD.
    /// </summary>
    internal interface IHostAdapter
    {
        /// <summary>Short product name, e.g. "AutoCAD 2026" / "BricsCAD 26".</summary>
        string Name { get; }

        /// <summary>Handle of the application window.</summary>
        IntPtr MainWindow { get; }

        /// <summary>Hint text for locating this application's own Save command.</summary>
        string FindHint { get; }

        /// <summary>
        /// Why a native Save would not work right now, or null when it would.
        /// </summary>
        string CheckSavable(bool onlyIfModified, bool allOpen);

        /// <summary>
        /// Runs the application's own save command. Returns how many documents were
        /// saved.
        /// </summary>
        int SaveNative(bool allOpen, bool onlyIfModified);
    }
}
