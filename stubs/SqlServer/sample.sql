-- Stand-in for SQL Server: a small ERP to start with, its dates counted back from today.

insert into VEPA001 values (1, 'Ana Solano', 5.00), (2, 'Luis Mora', 3.50);
-- zone 3 has no seller (C003's)
insert into VEPA002 values (1, 'Centro', 1), (2, 'Norte', 2), (3, 'Sur', null);

insert into CCPA001 (IdCliente, Descripcion, EMail, Direccion, Telefono, Notas, IdListaPrecio, IdZona,
                     LimiteColones, SaldoColones, Descuento, Plazo, Activo) values
    ('C001', 'Pulperia La Esquina', 'esquina@example.com', 'San Jose, Calle 1', '2222-1111', 'Esquina del parque', 1, 1, 500000, 120000, 5.00, 30, true),
    ('C002', 'Super El Ahorro', 'ahorro@example.com', 'Heredia centro', '2260-2222', null, 2, 2, 1000000, 0, 0, 15, true),
    ('C003', 'Abastecedor Los Pinos', 'pinos@example.com', 'Cartago', '2550-3333', null, 1, 3, 300000, 50000, 0, 8, true),
    ('C004', 'Pulperia La Esquina', 'esquina2@example.com', 'Alajuela, Barrio Norte', '2440-4444', null, 1, 2, 200000, 0, 2.00, 30, true),
    ('C005', 'Cliente Inactivo', null, 'Limon', null, null, 1, 1, 0, 0, 0, 0, false);

insert into INPA003 values (1, 'Unidad'), (2, 'Caja'), (3, 'Kilo');

-- 1001 has no last purchase price; A100, inactive and priced in no list, has letters in its code
insert into INPA001 (IdArticulo, Descripcion, CodigoAuxiliar, CodigoBarra, IdGrupo, IdPresentacion, SaldoGeneral,
                     PrecioUltimaCompraC, PrecioCompraC, CantUnidDiferente, Impuesto, MontoImpuesto, MontoDescuento,
                     Activo, Inventario, FechaModificacion, FechaUltimaCompra) values
    ('1001', 'Arroz Blanco 1kg', 'AR01', '7440001001', '01', 1, 100, null, 750, 1, false, 0, 0, true, true, localtimestamp - interval '1 day', localtimestamp - interval '40 days'),
    ('1002', 'Arroz Integral 2kg', 'AR02', '7440001002', '01', 1, 50, 1600, 1500, 1, false, 0, 0, true, true, localtimestamp - interval '40 days', localtimestamp - interval '40 days'),
    ('1003', 'Frijoles Negros 900g', 'FR01', '7440001003', '02', 1, 80, 1100, 1000, 1, true, 13, 5, true, true, localtimestamp - interval '40 days', localtimestamp - interval '3 days'),
    ('1004', 'Aceite Vegetal 1L', 'AC01', '7440001004', '02', 1, 0, 1900, 1800, 1, true, 13, 0, true, true, localtimestamp - interval '40 days', localtimestamp - interval '40 days'),
    ('1005', 'Jabon en Polvo 1kg', 'JA01', '7440001005', '03', 2, 240, 1200, 1100, 12, true, 13, 0, true, true, localtimestamp - interval '40 days', localtimestamp - interval '40 days'),
    ('1006', 'Cafe Molido 500g', 'CA01', '7440001006', '02', 1, 30, 2500, 2400, 1, true, 13, 0, false, true, localtimestamp - interval '40 days', localtimestamp - interval '40 days'),
    ('A100', 'Azucar Morena 1kg', 'AZ01', '7440001100', '01', 1, 0, 900, 850, 1, false, 0, 0, false, true, localtimestamp - interval '40 days', localtimestamp - interval '40 days');

insert into INPA006 (IdLista, IdArticulo, Precio, Descuento) values
    (1, '1001', 1000, 0), (1, '1002', 2000, 0), (1, '1003', 1500, 10), (1, '1004', 2500, 0), (1, '1005', 1500, 0), (1, '1006', 3000, 0),
    (2, '1001', 950, 0), (2, '1002', 1900, 0), (2, '1003', 1400, 0), (2, '1004', 2400, 0), (2, '1005', 1450, 0), (2, '1006', 2900, 0);

-- a 1x1 PNG, for 1001 and A100
insert into INPA009 select IdArticulo, '\x89504e470d0a1a0a0000000d4948445200000001000000010802000000907753de0000000c49444154789c63f8cfc0000003010100c9fe92ef0000000049454e44ae426082'::bytea
    from INPA001 where IdArticulo in ('1001', 'A100');

insert into INDE001 (IdArticulo, IdBodega, Saldo) values
    ('1001', 1, 60), ('1001', 2, 40), ('1002', 1, 20), ('1002', 2, 30), ('1003', 1, 80), ('1003', 2, 0),
    ('1004', 1, 0), ('1004', 2, 0), ('1005', 1, 200), ('1005', 2, 40), ('1006', 1, 30), ('1006', 2, 0);

-- orders: one pending (1003 sold under today's price), one delivered (Estado 4), one older than MaxDiasPedido,
-- one under the custom consecutive
insert into VEMA005 (Documento, IdCliente, IdContacto, FechaPedido, FechaDespacho, Estado, Cotizacion, IdMoneda, IdVendedor,
                     DescExento, DescGravado, MontoExento, MontoGravado, ImpVenta, TipoCambio, Observaciones, Realizador,
                     IdBodega, IdRuta, Redondeo, Multiplo, Plazo, NombreCliente) values
    ('00000120', 'C001', 0, localtimestamp - interval '2 days', localtimestamp - interval '2 days', 1, '', 1, 1, 500, 350, 10000, 6650, 864.50, 505.50, 'Pendiente', 'Pedido realizado por: 1', 1, 1, 0, 0, 30, 'Pulperia La Esquina'),
    ('00000119', 'C002', 0, localtimestamp - interval '5 days', localtimestamp - interval '5 days', 4, '', 1, 2, 0, 0, 6650, 0, 0, 504.00, 'Entregado', 'Pedido realizado por: 2', 1, 2, 0, 0, 15, 'Super El Ahorro'),
    ('00000118', 'C003', 0, localtimestamp - interval '60 days', localtimestamp - interval '60 days', 1, '', 1, 1, 0, 0, 3000, 0, 0, 500.00, 'Viejo', 'Pedido realizado por: 1', 1, 1, 0, 0, 8, 'Abastecedor Los Pinos'),
    ('TMAS000001', 'C002', 0, localtimestamp - interval '10 days', localtimestamp - interval '10 days', 4, '', 1, 2, 0, 0, 1900, 0, 0, 503.00, 'App', 'Pedido realizado por: 2', 1, 2, 0, 0, 15, 'Super El Ahorro');
insert into VEDE007 (Documento, IdArticulo, CantPedida, CantEntregada, CantEntrAnt, CantEntrTotal, PrecioLista, Descuento,
                     Total, ImpVenta, TipoCambio, IdItem, NombreArticulo) values
    ('00000120', '1001', 10, 0, 0, 0, 1000, 5, 9500, 0, 505.50, 1, 'Arroz Blanco 1kg'),
    ('00000120', '1003', 5, 0, 0, 0, 1400, 5, 6650, 0.13, 505.50, 2, 'Frijoles Negros 900g'),
    ('00000119', '1001', 7, 7, 0, 7, 950, 0, 6650, 0, 504.00, 1, 'Arroz Blanco 1kg'),
    ('00000118', '1001', 3, 0, 0, 0, 1000, 0, 3000, 0, 500.00, 1, 'Arroz Blanco 1kg'),
    ('TMAS000001', '1002', 1, 1, 0, 1, 1900, 0, 1900, 0, 503.00, 1, 'Arroz Integral 2kg');

-- invoices: one pending, one overdue, one paid, one older than a year
insert into VEMA001 values
    ('F0001', 'C001', localtimestamp - interval '10 days'), ('F0002', 'C003', localtimestamp - interval '40 days'),
    ('F0003', 'C002', localtimestamp - interval '20 days'), ('F0004', 'C001', localtimestamp - interval '400 days');
insert into VEDE001 values
    ('F0001', 1, '1001', 'Arroz Blanco 1kg', 5, 1000, 1000, 5000, 0),
    ('F0001', 2, '1003', 'Frijoles Negros 900g', 2, 1500, 1500, 3000, 390),
    ('F0002', 1, '1002', 'Arroz Integral 2kg', 10, 2000, 2000, 20000, 0),
    ('F0002', 2, '1005', 'Jabon en Polvo 1kg', 2, 1500, 1500, 3000, 390),
    ('F0003', 1, '1002', 'Arroz Integral 2kg', 5, 1900, 1900, 9500, 0),
    ('F0004', 1, '1001', 'Arroz Blanco 1kg', 8, 900, 900, 7200, 0);
insert into CCMA001 values
    ('F0001', 'C001', localtimestamp - interval '10 days', null, 8390, 8390, 3000, 5000, 390, 0),
    ('F0002', 'C003', localtimestamp - interval '40 days', null, 23390, 23390, 3000, 20000, 390, 0),
    ('F0003', 'C002', localtimestamp - interval '20 days', localtimestamp - interval '15 days', 9500, 0, 0, 9500, 0, 0),
    ('F0004', 'C001', localtimestamp - interval '400 days', localtimestamp - interval '380 days', 7200, 0, 0, 7200, 0, 0);

-- C002 has 8% on group 02; C001 has a special 12.5% on 1003 and an exoneration that taxes 1003 at 4%
insert into CCPA001DE5 values ('C002', '02', 8.00);
insert into INMA009DE1 values (1, '1003', 12.50);
insert into INMA009DE2 values (1, 'C001');
insert into ccpa001de6 values ('EX-01', 'C001', 50.00, true, false, localtimestamp - interval '30 days', localtimestamp + interval '335 days');
insert into ccpa001de61 values ('EX-01', '1003', 4.00);

-- purchases: one this week, one older
insert into COMA001 values
    ('CP001', 'PROV1', localtimestamp - interval '3 days', 'OC-77', 0, 0, 5000, 10000, 1300, 505.50, 1, 'Compra semanal'),
    ('CP000', 'PROV2', localtimestamp - interval '100 days', 'OC-50', 0, 0, 2000, 0, 0, 500.00, 1, 'Compra vieja');
insert into CODE001 values
    ('CP001', '1003', 1, 10, 'PROV1', 1000, 1500, 1300, 0, 10000),
    ('CP001', '1001', 2, 10, 'PROV1', 500, 1000, 0, 0, 5000),
    ('CP000', '1002', 1, 2, 'PROV2', 1000, 2000, 0, 0, 2000);
