/*
 * Imports CFDI XML files into the database in batches. The caller builds the object with a
 * connection string, a product and a project id, then calls ImportCFDI with a file or folder path
 * and the settings. ImportCFDI takes a per-project file lock, validates the settings, splits the
 * files into batches by total size and hands them to ProcessImportCFDI, which loads each batch
 * through LoaderDataSet in turn. For each batch, SetCamposHomologados adds block and date columns,
 * and ImportBulk rebases local ids onto database folios through SetIds and bulk-copies every
 * configured table in one transaction. ImportBooksAdicionales then merges catalog books through
 * temp tables and a stored procedure. Errors come back as returned text rather than exceptions,
 * and the summary gathered across batches is read afterwards with GetResumenImport.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ImportCFDI.DataLayer;
using ImportCFDI.EntityObjects;
using ReaderCFDI.EntityObjects;
using ReaderCFDI.Loader;

namespace ImportCFDI.BusinessLayer
{
    /// <summary>
    /// Each batch overwrites the instance fields: loader, existing UUIDs, master id and lock
    /// handle. Calls on one instance therefore share that state.
    /// </summary>
    public class CLS_ImportCFDI
    {
        #region Declaraciones
        /// <summary>
        /// UUIDs that the loader found already stored, refreshed for every batch. When OverWrite is
        /// on, ImportBulk deletes those records before inserting the new rows.
        /// </summary>
        private DataTable dtUUIDsExistentes;
        /// <summary>
        /// Reads the import field configuration for the product and later supplies the book name
        /// used in the SetIds guard message.
        /// </summary>
        private CLS_FieldsImportBAL FieldsImportBAL;
        /// <summary>
        /// Loaded once in the constructor. Each entry links a source table of the loaded DataSet
        /// (BookOrigen) to its destination table and column mappings. SetCamposHomologados, SetIds
        /// and ImportBulk all follow this list.
        /// </summary>
        private List<CLS_FieldsImportInfo> ListFieldsImportInfo;
        /// <summary>
        /// Default groupings, reread at the start of every ImportCFDI call and handed to the loader
        /// through the settings.
        /// </summary>
        private List<CLS_AgrupacionesInfo> _Agrupaciones;
        /// <summary>
        /// Replaced at the start of each batch. It holds the dataset loader and the additional
        /// books for that batch.
        /// </summary>
        private LoaderDataSet LoaderDataSet;
        /// <summary>
        /// Lock path fixed in the constructor from the project id; see ImportLock.
        /// </summary>
        private readonly string LockFile;
        /// <summary>
        /// Progress title and total are written during the import; nothing in this class reads them
        /// back.
        /// </summary>
        private CLS_ImportMessage Message { get; set; } = new CLS_ImportMessage();
        /// <summary>
        /// Open handle on the lock file for the duration of an import; ImportUnlock releases it.
        /// </summary>
        private FileStream reader;
        #endregion

        #region Propiedades
        /// <summary>
        /// Stays null when the constructor receives a blank connection string.
        /// </summary>
        private string ConnectionString { get; set; }
        public Product ProductName { get; set; }
        /// <summary>
        /// ValidConfig copies settings.Overwrite into this on every import, so a value set before
        /// ImportCFDI is replaced.
        /// </summary>
        public bool OverWrite { get; set; }
        /// <summary>
        /// Null unless ActiveResume was true when the latest ProcessImportCFDI started.
        /// </summary>
        private DataTable dtResume { get; set; }
        public bool ActiveResume { get; set; }
        /// <summary>
        /// During batching this is lowered to the number of files still pending when fewer remain;
        /// batch boundaries themselves come from LIMIT_XML_MB.
        /// </summary>
        private long LIMIT_XML = 1000;
        /// <summary>
        /// Ten MiB in bytes. Once a batch's summed file sizes reach this, the next file opens a new
        /// batch.
        /// </summary>
        private long LIMIT_XML_MB = 10485760;
        /// <summary>
        /// First master id given out in the current batch. SetIds sets it, and ImportBulk passes it
        /// on when the master destination is gMaestraSAT.
        /// </summary>
        private int MasterId { get; set; }
        private string BookFieldsImport = string.Empty;
        private string TableFieldsImport = string.Empty;

        /// <summary>
        /// Lock files live under the user's temp folder, so they only coordinate imports that share
        /// this folder on the same machine.
        /// </summary>
        private readonly string PATH_FILE_CONTROL = Path.Combine(Path.GetTempPath(), "Minetra", "AuditaNET", "Importaciones");

        #endregion

        /// <summary>
        /// The product selects the master table and key used by the loader: AuditaNET uses
        /// gMaestraSAT/UUIDSAT, Guardata uses gMaestra/UUID. Its name is also passed to the
        /// business classes.
        /// </summary>
        public enum Product
        {
            AuditaNET = 0,
            Guardata = 1
        }

        /// <summary>
        /// Clase de entrada para importar información mediante xmls a cfd bd Nasa
        /// </summary>
        /// <param name="ConnectionString">Cadena principal de conexión de BD</param>
        /// <param name="_ProductName">Producto con el que se esta trabajando, para determinar a consulta de master que se realizará, ubicación de llave single de estructura</param>
        public CLS_ImportCFDI(string ConnectionString, string _ProductName, int projectId = 0)
        {
            /*Valid ConnectionString */
            if (!string.IsNullOrWhiteSpace(ConnectionString))
                this.ConnectionString = ConnectionString;

            /*Valid Product Name*/
            if (!string.IsNullOrWhiteSpace(_ProductName))
            {
                // Matching ignores case. Any other name, or a blank one, leaves ProductName at its
                // default AuditaNET (value 0).
                switch (_ProductName.ToUpper())
                {
                    case "AUDITANET":
                        this.ProductName = Product.AuditaNET;
                        break;
                    case "GUARDATA":
                        this.ProductName = Product.Guardata;
                        break;
                }
            }

            // This uses the constructor argument, not the property, so the field loader receives
            // the connection string as given. The field list is read once here and reused by every
            // import on this instance.
            this.FieldsImportBAL = new CLS_FieldsImportBAL(this.ProductName.ToString(), ConnectionString);
            this.ListFieldsImportInfo = this.FieldsImportBAL.GetFieldsByProduct();
            // One lock file per project id, so imports for different projects never wait on each
            // other; projects left at the default 0 share one file.
            this.LockFile = Path.Combine(PATH_FILE_CONTROL, $"ImportLock_{projectId}");
        }

    
        /// <summary>
        /// Método para iniciar el proceso de importar campos por xmls indicados en el parametro PathXmls
        /// </summary>
        /// <param name="pathXmls">Directorio con los xmls por importar o ruta a archivo xml</param>
        /// <param name="settings">Objeto con la configuración de importación</param>
        /// <returns>Importación realizada</returns>
        public string ImportCFDI(string pathXmls, LoaderSettingsDto settings)
        {
            // Any failure, including a blank path or invalid settings, becomes a returned string
            // prefixed with "ImportXML:". The finally block always releases the lock.
            try
            {
                //lock mientras consultamos la base de datos, para evitar problemas en las busquedas y afecciones a integridad
                ImportLock();

                // The check runs after the lock is taken, so even a call with a blank path first
                // waits for the lock.
                if (string.IsNullOrWhiteSpace(pathXmls))
                    throw new Exception("Hacen falta parametros para iniciar el proceso");
                // Groupings are loaded fresh on each call and written into the caller's settings
                // object before validation.
                var agrupacionesBAL = new CLS_AgrupacionesBAL(ProductName.ToString(), ConnectionString);
                _Agrupaciones = agrupacionesBAL.GetAgrupacionesDefault();
                settings.Aroupings = GetAgrupaciones();
                // Throws one exception that lists every missing setting; it also copies the
                // overwrite flag to OverWrite.
                ValidConfig(settings);

                DirectoryInfo directory = new DirectoryInfo(pathXmls);

                FileInfo[] xmlsFiles;
                // A path with an extension is treated as a single file. Any other path is read as
                // a directory whose *.xml files are imported.
                if (Path.HasExtension(pathXmls))
                    xmlsFiles = new FileInfo[] { new FileInfo(pathXmls) };
                else
                    xmlsFiles = directory.GetFiles("*.xml");

                // conteo counts files in the current batch, counter counts files overall and count
                // holds the bytes in the current batch. list collects finished batches, and str is
                // the batch being filled.
                var conteo = 0;
                var counter = 0;
                var total = xmlsFiles.Length;
                var list = new List<List<string>>();
                List<string> str = new List<string>();

                Message.Title = "Leyendo información del directorio...";
                Message.Total = total;

                #region Validar si los limites
                var _pendientes = 0;
                long count = 0;
                foreach (var item in xmlsFiles)
                {
                    /*
                    * Los archivos por carga dependeran del limite de memoria,
                    * es decir en qué tamaño si se supera en peso se creara un group de carga aparte poara no saturar la memoria
                    */
                    if (count >= this.LIMIT_XML_MB)
                    {
                        // The size test runs before the file is added, so a batch closes only once
                        // it already holds at least LIMIT_XML_MB bytes and can exceed it. Example:
                        // files of 6, 5 and 3 MiB give a first batch of 6 + 5 = 11 MiB and a
                        // second batch with the 3 MiB file.
                        list.Add(str);
                        str = new List<string>();
                        conteo = 0;
                        count = 0;
                        _pendientes = total - counter;
                        if (_pendientes < LIMIT_XML)
                            LIMIT_XML = _pendientes;
                    }
                    str.Add(item.FullName.Trim());
                    conteo++; counter++;
                    count += item.Length;                   
                    // The last file closes the final batch. With no files nothing is added, the
                    // list stays empty and ProcessImportCFDI returns an empty string.
                    if (total == counter)
                        list.Add(str);
                }
                #endregion

                // The result is the concatenated error text of all batches; an empty string means
                // every batch succeeded.
                return ProcessImportCFDI(list, settings);
            }
            catch (Exception ex)
            {
                return $"ImportXML: {ex.Message}";
            }
            finally
            {
                ImportUnlock();
            }
        }

        /// <summary>
        /// Método encargado del proceso de lectura y carga de información xml a tablas de sistema
        /// </summary>
        /// <param name="listFilesToImport">Lista de lista de comprobantes por carga por importar</param>
        /// <param name="settings">Objeto con la configuración de importación</param>
        /// <returns>Resultado de importación</returns>
        private string ProcessImportCFDI(List<List<string>> listFilesToImport, LoaderSettingsDto settings)
        {
            // Resets the summary table so rows from an earlier call on this instance do not carry
            // over.
            InitResume();

            string messageError = string.Empty;

            // Each batch is loaded, inserted and its additional books merged before the next batch
            // starts. A failing batch only adds to messageError and the loop continues, so batches
            // already committed stay in the database.
            foreach (var listFiles in listFilesToImport)
            {
                try
                {
                    // The task is started and waited on at once, so batches run one after another.
                    // Exceptions thrown inside it reach this method wrapped in an
                    // AggregateException from Wait.
                    var task = Task.Factory.StartNew(() =>
                    {
                        // Every batch gets a new loader and a fresh message holder. The settings
                        // and the master query are applied before InitConfig and Load.
                        LoaderDataSet = new LoaderDataSet(ConnectionString);
                        LoaderDataSet.ImportMessage = new ReaderCFDI.Import.ImportMessagesDto();
                        LoaderDataSet.SetConfigImport(settings);
                        var masterTable = ProductName == Product.AuditaNET ? "gMaestraSAT" : "gMaestra";
                        var masterKey = ProductName == Product.AuditaNET ? "UUIDSAT" : "UUID";
                        LoaderDataSet.SetLoaderQuery(ConnectionString, masterTable, masterKey);
                        var count = 0;
                        LoaderDataSet.InitConfig();

                        if (count > 0)
                            LoaderDataSet.Counter = listFilesToImport[count - 1].Count;
                        // The returned dataset holds one table per source book plus a ResumeImport
                        // summary table.
                        var _dataSet = LoaderDataSet.Load(listFiles);
                        // Reset for each batch so UUIDs from the previous batch are not deleted
                        // again when the loader reports none.
                        dtUUIDsExistentes = new DataTable();
                        if (LoaderDataSet.dtUUIDsExistentes != null)
                            dtUUIDsExistentes = LoaderDataSet.dtUUIDsExistentes;
                        // Must run before ImportBulk so the CVE_BLOQ and FHA_ALTA columns exist
                        // when the bulk copy maps columns.
                        SetCamposHomologados(_dataSet);
                        // Inserts every configured table in one transaction. On failure it throws
                        // with the book name, and that batch's additional books are skipped.
                        ImportBulk(_dataSet, OverWrite);

                        // Runs only after the main tables are committed, on its own connections.
                        // Its returned error text is not added to messageError.
                        ImportBooksAdicionales(LoaderDataSet.GetDsAditionals(), new CLS_LoaderQuerys(ConnectionString, masterTable, masterKey));

                        // The summary table reaches the calling thread through task.Result.
                        return _dataSet.Tables["ResumeImport"];
                    });
                    task.Wait();

                    Thread.Sleep(1);

                    // Rows are merged only when the summary is enabled. The first merge also gives
                    // the empty dtResume its schema.
                    if (ActiveResume && task.Result != null && task.Result.Rows.Count > 0)
                        dtResume.Merge(task.Result);

                    // Forces collection of the finished batch's dataset before the next batch is
                    // loaded.
                    GC.Collect();
                }
                catch (AggregateException e)
                {
                    // Each inner exception message is appended with a leading space, so several
                    // batch errors read as one line.
                    foreach (var ex in e?.InnerExceptions)
                        messageError += $" {ex.Message}";
                }
                catch (Exception ex)
                {
                    messageError += $"{ex.Message}";
                }
            }

            return messageError;
        }

        /// <summary>
        /// Metodo encargado de importar mediante bulk las tablas del dataset que esten configuradas en los campos de importación
        /// </summary>
        /// <param name="dataSet"></param>
        /// <param name="OverWrite"></param>
        private void ImportBulk(DataSet dataSet, bool OverWrite)
        {
            // The appended timeout raises the connection-open timeout to 9999 seconds.
            SqlConnection Connection = new SqlConnection($@"{ConnectionString};timeout=9999");
            SqlTransaction transacConnection = null;

            var BookName = string.Empty;

            try
            {
                Connection.Open();
                // Deletion, inserts and folio updates share one ReadCommitted transaction, so any
                // failure also undoes the overwrite deletions.
                transacConnection = Connection.BeginTransaction(IsolationLevel.ReadCommitted);
                this.Message.Title = "Importando Xmls...";
                // The query helper is bound to the same transaction. Folio reads and updates
                // therefore see this batch's uncommitted work and take part in the rollback.
                var loaderQuerys = new CLS_LoaderQuerys(transacConnection);
                loaderQuerys.Product = ProductName.ToString();
                // On overwrite, existing UUIDs go into a session temp table, the matching records
                // are deleted and the temp table is dropped. All of this runs on this connection
                // because #UUIDExistentes exists only inside its session.
                if (OverWrite && dtUUIDsExistentes != null && dtUUIDsExistentes.Rows.Count > 0)
                {
                    loaderQuerys.CreateTableUUIDS_TMP();
                    ImportBulkUUID_TMP(dtUUIDsExistentes, Connection, transacConnection);
                    loaderQuerys.ExecDeleteUUIDs();
                    loaderQuerys.DROPTableUUIDS_TMP();
                }

                //Importa el homologado de Ids
                this.SetIds(dataSet, loaderQuerys);
                // SetIds has already rebased the ids, so the rows written here carry database-wide
                // ids. The folios advanced below become the starting points for the next batch.
                foreach (DataTable dataTable in dataSet.Tables)
                {
                    // The summary table is not a database book and is never written.
                    if (dataTable.TableName == "ResumeImport")
                        continue;

                    // Kept outside the try so the error message can name the table that failed.
                    BookName = dataTable.TableName;
                    using (var sqlBulk = new SqlBulkCopy(Connection, SqlBulkCopyOptions.Default, transacConnection))
                    {
                        // Empty tables and tables without a configuration entry are skipped
                        // without error.
                        if (dataTable.Rows.Count > 0)
                        {
                            var ImportInfo = ListFieldsImportInfo.Find(x => x.BookOrigen == dataTable.TableName);
                            /*si esta configurado el libro de origen se procedera a la importación*/
                            if (ImportInfo != null)
                            {
                                sqlBulk.DestinationTableName = ImportInfo.BookDestinoInterno;
                                /*campos de detalle por libro*/
                                ImportInfo.Detalle?.ForEach(config =>
                                {
                                    // Only mapped columns are sent. When Detalle is null or empty,
                                    // no mappings are added and SqlBulkCopy matches columns by
                                    // position.
                                    sqlBulk.ColumnMappings.Add(config.CampoOrigen, config.CampoDestino);
                                });

                                sqlBulk.BulkCopyTimeout = 9999;
                                sqlBulk.WriteToServer(dataTable);

                                // Detail books (names containing DET) do not advance a folio.
                                // Header books move their folio forward by the rows written; for
                                // example, 120 rows add 120.
                                if (!ImportInfo.BookOrigen.Contains("DET"))
                                {
                                    if (ImportInfo.BookDestino.Equals("gMaestraSAT", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The gMaestraSAT master is recorded through MasterId and
                                        // the row count instead of the ordinary folio update.
                                        loaderQuerys.SetLastgMaestraIdInConfBloq(MasterId, dataTable.Rows.Count);
                                    }
                                    else
                                    {
                                        loaderQuerys.SetFolio(ImportInfo.BookDestino, dataTable.Rows.Count);
                                    }
                                }
                            }
                        }
                    }
                }

                // Commits only after every table is written.
                transacConnection.Commit();
            }
            catch (Exception ex)
            {
                if (transacConnection != null)
                    transacConnection.Rollback();
                // The message has the form "BookName: X|Error: ...". BookName stays empty when the
                // failure happens before the first table.
                throw new Exception($"BookName: {BookName}|Error: {ex.Message}");
            }
            finally
            {
                // The connection is closed and disposed after both commit and rollback.
                if (Connection != null)
                {
                    Connection.Close();
                    Connection.Dispose();
                }
                if (transacConnection != null)
                    transacConnection.Dispose();
            }
        }

        /// <summary>
        /// Metodo para agregar id's o la continuación a importar o corresponder los datos a informar 
        /// </summary>
        /// <param name="dataToImport"></param>
        /// <param name="loaderQuerys"></param>
        private void SetIds(DataSet dataToImport, CLS_LoaderQuerys loaderQuerys)
        {
            if (this.FieldsImportBAL == null)
                throw new Exception(string.Concat("No se a configurado el book de equivalencia de campo [", this.FieldsImportBAL.BookName(), "]"));
            // Every folio starts at 0 and is set only when its book is processed. Child books read
            // their parent's variable, so a parent must come before its children in
            // ListFieldsImportInfo; otherwise the child foreign keys are offset by 0 and keep
            // their local values.
            var gMaestraFolio = 0;
            var gComprobanteENCFolio = 0;
            var ImpuestoProductoFolio = 0;
            var ImpuestosTrasladosFolio = 0;
            var ImpuestosRetencionesFolio = 0;
            var ComplementosPagosPagoFolio = 0;
            var ComplementosPagosDoctoRelacionadoFolio = 0;
            var ComplementosPagosImpuestosFolio = 0;
            var ComplementosPagosTrasladoFolio = 0;
            var ComplementosPagosRetencionFolio = 0;
            var ComplementosPagosTotalesFolio = 0;
            var gRecibosFolio = 0;
            var AddendaNumOrdenFolio = 0;
            var ComercioExteriorFolio = 0;
            var ComercioExteriorMercanciaFolio = 0;
            var MercanciaDescripcionEspecificaFolio = 0;
            var ValesDeDespensaENCFolio = 0;
            var EstadoDeCuentaCombustibleFolio = 0;
            var gACuentaTercerosFolio = 0;
            var TipoRelacionCFDIFolio = 0;
            var UUIDRelacionadoFolio = 0;
            var gBitacoraFolio = 0;
            var FailImportXmlFolio = 0;
            var ImpuestosLocalesFolio = 0;
            var ImpuestosTrasladosLocalesFolio = 0;
            var ImpuestosRetencionesLocalesFolio = 0;

            // Books are handled in configuration order, not in dataset order.
            foreach (var bookImport in ListFieldsImportInfo)
            {
                var tableActual = dataToImport.Tables[bookImport.BookOrigen];
                // A book that is absent or empty is skipped, so its folio stays 0 for any child
                // that references it.
                if (tableActual == null || tableActual.Rows.Count <= 0)
                    continue;
                // Most cases follow one pattern: read the book's folio, subtract one, then add
                // each row's 1-based local number. Example: folio 200 and local NUM_DOC 1, 2, 3
                // give 200, 201, 202. A foreign key becomes the parent's lowered folio plus the
                // parent's local number.
                switch (bookImport.BookOrigen)
                {
                    case "gMaestra":
                        // The starting master id is the larger of the folio and the id after the
                        // highest one actually stored. This keeps new ids above existing rows even
                        // when the folio is behind.
                        var FolioActualgMaestra = loaderQuerys.GetFolio(bookImport.BookDestino);
                        var lastgMaestraId = loaderQuerys.GetLastgMaestraId();
                        // Example: folio 50 with last id 60 gives 61, while folio 50 with last id
                        // 40 gives 50. MasterId keeps that first id; the variable is then lowered
                        // by one so that local NUM_DOC 1 maps to it.
                        gMaestraFolio = lastgMaestraId >= FolioActualgMaestra ? lastgMaestraId + 1 : FolioActualgMaestra;
                        MasterId = gMaestraFolio;
                        gMaestraFolio -= 1;
                        foreach (DataRow dataRow in dataToImport.Tables["gMaestra"].Rows)
                            dataRow["NUM_DOC"] = gMaestraFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                        break;

                    case "gComprobanteENC":
                        gComprobanteENCFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                        gComprobanteENCFolio -= 1;
                        foreach (DataRow dataRow in dataToImport.Tables["gComprobanteENC"].Rows)
                        {
                            dataRow["NUM_DOC"] = gComprobanteENCFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                            // The header takes its own folio, and IdgMaestra points to the rebased
                            // master id.
                            dataRow["IdgMaestra"] = gMaestraFolio + Convert.ToInt32(dataRow["IdgMaestra"].ToString());
                        }
                        break;

                    case "gComprobanteDET":
                        var bookDestino = new CLS_LoaderQuerys(ConnectionString).GetDetailTableName(bookImport.BookDestino);
                        var detalleFolio = loaderQuerys.GetNextID(bookDestino);
                        // Detail rows take the header's rebased id in NUM_DOC, so every line
                        // points to its comprobante.
                        foreach (DataRow dataRow in dataToImport.Tables["gComprobanteDET"].Rows)
                            dataRow["NUM_DOC"] = gComprobanteENCFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                        break;

                    case "ImpuestoProducto":
                        {
                            ImpuestoProductoFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ImpuestoProductoFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ImpuestoProducto"].Rows)
                            {
                                dataRow["NUM_DOC"] = ImpuestoProductoFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                            }
                        }
                        break;

                    case "ImpuestosTraslados":
                        {
                            ImpuestosTrasladosFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ImpuestosTrasladosFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ImpuestosTraslados"].Rows)
                            {
                                dataRow["NUM_DOC"] = ImpuestosTrasladosFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Transferred taxes link to the master id through IdComprobante,
                                // not to the comprobante header.
                                dataRow["IdComprobante"] = gMaestraFolio + Convert.ToInt32(dataRow["IdComprobante"].ToString());
                            }
                        }
                        break;

                    case "ImpuestosRetenciones":
                        {
                            ImpuestosRetencionesFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ImpuestosRetencionesFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ImpuestosRetenciones"].Rows)
                            {
                                dataRow["NUM_DOC"] = ImpuestosRetencionesFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["IdComprobante"] = gMaestraFolio + Convert.ToInt32(dataRow["IdComprobante"].ToString());
                            }
                        }
                        break;

                    case "ComplementosPagosPago":
                        {
                            ComplementosPagosPagoFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComplementosPagosPagoFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComplementosPagosPago"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Payment rows link to their master record.
                                dataRow["OperacionId"] = gMaestraFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;

                    case "ComplementosPagosDoctoRelacionado":
                        {
                            ComplementosPagosDoctoRelacionadoFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComplementosPagosDoctoRelacionadoFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComplementosPagosDoctoRelacionado"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComplementosPagosDoctoRelacionadoFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Related documents link to their payment through the payment
                                // folio.
                                dataRow["OperacionId"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;

                    case "ComplementosPagosImpuestos":
                        {
                            ComplementosPagosImpuestosFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComplementosPagosImpuestosFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComplementosPagosImpuestos"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComplementosPagosImpuestosFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["OperacionId"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;
                    case "ComplementosPagosTraslado":
                        {
                            ComplementosPagosTrasladoFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComplementosPagosTrasladoFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComplementosPagosTraslado"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComplementosPagosTrasladoFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // For "DR" the parent is found as the related-document row whose
                                // CVE_ENC equals the local OperacionId, and its already rebased
                                // NUM_DOC is used. Example: local 3 matches CVE_ENC '3' with
                                // NUM_DOC 503, giving 503. If there is no match, the payment-taxes
                                // folio is used when it is above 0, otherwise the payment folio.
                                // Any other Traslado value keeps its local OperacionId.
                                if (dataRow["Traslado"].ToString() == "DR")
                                {
                                    // The id is compared as quoted text in the DataTable filter.
                                    var _dataRows = dataToImport.Tables["ComplementosPagosDoctoRelacionado"].Select($"CVE_ENC = '{Convert.ToInt32(dataRow["OperacionId"].ToString())}'");
                                    if (_dataRows != null && _dataRows.Length > 0)
                                    {
                                        dataRow["OperacionId"] = Convert.ToInt32(_dataRows[0]["NUM_DOC"]);
                                    }
                                    else if (ComplementosPagosImpuestosFolio > 0)
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosImpuestosFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                    else
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                }
                                else if (dataRow["Traslado"].ToString() == "P")
                                {
                                    // For "P" the same lookup and fallbacks apply, using the
                                    // payment rows instead.
                                    var _dataRows = dataToImport.Tables["ComplementosPagosPago"].Select($"CVE_ENC = '{Convert.ToInt32(dataRow["OperacionId"].ToString())}'");
                                    if (_dataRows != null && _dataRows.Length > 0)
                                    {
                                        dataRow["OperacionId"] = Convert.ToInt32(_dataRows[0]["NUM_DOC"]);
                                    }
                                    else if (ComplementosPagosImpuestosFolio > 0)
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosImpuestosFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                    else
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                }
                            }
                        }
                        break;
                    case "ComplementosPagosRetencion":
                        {
                            ComplementosPagosRetencionFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComplementosPagosRetencionFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComplementosPagosRetencion"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComplementosPagosRetencionFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Withholdings resolve OperacionId with exactly the same DR/P
                                // rules as the transfers above.
                                if (dataRow["Retencion"].ToString() == "DR")
                                {
                                    var _dataRows = dataToImport.Tables["ComplementosPagosDoctoRelacionado"].Select($"CVE_ENC = '{Convert.ToInt32(dataRow["OperacionId"].ToString())}'");
                                    if (_dataRows != null && _dataRows.Length > 0)
                                    {
                                        dataRow["OperacionId"] = Convert.ToInt32(_dataRows[0]["NUM_DOC"]);
                                    }
                                    else if (ComplementosPagosImpuestosFolio > 0)
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosImpuestosFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                    else
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                }
                                else if (dataRow["Retencion"].ToString() == "P")
                                {
                                    var _dataRows = dataToImport.Tables["ComplementosPagosPago"].Select($"CVE_ENC = '{Convert.ToInt32(dataRow["OperacionId"].ToString())}'");
                                    if (_dataRows != null && _dataRows.Length > 0)
                                    {
                                        dataRow["OperacionId"] = Convert.ToInt32(_dataRows[0]["NUM_DOC"]);
                                    }
                                    else if (ComplementosPagosImpuestosFolio > 0)
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosImpuestosFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                    else
                                    {
                                        dataRow["OperacionId"] = ComplementosPagosPagoFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                                    }
                                }

                            }
                        }
                        break;
                    case "ComplementosPagosTotales":
                        {
                            ComplementosPagosTotalesFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComplementosPagosTotalesFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComplementosPagosTotales"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComplementosPagosTotalesFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Payment totals link directly to the master record.
                                dataRow["OperacionId"] = gMaestraFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;
                    case "gRecibos":
                        {
                            gRecibosFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            gRecibosFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["gRecibos"].Rows)
                            {
                                dataRow["NUM_DOC"] = gRecibosFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["ComprobanteId"] = gComprobanteENCFolio + Convert.ToInt32(dataRow["ComprobanteId"].ToString());
                                // Receipts link to both the comprobante header and the master
                                // record.
                                dataRow["IdOperation"] = gMaestraFolio + Convert.ToInt32(dataRow["IdOperation"].ToString());
                            }
                        }
                        break;

                    case "AddendaNumOrden":
                        {
                            AddendaNumOrdenFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            AddendaNumOrdenFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["AddendaNumOrden"].Rows)
                            {
                                // A missing NUM_DOC counts as 0, so that row receives folio minus
                                // one.
                                dataRow["NUM_DOC"] = AddendaNumOrdenFolio + (dataRow["NUM_DOC"] != DBNull.Value ? Convert.ToInt32(dataRow["NUM_DOC"].ToString()) : 0);
                            }

                        }
                        break;
                    case "ComercioExterior":
                        {
                            ComercioExteriorFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComercioExteriorFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComercioExterior"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComercioExteriorFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["OperacionId"] = gMaestraFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;
                    case "ComercioExteriorMercancia":
                        {
                            ComercioExteriorMercanciaFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ComercioExteriorMercanciaFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ComercioExteriorMercancia"].Rows)
                            {
                                dataRow["NUM_DOC"] = ComercioExteriorMercanciaFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Goods link to their foreign-trade row, and specific descriptions
                                // link to goods below, which forms a three-level chain.
                                dataRow["OperacionId"] = ComercioExteriorFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;
                    case "MercanciaDescripcionEspecifica":
                        {
                            MercanciaDescripcionEspecificaFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            MercanciaDescripcionEspecificaFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["MercanciaDescripcionEspecifica"].Rows)
                            {
                                dataRow["NUM_DOC"] = MercanciaDescripcionEspecificaFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["OperacionId"] = ComercioExteriorMercanciaFolio + Convert.ToInt32(dataRow["OperacionId"].ToString());
                            }
                        }
                        break;
                    case "ValesDeDespensaENC":
                        {
                            ValesDeDespensaENCFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ValesDeDespensaENCFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ValesDeDespensaENC"].Rows)
                            {
                                dataRow["NUM_DOC"] = ValesDeDespensaENCFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                            }
                        }
                        break;
                    case "ValesDeDespensaDET" :
                        {
                            // Voucher details have no folio of their own and take the rebased
                            // header id.
                            foreach (DataRow dataRow in dataToImport.Tables["ValesDeDespensaDET"].Rows)
                            {
                                dataRow["NUM_DOC"] = ValesDeDespensaENCFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                            }
                        }
                        break;
                    case "EstadoDeCuentaCombustible":
                        {
                            EstadoDeCuentaCombustibleFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            EstadoDeCuentaCombustibleFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["EstadoDeCuentaCombustible"].Rows)
                            {
                                dataRow["NUM_DOC"] = EstadoDeCuentaCombustibleFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                            }
                        }
                        break;
                    case "ACuentaTerceros":
                        {
                            gACuentaTercerosFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            gACuentaTercerosFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ACuentaTerceros"].Rows)
                            {
                                dataRow["NUM_DOC"] = gACuentaTercerosFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // Third-party rows link to the master through gMaestraID.
                                dataRow["gMaestraID"] = gMaestraFolio + Convert.ToInt32(dataRow["gMaestraID"].ToString());
                            }
                        }
                        break;
                    case "TipoRelacionCFDI":
                        {
                            TipoRelacionCFDIFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            TipoRelacionCFDIFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["TipoRelacionCFDI"].Rows)
                            {
                                dataRow["NUM_DOC"] = TipoRelacionCFDIFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["IdOperacion"] = gMaestraFolio + Convert.ToInt32(dataRow["IdOperacion"].ToString());
                            }
                        }
                        break;
                    case "UUIDRelacionadoCFDI":
                        {
                            UUIDRelacionadoFolio = loaderQuerys.GetFolio(bookImport.BookDestino);

                            foreach (DataRow dataRow in dataToImport.Tables["UUIDRelacionadoCFDI"].Rows)
                            {
                                dataRow["NUM_DOC"] = UUIDRelacionadoFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                // IdTipo links to the relation-type rows and IdOperacion to the
                                // master record.
                                dataRow["IdTipo"] = TipoRelacionCFDIFolio + Convert.ToInt32(dataRow["IdTipo"].ToString());
                                dataRow["IdOperacion"] = gMaestraFolio + Convert.ToInt32(dataRow["IdOperacion"].ToString());
                            }
                        }
                        break;
                    case "gBitacora":
                        {
                            gBitacoraFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            gBitacoraFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["gBitacora"].Rows)
                            {
                                // NUM_DOC is converted as a 64-bit value here. IdgMaestra is
                                // rebased only when present, and blank values are left as they
                                // are.
                                dataRow["NUM_DOC"] = gBitacoraFolio + Convert.ToInt64(dataRow["NUM_DOC"].ToString());
                                if (!string.IsNullOrWhiteSpace(dataRow["IdgMaestra"].ToString()))
                                    dataRow["IdgMaestra"] = gMaestraFolio + Convert.ToInt32(dataRow["IdgMaestra"].ToString());
                            }
                        }
                        break;
                    case "FailImportXml":
                        {
                            FailImportXmlFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            FailImportXmlFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["FailImportXml"].Rows)
                            {
                                // Failed-import rows have no parent, only their own rebased
                                // number.
                                dataRow["NUM_DOC"] = FailImportXmlFolio + Convert.ToInt64(dataRow["NUM_DOC"].ToString());
                            }
                        }
                        break;
                    case "ImpuestosLocales":
                        {
                            ImpuestosLocalesFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ImpuestosLocalesFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ImpuestosLocales"].Rows)
                            {
                                dataRow["NUM_DOC"] = ImpuestosLocalesFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["IdgMaestra"] = gMaestraFolio + Convert.ToInt32(dataRow["IdgMaestra"].ToString());
                            }
                        }
                        break;
                    case "ImpuestosTrasladosLocales":
                        {
                            ImpuestosTrasladosLocalesFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ImpuestosTrasladosLocalesFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ImpuestosTrasladosLocales"].Rows)
                            {
                                dataRow["NUM_DOC"] = ImpuestosTrasladosLocalesFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["IdgMaestra"] = gMaestraFolio + Convert.ToInt32(dataRow["IdgMaestra"].ToString());
                                // Local transferred and withheld taxes link both to the master
                                // record and to their local-tax header.
                                dataRow["IdImpuestoLocal"] = ImpuestosLocalesFolio + Convert.ToInt32(dataRow["IdImpuestoLocal"].ToString());
                            }
                        }
                        break;
                    case "ImpuestosRetencionesLocales":
                        {
                            ImpuestosRetencionesLocalesFolio = loaderQuerys.GetFolio(bookImport.BookDestino);
                            ImpuestosRetencionesLocalesFolio -= 1;
                            foreach (DataRow dataRow in dataToImport.Tables["ImpuestosRetencionesLocales"].Rows)
                            {
                                dataRow["NUM_DOC"] = ImpuestosRetencionesLocalesFolio + Convert.ToInt32(dataRow["NUM_DOC"].ToString());
                                dataRow["IdgMaestra"] = gMaestraFolio + Convert.ToInt32(dataRow["IdgMaestra"].ToString());
                                dataRow["IdImpuestoLocal"] = ImpuestosLocalesFolio + Convert.ToInt32(dataRow["IdImpuestoLocal"].ToString());
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Agrega las columnas CVE_BLOQ y FHA_ALTA a las tablas configuradas para importación
        /// </summary>
        /// <param name="dataSet"></param>
        private void SetCamposHomologados(DataSet dataSet)
        {
            try
            {
                // For each configured source table that exists, any CVE_BLOQ and FHA_ALTA columns
                // already present are dropped and added again, so loader values are replaced.
                foreach (var info in ListFieldsImportInfo)
                {
                    var dataTableAAgregar = dataSet.Tables[info.BookOrigen];
                    if (dataTableAAgregar != null)
                    {
                        if (dataTableAAgregar.Columns.Contains("CVE_BLOQ"))
                            dataTableAAgregar.Columns.Remove("CVE_BLOQ");
                        if (dataTableAAgregar.Columns.Contains("FHA_ALTA"))
                            dataTableAAgregar.Columns.Remove("FHA_ALTA");
                        // A column added with a DefaultValue fills the existing rows with that
                        // value. CVE_BLOQ is queried per destination book, and FHA_ALTA is read
                        // once, so all rows of a table share one timestamp.
                        dataTableAAgregar.Columns.Add(new DataColumn()
                        {
                            ColumnName = "CVE_BLOQ",
                            DataType = typeof(int),
                            DefaultValue = new CLS_LoaderQuerys(ConnectionString).GetCVE_BLOQ(info.BookDestino),
                        });
                        dataTableAAgregar.Columns.Add(new DataColumn()
                        {
                            ColumnName = "FHA_ALTA",
                            DataType = typeof(DateTime),
                            DefaultValue = DateTime.Now
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Importar información bulk de los uid que deberán ser retirados de la base de datos indicada
        /// </summary>
        /// <param name="dtUUIDs"></param>
        /// <param name="Connection"></param>
        /// <param name="transacConnection"></param>
        private void ImportBulkUUID_TMP(DataTable dtUUIDs, SqlConnection Connection, SqlTransaction transacConnection)
        {
            try
            {
                using (var sqlBulk = new SqlBulkCopy(Connection, SqlBulkCopyOptions.Default, transacConnection))
                {
                    // #UUIDExistentes is the session temp table made by CreateTableUUIDS_TMP, so
                    // this copy must use the same connection and transaction. With no mappings,
                    // columns match by position.
                    sqlBulk.DestinationTableName = "#UUIDExistentes";
                    sqlBulk.BulkCopyTimeout = 9999;
                    sqlBulk.WriteToServer(dtUUIDs);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Realizar importación de los libros adicionales  que estan configurados dentro del xml sin ser necesaria su importación
        /// </summary>
        /// <param name="_dsAditionals"></param>
        /// <param name="loaderQuerys"></param>
        /// <returns></returns>
        public string ImportBooksAdicionales(DataSet _dsAditionals, CLS_LoaderQuerys loaderQuerys)
        {
            try
            {
                string mensajesError = string.Empty;
                SqlConnection Connection;

                // AditionalBooksMaster holds one row per book with its temp table, field list, key
                // fields and overwrite flag. Without it nothing is merged and an empty string is
                // returned.
                if (_dsAditionals != null && _dsAditionals.Tables != null && _dsAditionals.Tables.Count > 0 && _dsAditionals.Tables["AditionalBooksMaster"] != null)
                {
                    foreach (DataRow rowMaster in _dsAditionals.Tables["AditionalBooksMaster"].Rows)
                    {

                        // Books with no rows are skipped. Every other book gets its own
                        // connection, and its errors are collected so the remaining books still
                        // run.
                        if (_dsAditionals.Tables[rowMaster["Book"].ToString()].Rows?.Count > 0)
                        {
                            Connection = new SqlConnection(ConnectionString);

                            try
                            {
                                Connection.Open();

                                // Must run first: it creates the temp table and writes the matched
                                // field names into the master row, which @Fields reads below.
                                CreateBookTemp(rowMaster["Book"].ToString(), rowMaster["TableTemp"].ToString(), ref _dsAditionals, loaderQuerys);
                                //Insert Into TableTemp
                                var _mensajesError = new CLS_LoaderQuerys().InsertTable(GetDataTempByBookName(rowMaster["Book"].ToString(), ref _dsAditionals), rowMaster["TableTemp"].ToString());
                                if (string.IsNullOrEmpty(_mensajesError))
                                {
                                    var dt = new DataTable();
                                    // The stored procedure merges the temp table into the book in
                                    // the NASA database, using the key fields and the overwrite
                                    // flag.
                                    using (var command = new SqlCommand("EXEC [dbo].[SP_BulkInsertToTables] @DataBase, @TableTemp, @Book, @Fields, @FieldsKey, @Overwrite", Connection))
                                    {
                                        command.CommandTimeout = 9999;
                                        command.Parameters.AddWithValue("@DataBase", "NASA");
                                        command.Parameters.AddWithValue("@TableTemp", rowMaster["TableTemp"].ToString());
                                        command.Parameters.AddWithValue("@Book", rowMaster["Book"].ToString());
                                        command.Parameters.AddWithValue("@Fields", rowMaster["Fields"].ToString());
                                        command.Parameters.AddWithValue("@FieldsKey", rowMaster["FieldsKey"].ToString());
                                        command.Parameters.AddWithValue("@Overwrite", rowMaster["Overwrite"]);
                                        using (var adapter = new SqlDataAdapter(command))
                                            adapter.Fill(dt);
                                    }
                                    // The procedure reports failure as text in the first cell of
                                    // its first row; a null or empty cell means success.
                                    if (dt != null && dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value && !string.IsNullOrEmpty(dt.Rows[0][0].ToString()))
                                        throw new Exception(dt.Rows[0][0].ToString());
                                }
                                else
                                    throw new Exception(_mensajesError);
                            }
                            catch (Exception ex)
                            {
                                // Each failed book adds its message followed by "|".
                                mensajesError += $"{ex.Message}|";
                            }
                            finally
                            {
                                Connection.Close();
                                Connection.Dispose();
                            }

                        }
                    }
                    // The additional-books dataset is disposed after all books are handled.
                    _dsAditionals.Dispose();
                }
                return mensajesError;
            }
            catch
            {
                // An unexpected failure outside the per-book handling returns an empty string, the
                // same as success.
                return String.Empty;
            }
        }

        private void CreateBookTemp(string BookName, string TableNameTemp, ref DataSet _dsAditionals, CLS_LoaderQuerys loaderQuerys)
        {
            var _listOfFields = new List<string>();
            var _listFields = new List<string>();

            // Looks up the book's document key, then the field definitions for that document.
            int CVE_DOC = new CLS_LoaderQuerys(this.ConnectionString).GetCVE_DOC(BookName);

            DataTable dtLibroFIDA = new CLS_LoaderQuerys(this.ConnectionString).GetFields(CVE_DOC);
            if (dtLibroFIDA == null)
                return;

            // Each column of the book's table is matched to its field definition in section 'E'.
            foreach (DataColumn dataColumn in GetColsTableTempByBookName(BookName, ref _dsAditionals))
            {
                var row = dtLibroFIDA.Select("NOMBRE = '" + dataColumn.ColumnName + "' AND SECCION = 'E'")[0];
                if (row != null)
                {
                    _listFields.Add(row["NOMBRE"].ToString());
                    // Only the listed TIPO values produce a column definition. Fields with other
                    // types still go into the Fields list but get no column in the CREATE TABLE.
                    switch (row["TIPO"].ToString())
                    {
                        case "CLAVE":
                        case "TEXTO":
                        case "ARCHIVO":
                            // Example: LONGITUD 250 gives nvarchar(250), while 5000 gives
                            // nvarchar(MAX) because lengths above 4000 use MAX.
                            _listOfFields.Add($"{row["NOMBRE"].ToString()} nvarchar({(Convert.ToInt32(row["LONGITUD"]) > 4000 ? "MAX" : row["LONGITUD"])})");
                            break;

                        case "NUMERO":
                            _listOfFields.Add($"{row["NOMBRE"].ToString()} float");
                            break;

                        case "FECHA":
                            _listOfFields.Add($"{row["NOMBRE"].ToString()} datetime");
                            break;

                        case "SINO":
                            _listOfFields.Add($"{row["NOMBRE"].ToString()} bit");
                            break;

                    }
                }
            }

            // The temp table is an ordinary dbo table named by the master row, created through the
            // helper passed in.
            var QueryCreateTable = $"CREATE TABLE [dbo].[{TableNameTemp}] ({string.Join(",", _listOfFields)});";


            loaderQuerys.ExecuteNonQuery(QueryCreateTable, 9999);
            // Rows.Find needs Book as the primary key of the master table. Fields is replaced by
            // the matched column names, which the stored procedure receives.
            _dsAditionals.Tables["AditionalBooksMaster"].Rows.Find(BookName).BeginEdit();
            _dsAditionals.Tables["AditionalBooksMaster"].Rows.Find(BookName)["Fields"] = string.Join(",", _listFields);
            _dsAditionals.Tables["AditionalBooksMaster"].Rows.Find(BookName).EndEdit();
        }

        #region Agrupaciones
        private DataTable GetDataTempByBookName(string BookName, ref DataSet _dsAditionals)
        {
            var table = _dsAditionals.Tables[BookName];
            // Each supported book is deduplicated on its own key columns; an unknown book returns
            // null.
            switch (BookName)
            {
                case "eClient":
                    return GetReadyData(ref table, new string[] { "RFC" });
                case "eSupplier":
                    return GetReadyData(ref table, new string[] { "RFC" });
                case "eEmployee":
                    return GetReadyData(ref table, new string[] { "NumEmpleado" });
                case "eProduct":
                    return GetReadyData(ref table, new string[] { "Clave" });
                case "eProductSupplier":
                    return GetReadyData(ref table, new string[] { "Clave", "RFCProveedor" });
                case "eProductTrabajador":
                    return GetReadyData(ref table, new string[] { "Clave", "CodigoProducto" });
                default:
                    return null;
            }
        }

        private DataTable GetReadyData(ref DataTable dt, string[] colsName)
        {
            // Builds the distinct key combinations first. Example: RFC values A, B, A give the
            // keys A and B.
            var _dt = dt.DefaultView.ToTable(true, colsName);
            DataTable dtNew = new DataTable();
            foreach (DataColumn column in dt.Columns)
                dtNew.Columns.Add(new DataColumn(column.ColumnName, column.DataType));

            foreach (DataRow row in _dt.Rows)
            {
                var _colsFilter = new List<string>();
                for (int i = 0; i < colsName.Length; i++)
                    _colsFilter.Add($"{colsName[i]}='{row[i].ToString().Replace("'", "''")}'");

                // Only the first source row for each key combination is kept, so A, B, A results
                // in two rows.
                dtNew.ImportRow(dt.Select(string.Join(" AND ", _colsFilter))[0]);
            }
            // Reassigns only the caller's local variable; the table stored in the dataset is
            // unchanged.
            dt = dtNew;
            return dt;
        }

        private DataColumnCollection GetColsTableTempByBookName(string BookName, ref DataSet _dsAditionals)
        {
            // Covers the same six books as GetDataTempByBookName; any other name returns null.
            switch (BookName)
            {
                case "eClient":
                    return _dsAditionals.Tables["eClient"].Columns;
                case "eSupplier":
                    return _dsAditionals.Tables["eSupplier"].Columns;
                case "eEmployee":
                    return _dsAditionals.Tables["eEmployee"].Columns;
                case "eProduct":
                    return _dsAditionals.Tables["eProduct"].Columns;
                case "eProductSupplier":
                    return _dsAditionals.Tables["eProductSupplier"].Columns;
                case "eProductTrabajador":
                    return _dsAditionals.Tables["eProductTrabajador"].Columns;
                default:
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// Metodo para inicializar la tabla de resumen si la opción de resumen esta activa
        /// </summary>
        private void InitResume()
        {
            // When the summary is off, dtResume keeps whatever value it had before.
            if (this.ActiveResume)
                this.dtResume = new DataTable();
        }

        /// <summary>
        /// Método que devuelve la tabla de resumen de importación realizada
        /// </summary>
        /// <returns></returns>
        public DataTable GetResumenImport()
        {
            // Returns null when the summary was never enabled for an import on this instance.
            return this.dtResume;
        }

        private List<ReaderCFDI.Import.AroupingsDto> GetAgrupaciones()
        {
            List<ReaderCFDI.Import.AroupingsDto> aroupingsDtos = new List<ReaderCFDI.Import.AroupingsDto>();
            // Maps each default grouping to the loader's type; with none, an empty list is
            // returned.
            if (_Agrupaciones?.Count > 0)
            {
                _Agrupaciones.ForEach(x =>
                 {
                     aroupingsDtos.Add(new ReaderCFDI.Import.AroupingsDto
                     {
                         Id = x.Id,
                         Name = x.Nombre,
                         Source = x.Origen,
                         TypeCFDI = x.TipoComprobante
                     });
                 });
            }
            return aroupingsDtos;
        }

        private void ValidConfig(LoaderSettingsDto settings)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // Problems are collected so that a single exception names every missing setting, one
            // per line.
            if (settings.IdSolicitud == null)
                stringBuilder.AppendLine("IdSolicitud vacio.");
            if (string.IsNullOrWhiteSpace(settings.TipoFecha))
                stringBuilder.AppendLine("TipoFecha vacio.");
            if (string.IsNullOrWhiteSpace(settings.FolderErrorsDefault))
                stringBuilder.AppendLine("FolderErrorsDefault vacio.");
            if (string.IsNullOrWhiteSpace(settings.RFCCompany))
                stringBuilder.AppendLine("RFCCompany vacio.");
            if (string.IsNullOrWhiteSpace(settings.User))
                stringBuilder.AppendLine("User vacio.");
            // Set before the throw, so OverWrite changes even when validation fails.
            this.OverWrite = settings.Overwrite;
            if (!string.IsNullOrWhiteSpace(stringBuilder.ToString()))
                throw new Exception(stringBuilder.ToString());
        }

        /// <summary>
        /// Bloqueo de importaciones paralelas relacionados a Base de datos.
        /// </summary>
        private void ImportLock()
        {
            try
            {
                // A random wait of up to five seconds spreads out imports that start at the same
                // moment.
                Thread.Sleep(new Random().Next(5000));
                var dir = Path.GetDirectoryName(LockFile);

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (!File.Exists(LockFile))
                    File.Create(LockFile).Dispose();

                // Read access with only write sharing means a second import's open of the same
                // file fails while this handle is held. That failure is what makes it wait.
                reader = File.Open(LockFile, FileMode.Open, FileAccess.Read, FileShare.Write);
            }
            catch (Exception)
            {
                // On any failure, including that sharing violation, the method waits ten seconds
                // and retries by calling itself, with no limit on attempts.
                Thread.Sleep(10000);
                ImportLock();
            }
        }

        private void ImportUnlock()
        {
            try
            {
                // The handle is closed before the delete, because the file cannot be deleted while
                // this import holds it open.
                if (File.Exists(LockFile))
                {
                    if (reader != null)
                        reader.Dispose();

                    // Deleting the file lets the next waiting import create it again and take the
                    // lock.
                    File.Delete(LockFile);
                }
            }
            catch (IOException)
            {
                // Another import opened the lock file after the handle was released; it holds the
                // lock now and deletes the file when it ends, so this import's result stands.
            }
        }
    }
}
