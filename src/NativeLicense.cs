using System;
using System.Runtime.InteropServices;

namespace RenteTra
{
    /// <summary>
    /// The licence lease as the native library reports it. Without the library file nothing can be
    /// read; every check of a lease code is left to the callers.
    /// </summary>
    public static class NativeLicense
    {
        private static int _lastCode = -1;

        /// <summary>
        /// True when the native library file lies in one of the resolver's folders.
        /// </summary>
        public static bool IsNativeLoaded => Native.IsLoaded;

        /// <summary>
        /// A short status text for the last lease read by GetLicenseInfo.
        /// </summary>
        public static string StatusLabel => _lastCode switch
        {
            0 => "Licensed",
            _ => $"Not licensed (code {_lastCode})"
        };

        /// <summary>
        /// Asks the native library for the lease: its code, its message, and the begin and end of
        /// the lease (unix seconds from the library, as UTC dates).
        /// </summary>
        public static (int Code, string Message, DateTime LeaseBegin, DateTime LeaseEnd) GetLicenseInfo()
        {
            var message = new byte[2000];
            var err = new byte[1024];
            var gcMessage = GCHandle.Alloc(message, GCHandleType.Pinned);
            var gcError = GCHandle.Alloc(err, GCHandleType.Pinned);
            try
            {
                UInt64 begin = 0, end = 0;
                int code = Native.leasestatic(ref begin, ref end, gcMessage.AddrOfPinnedObject(), "", 0, gcError.AddrOfPinnedObject());
                _lastCode = code;
                var text = Native.ExtractMessage(message);
                if (text.Length == 0)
                    text = Native.ExtractMessage(err);
                return (code, text, DateTimeOffset.FromUnixTimeSeconds((long)begin).UtcDateTime, DateTimeOffset.FromUnixTimeSeconds((long)end).UtcDateTime);
            }
            finally
            {
                gcMessage.Free();
                gcError.Free();
            }
        }
    }
}
