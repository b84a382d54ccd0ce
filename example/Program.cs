// The short example: plays the COM client's part. Usage: Example <address> <user> <password>
using System;
using System.Linq;
using KNmExvacBD;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            using (var server = new KNmExvac())
            {
                // The first argument names the client endpoint configuration to use, and args[0]
                // is the address to call.
                server.Set_Appserver("NetTcpBinding_IKNmExvacWCF", args[0]);
                object data;
                string error;
                // Login comes first, because the service rejects other calls on a session that has
                // not logged in. A non-zero code comes back with the reason in error.
                int code = server.ProgramLogin(new object[] { args[1], args[2] }, out data, out error);
                if (code != 0)
                {
                    Console.WriteLine("Login refused: code " + code + ": " + error);
                    return 1;
                }
                Console.WriteLine("Server date: " + server.BuscarFechaServidor());

                int recsOut;
                // Both are passed by ref, so their values after the call may differ from these.
                object parameters = new object[] { "A", 7 }, ownerData = null;
                object records = server.AS_GetRecords("Empleados", 20, out recsOut, 0, "select * from empleados where area = ? and nivel > ?", ref parameters, ref ownerData);
                Console.WriteLine("Provider names: " + server.AS_GetProviderNames());
                Console.WriteLine("Records (" + recsOut + "): " + records);

                object rows;
                code = server.EjecutarSQL(new object[] { "select nombre from empleados where codigo = ?", 1001 }, out rows, out error);
                Console.WriteLine("SQL: code " + code + ", rows: " + string.Join("; ", ((object[])rows).Select(row => string.Join(", ", (object[])row))) + ", error: " + error);
            }
            return 0;
        }
    }
}
