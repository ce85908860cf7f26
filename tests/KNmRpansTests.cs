/*
 * Each test gets a new instance from xUnit, so the field initializers start a fresh host on one
 * fixed port and Dispose aborts it. Parallel runs are off because every test shares that port and
 * the server's static in-memory database. That database outlives each host and lasts the whole
 * run, so every test creates tables under names of its own. Restart cuts every session but keeps
 * the data, and the lost-session tests use it to drop the connection under the client.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmRpansBD.Tests
{
    /// <summary>Drives KNmRpans as the COM caller does, against the stand-in server in stubs/AppServer.</summary>
    public class KNmRpansTests : IDisposable
    {
        const string Address = "127.0.0.1:18091", Service = "KNmRpans", User = "admin", Password = "secreto";
        /// <summary>
        /// Text the tests expect in the COMException when a lost session is not recovered for the
        /// call that met it.
        /// </summary>
        const string Inactivity = "El tiempo de inactividad ha sido superado";
        /// <summary>
        /// Start builds the database only on its first call in the process; later calls only reset
        /// the credentials, so tables left by earlier tests are still there.
        /// </summary>
        ServiceHost host = AppServer.Server.Start(Address, Service, User, Password);
        readonly KNmRpans server = new KNmRpans();

        public void Dispose()
        {
            host.Abort();
        }

        void Login()
        {
            server.Set_Appserver(Address, Service);
            object data;
            string error;
            Assert.Equal(0, server.ProgramLogin(new object[] { User, Password }, out data, out error));
        }

        /// <summary>
        /// Puts the sql first and its ? values after it, as EjecutarSQL reads them, and fails the
        /// test on any nonzero result, so callers get only rows.
        /// </summary>
        object[] Sql(string sql, params object[] values)
        {
            object rows;
            string error;
            Assert.Equal(0, server.EjecutarSQL(new object[] { sql }.Concat(values).ToArray(), out rows, out error));
            return (object[])rows;
        }

        /// <summary>
        /// Aborting the host ends every session, and with it the server instance that held the
        /// login. The new host has the same data but no login, and with another password it refuses
        /// the credentials the client keeps.
        /// </summary>
        void Restart(string password)
        {
            host.Abort();
            host = AppServer.Server.Start(Address, Service, User, password);
        }

        [Fact]
        public void SetAppserver_ReachesServer_AndCallBeforeLoginGivesFaultText()
        {
            server.Set_Appserver(Address, Service);
            // The server's FaultException from Check reaches the COM caller as the COMException's
            // message, word for word.
            Assert.Equal("No ha iniciado sesion", Assert.Throws<COMException>(() => server.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void ProgramLogin_GivesServerResultAndData()
        {
            server.Set_Appserver(Address, Service);
            object data;
            string error;
            Assert.Equal(0, server.ProgramLogin(new object[] { User, Password }, out data, out error));
            Assert.Equal(User, ((object[])data)[0]);
            // The second item is the server's net.tcp session id.
            Assert.StartsWith("urn:uuid:", (string)((object[])data)[1]);
        }

        [Fact]
        public void ProgramLogin_WrongPasswordGivesOne_NoServerGivesZero()
        {
            server.Set_Appserver(Address, Service);
            object data;
            string error;
            Assert.Equal(1, server.ProgramLogin(new object[] { User, "mala" }, out data, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
            // Nothing listens on this port. ProgramLogin still gives 0 here, with the int 0 as
            // data and the failure text in error, so a caller must check data as well as the
            // result.
            server.Set_Appserver("127.0.0.1:18099", Service);
            Assert.Equal(0, server.ProgramLogin(new object[] { User, Password }, out data, out error));
            Assert.Equal(0, data);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void MidasReads()
        {
            Login();
            Sql("CREATE TABLE LEER (ID INTEGER, NOMBRE TEXT)");
            Sql("INSERT INTO LEER VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");
            Assert.Contains("LEER", ((string)server.AS_GetProviderNames()).Split(','));
            object owner = null, par = new object[] { 1 };
            int recs;
            // Rows with ID > 1 are 2 and 3, under the cap of 5, so recs is 2 and the first row
            // holds only NOMBRE.
            var rows = (object[])server.AS_GetRecords("LEER", 5, out recs, 0, "SELECT NOMBRE FROM LEER WHERE ID > ? ORDER BY ID", ref par, ref owner);
            Assert.Equal(2, recs);
            Assert.Equal(new object[] { "dos" }, rows[0]);
            // The ref params come back as "", not as the array that was sent.
            Assert.Equal("", par);
            Assert.Equal(new object[] { 1 }, server.AS_GetParams("LEER", ref owner));
            // The lookup is on the table's first column, ID. SQLite integers come back as long,
            // hence 3L.
            Assert.Equal(new object[] { 3L, "tres" }, server.AS_RowRequest("LEER", 3, 0, ref owner));
            Assert.Equal(new object[] { "a", 2 }, server.AS_DataRequest("LEER", new object[] { "a", 2 }));
        }

        [Fact]
        public void DBNullAndScalarArgumentsAreWrapped()
        {
            Login();
            Sql("CREATE TABLE CONV (ID INTEGER)");
            Sql("INSERT INTO CONV VALUES (1), (2)");
            object owner = null, par = DBNull.Value, data;
            int recs;
            // A null CommandText reaches the server as "", so it runs SELECT * FROM CONV. That
            // gives 2 rows, which a Count of 1 cuts to one. The DBNull params arrive as a one-item
            // array holding "".
            Assert.Single((object[])server.AS_GetRecords("CONV", 1, out recs, 0, null, ref par, ref owner));
            Assert.Equal(new object[] { "" }, server.AS_GetParams("CONV", ref owner));
            par = 5;
            // A Count of -1 sets no cap. The scalar 5 is sent wrapped as { 5 }.
            server.AS_GetRecords("CONV", -1, out recs, 0, "SELECT * FROM CONV WHERE ID < ?", ref par, ref owner);
            Assert.Equal(2, recs);
            Assert.Equal(new object[] { 5 }, server.AS_GetParams("CONV", ref owner));
            Assert.Equal(new object[] { "" }, server.AS_DataRequest("CONV", DBNull.Value));
            Assert.Equal(1, server.Generic(DBNull.Value, out data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void MidasWrites()
        {
            Login();
            Sql("CREATE TABLE ESCRIBIR (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
            object owner = null, par = new object[] { "UNO", 1 };
            int errors;
            var delta = new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } };
            // With no errors the server returns null, which reaches the caller as DBNull.
            Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("ESCRIBIR", delta, 0, out errors, ref owner));
            Assert.Equal(0, errors);
            server.AS_Execute("ESCRIBIR", "UPDATE ESCRIBIR SET NOMBRE = ? WHERE ID = ?", ref par, ref owner);
            // Only row 1 matches the WHERE, so row 2 keeps its inserted name.
            Assert.Equal(new object[] { new object[] { 1L, "UNO" }, new object[] { 2L, "dos" } }, Sql("SELECT * FROM ESCRIBIR ORDER BY ID"));
        }

        [Fact]
        public void Generic_SendsDataAndGivesServerResult()
        {
            Login();
            object data;
            Assert.Equal(2, server.Generic(new object[] { "x", 7 }, out data));
            Assert.Equal(new object[] { "x", 7 }, data);
        }

        [Fact]
        public void BuscarFechaServidor_GivesServerClock()
        {
            Login();
            Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresa_ThenActualizarSalidas_RecordsExit()
        {
            Login();
            server.AsignaEmpresa(new object[] { "EMP1" });
            server.ActualizarSalidas("PRG7");
            // SALIDAS outlives each test, so the row is matched on all three values.
            Assert.Single(Sql("SELECT * FROM SALIDAS WHERE USUARIO = ? AND EMPRESA = ? AND PROGRAMA = ?", User, "EMP1", "PRG7"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_GivesPathPerProgram()
        {
            Login();
            Sql("INSERT OR REPLACE INTO PROGRAMAS VALUES ('P1', '/kactus/p1')");
            object paths;
            server.BuscarPathProgramaArreglo(new object[] { "P1", "NO" }, "", "U", User, out paths);
            // A code with no PROGRAMAS row gives "" in its slot.
            Assert.Equal(new object[] { "/kactus/p1", "" }, paths);
        }

        [Fact]
        public void GenerarRMT_StoresDataAndGivesId()
        {
            Login();
            server.AsignaEmpresa(new object[] { "EMP2" });
            int id = server.GenerarRMT(new object[] { "a", 1 });
            // The data items are joined with "|", so { "a", 1 } is stored as "a|1".
            Assert.Equal(new object[] { new object[] { User, "EMP2", "a|1" } }, Sql("SELECT USUARIO, EMPRESA, DATOS FROM RMT WHERE ID = ?", id));
        }

        [Fact]
        public void EjecutarSQL_RunsWithValuesOrGivesError()
        {
            Login();
            // 3 + 2 is computed by SQLite and comes back as the long 5.
            Assert.Equal(new object[] { new object[] { 5L } }, Sql("SELECT ? + 2", 3));
            object rows;
            string error;
            Assert.Equal(1, server.EjecutarSQL(new object[] { "SELECT * FROM NO_EXISTE" }, out rows, out error));
            Assert.Contains("NO_EXISTE", error);
        }

        [Fact]
        public void LostSession_ReconnectsLogsInAgainAndRetries()
        {
            Login();
            Sql("CREATE TABLE RECON (ID INTEGER)");
            Restart(Password);
            object owner = null, par = DBNull.Value;
            int recs;
            // The old session is gone, yet this call succeeds: the client reconnects, logs in
            // again and retries it.
            server.AS_GetRecords("RECON", -1, out recs, 0, "", ref par, ref owner);
            Assert.Equal(0, recs);
            Restart(Password);
            // This call is not retried and fails. The next call, the Sql below, still goes
            // through.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => server.BuscarFechaServidor()).Message);
            Assert.Empty(Sql("SELECT * FROM RECON"));
            // A write whose connection drops after it reached the server is not sent again.
            Sql("CREATE TABLE N (X INTEGER)");
            // Fills N with 1 to 500. The trigger below counts 500 × 500 × 500 = 125,000,000
            // combinations on each RECON insert, which keeps the insert running past the 300 ms
            // restart.
            Sql("INSERT INTO N WITH RECURSIVE C(X) AS (SELECT 1 UNION ALL SELECT X + 1 FROM C WHERE X < 500) SELECT X FROM C");
            Sql("CREATE TRIGGER LENTO AFTER INSERT ON RECON BEGIN SELECT count(*) FROM N A, N B, N C; END");
            var drop = new Thread(() => { Thread.Sleep(300); Restart(Password); });
            drop.Start();
            // The connection drops while the insert runs on the server, and the caller gets the
            // inactivity error rather than a second send.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => Sql("INSERT INTO RECON VALUES (1)")).Message);
            drop.Join();
            // One row, not two: the insert finished on the server and was not repeated.
            Assert.Single(Sql("SELECT * FROM RECON"));
            drop = new Thread(() => { Thread.Sleep(300); Restart(Password); });
            drop.Start();
            int errors;
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => server.AS_ApplyUpdates("RECON", new object[] { new object[] { 2 } }, 0, out errors, ref owner)).Message);
            drop.Join();
            // Row 2 from the update is now stored as well, again only once.
            Assert.Equal(2, Sql("SELECT * FROM RECON").Length);
            Restart("otra");
            // The client's retry logs in with the old password. The refusal text becomes the
            // COMException message.
            Assert.Equal("Usuario o clave incorrectos", Assert.Throws<COMException>(() => Sql("SELECT 1")).Message);
        }

        [Fact]
        public void LostSession_WithoutRetry_GivesCOMException()
        {
            Login();
            Restart(Password);
            object data, par = new object[0], owner = null;
            // Only the exception type is checked here, not its message.
            Assert.Throws<COMException>(() => server.AS_Execute("X", "SELECT 1", ref par, ref owner));
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => server.Generic(new object[] { 1 }, out data)).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => server.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void Dispose_ClosesOrAbortsChannel()
        {
            Login();
            server.Dispose();
            // After Dispose, calls fail until Set_Appserver and a new login.
            Assert.Throws<COMException>(() => server.BuscarFechaServidor());
            Login();
            Restart(Password);
            // The restart leaves this channel's call failed. The last Dispose must still go
            // through without throwing.
            Assert.Throws<COMException>(() => server.BuscarFechaServidor());
            server.Dispose();
        }
    }
}
