/*
 * The three license states the settings dialog shows and colours.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace AutoSaveExpert
{
    internal enum LicenseKind
    {
        Trial,
        Licensed,
        TrialOver
    }
}
