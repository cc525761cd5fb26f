-- Esquema de ImportCFDI: configuración de importación, catálogo de libros y campos, tablas destino
-- de los libros que lee el lector de CFDI y catálogos adicionales.

-- Catálogo de libros: clave de bloque, clave de documento, siguiente folio y tabla de detalle
CREATE TABLE [dbo].[gLibros] (NOMBRE nvarchar(50), CVE_DOC int, CVE_BLOQ int, FOLIO int, TABLA_DETALLE nvarchar(50));
-- Campos de los libros adicionales
CREATE TABLE [dbo].[gCampos] (CVE_DOC int, NOMBRE nvarchar(50), TIPO nvarchar(10), LONGITUD int, SECCION nchar(1));
-- Libro de equivalencia de campos: qué libro del lector va a qué tabla, en qué orden
CREATE TABLE [dbo].[ConfImportacion] (Producto nvarchar(20), Orden int, BookOrigen nvarchar(50), BookDestino nvarchar(50), BookDestinoInterno nvarchar(50), CampoMaestra nvarchar(50));
-- Columnas de cada tabla destino
CREATE TABLE [dbo].[ConfImportacionDET] (Tabla nvarchar(50), CampoOrigen nvarchar(50), CampoDestino nvarchar(50));
CREATE TABLE [dbo].[Agrupaciones] (Id int, Producto nvarchar(20), Nombre nvarchar(100), Origen nvarchar(10), TipoComprobante nvarchar(1), Predeterminada bit);

