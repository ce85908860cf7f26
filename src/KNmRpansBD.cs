/*
 * Exposes a WCF service to COM clients. Each call, including the Midas IAppServer calls, goes to
 * one shared channel field: COM variants are turned into the object arrays the contract expects,
 * and WCF errors become COMException. Set_Appserver must run before any other call, because it
 * builds the channel and keeps the two values used to build it. ProgramLogin keeps its input, so
 * that InicializaServer can rebuild the channel and replay the login after a communication
 * failure; several methods then send the request once more. Dispose closes or aborts the channel,
 * and Set_Appserver calls it before replacing the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;

namespace KNmRpansBD
{
    /// <summary>
    /// The COM contract; its Guid is the interface identity that registered COM clients bind to, so
    /// changing it detaches them.
    /// </summary>
    [Guid("79E571CC-DFC4-49C8-BE50-4951F02EE838"), ComVisible(true)]
    public interface IKNmRpans
    {
        /// <summary>
        /// Must be the first call on a new instance; until then the channel is null, and every
        /// other member fails inside its catch-all and reports a COMException.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// Returns the server's status code; InicializaServer treats 1 as a failed login and raises
        /// the error text.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
	}
	
    /// <summary>
    /// AutoDual exposes the class's public members to early- and late-bound COM clients, and the
    /// ProgId lets them create it by name.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("370593A4-A553-47C3-AB02-CE3A46809360"),
    ProgId("KNmRpansBD.KNmRpans")]
    public class KNmRpans : IKNmRpans, IAppServer, IDisposable
    {
		/// <summary>
		/// The single service channel shared by every call; it is replaced by Set_Appserver, which
		/// includes the replacement made by InicializaServer.
		/// </summary>
		ServiceReference.IKNmRpansWCF com;
		
        /// <summary>
        /// Login input stored by ProgramLogin and replayed by InicializaServer after a reconnect;
        /// it stays null if ProgramLogin has never been called.
        /// </summary>
        Object g_data_in;
		/// <summary>
		/// Receives the output of the replayed login only; callers never see it.
		/// </summary>
		Object g_data_out;
		string g_Txterror;
		/// <summary>
		/// Together with g_valueB, these are the values last given to Set_Appserver, kept so that a
		/// reconnect rebuilds the channel the same way.
		/// </summary>
		string g_valueA;
		string g_valueB;
		/// <summary>
		/// User-facing text about an inactivity timeout, appended to the exception type name for
		/// most communication and timeout errors.
		/// </summary>
		string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
		
		/// <summary>
		/// COM activation needs this public parameterless constructor; all setup waits for
		/// Set_Appserver.
		/// </summary>
		public KNmRpans()
		{

        }

		/// <summary>
		/// Reconnects: Set_Appserver closes the old channel and opens a new one, then the stored
		/// login input is sent again. ProgramLogin returns 0 for communication and timeout
		/// failures, so only a server status of 1 raises here.
		/// </summary>
		void InicializaServer()
		{
		  Set_Appserver(g_valueA, g_valueB);
          if(ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
          {
          	throw new System.Runtime.InteropServices.COMException(g_Txterror);
          }
		}
        
        /// <summary>
        /// The values are only stored and handed to the service wrapper. The previous channel is
        /// closed first, or aborted when faulted, as Dispose does.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            // On the first call the channel is null and Dispose does nothing.
            Dispose();
            g_valueA = valueA;
            g_valueB = valueB;
            // Only the wrapper's Channel is kept; the wrapper object itself is not stored.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmRpansWCF>(valueA, valueB).Channel;
        }

		void OnChannelFaulted(object sender, EventArgs e)
		{

        }

		#region IAppServer Members
		
        /// <summary>
        /// Sends a Midas update delta and returns the server's result. A null result becomes
        /// DBNull.Value, so the COM caller receives a Null variant instead of an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;

            try
            {
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

				if (result == null)
					return System.DBNull.Value;

				return result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // above that one; faults raised by the service are reported without a reconnect.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
			{
                // There is one reconnect. The delta is sent again only when the first attempt cannot
                // have reached the server (the channel had already faulted, or the server could not
                // be reached); after any other failure it may have been applied, so the caller is
                // told instead. An exception raised by the retry is not caught here and reaches the
                // caller as an unconverted .NET exception.
                InicializaServer();
                if (!(ex is CommunicationObjectFaultedException || ex is EndpointNotFoundException))
                    throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
                // ErrorCount and OwnerData come back from this second attempt.
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
				if (result == null)
					return System.DBNull.Value;
				
				return result;
            }
			catch (TimeoutException ex)
            {
                // After a timeout the delta may have been applied, so it is not sent again.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
			}
            catch (Exception ex)
            {
                // Also covers a call made before Set_Appserver; the exception type name is put in
                // front of the message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Before the call, the inputs are put in the shapes the contract needs: a null CommandText
        /// becomes "", and Params becomes an object array.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object result;
            if (CommandText == null)
                CommandText = "";

            // Example: DBNull becomes "" here and then {""} below; 5 becomes {5}; an object array
            // {a, b} is passed as it is.
            if (Params is DBNull)
                Params = "";

            object[] par;
			
			if (Params is object[] && !(Params is DBNull))
                par = (object[])Params;
            else
            {
                par = new object[1];
                par[0] = Params;
            }

            try
            {
                // Whatever the service writes back into par is not returned; the caller's Params
                // always comes back as "".
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref par, ref OwnerData);
                Params = "";

                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
			catch (CommunicationException e)
			{
                // Here both communication errors and timeouts reconnect and resend once with the
                // same par. An exception from the resend is not converted.
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref par, ref OwnerData);
                Params = "";

                return result;
            }
			catch (TimeoutException e)
			{
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref par, ref OwnerData);
                Params = "";

                return result;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull, which is sent as {""}, or an object array. The cast runs before the
        /// try, so any other value fails with an InvalidCastException that is not converted.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] par;         
			
			if (!(Data is DBNull))
                par = (object[])Data;
			else
            {
                par = new object[1];
                par[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, par);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                // A communication error reconnects and resends once; a timeout below is only
                // reported, with no reconnect.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, par); 
                
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as AS_DataRequest: a communication error reconnects and retries
        /// once, and a timeout or other error is reported.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
                
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// The same reconnect-once pattern applies; OwnerData comes back from whichever call
        /// succeeds.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
                
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// The same reconnect-once pattern applies; Row is passed through without any conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
                
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. Params and OwnerData are updated by reference from the service, and a
        /// communication error reports only its own message, without the inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

		#endregion

        /// <summary>
        /// Never reconnects, because InicializaServer calls this method and a reconnect from here
        /// would call it again.
        /// </summary>
        public int ProgramLogin(object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the call, so it stays available for replay even if
                // this login fails.
                g_data_in = p_data_in;
                // A non-array input fails this cast inside the try and is reported as a
                // COMException carrying the message.
                object[] dataIn = (object[])p_data_in;
                object[] dataOut;
                int ret;
                ret = com.ProgramLogin(dataIn, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                // Communication and timeout failures are not raised: the result is 0, the output
                // is the boxed integer 0 and the error text is the exception message.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }

            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }

            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            object[] dataIn;

            // DBNull becomes the one-element array {""}. This cast runs before the try, so an
            // input that is neither DBNull nor an object array is not converted to COMException.
            if (pDataIN is DBNull)
            {
                dataIn = new object[1];
                dataIn[0] = "";
            }
            else
            {
                dataIn = (object[])pDataIN;
            }
            try
            {
                object[] dataOut;
                int ret;
                ret = com.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }

            catch (CommunicationException e)
            {
                // Neither communication errors nor timeouts reconnect here; both report the type
                // name and the inactivity text.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the server's date and time; all three error clauses put two spaces
                // between the type name and the text.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // Sends only the string; errors are reported the same way as in
                // BuscarFechaServidor, with no reconnect.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out Object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array input is reported as a COMException.
                object[] programas = (object[])pArrPrograma;
                object [] dataOut;
                com.BuscarPathProgramaArreglo(programas, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(Object pDataIN)
        {
            try
            {
                object[] dataIn = (object[])pDataIN;
                // Returns the service's integer unchanged; the input must be an object array.
                return com.GenerarRMT(dataIn);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                // The input must be an object array; a failed cast is converted inside the try.
                object[] dataIn = (object[])pDataIN;
                com.AsignaEmpresa(dataIn);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }

            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
			// Declared outside the try so that the retry in the communication handler can assign
			// them.
			object[] dataIn;
			object[] dataOut;
			int ret;
			
            try
            {
				dataIn = (object[])pDataIN;
				ret = com.EjecutarSQL(dataIn, out dataOut, out pStError);
				pDataOUT = dataOut;
				return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
			catch (CommunicationException e)
			{
                // There is one reconnect. The SQL is sent again, with the same input, only when the
                // first attempt cannot have reached the server (the channel had already faulted, or
                // the server could not be reached); after any other failure it may have run, so the
                // caller is told instead. A failure on the retry is not converted.
                InicializaServer();
                if (!(e is CommunicationObjectFaultedException || e is EndpointNotFoundException))
                    throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
				// The original input is cast again for the resend.
				dataIn = (object[])pDataIN;
				ret = com.EjecutarSQL(dataIn, out dataOut, out pStError);
				pDataOUT = dataOut;
				return ret;
			}
            catch (TimeoutException e)
			{
                // After a timeout the SQL may have run, so it is not sent again.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
			}
			catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }		

        #region IDisposable Members

        /// <summary>
        /// A faulted WCF channel cannot be closed normally, so it is aborted; any other state is
        /// closed. The field is not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            if (null != this.com)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #endregion
    }
}
