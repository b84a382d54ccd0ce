using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using Xunit;

namespace KNmExvacBD.Tests
{
    /// <summary>
    /// Each test runs KNmExvac as a COM caller does, against the stand-in service hosted in-process
    /// on a loopback port of the tests' own.
    /// </summary>
    public class KNmExvacTests : IDisposable
    {
        const string Endpoint = "NetTcpBinding_IKNmExvacWCF";
        const string Address = "net.tcp://localhost:18524/AppServer";
        /// <summary>
        /// Not readonly because the dropped-session test replaces it with a new host, which Dispose
        /// must then close.
        /// </summary>
        ServiceHost host = AppServerService.Open(Address);

        public void Dispose()
        {
            host.Close();
        }

        /// <summary>
        /// Each call opens a separate client with its own session, so two Connect results in one
        /// test keep independent state.
        /// </summary>
        static KNmExvac Connect()
        {
            var server = new KNmExvac();
            server.Set_Appserver(Endpoint, Address);
            object data;
            string error;
            Assert.Equal(0, server.ProgramLogin(new object[] { "ana", "secreta" }, out data, out error));
            return server;
        }

        [Fact]
        public void ProgramLoginReturnsTheServiceCodeAndData()
        {
            using (var server = new KNmExvac())
            {
                server.Set_Appserver(Endpoint, Address);
                object data;
                string error;
                Assert.Equal(1, server.ProgramLogin(new object[] { "ana", "" }, out data, out error));
                Assert.Equal("Usuario o clave vacíos", error);
                Assert.Equal(0, server.ProgramLogin(new object[] { "ana", "secreta" }, out data, out error));
                Assert.Equal("ana", ((object[])data)[0]);
            }
        }

        [Fact]
        public void ProgramLoginReportsNonArrayInputAsComException()
        {
            var server = new KNmExvac();
            object data;
            string error;
            // A string is passed where ProgramLogin expects an object array.
            Assert.Throws<COMException>(() => server.ProgramLogin("ana", out data, out error));
        }

        [Fact]
        public void ServiceFaultReachesTheCallerAsComExceptionWithItsMessage()
        {
            using (var server = new KNmExvac())
            {
                server.Set_Appserver(Endpoint, Address);
                var error = Assert.Throws<COMException>(() => server.BuscarFechaServidor());
                Assert.Equal("La sesión no ha ingresado: llame ProgramLogin primero", error.Message);
            }
        }

        [Fact]
        public void GetRecordsReturnsTheReplyAndRecsOut()
        {
            using (var server = Connect())
            {
                int recsOut;
                object parameters = new object[] { "A", 7 }, ownerData = null;
                Assert.Equal("Empleados|select|[A,7]", server.AS_GetRecords("Empleados", 20, out recsOut, 0, "select", ref parameters, ref ownerData));
                Assert.Equal(20, recsOut);
                // The test expects the caller's ref parameters to come back as an empty string
                // after the call.
                Assert.Equal("", parameters);
            }
        }

        [Fact]
        public void GetRecordsSendsNullTextAsEmptyAndSingleParamsAsOneItemArray()
        {
            using (var server = Connect())
            {
                int recsOut;
                object parameters = DBNull.Value, ownerData = null;
                // A null text reaches the service as empty, which leaves the middle field blank,
                // and DBNull params print as [].
                Assert.Equal("Empleados||[]", server.AS_GetRecords("Empleados", 1, out recsOut, 0, null, ref parameters, ref ownerData));
                Assert.Equal("", parameters);
                parameters = 5;
                // A single value 5 is wrapped in an array, so the service prints [5].
                Assert.Equal("Empleados|x|[5]", server.AS_GetRecords("Empleados", 1, out recsOut, 0, "x", ref parameters, ref ownerData));
            }
        }

        [Fact]
        public void ApplyUpdatesHandsOverTheDeltaAndTurnsNullIntoDBNull()
        {
            using (var server = Connect())
            {
                int errorCount;
                object ownerData = null;
                Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("Empleados", "delta", -1, out errorCount, ref ownerData));
                Assert.Equal(0, errorCount);
                Assert.Equal("Empleados|delta|-1", ownerData);
            }
        }

        [Fact]
        public void OtherProviderCallsBringTheServiceRepliesBack()
        {
            using (var server = Connect())
            {
                object ownerData = "od", parameters = "p";
                Assert.Equal("Empleados|od", server.AS_GetParams("Empleados", ref ownerData));
                Assert.Equal("Areas|[a,1]", server.AS_DataRequest("Areas", new object[] { "a", 1 }));
                Assert.Equal("Cargos|fila", server.AS_RowRequest("Cargos", "fila", 3, ref ownerData));
                // AS_RowRequest sets OwnerData to RequestType, so the earlier od is replaced by 3.
                Assert.Equal(3, ownerData);
                server.AS_Execute("Turnos", "delete", ref parameters, ref ownerData);
                Assert.Equal("delete|p", parameters);
                Assert.Equal("Turnos", ownerData);
                Assert.Equal("Empleados,Areas,Cargos,Turnos", server.AS_GetProviderNames());
            }
        }

