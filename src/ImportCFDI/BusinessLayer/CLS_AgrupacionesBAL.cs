/*
 * Reads the groupings marked as default for one product and turns each row into a
 * CLS_AgrupacionesInfo, in Id order. The product name and connection string are fixed at
 * construction, and each call opens a new CLS_LoaderQuerys on that connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ImportCFDI.DataLayer;
using ImportCFDI.EntityObjects;

namespace ImportCFDI.BusinessLayer
{
    public class CLS_AgrupacionesBAL
    {
        private readonly string ProductName;
        private readonly string ConnectionString;

        public CLS_AgrupacionesBAL(string productName, string connectionString)
        {
            this.ProductName = productName;
            this.ConnectionString = connectionString;
        }

        /// <summary>
        /// Agrupaciones predeterminadas del producto
        /// </summary>
        public List<CLS_AgrupacionesInfo> GetAgrupacionesDefault()
        {
            var agrupaciones = new List<CLS_AgrupacionesInfo>();
            // The product name goes in as the @Producto parameter. A product with no rows where
            // Predeterminada is 1 gives an empty list, not null.
            var dt = new CLS_LoaderQuerys(ConnectionString).GetDataTable("SELECT Id, Nombre, Origen, TipoComprobante FROM [dbo].[Agrupaciones] WHERE Producto = @Producto AND Predeterminada = 1 ORDER BY Id", "@Producto", ProductName);
            foreach (DataRow row in dt.Rows)
            {
                // Convert.ToInt32 throws on a null Id, while a null text column becomes an empty
                // string through DBNull's ToString.
                agrupaciones.Add(new CLS_AgrupacionesInfo
                {
                    Id = Convert.ToInt32(row["Id"]),
                    Nombre = row["Nombre"].ToString(),
                    Origen = row["Origen"].ToString(),
                    TipoComprobante = row["TipoComprobante"].ToString()
                });
            }
            return agrupaciones;
        }
    }
}
