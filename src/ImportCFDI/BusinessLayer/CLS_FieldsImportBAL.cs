/*
 * Loads one product's import configuration: which reader book maps to which destination book and
 * table, and the field pairs of each. It joins the ConfImportacion header table with its DET
 * detail table on the destination table. The flat result is then folded into one
 * CLS_FieldsImportInfo per run of source-book rows, following the header's Orden.
 */
using System.Collections.Generic;
using System.Data;
using ImportCFDI.DataLayer;
using ImportCFDI.EntityObjects;

namespace ImportCFDI.BusinessLayer
{
    public class CLS_FieldsImportBAL
    {
        /// <summary>
        /// Used for the header table in the query and, with DET appended, for the detail table;
        /// BookName returns it too.
        /// </summary>
        private const string BOOK_FIELDS_IMPORT = "ConfImportacion";
        private readonly string ProductName;
        private readonly string ConnectionString;

        public CLS_FieldsImportBAL(string productName, string connectionString)
        {
            this.ProductName = productName;
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Nombre del book de equivalencia de campos
        /// </summary>
        public string BookName()
        {
            return BOOK_FIELDS_IMPORT;
        }

        /// <summary>
        /// Libros configurados del producto con sus campos, en el orden de importación (cada padre antes de sus hijos)
        /// </summary>
        public List<CLS_FieldsImportInfo> GetFieldsByProduct()
        {
            var lista = new List<CLS_FieldsImportInfo>();
            // The LEFT JOIN keeps books that have no detail rows; each comes back as one row with
            // a null CampoOrigen.
            var dt = new CLS_LoaderQuerys(ConnectionString).GetDataTable($@"SELECT c.BookOrigen, c.BookDestino, c.BookDestinoInterno, d.CampoOrigen, d.CampoDestino
                FROM [dbo].[{BOOK_FIELDS_IMPORT}] c LEFT JOIN [dbo].[{BOOK_FIELDS_IMPORT}DET] d ON d.Tabla = c.BookDestinoInterno
                WHERE c.Producto = @Producto ORDER BY c.Orden", "@Producto", ProductName);
            CLS_FieldsImportInfo info = null;
            foreach (DataRow row in dt.Rows)
            {
                // A new entry starts whenever BookOrigen differs from the previous row's. For
                // example, rows A, A, B, A give three entries, holding two, one and one fields.
                if (info == null || info.BookOrigen != row["BookOrigen"].ToString())
                {
                    info = new CLS_FieldsImportInfo
                    {
                        BookOrigen = row["BookOrigen"].ToString(),
                        BookDestino = row["BookDestino"].ToString(),
                        BookDestinoInterno = row["BookDestinoInterno"].ToString()
                    };
                    lista.Add(info);
                }
                // A book without detail rows is skipped here, so its Detalle stays empty. A null
                // CampoDestino beside a set CampoOrigen becomes an empty string.
                if (row["CampoOrigen"] != System.DBNull.Value)
                    info.Detalle.Add(new CLS_FieldsImportDetInfo { CampoOrigen = row["CampoOrigen"].ToString(), CampoDestino = row["CampoDestino"].ToString() });
            }
            return lista;
        }
    }
}
