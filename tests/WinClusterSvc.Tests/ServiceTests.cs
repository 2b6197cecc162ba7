using System;
using System.Runtime.InteropServices;
using Xunit;

namespace WinClusterSvc.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly Repository repository = new Repository();

        public void Dispose()
        {
            repository.Dispose();
        }

        [Fact]
        public void UnregisteredClsidFailsWithClassNotRegistered()
        {
            COMException e = Assert.Throws<COMException>(() => ComClient.Program.CreateObject(Guid.NewGuid()));
            Assert.Equal(unchecked((int)0x80040154), e.ErrorCode);
        }
    }
}