        [Fact]
        public void DataRequestAndGenericSendDBNullAsEmptyItemAndRejectOtherInput()
        {
            using (var server = Connect())
            {
                // DBNull becomes a one-item array. Generic returns its length, 1, and output[3] is
                // the first item after user, company and exits, an empty string.
                Assert.Equal("Areas|[]", server.AS_DataRequest("Areas", DBNull.Value));
                object output;
                Assert.Equal(1, server.Generic(DBNull.Value, out output));
                Assert.Equal("", ((object[])output)[3]);
                // Any other non-array input fails with InvalidCastException rather than
                // COMException.
                Assert.Throws<InvalidCastException>(() => server.AS_DataRequest("Areas", "a"));
                Assert.Throws<InvalidCastException>(() => server.Generic("a", out output));
            }
        }

        [Fact]
        public void BuscarFechaServidorReturnsTheServerClock()
        {
            using (var server = Connect())
            {
                // The window allows one minute each way around the service's clock, which runs in
                // the same process.
                Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void EjecutarSQLReturnsTheCodeRowsAndError()
        {
            using (var server = Connect())
            {
                object rows;
                string error;
                Assert.Equal(0, server.EjecutarSQL(new object[] { "select ?", 7 }, out rows, out error));
                Assert.Equal(new object[] { "select ?", 7 }, (object[])((object[])rows)[0]);
                Assert.Equal(1, server.EjecutarSQL(new object[] { "" }, out rows, out error));
                Assert.Equal("Sentencia SQL vacía", error);
            }
        }

        [Fact]
        public void GenericReturnsTheCodeAndOutArray()
        {
            using (var server = Connect())
            {
                object output;
                // The return code is the input length, 2. The output is user, then company (empty
                // before AsignaEmpresa), then joined exits (empty), then the input items.
                Assert.Equal(2, server.Generic(new object[] { "x", 9 }, out output));
                Assert.Equal(new object[] { "ana", "", "", "x", 9 }, output);
            }
        }

        [Fact]
        public void BuscarPathProgramaArregloReturnsThePaths()
        {
            using (var server = Connect())
            {
                object paths;
                server.BuscarPathProgramaArreglo(new object[] { "nomina" }, "-a", "U", "ana", out paths);
                // The company is empty, so the path is an empty company, then \U, \ana, and
                // \nomina.exe -a.
                Assert.Equal(new object[] { "\\U\\ana\\nomina.exe -a" }, paths);
            }
        }

        [Fact]
        public void CompanyExitsAndRmtReachTheService()
        {
            using (var server = Connect())
            {
                // These calls set company and exits in the session, and GenerarRMT sums 2 and 3 to
                // 5. Generic with no input then shows user ana, company E01, exits NM001.
                server.AsignaEmpresa(new object[] { "E01" });
                server.ActualizarSalidas("NM001");
                Assert.Equal(5, server.GenerarRMT(new object[] { 2, 3 }));
                object output;
                server.Generic(new object[0], out output);
                Assert.Equal(new object[] { "ana", "E01", "NM001" }, output);
            }
        }

        [Fact]
        public void DroppedSessionIsRecoveredByRetryingCallsOnly()
        {
            using (var retrying = Connect())
            using (var notRetrying = Connect())
            {
                // Closing and reopening the host drops both clients' sessions, and the new
                // sessions have no login. A call succeeds only if the client logs in again and
                // repeats it: AS_GetRecords is expected to recover that way, AS_Execute to fail.
                host.Close();
                host = AppServerService.Open(Address);
                int recsOut;
                object parameters = DBNull.Value, ownerData = null;
                Assert.Equal("Empleados|x|[]", retrying.AS_GetRecords("Empleados", 1, out recsOut, 0, "x", ref parameters, ref ownerData));
                Assert.Throws<COMException>(() => notRetrying.AS_Execute("Empleados", "x", ref parameters, ref ownerData));
            }
        }

        [Fact]
        public void DisposeClosesTheChannel()
        {
            // Dispose on an instance with no address set must not throw.
            new KNmExvac().Dispose();
            var server = Connect();
            server.Dispose();
            var error = Assert.Throws<COMException>(() => server.BuscarFechaServidor());
            // The COMException message carries the name ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", error.Message);
        }
    }
}
