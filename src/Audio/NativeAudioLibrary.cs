/*
 * Finds and loads a native audio library for Windows x64 and hands out delegates for its exports.
 * Load tries each candidate name under four application folders in a fixed order. It then falls
 * back to the bare names and the default search, and throws with install guidance if every attempt
 * fails. The instance owns the module handle until Dispose frees it, after which Get throws.
 */
using System.Runtime.InteropServices;

namespace TORLARIA.Core.MidiX.Audio;

internal sealed class NativeAudioLibrary : IDisposable
{
    private IntPtr _handle;
    private NativeAudioLibrary(IntPtr handle, string path) { _handle = handle; Path = path; }
    public string Path { get; }

    internal static string RuntimeId
    {
        get
        {
            // Any other system or architecture throws, so Load never starts a file search there.
            if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
                throw new PlatformNotSupportedException("MidiX native audio currently supports Windows x64 only.");
            return "win-x64";
        }
    }

    public static NativeAudioLibrary Load(string component, params string[] names)
    {
        string runtime = RuntimeId;
        // The first existing file that loads wins. Folders are tried in this order, and within
        // each folder the names are tried in the order given.
        foreach (var root in new[] {
            System.IO.Path.Combine(AppContext.BaseDirectory, "runtimes", runtime, "native"),
            System.IO.Path.Combine(AppContext.BaseDirectory, "AudioNative", runtime),
            AppContext.BaseDirectory,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORLARIA", "AudioNative", runtime) })
        {
            foreach (string name in names)
            {
                string file = System.IO.Path.Combine(root, name);
                if (File.Exists(file) && TryLoad(file, out var handle)) return new(handle, file);
            }
        }
        foreach (string name in names)
        {
            if (TryLoad(name, out var handle)) return new(handle, name);
        }
        throw new DllNotFoundException($"{component} is unavailable for {runtime}. Install its native library and dependencies, or place the reviewed runtime package in runtimes/{runtime}/native beside MidiX. Expected {string.Join(" or ", names)}." + (component.Contains("libmpv", StringComparison.OrdinalIgnoreCase) ? " Use scripts/audio/Install-WindowsLibMpv.ps1 with a reviewed archive and its verified SHA-256; see README.md." : string.Empty) + " Silent mode remains available.");
    }

    private static bool TryLoad(string path, out IntPtr handle)
    {
        try
        {
            // Full paths on Windows resolve dependencies from the library's folder and safe
            // directories. Bare names use the default search.
            if (OperatingSystem.IsWindows() && System.IO.Path.IsPathFullyQualified(path)) return NativeLibrary.TryLoad(path, typeof(NativeAudioLibrary).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.SafeDirectories, out handle);
            return NativeLibrary.TryLoad(path, out handle);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException)
        {
            // Missing or wrong-architecture files count as a failed try, so the search moves on.
            handle = IntPtr.Zero;
            return false;
        }
    }

    public TDelegate Get<TDelegate>(string symbol) where TDelegate : Delegate
    {
        // Throws once Dispose has cleared the handle.
        ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
        if (!NativeLibrary.TryGetExport(_handle, symbol, out var pointer)) throw new EntryPointNotFoundException($"Native audio library '{Path}' does not export {symbol}. Install a compatible version.");
        return Marshal.GetDelegateForFunctionPointer<TDelegate>(pointer);
    }

    public void Dispose()
    {
        var handle = _handle;
        // Clears the field before freeing, so a second Dispose does nothing.
        _handle = IntPtr.Zero;
        if (handle != IntPtr.Zero) NativeLibrary.Free(handle);
    }
}
