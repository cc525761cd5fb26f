/*
 * Runs one CFDI import from the command line. It builds the importer from the connection string
 * and product name, then passes the path with fixed settings. It prints the result and every row
 * of the summary, and turns the outcome into the exit code.
 */
using System;
using System.Data;
using System.IO;
using ImportCFDI.BusinessLayer;
using ReaderCFDI.EntityObjects;

namespace ImportExample
{
    /// <summary>
    /// Importa una carpeta o un archivo xml: ImportExample "cadena de conexión" AuditaNET|Guardata ruta [RFC de la empresa] [overwrite]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With fewer than three arguments it prints the usage line and exits with 2, which is
            // kept apart from the 1 used for a failed import.
            if (args.Length < 3)
            {
                Console.WriteLine("Uso: ImportExample \"cadena de conexión\" AuditaNET|Guardata carpeta-o-archivo [RFC de la empresa] [overwrite]");
                return 2;
            }
            var import = new CLS_ImportCFDI(args[0], args[1]) { ActiveResume = true };
            // Without a fourth argument the company RFC is "AAA010101AAA". Overwrite is on only
            // when the fifth argument is exactly "overwrite", and the check is case-sensitive.
            var result = import.ImportCFDI(args[2], new LoaderSettingsDto
            {
                IdSolicitud = 1,
                TipoFecha = "Emision",
                FolderErrorsDefault = Path.Combine(Path.GetTempPath(), "ImportCFDI", "Errores"),
                RFCCompany = args.Length > 3 ? args[3] : "AAA010101AAA",
                User = Environment.UserName,
                Overwrite = args.Length > 4 && args[4] == "overwrite"
            });
            Console.WriteLine(result == string.Empty ? "Importación correcta" : $"Resultado: {result}");
            var resumen = import.GetResumenImport();
            if (resumen != null)
                foreach (DataRow row in resumen.Rows)
                    Console.WriteLine(string.Join(" | ", row.ItemArray));
            // Exit code 0 comes only from an empty string; any other result, null included, gives
            // 1.
            return result == string.Empty ? 0 : 1;
        }
    }
}
