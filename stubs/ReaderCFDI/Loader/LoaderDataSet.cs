// Replacement for the CFDI reader library that ImportCFDI imports (see README): only the members
// CLS_ImportCFDI calls. It reads CFDI 3.3 and 4.0 XML files by local element names into one
// DataTable a book, numbered by position in the batch, with references to the parents' positions.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ReaderCFDI.EntityObjects;
using ReaderCFDI.Import;

namespace ReaderCFDI.Loader
{
    public class LoaderDataSet
    {
        // Columns of each book: # integer, $ number, @ date, else text. {KEY} is the master key.
        private static readonly string[] Books =
        {
            "gMaestra:NUM_DOC#,{KEY},RFCEmisor,RFCReceptor,TipoDeComprobante,Fecha@,Total$,IdAgrupacion#,IdSolicitud#,Usuario",
            "gComprobanteENC:NUM_DOC#,IdgMaestra#,Serie,Folio,Fecha@,SubTotal$,Total$,Moneda",
            "gComprobanteDET:NUM_DOC#,ClaveProdServ,Cantidad$,Descripcion,ValorUnitario$,Importe$",
            "ImpuestoProducto:NUM_DOC#,Tipo,Impuesto,TasaOCuota$,Importe$",
            "ImpuestosTraslados:NUM_DOC#,IdComprobante#,Impuesto,TasaOCuota$,Importe$",
            "ImpuestosRetenciones:NUM_DOC#,IdComprobante#,Impuesto,Importe$",
            "TipoRelacionCFDI:NUM_DOC#,IdOperacion#,TipoRelacion",
            "UUIDRelacionadoCFDI:NUM_DOC#,IdTipo#,IdOperacion#,UUID",
            "ComplementosPagosPago:NUM_DOC#,CVE_ENC#,OperacionId#,FechaPago@,MonedaP,Monto$",
            "ComplementosPagosDoctoRelacionado:NUM_DOC#,CVE_ENC#,OperacionId#,IdDocumento,NumParcialidad#,ImpPagado$",
            "ComplementosPagosImpuestos:NUM_DOC#,OperacionId#,TotalImpuestosRetenidos$,TotalImpuestosTrasladados$",
            "ComplementosPagosTraslado:NUM_DOC#,Traslado,OperacionId#,Base$,Impuesto,TasaOCuota$,Importe$",
            "ComplementosPagosRetencion:NUM_DOC#,Retencion,OperacionId#,Impuesto,Importe$",
            "ComplementosPagosTotales:NUM_DOC#,OperacionId#,MontoTotalPagos$",
            "gRecibos:NUM_DOC#,ComprobanteId#,IdOperation#,NumEmpleado,FechaPago@,TotalPercepciones$,TotalDeducciones$",
            "AddendaNumOrden:NUM_DOC#,UUID,NumOrden",
            "ComercioExterior:NUM_DOC#,OperacionId#,ClaveDePedimento,Incoterm,TotalUSD$",
            "ComercioExteriorMercancia:NUM_DOC#,OperacionId#,NoIdentificacion,FraccionArancelaria,ValorDolares$",
            "MercanciaDescripcionEspecifica:NUM_DOC#,OperacionId#,Marca,Modelo",
            "ValesDeDespensaENC:NUM_DOC#,NumeroDeCuenta,Total$",
            "ValesDeDespensaDET:NUM_DOC#,Identificador,Rfc,Importe$",
            "EstadoDeCuentaCombustible:NUM_DOC#,NumeroDeCuenta,Total$",
            "ACuentaTerceros:NUM_DOC#,gMaestraID#,RfcACuentaTerceros,NombreACuentaTerceros",
            "ImpuestosLocales:NUM_DOC#,IdgMaestra#,TotaldeRetenciones$,TotaldeTraslados$",
            "ImpuestosTrasladosLocales:NUM_DOC#,IdgMaestra#,IdImpuestoLocal#,ImpLocTrasladado,Importe$",
            "ImpuestosRetencionesLocales:NUM_DOC#,IdgMaestra#,IdImpuestoLocal#,ImpLocRetenido,Importe$",
            "gBitacora:NUM_DOC#,IdgMaestra#,Archivo,UUID,Estatus,Mensaje,IdSolicitud#,Usuario",
            "FailImportXml:NUM_DOC#,Archivo,Mensaje",
            "ResumeImport:Archivo,UUID,Estatus,Mensaje"
        };

