using System;
using CallbackFS;

namespace CallbackFS.Example
{
    public static class Program
    {
        public static void Main()
        {
            using (var error = new ECBFSError("Storage is Active", 7))
            {
                Console.WriteLine($"code and message: ErrorCode={error.ErrorCode} DecodeException={error.DecodeException()} Message=\"{error}\"");
            }

            using (var error = new ECBFSError("zero code", 0))
            {
                Console.WriteLine($"code 0:           ErrorCode={error.ErrorCode} NativeErrorCode={error.NativeErrorCode}");
            }

            using (var error = new ECBFSError("only a message"))
            {
                Console.WriteLine($"message only:     ErrorCode={error.ErrorCode} NativeErrorCode={error.NativeErrorCode}");
            }
        }
    }
}
