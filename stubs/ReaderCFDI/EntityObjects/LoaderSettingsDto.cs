// Part of the replacement for the CFDI reader library that ImportCFDI imports (see README).
using System.Collections.Generic;
using ReaderCFDI.Import;

namespace ReaderCFDI.EntityObjects
{
    /// <summary>
    /// Settings of one import. TipoFecha "Timbrado" takes the stamp date as the master date; any other value the invoice date.
    /// </summary>
    public class LoaderSettingsDto
    {
        public int? IdSolicitud { get; set; }
        public string TipoFecha { get; set; }
        public string FolderErrorsDefault { get; set; }
        public string RFCCompany { get; set; }
        public string User { get; set; }
        public bool Overwrite { get; set; }
        public List<AroupingsDto> Aroupings { get; set; }
    }
}