CREATE TABLE [dbo].[gMaestraSAT] (NUM_DOC int, UUIDSAT nvarchar(36), RFCEmisor nvarchar(13), RFCReceptor nvarchar(13), TipoDeComprobante nvarchar(1), Fecha datetime, Total float, IdAgrupacion int, IdSolicitud int, Usuario nvarchar(50), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[gMaestra] (NUM_DOC int, UUID nvarchar(36), RFCEmisor nvarchar(13), RFCReceptor nvarchar(13), TipoDeComprobante nvarchar(1), Fecha datetime, Total float, IdAgrupacion int, IdSolicitud int, Usuario nvarchar(50), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[gComprobanteENC] (NUM_DOC int, IdgMaestra int, Serie nvarchar(25), Folio nvarchar(40), Fecha datetime, SubTotal float, Total float, Moneda nvarchar(3), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[gComprobanteDET] (NUM_DOC int, ClaveProdServ nvarchar(8), Cantidad float, Descripcion nvarchar(1000), ValorUnitario float, Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ImpuestoProducto] (NUM_DOC int, Tipo nvarchar(10), Impuesto nvarchar(3), TasaOCuota float, Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ImpuestosTraslados] (NUM_DOC int, IdComprobante int, Impuesto nvarchar(3), TasaOCuota float, Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ImpuestosRetenciones] (NUM_DOC int, IdComprobante int, Impuesto nvarchar(3), Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[TipoRelacionCFDI] (NUM_DOC int, IdOperacion int, TipoRelacion nvarchar(2), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[UUIDRelacionadoCFDI] (NUM_DOC int, IdTipo int, IdOperacion int, UUID nvarchar(36), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComplementosPagosPago] (NUM_DOC int, OperacionId int, FechaPago datetime, MonedaP nvarchar(3), Monto float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComplementosPagosDoctoRelacionado] (NUM_DOC int, OperacionId int, IdDocumento nvarchar(36), NumParcialidad int, ImpPagado float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComplementosPagosImpuestos] (NUM_DOC int, OperacionId int, TotalImpuestosRetenidos float, TotalImpuestosTrasladados float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComplementosPagosTraslado] (NUM_DOC int, Traslado nvarchar(2), OperacionId int, Base float, Impuesto nvarchar(3), TasaOCuota float, Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComplementosPagosRetencion] (NUM_DOC int, Retencion nvarchar(2), OperacionId int, Impuesto nvarchar(3), Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComplementosPagosTotales] (NUM_DOC int, OperacionId int, MontoTotalPagos float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[gRecibos] (NUM_DOC int, ComprobanteId int, IdOperation int, NumEmpleado nvarchar(15), FechaPago datetime, TotalPercepciones float, TotalDeducciones float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[AddendaNumOrden] (NUM_DOC int, UUID nvarchar(36), NumOrden nvarchar(50), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComercioExterior] (NUM_DOC int, OperacionId int, ClaveDePedimento nvarchar(2), Incoterm nvarchar(3), TotalUSD float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ComercioExteriorMercancia] (NUM_DOC int, OperacionId int, NoIdentificacion nvarchar(100), FraccionArancelaria nvarchar(10), ValorDolares float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[MercanciaDescripcionEspecifica] (NUM_DOC int, OperacionId int, Marca nvarchar(35), Modelo nvarchar(80), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ValesDeDespensaENC] (NUM_DOC int, NumeroDeCuenta nvarchar(50), Total float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ValesDeDespensaDET] (NUM_DOC int, Identificador nvarchar(20), Rfc nvarchar(13), Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[EstadoDeCuentaCombustible] (NUM_DOC int, NumeroDeCuenta nvarchar(50), Total float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ACuentaTerceros] (NUM_DOC int, gMaestraID int, RfcACuentaTerceros nvarchar(13), NombreACuentaTerceros nvarchar(254), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ImpuestosLocales] (NUM_DOC int, IdgMaestra int, TotaldeRetenciones float, TotaldeTraslados float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ImpuestosTrasladosLocales] (NUM_DOC int, IdgMaestra int, IdImpuestoLocal int, ImpLocTrasladado nvarchar(50), Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[ImpuestosRetencionesLocales] (NUM_DOC int, IdgMaestra int, IdImpuestoLocal int, ImpLocRetenido nvarchar(50), Importe float, CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[gBitacora] (NUM_DOC int, IdgMaestra int, Archivo nvarchar(260), UUID nvarchar(36), Estatus nvarchar(20), Mensaje nvarchar(1000), IdSolicitud int, Usuario nvarchar(50), CVE_BLOQ int, FHA_ALTA datetime);
CREATE TABLE [dbo].[FailImportXml] (NUM_DOC int, Archivo nvarchar(260), Mensaje nvarchar(1000), CVE_BLOQ int, FHA_ALTA datetime);

CREATE TABLE [dbo].[eClient] (RFC nvarchar(13), Nombre nvarchar(254));
CREATE TABLE [dbo].[eSupplier] (RFC nvarchar(13), Nombre nvarchar(254));
CREATE TABLE [dbo].[eEmployee] (NumEmpleado nvarchar(15), Curp nvarchar(18), Nombre nvarchar(254), RFC nvarchar(13));
CREATE TABLE [dbo].[eProduct] (Clave nvarchar(50), Descripcion nvarchar(1000));
CREATE TABLE [dbo].[eProductSupplier] (Clave nvarchar(50), RFCProveedor nvarchar(13), Descripcion nvarchar(1000));
CREATE TABLE [dbo].[eProductTrabajador] (Clave nvarchar(50), CodigoProducto nvarchar(50), Descripcion nvarchar(1000));

INSERT INTO [dbo].[gLibros] (NOMBRE, CVE_DOC, CVE_BLOQ, FOLIO, TABLA_DETALLE) VALUES
('gMaestraSAT', 1, 1, 1, NULL), ('gMaestra', 2, 1, 1, NULL), ('gComprobante', 3, 2, 1, 'gComprobanteDET'),
('ImpuestoProducto', 4, 2, 1, NULL), ('ImpuestosTraslados', 5, 2, 1, NULL), ('ImpuestosRetenciones', 6, 2, 1, NULL),
('TipoRelacionCFDI', 7, 2, 1, NULL), ('UUIDRelacionadoCFDI', 8, 2, 1, NULL), ('ComplementosPagosPago', 9, 3, 1, NULL),
('ComplementosPagosDoctoRelacionado', 10, 3, 1, NULL), ('ComplementosPagosImpuestos', 11, 3, 1, NULL),
('ComplementosPagosTraslado', 12, 3, 1, NULL), ('ComplementosPagosRetencion', 13, 3, 1, NULL),
('ComplementosPagosTotales', 14, 3, 1, NULL), ('gRecibos', 15, 4, 1, NULL), ('AddendaNumOrden', 16, 2, 1, NULL),
('ComercioExterior', 17, 5, 1, NULL), ('ComercioExteriorMercancia', 18, 5, 1, NULL), ('MercanciaDescripcionEspecifica', 19, 5, 1, NULL),
('ValesDeDespensa', 20, 6, 1, 'ValesDeDespensaDET'), ('EstadoDeCuentaCombustible', 21, 6, 1, NULL), ('ACuentaTerceros', 22, 2, 1, NULL),
('ImpuestosLocales', 23, 2, 1, NULL), ('ImpuestosTrasladosLocales', 24, 2, 1, NULL), ('ImpuestosRetencionesLocales', 25, 2, 1, NULL),
('gBitacora', 26, 7, 1, NULL), ('FailImportXml', 27, 7, 1, NULL),
('eClient', 40, 8, 1, NULL), ('eSupplier', 41, 8, 1, NULL), ('eEmployee', 42, 8, 1, NULL), ('eProduct', 43, 8, 1, NULL),
('eProductSupplier', 44, 8, 1, NULL), ('eProductTrabajador', 45, 8, 1, NULL);

INSERT INTO [dbo].[gCampos] (CVE_DOC, NOMBRE, TIPO, LONGITUD, SECCION) VALUES
(40, 'RFC', 'CLAVE', 13, 'E'), (40, 'Nombre', 'TEXTO', 254, 'E'), (41, 'RFC', 'CLAVE', 13, 'E'), (41, 'Nombre', 'TEXTO', 254, 'E'),
(42, 'NumEmpleado', 'CLAVE', 15, 'E'), (42, 'Curp', 'CLAVE', 18, 'E'), (42, 'Nombre', 'TEXTO', 254, 'E'), (42, 'RFC', 'CLAVE', 13, 'E'),
(43, 'Clave', 'CLAVE', 50, 'E'), (43, 'Descripcion', 'TEXTO', 1000, 'E'),
(44, 'Clave', 'CLAVE', 50, 'E'), (44, 'RFCProveedor', 'CLAVE', 13, 'E'), (44, 'Descripcion', 'TEXTO', 1000, 'E'),
(45, 'Clave', 'CLAVE', 50, 'E'), (45, 'CodigoProducto', 'CLAVE', 50, 'E'), (45, 'Descripcion', 'TEXTO', 1000, 'E');

-- Orden: cada libro padre antes de sus hijos. CampoMaestra: columna que guarda el id de la maestra.
INSERT INTO [dbo].[ConfImportacion] (Producto, Orden, BookOrigen, BookDestino, BookDestinoInterno, CampoMaestra) VALUES
('AuditaNET', 1, 'gMaestra', 'gMaestraSAT', 'gMaestraSAT', NULL), ('Guardata', 1, 'gMaestra', 'gMaestra', 'gMaestra', NULL),
('AuditaNET', 2, 'gComprobanteENC', 'gComprobante', 'gComprobanteENC', 'IdgMaestra'),
('AuditaNET', 3, 'gComprobanteDET', 'gComprobante', 'gComprobanteDET', NULL),
('AuditaNET', 4, 'ImpuestoProducto', 'ImpuestoProducto', 'ImpuestoProducto', NULL),
('AuditaNET', 5, 'ImpuestosTraslados', 'ImpuestosTraslados', 'ImpuestosTraslados', 'IdComprobante'),
('AuditaNET', 6, 'ImpuestosRetenciones', 'ImpuestosRetenciones', 'ImpuestosRetenciones', 'IdComprobante'),
('AuditaNET', 7, 'TipoRelacionCFDI', 'TipoRelacionCFDI', 'TipoRelacionCFDI', 'IdOperacion'),
('AuditaNET', 8, 'UUIDRelacionadoCFDI', 'UUIDRelacionadoCFDI', 'UUIDRelacionadoCFDI', 'IdOperacion'),
('AuditaNET', 9, 'ComplementosPagosPago', 'ComplementosPagosPago', 'ComplementosPagosPago', 'OperacionId'),
('AuditaNET', 10, 'ComplementosPagosDoctoRelacionado', 'ComplementosPagosDoctoRelacionado', 'ComplementosPagosDoctoRelacionado', NULL),
('AuditaNET', 11, 'ComplementosPagosImpuestos', 'ComplementosPagosImpuestos', 'ComplementosPagosImpuestos', NULL),
('AuditaNET', 12, 'ComplementosPagosTraslado', 'ComplementosPagosTraslado', 'ComplementosPagosTraslado', NULL),
('AuditaNET', 13, 'ComplementosPagosRetencion', 'ComplementosPagosRetencion', 'ComplementosPagosRetencion', NULL),
('AuditaNET', 14, 'ComplementosPagosTotales', 'ComplementosPagosTotales', 'ComplementosPagosTotales', 'OperacionId'),
('AuditaNET', 15, 'gRecibos', 'gRecibos', 'gRecibos', 'IdOperation'),
('AuditaNET', 16, 'AddendaNumOrden', 'AddendaNumOrden', 'AddendaNumOrden', NULL),
('AuditaNET', 17, 'ComercioExterior', 'ComercioExterior', 'ComercioExterior', 'OperacionId'),
('AuditaNET', 18, 'ComercioExteriorMercancia', 'ComercioExteriorMercancia', 'ComercioExteriorMercancia', NULL),
('AuditaNET', 19, 'MercanciaDescripcionEspecifica', 'MercanciaDescripcionEspecifica', 'MercanciaDescripcionEspecifica', NULL),
('AuditaNET', 20, 'ValesDeDespensaENC', 'ValesDeDespensa', 'ValesDeDespensaENC', NULL),
('AuditaNET', 21, 'ValesDeDespensaDET', 'ValesDeDespensa', 'ValesDeDespensaDET', NULL),
('AuditaNET', 22, 'EstadoDeCuentaCombustible', 'EstadoDeCuentaCombustible', 'EstadoDeCuentaCombustible', NULL),
('AuditaNET', 23, 'ACuentaTerceros', 'ACuentaTerceros', 'ACuentaTerceros', 'gMaestraID'),
('AuditaNET', 24, 'ImpuestosLocales', 'ImpuestosLocales', 'ImpuestosLocales', 'IdgMaestra'),
('AuditaNET', 25, 'ImpuestosTrasladosLocales', 'ImpuestosTrasladosLocales', 'ImpuestosTrasladosLocales', 'IdgMaestra'),
('AuditaNET', 26, 'ImpuestosRetencionesLocales', 'ImpuestosRetencionesLocales', 'ImpuestosRetencionesLocales', 'IdgMaestra'),
('AuditaNET', 27, 'gBitacora', 'gBitacora', 'gBitacora', NULL),
('AuditaNET', 28, 'FailImportXml', 'FailImportXml', 'FailImportXml', NULL);
-- Guardata importa los mismos libros, salvo la maestra
INSERT INTO [dbo].[ConfImportacion] (Producto, Orden, BookOrigen, BookDestino, BookDestinoInterno, CampoMaestra)
SELECT 'Guardata', Orden, BookOrigen, BookDestino, BookDestinoInterno, CampoMaestra FROM [dbo].[ConfImportacion] WHERE Producto = 'AuditaNET' AND Orden > 1;

INSERT INTO [dbo].[ConfImportacionDET] (Tabla, CampoOrigen) VALUES
('gMaestraSAT', 'NUM_DOC'), ('gMaestraSAT', 'UUIDSAT'), ('gMaestraSAT', 'RFCEmisor'), ('gMaestraSAT', 'RFCReceptor'), ('gMaestraSAT', 'TipoDeComprobante'),
('gMaestraSAT', 'Fecha'), ('gMaestraSAT', 'Total'), ('gMaestraSAT', 'IdAgrupacion'), ('gMaestraSAT', 'IdSolicitud'), ('gMaestraSAT', 'Usuario'),
('gComprobanteENC', 'NUM_DOC'), ('gComprobanteENC', 'IdgMaestra'), ('gComprobanteENC', 'Serie'), ('gComprobanteENC', 'Folio'),
('gComprobanteENC', 'Fecha'), ('gComprobanteENC', 'SubTotal'), ('gComprobanteENC', 'Total'), ('gComprobanteENC', 'Moneda'),
('gComprobanteDET', 'NUM_DOC'), ('gComprobanteDET', 'ClaveProdServ'), ('gComprobanteDET', 'Cantidad'), ('gComprobanteDET', 'Descripcion'),
('gComprobanteDET', 'ValorUnitario'), ('gComprobanteDET', 'Importe'),
('ImpuestoProducto', 'NUM_DOC'), ('ImpuestoProducto', 'Tipo'), ('ImpuestoProducto', 'Impuesto'), ('ImpuestoProducto', 'TasaOCuota'), ('ImpuestoProducto', 'Importe'),
('ImpuestosTraslados', 'NUM_DOC'), ('ImpuestosTraslados', 'IdComprobante'), ('ImpuestosTraslados', 'Impuesto'), ('ImpuestosTraslados', 'TasaOCuota'), ('ImpuestosTraslados', 'Importe'),
('ImpuestosRetenciones', 'NUM_DOC'), ('ImpuestosRetenciones', 'IdComprobante'), ('ImpuestosRetenciones', 'Impuesto'), ('ImpuestosRetenciones', 'Importe'),
('TipoRelacionCFDI', 'NUM_DOC'), ('TipoRelacionCFDI', 'IdOperacion'), ('TipoRelacionCFDI', 'TipoRelacion'),
('UUIDRelacionadoCFDI', 'NUM_DOC'), ('UUIDRelacionadoCFDI', 'IdTipo'), ('UUIDRelacionadoCFDI', 'IdOperacion'), ('UUIDRelacionadoCFDI', 'UUID'),
('ComplementosPagosPago', 'NUM_DOC'), ('ComplementosPagosPago', 'OperacionId'), ('ComplementosPagosPago', 'FechaPago'), ('ComplementosPagosPago', 'MonedaP'), ('ComplementosPagosPago', 'Monto'),
('ComplementosPagosDoctoRelacionado', 'NUM_DOC'), ('ComplementosPagosDoctoRelacionado', 'OperacionId'), ('ComplementosPagosDoctoRelacionado', 'IdDocumento'),
('ComplementosPagosDoctoRelacionado', 'NumParcialidad'), ('ComplementosPagosDoctoRelacionado', 'ImpPagado'),
('ComplementosPagosImpuestos', 'NUM_DOC'), ('ComplementosPagosImpuestos', 'OperacionId'), ('ComplementosPagosImpuestos', 'TotalImpuestosRetenidos'), ('ComplementosPagosImpuestos', 'TotalImpuestosTrasladados'),
('ComplementosPagosTraslado', 'NUM_DOC'), ('ComplementosPagosTraslado', 'Traslado'), ('ComplementosPagosTraslado', 'OperacionId'), ('ComplementosPagosTraslado', 'Base'),
('ComplementosPagosTraslado', 'Impuesto'), ('ComplementosPagosTraslado', 'TasaOCuota'), ('ComplementosPagosTraslado', 'Importe'),
('ComplementosPagosRetencion', 'NUM_DOC'), ('ComplementosPagosRetencion', 'Retencion'), ('ComplementosPagosRetencion', 'OperacionId'), ('ComplementosPagosRetencion', 'Impuesto'), ('ComplementosPagosRetencion', 'Importe'),
('ComplementosPagosTotales', 'NUM_DOC'), ('ComplementosPagosTotales', 'OperacionId'), ('ComplementosPagosTotales', 'MontoTotalPagos'),
('gRecibos', 'NUM_DOC'), ('gRecibos', 'ComprobanteId'), ('gRecibos', 'IdOperation'), ('gRecibos', 'NumEmpleado'), ('gRecibos', 'FechaPago'),
('gRecibos', 'TotalPercepciones'), ('gRecibos', 'TotalDeducciones'),
('AddendaNumOrden', 'NUM_DOC'), ('AddendaNumOrden', 'UUID'), ('AddendaNumOrden', 'NumOrden'),
('ComercioExterior', 'NUM_DOC'), ('ComercioExterior', 'OperacionId'), ('ComercioExterior', 'ClaveDePedimento'), ('ComercioExterior', 'Incoterm'), ('ComercioExterior', 'TotalUSD'),
('ComercioExteriorMercancia', 'NUM_DOC'), ('ComercioExteriorMercancia', 'OperacionId'), ('ComercioExteriorMercancia', 'NoIdentificacion'),
('ComercioExteriorMercancia', 'FraccionArancelaria'), ('ComercioExteriorMercancia', 'ValorDolares'),
('MercanciaDescripcionEspecifica', 'NUM_DOC'), ('MercanciaDescripcionEspecifica', 'OperacionId'), ('MercanciaDescripcionEspecifica', 'Marca'), ('MercanciaDescripcionEspecifica', 'Modelo'),
('ValesDeDespensaENC', 'NUM_DOC'), ('ValesDeDespensaENC', 'NumeroDeCuenta'), ('ValesDeDespensaENC', 'Total'),
('ValesDeDespensaDET', 'NUM_DOC'), ('ValesDeDespensaDET', 'Identificador'), ('ValesDeDespensaDET', 'Rfc'), ('ValesDeDespensaDET', 'Importe'),
('EstadoDeCuentaCombustible', 'NUM_DOC'), ('EstadoDeCuentaCombustible', 'NumeroDeCuenta'), ('EstadoDeCuentaCombustible', 'Total'),
('ACuentaTerceros', 'NUM_DOC'), ('ACuentaTerceros', 'gMaestraID'), ('ACuentaTerceros', 'RfcACuentaTerceros'), ('ACuentaTerceros', 'NombreACuentaTerceros'),
('ImpuestosLocales', 'NUM_DOC'), ('ImpuestosLocales', 'IdgMaestra'), ('ImpuestosLocales', 'TotaldeRetenciones'), ('ImpuestosLocales', 'TotaldeTraslados'),
('ImpuestosTrasladosLocales', 'NUM_DOC'), ('ImpuestosTrasladosLocales', 'IdgMaestra'), ('ImpuestosTrasladosLocales', 'IdImpuestoLocal'),
('ImpuestosTrasladosLocales', 'ImpLocTrasladado'), ('ImpuestosTrasladosLocales', 'Importe'),
('ImpuestosRetencionesLocales', 'NUM_DOC'), ('ImpuestosRetencionesLocales', 'IdgMaestra'), ('ImpuestosRetencionesLocales', 'IdImpuestoLocal'),
('ImpuestosRetencionesLocales', 'ImpLocRetenido'), ('ImpuestosRetencionesLocales', 'Importe'),
('gBitacora', 'NUM_DOC'), ('gBitacora', 'IdgMaestra'), ('gBitacora', 'Archivo'), ('gBitacora', 'UUID'), ('gBitacora', 'Estatus'),
('gBitacora', 'Mensaje'), ('gBitacora', 'IdSolicitud'), ('gBitacora', 'Usuario'),
('FailImportXml', 'NUM_DOC'), ('FailImportXml', 'Archivo'), ('FailImportXml', 'Mensaje');
-- La maestra de Guardata lleva UUID donde la de AuditaNET lleva UUIDSAT
INSERT INTO [dbo].[ConfImportacionDET] (Tabla, CampoOrigen)
SELECT 'gMaestra', CASE WHEN CampoOrigen = 'UUIDSAT' THEN 'UUID' ELSE CampoOrigen END FROM [dbo].[ConfImportacionDET] WHERE Tabla = 'gMaestraSAT';
-- Las columnas que agrega SetCamposHomologados van a todas las tablas
INSERT INTO [dbo].[ConfImportacionDET] (Tabla, CampoOrigen) SELECT DISTINCT Tabla, 'CVE_BLOQ' FROM [dbo].[ConfImportacionDET];
INSERT INTO [dbo].[ConfImportacionDET] (Tabla, CampoOrigen) SELECT DISTINCT Tabla, 'FHA_ALTA' FROM [dbo].[ConfImportacionDET] WHERE CampoOrigen = 'CVE_BLOQ';
UPDATE [dbo].[ConfImportacionDET] SET CampoDestino = CampoOrigen;

-- Agrupaciones predeterminadas: por origen (emitido o recibido) y tipo de comprobante
INSERT INTO [dbo].[Agrupaciones] (Id, Producto, Nombre, Origen, TipoComprobante, Predeterminada) VALUES
(1, 'AuditaNET', 'Ingresos emitidos', 'EMITIDO', 'I', 1), (2, 'AuditaNET', 'Egresos emitidos', 'EMITIDO', 'E', 1),
(3, 'AuditaNET', 'Pagos emitidos', 'EMITIDO', 'P', 1), (4, 'AuditaNET', 'Nomina emitida', 'EMITIDO', 'N', 1),
(5, 'AuditaNET', 'Ingresos recibidos', 'RECIBIDO', 'I', 1), (6, 'AuditaNET', 'Egresos recibidos', 'RECIBIDO', 'E', 1),
(7, 'AuditaNET', 'Pagos recibidos', 'RECIBIDO', 'P', 1), (8, 'AuditaNET', 'Nomina recibida', 'RECIBIDO', 'N', 1),
(9, 'AuditaNET', 'Traslados', 'RECIBIDO', 'T', 0);
INSERT INTO [dbo].[Agrupaciones] (Id, Producto, Nombre, Origen, TipoComprobante, Predeterminada)
SELECT Id + 100, 'Guardata', Nombre, Origen, TipoComprobante, Predeterminada FROM [dbo].[Agrupaciones];
