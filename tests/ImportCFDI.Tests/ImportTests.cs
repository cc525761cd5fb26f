/*
 * End-to-end tests of CLS_ImportCFDI: each builds a folder of sample CFDI files with Folder, which
 * gives back the folder and one UUID per file in the order named, and runs ImportCFDI or
 * ImportBooksAdicionales against the database of the shared SqlServer collection fixture. An empty
 * string returned by an import means success, and any other result is error text, some of which
 * the tests check. Master and Header chain lookups from a UUID to its gMaestraSAT number and from
 * there to its gComprobanteENC number, and most assertions find child rows through these. Because
 * the database is shared, most checks filter by the UUIDs a test made or compare against a folio
 * read before the import.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ImportCFDI.BusinessLayer;
using ImportCFDI.DataLayer;
using ReaderCFDI.EntityObjects;
using Xunit;

namespace ImportCFDI.Tests
{
    [Collection("SqlServer")]
    public class ImportTests : ImportTestBase
    {
        public ImportTests(SqlServerFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Gives the NUM_DOC of the gMaestraSAT row for the UUID, and Header passes that number on
        /// as IdgMaestra to find the header row.
        /// </summary>
        private int Master(string uuid) => Scalar("SELECT NUM_DOC FROM gMaestraSAT WHERE UUIDSAT = @p0", uuid);
        private int Header(string uuid) => Scalar("SELECT NUM_DOC FROM gComprobanteENC WHERE IdgMaestra = @p0", Master(uuid));
        /// <summary>
        /// Turns the first column of each row into an int, keeping the query's row order, so
        /// callers add ORDER BY before comparing arrays.
        /// </summary>
        private int[] Ints(string sql, params object[] values) => Query(sql, values).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();

        [Fact]
        public void ProductPicksTheMasterTableAndItsGroupings()
        {
            // With the "Guardata" product the master row goes to gMaestra under grouping 101, the
            // header points at it, and gMaestraSAT gets nothing for that UUID.
            var (folder, uuids) = Folder(0, "factura.xml");
            Assert.Equal("", new CLS_ImportCFDI(ConnectionString, "Guardata").ImportCFDI(folder, Settings()));
            var master = Query("SELECT NUM_DOC, IdAgrupacion FROM gMaestra WHERE UUID = @p0", uuids[0]).Rows[0];
            Assert.Equal(101, Convert.ToInt32(master["IdAgrupacion"]));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM gComprobanteENC WHERE IdgMaestra = @p0", master["NUM_DOC"]));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM gMaestraSAT WHERE UUIDSAT = @p0", uuids[0]));
        }

        [Fact]
        public void ImportsAFolderIntoEveryBookWithReferencesToTheRenumberedParents()
        {
            // u follows the order of the names, so u[0] is the invoice, u[1] the received one,
            // u[2] the payment and u[3] the payroll file.
            var (folder, u) = Folder(0, "factura.xml", "recibida.xml", "pago.xml", "nomina.xml");
            var folio = Scalar("SELECT FOLIO FROM gLibros WHERE NOMBRE = 'gComprobante'");
            Assert.Equal("", new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportCFDI(folder, Settings()));

            // Each of the four files takes one gComprobante number, so the book's FOLIO moves up
            // by exactly 4.
            Assert.Equal(folio + 4, Scalar("SELECT FOLIO FROM gLibros WHERE NOMBRE = 'gComprobante'"));
            Assert.Equal(new[] { 1, 5 }, Ints("SELECT IdAgrupacion FROM gMaestraSAT WHERE UUIDSAT IN (@p0, @p1) ORDER BY IdAgrupacion", u[0], u[1]));
            Assert.Equal(2, Scalar("SELECT COUNT(*) FROM gComprobanteDET WHERE NUM_DOC = @p0", Header(u[0])));
            Assert.Equal(160, Scalar("SELECT Importe FROM ImpuestosTraslados WHERE IdComprobante = @p0", Master(u[0])));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM ImpuestosTrasladosLocales t JOIN ImpuestosLocales l ON l.NUM_DOC = t.IdImpuestoLocal WHERE t.IdgMaestra = @p0 AND l.IdgMaestra = @p0", Master(u[0])));
            Assert.Equal("5F1E2D3C-0000-4000-8000-000000000001", Query("SELECT r.UUID FROM UUIDRelacionadoCFDI r JOIN TipoRelacionCFDI t ON t.NUM_DOC = r.IdTipo WHERE t.IdOperacion = @p0 AND r.IdOperacion = @p0", Master(u[0])).Rows[0][0]);
            Assert.Equal("E-100", Query("SELECT NumEmpleado FROM gRecibos WHERE ComprobanteId = @p0 AND IdOperation = @p1", Header(u[3]), Master(u[3])).Rows[0][0]);

            // Payment taxes: "DR" rows point at their related document of the payment, "P" rows at the payment.
            var pago = Scalar("SELECT NUM_DOC FROM ComplementosPagosPago WHERE OperacionId = @p0", Master(u[2]));
            // {0} is the tax table and {1} its type column; "DR" rows are joined through
            // OperacionId to the related documents of the payment, so the result lists the
            // NumParcialidad of each document that has such a tax.
            var porDocumento = "SELECT d.NumParcialidad FROM {0} t JOIN ComplementosPagosDoctoRelacionado d ON d.NUM_DOC = t.OperacionId WHERE t.{1} = 'DR' AND d.OperacionId = @p0 ORDER BY d.NumParcialidad";
            Assert.Equal(new[] { 1, 2 }, Ints(string.Format(porDocumento, "ComplementosPagosTraslado", "Traslado"), pago));
            Assert.Equal(new[] { 1 }, Ints(string.Format(porDocumento, "ComplementosPagosRetencion", "Retencion"), pago));
            Assert.Equal(160, Scalar("SELECT Importe FROM ComplementosPagosTraslado WHERE Traslado = 'P' AND OperacionId = @p0", pago));
            Assert.Equal(50, Scalar("SELECT Importe FROM ComplementosPagosRetencion WHERE Retencion = 'P' AND OperacionId = @p0", pago));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM ComplementosPagosImpuestos WHERE OperacionId = @p0", pago));
            Assert.Equal(1140, Scalar("SELECT MontoTotalPagos FROM ComplementosPagosTotales WHERE OperacionId = @p0", Master(u[2])));

            // Catalogs land once a key, however many imports read them.
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM eSupplier WHERE RFC = 'CCC030303CC3'"));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM eEmployee WHERE NumEmpleado = 'E-100'"));
            Assert.Equal(2, Scalar("SELECT COUNT(*) FROM eProductTrabajador"));
        }

        [Fact]
        public void ImportsOneFile()
        {
            var (folder, u) = Folder(0, "factura.xml", "recibida.xml");
            // Passing one file path instead of the folder imports only that file, so the received
            // file beside it stays out.
            var file = Directory.GetFiles(folder, $"factura_{u[0]}.xml")[0];
            Assert.Equal("", new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportCFDI(file, Settings()));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM gMaestraSAT WHERE UUIDSAT = @p0", u[0]));
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM gMaestraSAT WHERE UUIDSAT = @p0", u[1]));
        }

        [Fact]
        public void ReimportReplacesOnlyWithOverwrite()
        {
            var (folder, u) = Folder(0, "factura.xml");
            var import = new CLS_ImportCFDI(ConnectionString, "AuditaNET");
            Assert.Equal("", import.ImportCFDI(folder, Settings()));
            var first = Master(u[0]);

            // A second import without overwrite leaves the single master row with its first
            // number.
            Assert.Equal("", import.ImportCFDI(folder, Settings()));
            Assert.Equal(new[] { first }, Ints("SELECT NUM_DOC FROM gMaestraSAT WHERE UUIDSAT = @p0", u[0]));

            // With overwrite the old rows are removed and the document comes back under a higher
            // number, leaving no header on the first one.
            Assert.Equal("", import.ImportCFDI(folder, Settings(overwrite: true)));
            var second = Master(u[0]);
            Assert.True(second > first);
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM gComprobanteENC WHERE IdgMaestra = @p0", first));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM gComprobanteENC WHERE IdgMaestra = @p0", second));
        }

        [Fact]
        public void SummaryHasOneRowAFile()
        {
            var (folder, u) = Folder(0, "factura.xml", "recibida.xml");
            var import = new CLS_ImportCFDI(ConnectionString, "AuditaNET") { ActiveResume = true };
            Assert.Equal("", import.ImportCFDI(folder, Settings()));
            // Rows are sorted before comparing because the order in which files are read is not
            // fixed.
            var files = import.GetResumenImport().Rows.Cast<DataRow>().Select(r => $"{r["Archivo"]} {r["UUID"]} {r["Estatus"]}").OrderBy(x => x);
            Assert.Equal(new[] { $"factura_{u[0]}.xml {u[0]} Importado", $"recibida_{u[1]}.xml {u[1]} Importado" }, files);
        }

        [Fact]
        public void AdditionalCatalogsLandOnceAKeyAndOverwriteUpdatesThem()
        {
            // A fresh RFC keeps this test's eClient rows apart from rows left by other tests or
            // earlier runs.
            var rfc = "Z" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            string Import(bool overwrite, params string[] nombres)
            {
                var ds = new DataSet();
                var master = ds.Tables.Add("AditionalBooksMaster");
                master.Columns.Add("Book");
                master.Columns.Add("TableTemp");
                master.Columns.Add("Fields");
                master.Columns.Add("FieldsKey");
                master.Columns.Add("Overwrite", typeof(bool));
                master.PrimaryKey = new[] { master.Columns["Book"] };
                // The one AditionalBooksMaster row names the target book, its staging table, the
                // field list, RFC as the key and the overwrite flag.
                master.Rows.Add("eClient", "TMP_eClient", "", "RFC", overwrite);
                var clients = ds.Tables.Add("eClient");
                clients.Columns.Add("RFC");
                clients.Columns.Add("Nombre");
                foreach (var nombre in nombres)
                    clients.Rows.Add(rfc, nombre);
                return new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportBooksAdicionales(ds, new CLS_LoaderQuerys(ConnectionString, "gMaestraSAT", "UUIDSAT"));
            }
            string Stored() => string.Join(",", Query("SELECT Nombre FROM eClient WHERE RFC = @p0", rfc).Rows.Cast<DataRow>().Select(r => r[0]));

            // Two rows with the same RFC store only the first, a later import without overwrite
            // keeps it, and an import with overwrite replaces it.
            Assert.Equal("", Import(false, "UNO", "DOS"));
            Assert.Equal("UNO", Stored());
            Assert.Equal("", Import(false, "TRES"));
            Assert.Equal("UNO", Stored());
            Assert.Equal("", Import(true, "CUATRO"));
            Assert.Equal("CUATRO", Stored());
        }

        [Fact]
        public void MissingSettingsAreNamedTogether()
        {
            var (folder, u) = Folder(0, "factura.xml");
            // Only RFCCompany is set, so every other required setting must be named in one message
            // after the "ImportXML: " prefix, and nothing may be stored.
            var result = new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportCFDI(folder, new LoaderSettingsDto { RFCCompany = Company });
            Assert.StartsWith("ImportXML: ", result);
            foreach (var setting in new[] { "IdSolicitud", "TipoFecha", "FolderErrorsDefault", "User" })
                Assert.Contains($"{setting} vacio.", result);
            Assert.DoesNotContain("RFCCompany", result);
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM gMaestraSAT WHERE UUIDSAT = @p0", u[0]));
        }

        [Fact]
        public void UnreadableFileIsRecordedAsFailedWhileTheOthersImport()
        {
            // Here u[0] belongs to the unreadable file and u[1] to the invoice.
            var (folder, u) = Folder(0, "roto.xml", "factura.xml");
            Assert.Equal("", new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportCFDI(folder, Settings()));
            var name = $"roto_{u[0]}.xml";
            // The failed file gets a FailImportXml row, a log row with no master and a copy in the
            // errors folder, while the invoice is logged against its master.
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM FailImportXml WHERE Archivo = @p0", name));
            Assert.Equal(DBNull.Value, Query("SELECT IdgMaestra FROM gBitacora WHERE Archivo = @p0", name).Rows[0][0]);
            Assert.True(File.Exists(Path.Combine(Errors, name)));
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM gBitacora WHERE Archivo = @p0 AND IdgMaestra = @p1", $"factura_{u[1]}.xml", Master(u[1])));
        }

        [Fact]
        public void FailingBatchIsRolledBackAndItsErrorReturned()
        {
            // A payment date SQL Server can't hold fails the copy after the master and header books were copied.
            var (folder, u) = Folder(0, "pago.xml");
            var file = Directory.GetFiles(folder)[0];
            File.WriteAllText(file, File.ReadAllText(file).Replace("2024-03-19T12:00:00", "1700-01-01T00:00:00"));
            var result = new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportCFDI(folder, Settings());
            // The error names the book whose copy failed, and no master row for the UUID shows the
            // earlier books of the batch were rolled back too.
            Assert.StartsWith(" BookName: ComplementosPagosPago|Error: ", result);
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM gMaestraSAT WHERE UUIDSAT = @p0", u[0]));
        }

        [Fact]
        public void MasterIdsLandAboveStoredOnesAndBatchesNumberOneAfterAnother()
        {
            // The stored row sits 100 above the folio, so new numbers must start above the highest
            // stored NUM_DOC, not above FOLIO.
            var stored = Scalar("SELECT FOLIO FROM gLibros WHERE NOMBRE = 'gMaestraSAT'") + 100;
            Query("INSERT INTO gMaestraSAT (NUM_DOC, UUIDSAT) VALUES (@p0, @p1)", stored, Guid.NewGuid().ToString());
            // Four files of 4 MB: the first three fill a 10 MB batch, the fourth goes in a second one.
            var (folder, u) = Folder(4 << 20, "factura.xml", "factura.xml", "factura.xml", "factura.xml");
            Assert.Equal("", new CLS_ImportCFDI(ConnectionString, "AuditaNET").ImportCFDI(folder, Settings()));

            // The four masters take stored + 1 to stored + 4, and the folio is left at stored + 5.
            Assert.Equal(Enumerable.Range(stored + 1, 4), u.Select(Master).OrderBy(x => x));
            Assert.Equal(stored + 5, Scalar("SELECT FOLIO FROM gLibros WHERE NOMBRE = 'gMaestraSAT'"));
            Assert.Equal(4, u.Select(Header).Distinct().Count());
            // Two distinct FHA_ALTA values among the new rows show the files went in two batches.
            Assert.Equal(2, Scalar("SELECT COUNT(DISTINCT FHA_ALTA) FROM gMaestraSAT WHERE NUM_DOC > @p0", stored));
        }
    }
}
