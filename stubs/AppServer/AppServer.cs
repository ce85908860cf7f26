// Stand-in for the application server that KNmRpans calls: hosts IKNmRpansWCF at
// net.tcp://{host:port}/{service}, one instance per session, over one in-memory SQLite database
// shared by all sessions. A provider name is a table name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmRpansBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    // Mono sends a thrown FaultException's text only with IncludeExceptionDetailInFaults.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Server : IKNmRpansWCF
    {
        static SqliteConnection db;
        static string user, password;
        string login, empresa = "";
        readonly Dictionary<string, object[]> lastParams = new Dictionary<string, object[]>();

        static void Main(string[] args)
        {
            Start(args[0], args[1], args[2], args[3]);
            Console.WriteLine("AppServer listening at net.tcp://{0}/{1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Start(string hostPort, string service, string user, string password)
        {
            lock (typeof(Server))
            {
                if (db == null)
                {
                    db = new SqliteConnection("Data Source=:memory:");
                    db.Open();
                    Query("CREATE TABLE SALIDAS (USUARIO TEXT, EMPRESA TEXT, PROGRAMA TEXT, FECHA TEXT);" +
                          "CREATE TABLE PROGRAMAS (CODIGO TEXT PRIMARY KEY, RUTA TEXT);" +
                          "CREATE TABLE RMT (ID INTEGER PRIMARY KEY, USUARIO TEXT, EMPRESA TEXT, DATOS TEXT)");
                }
                Server.user = user;
                Server.password = password;
            }
            var host = new ServiceHost(typeof(Server));
            var endpoint = host.AddServiceEndpoint(typeof(IKNmRpansWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://" + hostPort + "/" + service);
            KactusDiscovery.KnownTypes.Apply(endpoint);
            host.Open();
            return host;
        }

        /// <summary>Runs sql with the values as ? parameters; the rows come back as object[]s, DBNull as null.</summary>
        static object[] Query(string sql, params object[] values)
        {
            lock (db)
                using (var cmd = new SqliteCommand(sql, db))
                {
                    foreach (var value in values)
                        cmd.Parameters.AddWithValue(null, value);
                    using (var reader = cmd.ExecuteReader())
                    {
                        var rows = new List<object>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        return rows.ToArray();
                    }
                }
        }

        void Check()
        {
            if (login == null)
                throw new FaultException("No ha iniciado sesion");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN.Length == 2 && Equals(pDataIN[0], user) && Equals(pDataIN[1], password))
            {
                login = user;
                pDataOUT = new object[] { user, OperationContext.Current.SessionId };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Check();
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Check();
            lastParams[ProviderName] = Params;
            var rows = Query(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params);
            if (Count >= 0 && rows.Length > Count)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Check();
            Query(CommandText, Params as object[] ?? new[] { Params });
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Check();
            ErrorCount = 0;
            var errors = new List<string>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Query("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", row.Select(v => "?")) + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                    if (++ErrorCount > MaxErrors && MaxErrors >= 0)
                        break;
                }
            }
            return errors.Count == 0 ? null : string.Join("\n", errors);
        }

        public object AS_GetProviderNames()
        {
            Check();
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Check();
            object[] found;
            return lastParams.TryGetValue(ProviderName, out found) ? found : null;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Check();
            var column = ((object[])Query("SELECT name FROM pragma_table_info(?) WHERE cid = 0", ProviderName)[0])[0];
            return Query("SELECT * FROM " + ProviderName + " WHERE " + column + " = ? LIMIT 1", Row).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Check();
            return Data;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Check();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Check();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Check();
            empresa = Convert.ToString(pDataIN[0]);
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Check();
            Query("INSERT INTO SALIDAS VALUES (?, ?, ?, ?)", login, empresa, pStCodProg, DateTime.Now);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Check();
            pDataOUT = pArrPrograma.Select(p => ((object[])Query("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = ?", p).FirstOrDefault() ?? new object[] { "" })[0]).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Check();
            var row = (object[])Query("INSERT INTO RMT (USUARIO, EMPRESA, DATOS) VALUES (?, ?, ?) RETURNING ID", login, empresa, string.Join("|", pDataIN))[0];
            return Convert.ToInt32(row[0]);
        }
    }
}
