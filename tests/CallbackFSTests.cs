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
        public void ZeroCodeReadsAsMinusOneWhileBaseKeepsZero()
        {
            var error = new ECBFSError("zero", 0);

            Assert.Equal(-1, error.ErrorCode);
            Assert.Equal(0, error.NativeErrorCode);
        }

        [Fact]
        public void MessageOnlyFormCarries1359()
        {
            var error = new ECBFSError("only a message");

            Assert.Equal(1359, error.ErrorCode);
            Assert.Equal(1359, error.NativeErrorCode);
        }
    }
}
