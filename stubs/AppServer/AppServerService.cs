// Stand-in for the remote application service that KNmExvac calls through IAppServerWcf. The real
// service is a large server of its own that can't be had here. This one keeps a session per client
// channel, needs ProgramLogin before any other call and answers each call from its own input and
// what the session was given before; it has no providers, programs or database behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmExvacBD.ServiceReference;

namespace AppServer
{
    // Mono's WCF sends a plain FaultException's text to the client only with exception details on.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServerService : IAppServerWcf
    {
        private string user;
        private string empresa = "";
        private readonly List<string> salidas = new List<string>();
        private readonly List<string> providers = new List<string>();

        /// <summary>Opens a host of this service on the given net.tcp address.</summary>
        public static ServiceHost Open(string address)
        {
            var host = new ServiceHost(typeof(AppServerService));
            host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }

        private void LoggedIn()
        {
            if (user == null)
                throw new FaultException("La sesión no ha ingresado: llame ProgramLogin primero");
        }

        private string Provider(string name)
        {
            LoggedIn();
            if (!providers.Contains(name)) providers.Add(name);
            return name;
        }

        private static string Text(object value)
        {
            var items = value as object[];
            return items == null ? Convert.ToString(value) : "[" + string.Join(",", items.Select(Text)) + "]";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            OwnerData = Provider(ProviderName) + "|" + Text(Delta) + "|" + MaxErrors;
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RecsOut = Count;
            return Provider(ProviderName) + "|" + CommandText + "|" + Text(Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Provider(ProviderName) + "|" + Text(Data);
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return string.Join(",", providers);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Provider(ProviderName) + "|" + Text(OwnerData);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            OwnerData = RequestType;
            return Provider(ProviderName) + "|" + Text(Row);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            OwnerData = Provider(ProviderName);
            Params = CommandText + "|" + Text(Params);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = Convert.ToString(pDataIN[0]), password = Convert.ToString(pDataIN[1]);
            if (name == "" || password == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave vacíos";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user, OperationContext.Current.SessionId };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = new object[] { user, empresa, string.Join(",", salidas) }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            salidas.Add(pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(p => (object)(empresa + "\\" + pStTipUsua + "\\" + pStCodUsua + "\\" + p + ".exe " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN.Sum(v => Convert.ToInt32(v));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            if (Convert.ToString(pDataIN[0]).Trim() == "")
            {
                pDataOUT = new object[0];
                pStError = "Sentencia SQL vacía";
                return 1;
            }
            // No database is behind the stand-in: the one row it returns is the statement and its
            // parameters as they arrived.
            pDataOUT = new object[] { pDataIN };
            pStError = "";
            return 0;
        }
    }
}
