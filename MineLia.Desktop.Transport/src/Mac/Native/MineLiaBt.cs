/*
 * Declares the P/Invoke surface of the native minelia_bt library. It connects to a Bluetooth
 * address for an integer handle, sends bytes, polls connection state, registers data and
 * disconnect callbacks and reads counters. The handle from Connect is the key for every
 * per-connection call. ListPairedDevices allocates an unmanaged array of fixed-size FlBtDevice
 * records, lets ListPaired fill it, and decodes each NUL-terminated field into managed strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MineLia.Desktop.Transport.Mac.Native;

internal static partial class MineLiaBt
{
    private const string LibName = "minelia_bt";

    // Fixed buffer sizes of the native device record.
    internal const int AddressBytes = 18;
    internal const int NameBytes = 64;

    /// <summary>
    /// Sequential layout with only byte arrays gives 18 + 64 = 82 bytes per record with no padding.
    /// The native array must use the same field order and sizes for record i to land at byte i ×
    /// 82.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FlBtDevice
    {
        public unsafe fixed byte Address[AddressBytes];
        public unsafe fixed byte Name[NameBytes];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FlBtStats
    {
        public int ActiveHandles;
        public int TotalConnects;
        public int TotalConnectFailures;
        public int TotalDisconnects;
        public int TotalRetries;
        public int LastConnectError;
    }

    /// <summary>
    /// Both callbacks are marshaled as cdecl function pointers. Marshaling does not keep a delegate
    /// alive, so the caller must hold a reference for as long as native code may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OnDataFn(int handle, IntPtr data, int length, IntPtr ctx);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void OnDisconnectFn(int handle, IntPtr ctx);

    // Entry point `flbt_connect`;
    // returns a handle, or a negative error code.
    [LibraryImport(LibName, EntryPoint = "flbt_connect", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int Connect(string address);

    // Entry point `flbt_list_paired`; the caller allocates the buffer.
    [LibraryImport(LibName, EntryPoint = "flbt_list_paired")]
    internal static partial int ListPaired(IntPtr buffer, int max);

    // Entry point `flbt_disconnect`.
    [LibraryImport(LibName, EntryPoint = "flbt_disconnect")]
    internal static partial void Disconnect(int handle);

    // Entry point `flbt_is_connected`; returns nonzero when connected.
    [LibraryImport(LibName, EntryPoint = "flbt_is_connected")]
    internal static partial int IsConnected(int handle);

    // Entry point `flbt_send`.
    [LibraryImport(LibName, EntryPoint = "flbt_send")]
    internal static partial int Send(int handle, [In] byte[] data, int length);

    // Entry point `flbt_set_data_callback`.
    [DllImport(LibName, EntryPoint = "flbt_set_data_callback")]
    internal static extern void SetDataCallback(int handle,
        [MarshalAs(UnmanagedType.FunctionPtr)] OnDataFn cb,
        IntPtr ctx);

    // Entry point `flbt_set_disconnect_callback`.
    [DllImport(LibName, EntryPoint = "flbt_set_disconnect_callback")]
    internal static extern void SetDisconnectCallback(int handle,
        [MarshalAs(UnmanagedType.FunctionPtr)] OnDisconnectFn cb,
        IntPtr ctx);

    // Entry point `flbt_get_stats`.
    [LibraryImport(LibName, EntryPoint = "flbt_get_stats")]
    internal static partial void GetStats(out FlBtStats stats);

    // Reads up to max paired-device records into an unmanaged buffer and decodes them;
    // ListPaired fills the buffer.
    internal static unsafe List<(string Address, string Name)> ListPairedDevices(int max)
    {
        var devices = new List<(string Address, string Name)>();
        // For example, max = 8 allocates 8 × 82 = 656 bytes. This memory is not zeroed.
        var buffer = Marshal.AllocHGlobal(max * sizeof(FlBtDevice));
        try
        {
            var count = ListPaired(buffer, max);
            var records = (FlBtDevice*)buffer;
            // Bounding by both count and max means a negative return yields an empty list. A count
            // above max never reads past the allocation.
            for (var i = 0; i < count && i < max; i++)
            {
                var record = records + i;
                devices.Add((DecodeCString(record->Address, AddressBytes), DecodeCString(record->Name, NameBytes)));
            }
        }
        finally
        {
            // Freed even if decoding throws. The decoded strings are separate managed copies.
            Marshal.FreeHGlobal(buffer);
        }

        return devices;
    }

    // Bounded NUL-terminator scan, decoded as UTF-8.
    private static unsafe string DecodeCString(byte* buffer, int max)
    {
        var length = 0;

        // If no NUL appears within max bytes, the whole field is decoded. A full 64-byte name
        // yields 64 bytes of text, and a leading NUL returns an empty string.
        while (length < max)
        {
            if (buffer[length] == 0)
                break;

            length++;
        }

        if (length == 0)
            return string.Empty;

        return Encoding.UTF8.GetString(buffer, length);
    }

}
