/*
 * Pins the code rules of ECBFSError: a nonzero code reads back unchanged, through DecodeException
 * too; a code of 0 reads as -1 from ErrorCode while NativeErrorCode keeps 0; and the message-only
 * constructor gives 1359 for both.
 */
using CallbackFS;
using Xunit;

namespace BackEnd.Tests
{
    public class CallbackFSTests
    {
        [Fact]
        public void ErrorCarriesCodeAndMessage()
        {
            var error = new ECBFSError("Storage is Active", 7);

            Assert.Equal(7, error.ErrorCode);
            Assert.Equal(7, error.DecodeException());
            Assert.Equal("Storage is Active", error.Message);
            Assert.Equal("Storage is Active", error.ToString());
        }

        [Fact]
        public void ZeroCodeReadsAsMinusOneAndAMessageAloneCarries1359()
        {
            var zero = new ECBFSError("zero", 0);
            var messageOnly = new ECBFSError("only a message");

            Assert.Equal(-1, zero.ErrorCode);
            Assert.Equal(0, zero.NativeErrorCode);
            Assert.Equal(1359, messageOnly.ErrorCode);
            Assert.Equal(1359, messageOnly.NativeErrorCode);
        }
    }
}
