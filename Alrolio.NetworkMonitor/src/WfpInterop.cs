/*
 * Declares the Windows Filtering Platform user-mode calls and struct layouts that the service uses
 * to add and remove its own per-application blocks. A caller opens an engine handle, adds a
 * provider and sublayer keyed by GUID, and adds filters on that handle. Each filter points to
 * conditions whose value can carry the application-ID blob returned by FwpmGetAppIdFromFileName0.
 * Added filters are later removed by the returned filter ID, or the provider and sublayer by key,
 * and the engine handle is then closed. Each function returns a uint status, with ERROR_SUCCESS
 * meaning success.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Alrolio.NetworkMonitor;

/// Minimal interop against Windows Filtering Platform (Fwpuclnt.dll) — just what
/// the service needs to manage its own Alrolio-owned blocks: an application-ID
/// block at the ALE authorize-connect layer.
///
/// Struct layouts mirror the SDK's fwpmtypes.h, tailored to the one path we use
/// (all optional pointers null). C# enums are 32-bit at P/Invoke, matching the
/// UINT32-sized WFP enums, so those fields are declared as our explicit enums.
[SupportedOSPlatform("windows")]
internal static class WfpInterop
{
    /// <summary>
    /// These are int while the imports return uint, so a status must be cast to int before
    /// comparing against the FWP_E_* codes.
    /// </summary>
    public const int ERROR_SUCCESS = 0;
    public const int FWP_E_FILTER_NOT_FOUND = unchecked((int)0x80320003);
    public const int FWP_E_PROVIDER_NOT_FOUND = unchecked((int)0x80320005);
    public const int FWP_E_SUBLAYER_NOT_FOUND = unchecked((int)0x80320007);
    /// <summary>
    /// Passed as authnService to FwpmEngineOpen0.
    /// </summary>
    public const uint RPC_C_AUTHN_WINNT = 10;

    // Built-in WFP layers and conditions on every Windows release.
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    /// <summary>
    /// Values for FWPM_ACTION0.type.
    /// </summary>
    public const uint FWP_ACTION_BLOCK = 0x00001001;
    public const uint FWP_ACTION_PERMIT = 0x00001002;

    /// <summary>
    /// Members after FWP_EMPTY take implicit consecutive values, so their order must match the
    /// native enum; inserting or removing one shifts every later value.
    /// </summary>
    public enum FWP_DATA_TYPE : uint
    {
        FWP_EMPTY = 0,
        FWP_UINT8,
        FWP_UINT16,
        FWP_UINT32,
        FWP_UINT64,
        FWP_INT8,
        FWP_INT16,
        FWP_INT32,
        FWP_INT64,
        FWP_FLOAT,
        FWP_DOUBLE,
        FWP_BYTE_ARRAY16_TYPE,
        FWP_BYTE_BLOB_TYPE,
        FWP_SID,
        FWP_SECURITY_DESCRIPTOR_TYPE,
    }

    /// <summary>
    /// Only equality matching is declared, so every condition built with these types compares for
    /// equality.
    /// </summary>
    public enum FWP_MATCH_TYPE : uint
    {
        FWP_MATCH_EQUAL = 0,
    }

    // The FWP_VALUE0 union fields we actually read/write all start at offset 8.
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct FWP_VALUE0
    {
        /// <summary>
        /// The union members below all overlap at offset 8, so write only the member that matches
        /// type; Size = 16 covers the 8-byte union.
        /// </summary>
        [FieldOffset(0)] public FWP_DATA_TYPE type;
        [FieldOffset(8)] public nint byteBlob;
        [FieldOffset(8)] public byte uint8;
        [FieldOffset(8)] public ushort uint16;
        [FieldOffset(8)] public uint uint32;
        [FieldOffset(8)] public ulong uint64;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        /// <summary>
        /// size is the byte count of the buffer that data points to.
        /// </summary>
        public uint size;
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_DISPLAY_DATA0
    {
        /// <summary>
        /// Marshalled as pointers to native wide strings; null is allowed for either field.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? name;
        [MarshalAs(UnmanagedType.LPWStr)] public string? description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_ACTION0
    {
        public uint type;
        public Guid filterType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public FWP_MATCH_TYPE matchType;
        public FWP_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER0
    {
        /// <summary>
        /// Field order and types must match the native FWPM_FILTER0 exactly, or every later field
        /// is misread by the engine.
        /// </summary>
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        /// <summary>
        /// A pointer to a provider GUID, or zero for none; any memory it points to must stay valid
        /// until FwpmFilterAdd0 returns.
        /// </summary>
        public nint providerKey;
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        /// <summary>
        /// Points to numFilterConditions consecutive FWPM_FILTER_CONDITION0 values, which must stay
        /// pinned for the duration of the add call.
        /// </summary>
        public nint filterCondition;
        public FWPM_ACTION0 action;
        public Guid providerContextKey;
        public nint reserved;
        /// <summary>
        /// The engine reports the assigned ID through the out parameter of FwpmFilterAdd0; that ID
        /// is what FwpmFilterDeleteById0 takes.
        /// </summary>
        public ulong filterId;
        public FWP_VALUE0 effectiveWeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public FWP_BYTE_BLOB providerData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? serviceName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public nint providerKey;
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    /// <summary>
    /// Yields the engine handle that every other call here takes; it must be released with
    /// FwpmEngineClose0.
    /// </summary>
    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmEngineOpen0(
        [MarshalAs(UnmanagedType.LPWStr)] string? serverName,
        uint authnService,
        nint authIdentity,
        nint session,
        out nint engineHandle);

    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmEngineClose0(nint engineHandle);

    /// <summary>
    /// sd is an optional security-descriptor pointer; zero leaves the default.
    /// </summary>
    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmProviderAdd0(nint engineHandle, ref FWPM_PROVIDER0 provider, nint sd);

    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmProviderDeleteByKey0(nint engineHandle, ref Guid providerKey);

    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmSubLayerAdd0(nint engineHandle, ref FWPM_SUBLAYER0 subLayer, nint sd);

    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, ref Guid subLayerKey);

    /// <summary>
    /// The filterId output is the only handle for later deletion, so it must be recorded.
    /// </summary>
    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmFilterAdd0(nint engineHandle, ref FWPM_FILTER0 filter, nint sd, out ulong filterId);

    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmFilterDeleteById0(nint engineHandle, ulong filterId);

    // FwpmGetAppIdFromFileName0 returns an NT-device-path FWP_BYTE_BLOB that app-ID
    // filter conditions match against. Caller frees with FwpmFreeMemory0.
    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmGetAppIdFromFileName0(
        [MarshalAs(UnmanagedType.LPWStr)] string fileName,
        out nint appId);

    /// <summary>
    /// Takes the pointer by reference because the native call receives its address.
    /// </summary>
    [DllImport("Fwpuclnt.dll", ExactSpelling = true)]
    public static extern void FwpmFreeMemory0(ref nint p);
}