        // Catalog books with their key fields; each column is a field of the book's field catalog.
        private static readonly string[] Catalogs =
        {
            "eClient:RFC,Nombre:RFC", "eSupplier:RFC,Nombre:RFC", "eEmployee:NumEmpleado,Curp,Nombre,RFC:NumEmpleado",
            "eProduct:Clave,Descripcion:Clave", "eProductSupplier:Clave,RFCProveedor,Descripcion:Clave,RFCProveedor",
            "eProductTrabajador:Clave,CodigoProducto,Descripcion:Clave,CodigoProducto"
        };

        private string ConnectionString;
        private string MasterTable;
        private string MasterKey;
        private LoaderSettingsDto Settings;
        private DataSet dsBooks;
        private DataSet dsAditionals;

        public ImportMessagesDto ImportMessage { get; set; }
        /// <summary>Positions of the batch start after this number.</summary>
        public int Counter { get; set; }
        /// <summary>UUIDs already stored that are read again to overwrite them.</summary>
        public DataTable dtUUIDsExistentes { get; private set; }

        public LoaderDataSet(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public void SetConfigImport(LoaderSettingsDto settings)
        {
            Settings = settings;
        }

        public void SetLoaderQuery(string connectionString, string masterTable, string masterKey)
        {
            ConnectionString = connectionString;
            MasterTable = masterTable;
            MasterKey = masterKey;
        }

        /// <summary>Creates the empty books.</summary>
        public void InitConfig()
        {
            dsBooks = new DataSet();
            foreach (var book in Books)
            {
                var parts = book.Replace("{KEY}", MasterKey).Split(':');
                var table = dsBooks.Tables.Add(parts[0]);
                foreach (var column in parts[1].Split(','))
                {
                    var type = column.Last() == '#' ? typeof(int) : column.Last() == '$' ? typeof(double) : column.Last() == '@' ? typeof(DateTime) : typeof(string);
                    table.Columns.Add(column.TrimEnd('#', '$', '@'), type);
                }
            }
            dsAditionals = new DataSet();
            var master = dsAditionals.Tables.Add("AditionalBooksMaster");
            foreach (var column in new[] { "Book", "TableTemp", "Fields", "FieldsKey" })
                master.Columns.Add(column);
            master.Columns.Add("Overwrite", typeof(bool));
            master.PrimaryKey = new[] { master.Columns["Book"] };
            foreach (var catalog in Catalogs)
            {
                var parts = catalog.Split(':');
                var table = dsAditionals.Tables.Add(parts[0]);
                foreach (var column in parts[1].Split(','))
                    table.Columns.Add(column);
                master.Rows.Add(parts[0], $"TMP_{parts[0]}", parts[1], parts[2], Settings?.Overwrite ?? false);
            }
        }

        public DataSet GetDsAditionals()
        {
            return dsAditionals;
        }

        /// <summary>Reads the files into the books; a file that can't be read is recorded as failed and the rest go on.</summary>
        public DataSet Load(List<string> files)
        {
            dtUUIDsExistentes = new DataTable();
            dtUUIDsExistentes.Columns.Add("UUID");
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                var uuid = string.Empty;
                var tables = dsBooks.Tables.Cast<DataTable>().Concat(dsAditionals.Tables.Cast<DataTable>()).ToList();
                var counts = tables.Select(t => t.Rows.Count).ToList();
                try
                {
                    var cfdi = XDocument.Load(file).Root;
                    if (cfdi.Name.LocalName != "Comprobante")
                        throw new Exception("El archivo no es un CFDI.");
                    var timbre = Desc(cfdi, "TimbreFiscalDigital").FirstOrDefault();
                    uuid = timbre?.Attribute("UUID")?.Value.ToUpperInvariant();
                    if (string.IsNullOrEmpty(uuid))
                        throw new Exception("El CFDI no tiene UUID de timbrado.");
                    var message = string.Empty;
                    if (Exists(uuid))
                    {
                        if (!Settings.Overwrite)
                        {
                            Add("gBitacora", null, "Archivo", name, "UUID", uuid, "Estatus", "Existente", "Mensaje", "El UUID ya existe.", "IdSolicitud", Settings.IdSolicitud, "Usuario", Settings.User);
                            Add("ResumeImport", null, "Archivo", name, "UUID", uuid, "Estatus", "Existente", "Mensaje", "El UUID ya existe.");
                            continue;
                        }
                        dtUUIDsExistentes.Rows.Add(uuid);
                        message = "UUID existente, se sobrescribe.";
                    }
                    var master = Read(cfdi, timbre, uuid);
                    Add("gBitacora", null, "IdgMaestra", master, "Archivo", name, "UUID", uuid, "Estatus", "Importado", "Mensaje", message, "IdSolicitud", Settings.IdSolicitud, "Usuario", Settings.User);
                    Add("ResumeImport", null, "Archivo", name, "UUID", uuid, "Estatus", "Importado", "Mensaje", message);
                }
                catch (Exception ex)
                {
                    // Rows read from a file that fails halfway are taken out again.
                    for (int i = 0; i < tables.Count; i++)
                        while (tables[i].Rows.Count > counts[i])
                            tables[i].Rows.RemoveAt(tables[i].Rows.Count - 1);
                    Add("FailImportXml", null, "Archivo", name, "Mensaje", ex.Message);
                    Add("gBitacora", null, "Archivo", name, "UUID", uuid, "Estatus", "Error", "Mensaje", ex.Message, "IdSolicitud", Settings.IdSolicitud, "Usuario", Settings.User);
                    Add("ResumeImport", null, "Archivo", name, "UUID", uuid, "Estatus", "Error", "Mensaje", ex.Message);
                    if (!string.IsNullOrWhiteSpace(Settings.FolderErrorsDefault) && File.Exists(file))
                    {
                        Directory.CreateDirectory(Settings.FolderErrorsDefault);
                        File.Copy(file, Path.Combine(Settings.FolderErrorsDefault, name), true);
                    }
                }
            }
            return dsBooks;
        }

