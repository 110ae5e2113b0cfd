-- Stand-in for SQL Server: the ERP's tables and columns that the service names, on PostgreSQL,
-- and the T-SQL built-ins it calls that PostgreSQL can define itself.

create function getdate() returns timestamp language sql as 'select localtimestamp(3)';
create function dateadd(part text, amount integer, value timestamp) returns timestamp language sql
    as $$ select value + (amount || ' ' || part)::interval $$;
-- CONVERT(INT, datetime): days since 1900-01-01, rounded to the nearest day
create function convert_int(value timestamp) returns integer language sql
    as $$ select floor(extract(epoch from value - timestamp '1900-01-01') / 86400 + 0.5)::integer $$;
create function bit_equals(flag boolean, number integer) returns boolean language sql immutable as 'select flag = (number <> 0)';
create operator = (leftarg = boolean, rightarg = integer, function = bit_equals);
create function bit_plus(flag boolean, number integer) returns integer language sql immutable as 'select flag::integer + number';
create operator + (leftarg = boolean, rightarg = integer, function = bit_plus);
-- datetime - n: n days earlier
create function datetime_minus(value timestamp, days integer) returns timestamp language sql immutable as 'select value - days * interval ''1 day''';
create operator - (leftarg = timestamp, rightarg = integer, function = datetime_minus);

-- sellers and zones
create table VEPA001 (IdVendedor integer primary key, Nombre varchar(100) not null, Comision1 numeric(5,2) not null default 0);
create table VEPA002 (IdZona integer primary key, Descripcion varchar(100) not null, IdVendedor integer references VEPA001);

-- clients
create table CCPA001 (
    IdCliente varchar(20) primary key, Descripcion varchar(100) not null, EMail varchar(100), Direccion varchar(200),
    Telefono varchar(30), Notas varchar(200), IdListaPrecio integer not null default 1, IdZona integer not null references VEPA002,
    LimiteColones numeric(18,2) not null default 0, SaldoColones numeric(18,2) not null default 0,
    Descuento numeric(5,2) not null default 0, Plazo integer not null default 0, Activo boolean not null default true);

-- articles, presentations, price lists, photos and stock per warehouse
create table INPA003 (IdPresentacion integer primary key, Descripcion varchar(100) not null);
create table INPA001 (
    IdArticulo varchar(20) primary key, Descripcion varchar(100) not null, CodigoAuxiliar varchar(20), CodigoBarra varchar(30),
    IdGrupo varchar(10), IdPresentacion integer not null references INPA003, SaldoGeneral integer not null default 0,
    PrecioUltimaCompraC numeric(18,2) default 0, PrecioCompraC numeric(18,2) not null default 0,
    CantUnidDiferente integer not null default 1, Impuesto boolean not null default true, MontoImpuesto numeric(5,2) not null default 0,
    MontoDescuento numeric(5,2) not null default 0, Activo boolean not null default true, Inventario boolean not null default true,
    FechaModificacion timestamp, FechaUltimaCompra timestamp);
create table INPA006 (IdLista integer, IdArticulo varchar(20) references INPA001, Precio numeric(18,2) not null,
    Descuento numeric(5,2) not null default 0, primary key (IdLista, IdArticulo));
create table INPA009 (IdArticulo varchar(20) references INPA001, Foto bytea not null);
create table INDE001 (IdArticulo varchar(20) references INPA001, IdBodega integer, Saldo integer not null default 0,
    primary key (IdArticulo, IdBodega));

-- orders and their lines; the Movil tables take the app's orders until SPVEMA005TrasladoPedidosMovil moves them
create table VEMA005 (
    Documento varchar(20) primary key, IdCliente varchar(20) not null, IdContacto integer not null, FechaPedido timestamp not null,
    FechaDespacho timestamp not null, Estado integer not null, Cotizacion varchar(20), IdMoneda integer not null,
    IdVendedor integer not null, DescExento numeric(18,2) not null, DescGravado numeric(18,2) not null,
    MontoExento numeric(18,2) not null, MontoGravado numeric(18,2) not null, ImpVenta numeric(18,2) not null,
    TipoCambio numeric(18,2) not null, Observaciones varchar(500), Realizador varchar(100), IdBodega integer not null,
    IdRuta integer, Redondeo numeric(18,2) not null, Multiplo integer not null, Plazo integer not null, NombreCliente varchar(100));
