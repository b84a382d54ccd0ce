using System;
using System.Runtime.InteropServices;
using KNmExvacBD;
using Xunit;

namespace KNmExvacBD.Tests
{
    public class KNmExvacTests
    {
        [Fact]
        public void ProgramLoginReportsNonArrayInputAsComException()
        {
            var server = new KNmExvac();
            object data;
            string error;
            Assert.Throws<COMException>(() => server.ProgramLogin("user", out data, out error));
        }
    }
}
