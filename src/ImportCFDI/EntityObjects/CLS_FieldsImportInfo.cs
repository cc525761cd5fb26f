using System.Collections.Generic;

namespace ImportCFDI.EntityObjects
{
    /// <summary>
    /// Configuración de importación de un libro: de qué libro del lector, a qué libro y tabla destino, con qué campos
    /// </summary>
    public class CLS_FieldsImportInfo
    {
        public string BookOrigen { get; set; }
        public string BookDestino { get; set; }
        public string BookDestinoInterno { get; set; }
        public List<CLS_FieldsImportDetInfo> Detalle { get; set; } = new List<CLS_FieldsImportDetInfo>();
    }

    /// <summary>
    /// Equivalencia de un campo del libro de origen con la columna destino
    /// </summary>
    public class CLS_FieldsImportDetInfo
    {
        public string CampoOrigen { get; set; }
        public string CampoDestino { get; set; }
    }
}
