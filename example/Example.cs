// Does the COM host's part: creates KNmRpans by its ProgId, connects, logs in, prints the server's
// date and, when given, the rows of one sql.
// mono Example.exe <host:port> <service> <user> <password> [sql]
using System;
using KNmRpansBD;

class Example
{
    static int Main(string[] args)
    {
        var server = (IKNmRpans)Activator.CreateInstance("KNmRpansBD", "KNmRpansBD.KNmRpans").Unwrap();
        try
        {
            server.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            // 1 is a refused login; 0 with no data is a server that could not be reached.
            if (server.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error) == 1 || !(dataOut is object[]))
            {
                Console.WriteLine("Login: " + error);
                return 1;
            }
            Console.WriteLine("Login: " + string.Join(", ", (object[])dataOut));
            Console.WriteLine("Date: " + server.BuscarFechaServidor());
            if (args.Length > 4)
            {
                object rows;
                if (server.EjecutarSQL(new object[] { args[4] }, out rows, out error) == 1)
                    Console.WriteLine("SQL: " + error);
                else
                    foreach (object[] row in (object[])rows)
                        Console.WriteLine(string.Join(" | ", row));
            }
            return 0;
        }
        finally
        {
            ((IDisposable)server).Dispose();
        }
    }
}
