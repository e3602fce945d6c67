// Stands in for the few names a Win32 metadata source generator (CsWin32) would emit for Com.cs:
// PInvoke.HRESULT_FROM_WIN32, WIN32_ERROR and HRESULT with the RPC codes used. Values are the SDK's.
namespace Windows.Win32.Foundation
{
    /// <summary>Win32 error codes (winerror.h).</summary>
    internal enum WIN32_ERROR : uint
    {
        RPC_S_SERVER_UNAVAILABLE = 1722,
    }

    /// <summary>A COM result code.</summary>
    internal readonly struct HRESULT : IEquatable<HRESULT>
    {
        public readonly int Value;

        public HRESULT(int value) => Value = value;

        public static explicit operator int(HRESULT value) => value.Value;
        public static explicit operator HRESULT(int value) => new(value);

        public bool Equals(HRESULT other) => Value == other.Value;
        public override bool Equals(object? obj) => obj is HRESULT other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => $"0x{Value:X8}";

        /// <summary>The object invoked has disconnected from its clients.</summary>
        public static readonly HRESULT RPC_E_DISCONNECTED = new(unchecked((int)0x80010108));
        /// <summary>The application is busy.</summary>
        public static readonly HRESULT RPC_E_SERVERCALL_RETRYLATER = new(unchecked((int)0x8001010A));
        /// <summary>Call was rejected by callee.</summary>
        public static readonly HRESULT RPC_E_CALL_REJECTED = new(unchecked((int)0x80010001));
    }
}

namespace Windows.Win32
{
    using Windows.Win32.Foundation;

    internal static class PInvoke
    {
        private const int FacilityWin32 = 7;

        /// <summary>The HRESULT_FROM_WIN32 macro: a Win32 error in FACILITY_WIN32 with the failure bit.</summary>
        public static HRESULT HRESULT_FROM_WIN32(WIN32_ERROR error)
        {
            var code = (int)(uint)error;
            return new HRESULT(code <= 0 ? code : unchecked((int)(((uint)code & 0x0000FFFF) | (FacilityWin32 << 16) | 0x80000000)));
        }
    }
}
