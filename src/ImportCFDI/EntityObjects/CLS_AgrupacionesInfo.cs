namespace ImportCFDI.EntityObjects
{
    /// <summary>
    /// Agrupación de comprobantes por origen (emitido o recibido) y tipo de comprobante
    /// </summary>
    public class CLS_AgrupacionesInfo
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Origen { get; set; }
        public string TipoComprobante { get; set; }
    }
}