        private bool Exists(string uuid)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand($"SELECT COUNT(*) FROM [dbo].[{MasterTable}] WHERE [{MasterKey}] = @UUID", connection))
            {
                command.Parameters.AddWithValue("@UUID", uuid);
                connection.Open();
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>Reads one invoice into the books; returns the master's position.</summary>
        private int Read(XElement cfdi, XElement timbre, string uuid)
        {
            var emisor = Children(cfdi, "Emisor").FirstOrDefault();
            var receptor = Children(cfdi, "Receptor").FirstOrDefault();
            var rfcEmisor = emisor?.Attribute("Rfc")?.Value;
            var rfcReceptor = receptor?.Attribute("Rfc")?.Value;
            var tipo = cfdi.Attribute("TipoDeComprobante")?.Value;
            var emitido = string.Equals(rfcEmisor, Settings.RFCCompany, StringComparison.OrdinalIgnoreCase);
            var source = emitido ? "EMITIDO" : "RECIBIDO";
            var grouping = Settings.Aroupings?.Find(a => a.Source == source && a.TypeCFDI == tipo);
            var fecha = string.Equals(Settings.TipoFecha, "Timbrado", StringComparison.OrdinalIgnoreCase) ? timbre.Attribute("FechaTimbrado")?.Value : cfdi.Attribute("Fecha")?.Value;

            var m = Add("gMaestra", cfdi, MasterKey, uuid, "RFCEmisor", rfcEmisor, "RFCReceptor", rfcReceptor, "Fecha", fecha,
                "IdAgrupacion", grouping?.Id, "IdSolicitud", Settings.IdSolicitud, "Usuario", Settings.User);
            var e = Add("gComprobanteENC", cfdi, "IdgMaestra", m);
            if (tipo != "N")
                Add(emitido ? "eClient" : "eSupplier", null, "RFC", emitido ? rfcReceptor : rfcEmisor, "Nombre", (emitido ? receptor : emisor)?.Attribute("Nombre")?.Value);

            foreach (var concepto in Children(cfdi, "Conceptos", "Concepto"))
            {
                Add("gComprobanteDET", concepto, "NUM_DOC", e);
                foreach (var traslado in Children(concepto, "Impuestos", "Traslados", "Traslado"))
                    Add("ImpuestoProducto", traslado, "Tipo", "Traslado");
                foreach (var retencion in Children(concepto, "Impuestos", "Retenciones", "Retencion"))
                    Add("ImpuestoProducto", retencion, "Tipo", "Retencion");
                foreach (var terceros in Children(concepto, "ACuentaTerceros"))
                    Add("ACuentaTerceros", terceros, "gMaestraID", m);
                var clave = concepto.Attribute("ClaveProdServ")?.Value;
                var descripcion = concepto.Attribute("Descripcion")?.Value;
                if (tipo == "N")
                    continue;
                if (emitido)
                    Add("eProduct", null, "Clave", clave, "Descripcion", descripcion);
                else
                    Add("eProductSupplier", null, "Clave", clave, "RFCProveedor", rfcEmisor, "Descripcion", descripcion);
            }
            foreach (var traslado in Children(cfdi, "Impuestos", "Traslados", "Traslado"))
                Add("ImpuestosTraslados", traslado, "IdComprobante", m);
            foreach (var retencion in Children(cfdi, "Impuestos", "Retenciones", "Retencion"))
                Add("ImpuestosRetenciones", retencion, "IdComprobante", m);
            foreach (var relacionados in Children(cfdi, "CfdiRelacionados"))
            {
                var t = Add("TipoRelacionCFDI", relacionados, "IdOperacion", m);
                foreach (var relacionado in Children(relacionados, "CfdiRelacionado"))
                    Add("UUIDRelacionadoCFDI", relacionado, "IdTipo", t, "IdOperacion", m);
            }

            // Payments 1.0 and 2.0: taxes of a related document ("DR") or of the payment ("P").
            foreach (var pago in Desc(cfdi, "Pago"))
            {
                var p = Add("ComplementosPagosPago", pago, "OperacionId", m);
                foreach (var docto in Children(pago, "DoctoRelacionado"))
                {
                    var d = Add("ComplementosPagosDoctoRelacionado", docto, "OperacionId", p);
                    foreach (var traslado in Children(docto, "ImpuestosDR", "TrasladosDR", "TrasladoDR"))
                        Add("ComplementosPagosTraslado", traslado, "Traslado", "DR", "OperacionId", d);
                    foreach (var retencion in Children(docto, "ImpuestosDR", "RetencionesDR", "RetencionDR"))
                        Add("ComplementosPagosRetencion", retencion, "Retencion", "DR", "OperacionId", d);
                }
                foreach (var impuestos in Children(pago, "ImpuestosP").Concat(Children(pago, "Impuestos")))
                {
                    Add("ComplementosPagosImpuestos", impuestos, "OperacionId", p);
                    foreach (var traslado in Children(impuestos, "TrasladosP", "TrasladoP").Concat(Children(impuestos, "Traslados", "Traslado")))
                        Add("ComplementosPagosTraslado", traslado, "Traslado", "P", "OperacionId", p);
                    foreach (var retencion in Children(impuestos, "RetencionesP", "RetencionP").Concat(Children(impuestos, "Retenciones", "Retencion")))
                        Add("ComplementosPagosRetencion", retencion, "Retencion", "P", "OperacionId", p);
                }
            }
            foreach (var totales in Desc(cfdi, "Pagos").SelectMany(x => Children(x, "Totales")))
                Add("ComplementosPagosTotales", totales, "OperacionId", m);

            foreach (var nomina in Desc(cfdi, "Nomina"))
            {
                var empleado = Children(nomina, "Receptor").FirstOrDefault();
                var numEmpleado = empleado?.Attribute("NumEmpleado")?.Value;
                Add("gRecibos", nomina, "ComprobanteId", e, "IdOperation", m, "NumEmpleado", numEmpleado);
                Add("eEmployee", null, "NumEmpleado", numEmpleado, "Curp", empleado?.Attribute("Curp")?.Value, "Nombre", receptor?.Attribute("Nombre")?.Value, "RFC", rfcReceptor);
                foreach (var concepto in Children(nomina, "Percepciones", "Percepcion").Concat(Children(nomina, "Deducciones", "Deduccion")))
                    Add("eProductTrabajador", null, "Clave", concepto.Attribute("Clave")?.Value,
                        "CodigoProducto", (concepto.Attribute("TipoPercepcion") ?? concepto.Attribute("TipoDeduccion"))?.Value, "Descripcion", concepto.Attribute("Concepto")?.Value);
            }

            foreach (var addenda in Children(cfdi, "Addenda"))
            {
                var orden = addenda.Descendants().SelectMany(x => x.Attributes()).FirstOrDefault(a => a.Name.LocalName.IndexOf("orden", StringComparison.OrdinalIgnoreCase) >= 0)?.Value
                    ?? addenda.Descendants().FirstOrDefault(x => !x.HasElements && x.Name.LocalName.IndexOf("orden", StringComparison.OrdinalIgnoreCase) >= 0)?.Value;
                if (orden != null)
                    Add("AddendaNumOrden", null, "UUID", uuid, "NumOrden", orden);
            }

            foreach (var comercio in Desc(cfdi, "ComercioExterior"))
            {
                var c = Add("ComercioExterior", comercio, "OperacionId", m);
                foreach (var mercancia in Children(comercio, "Mercancias", "Mercancia"))
                {
                    var me = Add("ComercioExteriorMercancia", mercancia, "OperacionId", c);
                    foreach (var descripcion in Children(mercancia, "DescripcionesEspecificas"))
                        Add("MercanciaDescripcionEspecifica", descripcion, "OperacionId", me);
                }
            }

            foreach (var vales in Desc(cfdi, "ValesDeDespensa"))
            {
                var v = Add("ValesDeDespensaENC", vales);
                foreach (var concepto in Children(vales, "Conceptos", "Concepto"))
                    Add("ValesDeDespensaDET", concepto, "NUM_DOC", v);
            }
            foreach (var estado in Desc(cfdi, "EstadoDeCuentaCombustible"))
                Add("EstadoDeCuentaCombustible", estado);

            foreach (var locales in Desc(cfdi, "ImpuestosLocales"))
            {
                var l = Add("ImpuestosLocales", locales, "IdgMaestra", m);
                foreach (var traslado in Children(locales, "TrasladosLocales"))
                    Add("ImpuestosTrasladosLocales", traslado, "IdgMaestra", m, "IdImpuestoLocal", l);
                foreach (var retencion in Children(locales, "RetencionesLocales"))
                    Add("ImpuestosRetencionesLocales", retencion, "IdgMaestra", m, "IdImpuestoLocal", l);
            }
            return m;
        }

        /// <summary>
        /// Adds a row to the book: the element's attributes fill the columns of the same name (also
        /// without a "DR" or "P" ending), then the name/value pairs given. NUM_DOC and CVE_ENC take
        /// the row's position unless given. Returns that position.
        /// </summary>
        private int Add(string book, XElement element, params object[] values)
        {
            var table = dsBooks.Tables[book] ?? dsAditionals.Tables[book];
            var row = table.NewRow();
            var position = table.Rows.Count + 1 + Counter;
            foreach (var attribute in element?.Attributes() ?? Enumerable.Empty<XAttribute>())
            {
                var name = attribute.Name.LocalName;
                var column = new[] { name, Trim(name, "DR"), Trim(name, "P") }.FirstOrDefault(x => x != null && table.Columns.Contains(x));
                if (column != null)
                    row[column] = Value(table.Columns[column], attribute.Value);
            }
            foreach (var column in new[] { "NUM_DOC", "CVE_ENC" })
                if (table.Columns.Contains(column))
                    row[column] = position;
            for (int i = 0; i < values.Length; i += 2)
                row[(string)values[i]] = values[i + 1] is string text ? Value(table.Columns[(string)values[i]], text) : values[i + 1] ?? DBNull.Value;
            table.Rows.Add(row);
            return position;
        }

        private static string Trim(string name, string end)
        {
            return name.Length > end.Length && name.EndsWith(end, StringComparison.Ordinal) ? name.Substring(0, name.Length - end.Length) : null;
        }

        private static object Value(DataColumn column, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return DBNull.Value;
            if (column.DataType == typeof(int))
                return int.Parse(text, CultureInfo.InvariantCulture);
            if (column.DataType == typeof(double))
                return double.Parse(text, CultureInfo.InvariantCulture);
            if (column.DataType == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            return text;
        }

        private static IEnumerable<XElement> Children(XElement element, params string[] names)
        {
            IEnumerable<XElement> current = new[] { element };
            foreach (var name in names)
                current = current.SelectMany(x => x.Elements().Where(c => c.Name.LocalName == name)).ToList();
            return current;
        }

        private static IEnumerable<XElement> Desc(XElement element, string name)
        {
            return element.Descendants().Where(x => x.Name.LocalName == name);
        }
    }
}
