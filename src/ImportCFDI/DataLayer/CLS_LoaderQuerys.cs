using System;
using System.Data;
using System.Data.SqlClient;

namespace ImportCFDI.DataLayer
{
    /// <summary>
    /// Consultas a base de datos del proceso de importación: folios, catálogo de libros, campos y tablas temporales
    /// </summary>
    public class CLS_LoaderQuerys
    {
        #region Declaraciones
        // The connection string of the last instance made with one; the parameterless instance
        // reaches the same database through it.
        private static string _ConnectionStringDefault;
        private readonly string ConnectionString;
        private readonly SqlTransaction Transaction;
        private string _Product;
        private string MasterTable;
        private string MasterKey;
        private const string BOOKS = "[dbo].[gLibros]";
        #endregion

        #region Propiedades
        /// <summary>
        /// Producto con el que se trabaja; define la tabla maestra y su llave
        /// </summary>
        public string Product
        {
            get => _Product;
            set
            {
                _Product = value;
                MasterTable = value == "AuditaNET" ? "gMaestraSAT" : "gMaestra";
                MasterKey = value == "AuditaNET" ? "UUIDSAT" : "UUID";
            }
        }
        #endregion

        public CLS_LoaderQuerys() : this(_ConnectionStringDefault)
        {
        }

        public CLS_LoaderQuerys(string ConnectionString)
        {
            this.ConnectionString = ConnectionString;
            _ConnectionStringDefault = ConnectionString;
        }

        public CLS_LoaderQuerys(string ConnectionString, string masterTable, string masterKey) : this(ConnectionString)
        {
            this.MasterTable = masterTable;
            this.MasterKey = masterKey;
        }

        /// <summary>
        /// Las consultas se ejecutan en la conexión y transacción indicadas
        /// </summary>
        public CLS_LoaderQuerys(SqlTransaction transaction)
        {
            this.Transaction = transaction;
        }

        #region Folios
        /// <summary>
        /// Siguiente número libre del libro
        /// </summary>
        public int GetFolio(string book)
        {
            return Convert.ToInt32(ExecuteScalar($"SELECT FOLIO FROM {BOOKS} WHERE NOMBRE = @Libro", "@Libro", book));
        }

        /// <summary>
        /// Avanza el folio del libro por los registros importados
        /// </summary>
        public void SetFolio(string book, int registros)
        {
            ExecuteNonQuery($"UPDATE {BOOKS} SET FOLIO = FOLIO + @Registros WHERE NOMBRE = @Libro", "@Registros", registros, "@Libro", book);
        }

        /// <summary>
        /// Último id guardado en la tabla maestra, 0 si está vacía
        /// </summary>
        public int GetLastgMaestraId()
        {
            return GetNextID(MasterTable) - 1;
        }

        /// <summary>
        /// Guarda como folio de la maestra el número que sigue a los registros importados desde masterId
        /// </summary>
        public void SetLastgMaestraIdInConfBloq(int masterId, int registros)
        {
            ExecuteNonQuery($"UPDATE {BOOKS} SET FOLIO = @Folio WHERE NOMBRE = @Libro", "@Folio", masterId + registros, "@Libro", MasterTable);
        }

        public string GetDetailTableName(string book)
        {
            return ExecuteScalar($"SELECT TABLA_DETALLE FROM {BOOKS} WHERE NOMBRE = @Libro", "@Libro", book)?.ToString();
        }

        public int GetNextID(string table)
        {
            return Convert.ToInt32(ExecuteScalar($"SELECT COALESCE(MAX(NUM_DOC), 0) + 1 FROM [dbo].[{table}]"));
        }
        #endregion

        #region Catálogo de libros
        public int GetCVE_BLOQ(string book)
        {
            return Convert.ToInt32(ExecuteScalar($"SELECT CVE_BLOQ FROM {BOOKS} WHERE NOMBRE = @Libro", "@Libro", book));
        }

        public int GetCVE_DOC(string book)
        {
            return Convert.ToInt32(ExecuteScalar($"SELECT CVE_DOC FROM {BOOKS} WHERE NOMBRE = @Libro", "@Libro", book));
        }

