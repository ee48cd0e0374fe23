// The host's part: installs the common databases, validates one company's index, migrates it and
// prints the status that the migration publishes for its process.
using System;
using System.Threading;
using DSLCommon.Parameters;
using DSLCommon.semaphore;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Uso: Example <carpeta de la instancia> <guid de la empresa>");
                return 2;
            }
            string processID = Guid.NewGuid().ToString();
            if (!new Migrador.Migrador().installCommonDB())
            {
                Console.WriteLine("No se pudieron instalar las bases de datos comunes");
                return 1;
            }
            Migrador.Migrador migrador = new Migrador.Migrador(new InputDataMigrate { guidempresa = args[1] }, args[0], processID);
            migrador.Migrate(processID);
            string status;
            while ((status = ProviderDictionary.getValueDictionaryProcess(processID)) == null)
            {
                Thread.Sleep(200);
            }
            Console.WriteLine("Estado de la migracion: " + status);
            return status == "0|0|0|||" ? 0 : 1;
        }
    }
}
