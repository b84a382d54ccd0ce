/*
 * Exposes a WCF application-server channel to COM callers, forwarding each IAppServer and
 * IKNmExvac call to the channel and turning .NET exceptions into COMException. Set_Appserver must
 * run first: it builds the channel and stores the endpoint name and address. ProgramLogin stores
 * its input. Together these let InicializaServer rebuild the channel and replay the login when a
 * call hits a communication failure or timeout. Only AS_ApplyUpdates, AS_GetRecords,
 * AS_DataRequest, AS_GetProviderNames, AS_GetParams, AS_RowRequest and EjecutarSQL retry once
 * after that reconnect. The other methods report the failure at once. Dispose closes the current
 * channel, or aborts it if it has faulted.
 */
using System;
using Midas;
using System.Runtime.InteropServices; //para los tag [COMVisible(True)] [ClassInterface(ClassInterfaceType.AutoDual)]
using KNmExvacBD.ServiceReference;
using System.ServiceModel;
using KactusDiscovery;



namespace KNmExvacBD
{
	/// <summary>
	/// The fixed Guid and ProgId give COM a stable class identity, and AutoDual exposes the public
	/// methods to both late-bound and early-bound COM clients.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("0C18E89A-6F63-4BA8-A1C2-B657BA7741EC")]
    [ProgId("KNmExvacBD.KNmExvac")]
	public class KNmExvac : IKNmExvac, IAppServer, IDisposable
	{
        /// <summary>
        /// Fixed Spanish text asking the user to log in again because the inactivity time was
        /// exceeded; many timeout and communication handlers append it to the exception type name.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Client channel to the service. It is replaced on every reconnect, which aborts the
        /// previous one, and Dispose closes the current one.
        /// </summary>
        private IAppServerWcf com;
		/// <summary>
		/// Last input passed to ProgramLogin, kept so InicializaServer can replay the same login on
		/// a new channel.
		/// </summary>
		private object g_data_in;
		/// <summary>
		/// Receives the login output and the error text when InicializaServer replays the login;
		/// nothing else reads these values.
		/// </summary>
		private object g_data_out;
		private string g_Txterror;
        /// <summary>
        /// Connection values saved by Set_Appserver so a reconnect uses the same endpoint and
        /// address.
        /// </summary>
        private string g_endpointName;
        private string g_remoteAddress;
     
 		/// <summary>
 		/// COM activation needs a public parameterless constructor, and no channel exists until
 		/// Set_Appserver is called.
 		/// </summary>
 		public KNmExvac()
		{
		
		}

        /// <summary>
        /// Rebuilds the channel and logs in again with the stored values, so that a caller's retry
        /// runs on a fresh, authenticated channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_endpointName, g_remoteAddress);
            // Only a return value of 1 counts as a failed login. ProgramLogin returns 0 on a
            // communication error or timeout, so that case does not throw here and the caller's
            // retry goes ahead on the new channel.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the connection values so InicializaServer can rebuild the channel with the same
        /// settings. Calling this again aborts the previous channel and replaces it.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            // These are saved before the channel is rebuilt because InicializaServer calls back
            // into this method with the stored values.
            g_endpointName = valueA;
            g_remoteAddress = valueB;
             
            // The channel is used through IClientChannel here and in Dispose, so this proxy must
            // implement that interface.
            if (com != null) ((System.ServiceModel.IClientChannel)com).Abort();
            // The channel is created from the endpoint name and address. Any method called before
            // this point finds com null, and the resulting NullReferenceException ends up as a
            // COMException.
            com = new ServiceWrapper<IAppServerWcf>(valueA, valueB).Channel;
        }


        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        // Objeto que contiene los datos a ser procesados.
		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
            // FaultException derives from CommunicationException, so its catch must stay first.
            // Otherwise a server-side fault would trigger a reconnect and a repeated update
            // instead of being reported.
            object result;
            try
            {
                result = com.AS_ApplyUpdates(ProviderName,Delta,MaxErrors,out ErrorCount,ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller gets an empty variant
                // rather than a null reference.
                if ( result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException )
            {
                // The one retry runs inside the catch block, so an exception it throws is not
                // handled by the catch clauses below and leaves the method unchanged.
                InicializaServer();
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (TimeoutException )
            {
                 InicializaServer();
                 result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                 if (result == null)
                     return DBNull.Value;
                 else
                     return result;
            }
            catch (Exception Ex)
            {
                 throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }
		}

		// Objeto que contiene los parámetros a ser procesados.
		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
		{
            object result;
            // A null CommandText is replaced with an empty string before it is sent to the
            // service.
            if (CommandText == null)  CommandText = "";
            // DBNull is replaced with an empty string, so it becomes the one-element array {""}
            // below.
            if (Params is DBNull) Params = "";
            object[] paramsArray;

            // The service takes an object array. A single value such as 5 is wrapped as {5}, and
            // an array is passed as it is.
            if (Params is object[])
                paramsArray = (object[])Params;
            else
            {
                paramsArray = new object[1];
                paramsArray[0] = Params;
            }

         
            try
            {
               result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
               // The caller's Params is reset to an empty string after the call, so any values the
               // service returns in paramsArray are not handed back.
               Params = "";
               return result;
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
            catch (CommunicationException )
             {
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
             }
             catch (TimeoutException )
             {
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
             }
		}

		// ---Objeto que contiene los parámetros a ser procesados.
		public object AS_DataRequest(string ProviderName, object Data)
		{
            object[] dataArray;

            // Any value other than DBNull is cast to object[]. A non-array value throws
            // InvalidCastException here, outside the try block, so it reaches the caller without
            // being turned into a COMException.
            if (!(Data is DBNull))
                dataArray = (object[])Data;
            else
            {
                // DBNull becomes the one-element array {""}, the same substitution that Generic
                // makes.
                dataArray = new object[1];
                dataArray[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, dataArray);
            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException )
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, dataArray);
             }
             catch (TimeoutException e)
             {
                // Unlike AS_GetRecords, a timeout here is not retried. The caller gets the
                // exception type name followed by the fixed inactivity text.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
             }
		}

		public object AS_GetProviderNames()
		{
            try
            {
                // Takes no arguments, so the retry after reconnect repeats the call exactly.
                return com.AS_GetProviderNames();
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException )
             {
                InicializaServer();
                return com.AS_GetProviderNames();
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
             }
		}

        // Objeto que contiene los parámetros a ser procesados.
		public object AS_GetParams(string ProviderName, ref object OwnerData)
		{
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException )
             {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
             }
		}