        /// <summary>
        /// Campos del libro: NOMBRE, TIPO, LONGITUD y SECCION
        /// </summary>
        public DataTable GetFields(int CVE_DOC)
        {
            return GetDataTable("SELECT NOMBRE, TIPO, LONGITUD, SECCION FROM [dbo].[gCampos] WHERE CVE_DOC = @CVE_DOC", "@CVE_DOC", CVE_DOC);
        }
        #endregion

        #region UUIDs existentes
        public void CreateTableUUIDS_TMP()
        {
            ExecuteNonQuery("CREATE TABLE #UUIDExistentes (UUID nvarchar(50))");
        }

        /// <summary>
        /// Elimina de la maestra los comprobantes listados en #UUIDExistentes y los registros de los libros configurados que apuntan a ellos
        /// </summary>
        public void ExecDeleteUUIDs()
        {
            var maestros = $"SELECT NUM_DOC FROM [dbo].[{MasterTable}] WHERE [{MasterKey}] IN (SELECT UUID FROM #UUIDExistentes)";
            var libros = GetDataTable("SELECT BookDestinoInterno, CampoMaestra FROM [dbo].[ConfImportacion] WHERE Producto = @Producto AND CampoMaestra IS NOT NULL", "@Producto", Product);
            foreach (DataRow libro in libros.Rows)
                ExecuteNonQuery($"DELETE FROM [dbo].[{libro["BookDestinoInterno"]}] WHERE [{libro["CampoMaestra"]}] IN ({maestros})");
            ExecuteNonQuery($"DELETE FROM [dbo].[{MasterTable}] WHERE [{MasterKey}] IN (SELECT UUID FROM #UUIDExistentes)");
        }

        public void DROPTableUUIDS_TMP()
        {
            ExecuteNonQuery("DROP TABLE #UUIDExistentes");
        }
        #endregion

        /// <summary>
        /// Inserta mediante bulk la tabla indicada, columna por nombre
        /// </summary>
        /// <returns>Mensaje de error, vacío si se insertó</returns>
        public string InsertTable(DataTable dataTable, string tableName)
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (var sqlBulk = new SqlBulkCopy(connection))
                    {
                        sqlBulk.DestinationTableName = tableName;
                        sqlBulk.BulkCopyTimeout = 9999;
                        foreach (DataColumn column in dataTable.Columns)
                            sqlBulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                        sqlBulk.WriteToServer(dataTable);
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public int ExecuteNonQuery(string query, int timeout)
        {
            return Execute(query, command => command.ExecuteNonQuery(), timeout);
        }

        #region Ejecución
        private int ExecuteNonQuery(string query, params object[] parametros)
        {
            return Execute(query, command => command.ExecuteNonQuery(), 30, parametros);
        }

        private object ExecuteScalar(string query, params object[] parametros)
        {
            return Execute(query, command => command.ExecuteScalar(), 30, parametros);
        }

        internal DataTable GetDataTable(string query, params object[] parametros)
        {
            return Execute(query, command =>
            {
                var dt = new DataTable();
                using (var adapter = new SqlDataAdapter(command))
                    adapter.Fill(dt);
                return dt;
            }, 30, parametros);
        }

        /// <summary>
        /// Ejecuta en la transacción de la instancia o en una conexión propia; los parámetros van en pares nombre, valor
        /// </summary>
        private T Execute<T>(string query, Func<SqlCommand, T> accion, int timeout, params object[] parametros)
        {
            var connection = Transaction?.Connection ?? new SqlConnection(ConnectionString);
            try
            {
                if (Transaction == null)
                    connection.Open();
                using (var command = new SqlCommand(query, connection, Transaction))
                {
                    command.CommandTimeout = timeout;
                    for (int i = 0; i < parametros.Length; i += 2)
                        command.Parameters.AddWithValue(parametros[i].ToString(), parametros[i + 1] ?? DBNull.Value);
                    return accion(command);
                }
            }
            finally
            {
                if (Transaction == null)
                    connection.Dispose();
            }
        }
        #endregion
    }
}
