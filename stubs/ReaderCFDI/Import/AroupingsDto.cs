// Part of the replacement for the CFDI reader library that ImportCFDI imports (see README).
namespace ReaderCFDI.Import
{
    /// <summary>
    /// A grouping: invoices whose side (Source: EMITIDO or RECIBIDO) and type (TypeCFDI) match get its Id.
    /// </summary>
    public class AroupingsDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string TypeCFDI { get; set; }
    }

    public class ImportMessagesDto
    {
    }
}