create table VEDE007 (
    Documento varchar(20) not null, IdArticulo varchar(20) not null, CantPedida integer not null, CantEntregada integer not null,
    CantEntrAnt integer not null, CantEntrTotal integer not null, PrecioLista numeric(18,2) not null, Descuento numeric(5,2) not null,
    Total numeric(18,2) not null, ImpVenta numeric(5,4) not null, TipoCambio numeric(18,2) not null, IdItem integer not null,
    NombreArticulo varchar(100), IdBodegaDetalle integer not null default 1);
create table VEMA005Movil (like VEMA005 including all);
create table VEDE007Movil (like VEDE007 including all);
create procedure SPVEMA005TrasladoPedidosMovil() language sql as $$
    insert into VEMA005 select * from VEMA005Movil;
    insert into VEDE007 select * from VEDE007Movil;
    delete from VEDE007Movil;
    delete from VEMA005Movil;
$$;

-- invoices, their lines and receivables
create table VEMA001 (Documento varchar(20) primary key, IdCliente varchar(20) not null, Fecha timestamp not null);
create table VEDE001 (
    Documento varchar(20) not null references VEMA001, IdItem integer not null, IdArticulo varchar(20) not null,
    NombreArticulo varchar(100), Cantidad integer not null, Precio numeric(18,2) not null, PrecioLista numeric(18,2) not null,
    Total numeric(18,2) not null, ImpVent numeric(18,2) not null);
create table CCMA001 (
    Documento varchar(20) primary key, IdCliente varchar(20) not null, Fecha timestamp not null, FechaUltimaPago timestamp,
    Monto numeric(18,2) not null, Saldo numeric(18,2) not null, MontoGravado numeric(18,2) not null,
    MontoExento numeric(18,2) not null, Impuesto numeric(18,2) not null, Descuento numeric(18,2) not null);

-- discounts per client and product group, special discounts and tax exonerations
create table CCPA001DE5 (IdCliente varchar(20) not null, IdGrupo varchar(10) not null, Descuento numeric(5,2) not null);
create table INMA009DE1 (IdDescuento integer not null, IdArticulo varchar(20) not null, Porcentaje numeric(5,2) not null);
create table INMA009DE2 (IdDescuento integer not null, IdCliente varchar(20) not null);
create table ccpa001de6 (
    IdExoneracion varchar(20) primary key, IdCliente varchar(20) not null, PorcentajeGeneralExo numeric(5,2) not null,
    TieneVigencia boolean not null, TodosArticulos boolean not null, FechaEmisionExo timestamp not null, FechaVence timestamp not null);
create table ccpa001de61 (IdExoneracion varchar(20) not null references ccpa001de6, IdArticulo varchar(20) not null,
    PorcentajeExo numeric(5,2) not null);

-- purchases and their lines
create table COMA001 (
    Documento varchar(20) primary key, IdProveedor varchar(20) not null, FechaRegistro timestamp not null, OrdenCompra varchar(20),
    DescExento numeric(18,2) not null, DescGravado numeric(18,2) not null, MontoExento numeric(18,2) not null,
    MontoGravado numeric(18,2) not null, Impuesto numeric(18,2) not null, TipoCambio numeric(18,2) not null,
    IdMoneda integer not null, Comentarios varchar(500));
create table CODE001 (
    Documento varchar(20) not null references COMA001, IdArticulo varchar(20) not null, IdItem integer not null,
    Cantidad numeric(18,2) not null, IdProveedor varchar(20) not null, Costo numeric(18,2) not null, Precio numeric(18,2) not null,
    Impuesto numeric(18,2) not null, Descuento numeric(18,2) not null, Total numeric(18,2) not null);
