using System;
using System.IO;
using System.Runtime.InteropServices;
using AlvoTro.Core.Bridges;

namespace AlvoTro.App.Windows;

/// Presses vJoy buttons from `vJoyInterface.dll`, looked up beside the app and
/// in `Program Files\vJoy\x64`. The library is loaded at runtime, so the app
/// starts without vJoy; without it `Available` stays false.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VJoy : IVirtualJoystick, IDisposable
{
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

    private readonly Func<int> _device; // re-read each attempt; settings can change
    private nint _library;
    private DeviceFn? _status;
    private DeviceFn? _acquire;
    private ReleaseFn? _release;
    private ButtonFn? _button;
    private uint? _taken; // the device this process owns
    private DateTime _triedAt = DateTime.MinValue;

    public VJoy(Func<int> device) => _device = device;

    public bool Available => Take();

    public void SetButton(int button, bool pressed)
    {
        // Buttons outside 1 to 128 are ignored; after the range check the value fits in a byte.
        if (button is < 1 or > 128 || !Take())
        {
            return;
        }
        _button!(pressed ? 1 : 0, _taken!.Value, (byte)button);
    }

    public void Dispose()
    {
        if (_taken is { } device)
        {
            _release?.Invoke(device);
        }
        _taken = null;
        if (_library != 0)
        {
            NativeLibrary.Free(_library);
        }
        _library = 0;
    }

    /// Acquire the configured device; when it is not held, retry at most
    /// once every few seconds.
    private bool Take()
    {
        // The configured number is re-read on every call, so a settings change moves ownership to
        // the new device on a later attempt.
        var wanted = (uint)_device();
        if (_taken == wanted)
        {
            return true;
        }
        // Throttles only failed or changed attempts; when the device is already held the call
        // returns before this check.
        if (DateTime.UtcNow - _triedAt < RetryEvery)
        {
            return false;
        }
        // Stamped before the attempt, so both success and failure wait out the retry window.
        _triedAt = DateTime.UtcNow;
        try
        {
            if (!Load())
            {
                return false;
            }
            // Releasing the old device before acquiring the new one leaves at most one device held
            // by this process.
            if (_taken is { } stale)
            {
                _release!(stale);
            }
            _taken = null;
            var status = _status!(wanted);
            // Owned here already, or free: both are usable.
            if (status == Owned || (status == Free && _acquire!(wanted) != 0))
            {
                _taken = wanted;
            }
        }
        catch (Exception)
        {
            // Absent or unusable is a normal answer; the next attempt re-checks.
        }
        // True only when the wanted device was held or acquired during this attempt.
        return _taken == wanted;
    }

    private bool Load()
    {
        if (_library != 0)
        {
            return true;
        }
        var programs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "vJoy", "x64");
        // The copy beside the app is tried before the Program Files install.
        foreach (var candidate in new[] { Path.Combine(AppContext.BaseDirectory, "vJoyInterface.dll"),
            Path.Combine(programs, "vJoyInterface.dll") })
        {
            if (!File.Exists(candidate) || !NativeLibrary.TryLoad(candidate, out var library))
            {
                continue;
            }

            var enabled = Marshal.GetDelegateForFunctionPointer<EnabledFn>(
                NativeLibrary.GetExport(library, "vJoyEnabled"));
            // When vJoy is disabled, the search stops without trying the second path, and a later
            // call searches again once the retry interval has passed.
            if (enabled() == 0)
            {
                NativeLibrary.Free(library);
                return false; // vJoy is not enabled; the DLL cannot do anything
            }
            _status = Marshal.GetDelegateForFunctionPointer<DeviceFn>(
                NativeLibrary.GetExport(library, "GetVJDStatus"));
            _acquire = Marshal.GetDelegateForFunctionPointer<DeviceFn>(
                NativeLibrary.GetExport(library, "AcquireVJD"));
            _release = Marshal.GetDelegateForFunctionPointer<ReleaseFn>(
                NativeLibrary.GetExport(library, "RelinquishVJD"));
            _button = Marshal.GetDelegateForFunctionPointer<ButtonFn>(
                NativeLibrary.GetExport(library, "SetBtn"));
            // _library is stored last, so a missing export throws before the library counts as
            // loaded; Take catches that throw.
            _library = library;
            return true;
        }
        return false;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnabledFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DeviceFn(uint device);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReleaseFn(uint device);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ButtonFn(int pressed, uint device, byte button);

    private const int Owned = 0;
    private const int Free = 1;
}
