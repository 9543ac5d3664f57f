using System.Runtime.InteropServices;

namespace ZalnoRia.Core.Windows;

/// <summary>The kernel32 calls that tell which guest architectures a host can run.</summary>
internal interface IWindowsArchitectureApi
{
    /// <summary>Whether GetMachineTypeAttributes exists (Windows 11 and later).</summary>
    bool HasMachineTypeAttributes { get; }

    /// <summary>HRESULT of GetMachineTypeAttributes; bit 0 of attributes is "runs in user mode".</summary>
    int GetMachineTypeAttributes(ushort machineType, out uint attributes);

    /// <summary>HRESULT of IsWow64GuestMachineSupported.</summary>
    int IsWow64GuestMachineSupported(ushort machineType, out bool supported);
}

internal sealed partial class WindowsArchitectureApi : IWindowsArchitectureApi
{
    public bool HasMachineTypeAttributes =>
        NativeLibrary.TryLoad("kernel32.dll", out var kernel32)
        && NativeLibrary.TryGetExport(kernel32, "GetMachineTypeAttributes", out _);

    public int GetMachineTypeAttributes(ushort machineType, out uint attributes)
        => NativeGetMachineTypeAttributes(machineType, out attributes);

    public int IsWow64GuestMachineSupported(ushort machineType, out bool supported)
        => NativeIsWow64GuestMachineSupported(machineType, out supported);

    [LibraryImport("kernel32.dll", EntryPoint = "GetMachineTypeAttributes")]
    private static partial int NativeGetMachineTypeAttributes(ushort machine, out uint machineTypeAttributes);

    [LibraryImport("kernel32.dll", EntryPoint = "IsWow64GuestMachineSupported")]
    private static partial int NativeIsWow64GuestMachineSupported(ushort wowGuestMachine, [MarshalAs(UnmanagedType.Bool)] out bool machineIsSupported);
}
