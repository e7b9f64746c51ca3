using System;
using System.Threading;
using PriveVik;
using TaldaNo.Connector.Core.Library;
using Xunit;

namespace TaldaNo.Connector.Core.Tests
{
    public class ErrorTests
    {
        public ErrorTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void ExceptionHelpersDescribeTheWholeChain()
        {
            var inner = new InvalidOperationException("inner");
            var outer = new TrinidadException("outer", new ApplicationException("middle", inner));
            Assert.Equal("outer: middle: inner", TrinidadException.ExtendedMessage(outer));
            Assert.StartsWith("doing: outer: middle: inner\n", TrinidadException.ExtendedMessageWithStackTrace("doing", outer));

            var win32 = TrinidadException.CreateWin32Exception("Binding", 5);
            Assert.Equal(5, win32.NativeErrorCode);
            Assert.StartsWith("Binding: ", win32.Message);
            Assert.True(win32.Message.Length > "Binding: ".Length);

            var notFound = new DomainControllerNotFoundException(new Exception[] { new Exception("dc1 down"), new Exception("dc2 down") });
            var text = notFound.ToString();
            Assert.Contains("=== Exception 0:System.Exception: dc1 down", text);
            Assert.Contains("=== Exception 1:System.Exception: dc2 down", text);
        }

        [Fact]
        public void OnlyTerminationExceptionsAreRethrown()
        {
            TrinidadException.RethrowTerminationException(new InvalidOperationException());
            Assert.Throws<ThreadInterruptedException>(() => TrinidadException.RethrowTerminationException(new ThreadInterruptedException()));
        }
    }
}