        // Objeto que contiene los parámetros a ser procesados.
		public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
		{

            try
            {
                // Row is passed through without any DBNull or array normalisation.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException )
             {
                 InicializaServer();
                 return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
             }
			
		}

		// Objeto que contiene los datos a ser procesados.
		public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
		{
            try
            {
                // Params and OwnerData are passed by reference, so the values the service writes
                // back reach the COM caller.
                com.AS_Execute(ProviderName, CommandText, ref  Params, ref  OwnerData);
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException err)
             {
                // A communication failure here is not retried and reports only the exception
                // message, so a reconnect happens only through a later call to a method that
                // retries.
                throw new COMException(err.Message);
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message); 
             }
        }

        /// <summary>
        /// This is called directly by COM clients and by InicializaServer, which passes the stored
        /// input and checks for a return value of 1.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast, so even a call that fails still replaces
                // the value a later reconnect will replay.
                g_data_in = p_data_in;
                object[] _p_data_out;
                
                // A p_data_in that is not an object array throws InvalidCastException here, and
                // the general catch turns it into a COMException that carries only the message.
                int result = com.ProgramLogin((object[])p_data_in, out _p_data_out, out p_txtError);
                p_data_out = _p_data_out;
                return result;
            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException err)
            {
                // A communication failure or timeout is returned as 0, with the error text and a
                // p_data_out of 0, rather than thrown.
                p_data_out = 0;
                p_txtError = err.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception Ex)
            {
                throw new COMException(Ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataIn;
            // DBNull input becomes {""}, so the service always receives a non-empty array in that
            // case.
            if (pDataIN is DBNull)
            {
                dataIn = new object[1];
                dataIn[0] = "";
            }
            else
            {
                // A non-array value fails here, before the try block, so the resulting
                // InvalidCastException is not turned into a COMException.
                dataIn = (object[])pDataIN;

            }
            try
            {
                Object[] dataOut;
                // Communication failures and timeouts are not retried for this call. Both produce
                // a COMException with the fixed inactivity text.
                int returnvalue = com.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return returnvalue;
            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // From here on, the COMException messages put two spaces between the exception
                // type name and the text.
                return com.BuscarFechaServidor();
            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }

        }


        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);

            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        
        
        }

        public void  BuscarPathProgramaArreglo(object pArrPrograma,string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] dataOut;
                // The argument cast happens inside the try block, so a non-array value becomes a
                // COMException through the general catch.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
             }
             catch (Exception Ex)
             {
                 throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
             }
          
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
              
                // The service's integer result is returned unchanged; no code shown here gives
                // meaning to particular values.
                return com.GenerarRMT((object[])pDataIN);
            }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
             }
             catch (Exception Ex)
             {
                 throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
             }
        
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
               // There is no retry, so after a communication failure a later call to a method that
               // retries is what rebuilds the channel.
               com.AsignaEmpresa((object[])pDataIN);
             }
             catch (FaultException err)
             {
                throw new COMException(err.Message);
             }
             catch (CommunicationException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
             }
             catch (TimeoutException e)
             {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
             }
            catch (Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }

        }
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {

                object[] dataOut;
                // pStError comes straight from the service and is not checked here; the integer
                // result is returned to the caller as it is.
                int returnvalue = com.EjecutarSQL((object[])pDataIN, out dataOut,out pStError);
                pDataOUT = dataOut;
                return returnvalue;
            }
            catch (FaultException err)
            {
                throw new COMException(err.Message);
            }
            catch (CommunicationException)
            {
                // A communication failure or timeout rebuilds the channel, replays the login and
                // runs the SQL request once more. The request is therefore sent twice if the first
                // attempt reached the server.
                InicializaServer();
                Object[] dataOut;
                int returnvalue2 = com.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
                return returnvalue2;
             }
             catch (TimeoutException)
             {
                InicializaServer();
                Object[] dataOut;
                int returnvalue2 = com.EjecutarSQL((object[])pDataIN, out dataOut, out pStError);
                pDataOUT = dataOut;
                return returnvalue2;
             }
             catch (Exception Ex)
             {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
             }
 
        }

        #region IDisposable Members

        /// <summary>
        /// The channel is released only once, when COM or .NET code calls Dispose. Until then
        /// Set_Appserver is what aborts a replaced channel.
        /// </summary>
        public void Dispose()
        {
            if (this.com != null)
            {
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead;
                // any other state gets a graceful Close.
                if (((System.ServiceModel.IClientChannel)this.com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)this.com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)this.com).Close();
                }
            }
        }

        #endregion

    }

    /// <summary>
    /// COM interface with the methods specific to this class; the AS_ methods come from IAppServer.
    /// The fixed Guid keeps the interface identity stable across registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("B3E031B6-D229-439C-B180-1451A9132792")]
    public interface IKNmExvac
    {
        /// <summary>
        /// Callers must invoke this before any other member, because it creates the channel the
        /// others use.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
