/*
 * Admits one fixed install of the studio executable under Program Files, then either launches it
 * or finds its window. Resolve accepts the file only if no folder on its path and not the file
 * itself is a reparse point. It must also match the stored SHA-256, pass WinVerifyTrust, carry a
 * certificate with the stored thumbprint and subject, and report the expected product name and
 * version. Any failed check or listed exception yields null. Launch and Window re-run Resolve and
 * compare records by value, so a file that has changed since admission is refused.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SynoTro.Ai.Gt.Studio;

/// <summary>
/// Identity holds the hex SHA-256 of the executable, and record equality compares all four fields,
/// so a changed hash alone makes two records unequal.
/// </summary>
public sealed record StudioInstallation(string Path, string Identity, string Version, string Publisher);

public sealed class WindowsStudioPlatform
{
    public static string FixedPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "TikTok LIVE Studio", "1.36.6", "TikTok LIVE Studio.exe");
    private const string ExpectedHash = "E8C9D2E5B62D29AC8705D30E9DD0189108A3494047D741837C48B22A8E7DC46A";

    public StudioInstallation? Resolve()
    {
        try
        {
            // Every ancestor directory up to the root is checked, so a junction or symbolic link
            // anywhere above the fixed path causes the install to be rejected.
            var full = System.IO.Path.GetFullPath(FixedPath);
            for (var directory = new DirectoryInfo(System.IO.Path.GetDirectoryName(full)!); directory != null;
                 directory = directory.Parent)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return null;
                }
            }
            if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }
            using var file = File.OpenRead(full);
            // Convert.ToHexString yields uppercase hex, which is what the ordinal != comparison
            // against the uppercase constant requires.
            var hash = Convert.ToHexString(SHA256.HashData(file));
            if (hash != ExpectedHash || !VerifySignature(full))
            {
                return null;
            }
            using var certificate = X509Certificate.CreateFromSignedFile(full);
            // The subject test includes the trailing comma after the common name, so a longer name
            // that starts the same way does not match.
            if (certificate.GetCertHashString() != "340643D20ADBCB4B3237A1CC9E98CB3C8D96AE6A"
                || !certificate.Subject.Contains("CN=TikTok Pte. Ltd.,", StringComparison.Ordinal))
            {
                return null;
            }
            var info = FileVersionInfo.GetVersionInfo(full);
            return info.ProductName == "TikTok LIVE Studio" && info.ProductVersion == "1.36.6"
                ? new StudioInstallation(full, hash, "1.36.6", "TikTok Pte. Ltd.")
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                     or System.Security.Cryptography.CryptographicException
                                     or System.ComponentModel.Win32Exception) { return null; }
    }

    public void Launch(StudioInstallation admitted, Func<bool> current, CancellationToken cancellationToken)
    {
        // Resolve is run again immediately before starting, and a mismatch throws instead of
        // launching whatever now sits at the path.
        if (Resolve() != admitted)
        {
            throw new InvalidOperationException("studio_identity_changed");
        }
        Core.NativeExecution.RequireCurrent(current, cancellationToken);
        var start = new ProcessStartInfo(admitted.Path)
        {
            UseShellExecute = false,
            WorkingDirectory = System.IO.Path.GetDirectoryName(admitted.Path)
        };
        // The Process object is disposed at once; disposing it does not end the started program,
        // and no handle is returned to the caller.
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("studio_launch_failed");
    }

    /// <summary>
    /// Pairs the process id with its start time as UTC ticks, which identifies a process instance
    /// more narrowly than the id alone. Null is returned when the installation no longer resolves
    /// to the admitted record.
    /// </summary>
    public (int ProcessId, long ProcessStarted, IntPtr WindowHandle)? Window(StudioInstallation admitted)
    {
        if (Resolve() != admitted)
        {
            return null;
        }
        var windows = new List<(int ProcessId, long ProcessStarted, IntPtr WindowHandle)>();
        foreach (var process in Process.GetProcessesByName("TikTok LIVE Studio"))
        {
            using (process)
            {
                try
                {
                    // A process counts only if its main module is exactly the admitted path and it
                    // has a main window. Processes whose module or start time cannot be read, for
                    // example because they exited or are not accessible, are skipped by the catch.
                    if (process.MainModule?.FileName == admitted.Path && process.MainWindowHandle != IntPtr.Zero)
                    {
                        windows.Add((process.Id, process.StartTime.ToUniversalTime().Ticks,
                            process.MainWindowHandle));
                    }
                }
                catch (Exception error) when (error is InvalidOperationException
                                             or System.ComponentModel.Win32Exception) { }
            }
        }
        // Exactly one match is required; zero or several candidates give null rather than a guess.
        return windows.Count == 1 ? windows[0] : null;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public IntPtr Handle;
        public IntPtr Subject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr Policy;
        public IntPtr Sip;
        public uint Ui;
        public uint Revocation;
        public uint Union;
        public IntPtr File;
        public uint State;
        public IntPtr StateData;
        public IntPtr Url;
        public uint Flags;
        public uint Context;
    }

    /// <summary>
    /// Marshals the file-info block into unmanaged memory, points the trust data at it and calls
    /// WinVerifyTrust. A result of 0 means the signature verified, and any other result counts as
    /// unverified.
    /// </summary>
    private static bool VerifySignature(string path)
    {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            Marshal.StructureToPtr(file, pointer, false);
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                Ui = 2,
                Union = 1,
                File = pointer,
                Flags = 0x1000
            };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the path string that StructureToPtr allocated, then
            // FreeHGlobal releases the block. Both run even if the call throws.
            Marshal.DestroyStructure<TrustFile>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }
}
