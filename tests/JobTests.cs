/*
 * Runs one xUnit test per service operation: each sends the request through Service.Get or
 * Service.Post and checks the JSON against the sample data. Some tests also read tables through
 * Service.Row, or hold a lock through Service.Erp, to check what a call wrote or how it behaves
 * when two calls overlap. Tests share one database and run one at a time, since Service.cs turns
 * off test parallelization. Tests that insert orders first read the current highest number instead
 * of assuming one.
 */
using System.Text.Json.Nodes;
using static Service;

// One test a job, each an HTTP call as the app makes it, on the sample ERP of stubs/SqlServer/sample.sql.
public class JobTests
{
    [Fact]
    public void ClientSearchByOneTermOrSeveralAndByAgent()
    {
        // agente=-1 searches across every agent, so the one term matches two clients.
        var one = Get("customSearchClients?searchP=esquina&agente=-1")!.AsArray();
        Assert.Equal(new[] { "C001", "C004" }, Skus(one, "Id").OrderBy(id => id));
        Assert.Equal(5.00m, (decimal)one.First(c => (string)c!["Id"]! == "C001")!["Descuento"]!);

        // The space-separated terms narrow the match, and agente=1 keeps only that agent's
        // clients.
        var ofAgent = Get("customSearchClients?searchP=pulperia%20esquina&agente=1");
        Assert.Equal(new[] { "C001" }, Skus(ofAgent, "Id"));
        Assert.Equal(500000m, (decimal)ofAgent![0]!["LimiteCredito"]!);
    }

    [Fact]
    public void ProductSearchByTextCodeAndSeveralTerms()
    {
        // nivelPrecio picks the price list, so the same article comes back at 1000 here and, in
        // list 2, at 1900 below.
        var rice = Get("customSearch?searchP=arroz&nivelPrecio=1")!;
        Assert.Equal(new[] { "1001", "1002" }, Skus(rice));
        Assert.Equal(1000m, (decimal)rice[0]!["Price"]!);
        Assert.Equal("S", (string)rice[0]!["Exento"]!);

        // The term matches an article code as well as its text.
        var byCode = Get("customSearch?searchP=1002&nivelPrecio=2")!;
        Assert.Equal(new[] { "1002" }, Skus(byCode));
        Assert.Equal(1900m, (decimal)byCode[0]!["Price"]!);

        // Comma-separated terms must all match: "arroz" alone finds 1001 and 1002, and adding
        // "integral" leaves only 1002.
        Assert.Equal(new[] { "1002" }, Skus(Get("customSearch?searchP=arroz,integral&nivelPrecio=1")));
    }

    [Fact]
    public void OneClient()
    {
        var client = Get("getClientbyId?clienteId=C001")!;
        Assert.Equal("Pulperia La Esquina", (string)client["Username"]!);
        Assert.Equal(1, (int)client["Agente"]!);
        Assert.Equal(5.00m, (decimal)client["Comision"]!);
        Assert.Equal("1", (string)client["NivelPrecio"]!);
    }

    [Fact]
    public void ClientSyncListsTheActiveClients()
    {
        string[] active = { "C001", "C002", "C003", "C004" };
        // Both operations are compared against the same four codes, sorted, because neither is
        // expected to return them in a fixed order.
        Assert.Equal(active, Skus(Get("getActiveClients?code=x"), "ExternalId").OrderBy(id => id));
        var synced = Get("syncClients?code=x&seconds=60")!.AsArray();
        Assert.Equal(active, Skus(synced, "ExternalId").OrderBy(id => id));
        Assert.All(synced, c => Assert.True((bool)c!["Activo"]!));
        // C003's zone has no seller
        Assert.Equal(0m, (decimal)synced.First(c => (string)c!["ExternalId"]! == "C003")!["Comision"]!);
    }

    [Fact]
    public void ProductSync()
    {
        // Date(7) is midnight a week ago, formatted as yyyy-MM-ddTHH:mm:ss. Distinct is applied
        // because a code can appear more than once among the changes.
        var changes = Get("getProductChanges?fecha=" + Date(7))!;
        Assert.Equal(new[] { "1001", "1003" }, Skus(changes, "Codigo").Distinct().OrderBy(s => s));
        // 1001 has no last purchase price
        Assert.Equal(0m, (decimal)changes.AsArray().First(p => (string)p!["Codigo"]! == "1001")!["PrecioAnterior"]!);

        var beans = Get("getProduct?artcode=1003")!;
        Assert.Equal(80, (int)beans["Cantidad"]!);
        Assert.False((bool)beans["Exento"]!);
        Assert.Equal(5.00m, (decimal)beans["DescuentoCantidad"]!);

        string[] withStock = { "1001", "1002", "1003", "1005" };
        // getActiveCatalog names the code "Codigo" while getOfflineCatalog names it "Sku", so Skus
        // is told which field to read.
        Assert.Equal(withStock, Skus(Get("getActiveCatalog?code=x"), "Codigo").OrderBy(s => s));
        var offline = Get("getOfflineCatalog?code=x")!;
        Assert.Equal(withStock, Skus(offline).OrderBy(s => s));
        Assert.Equal(2000m, (decimal)offline.AsArray().First(p => (string)p!["Sku"]! == "1002")!["Price"]!);
    }

    [Fact]
    public void CatalogForAClient()
    {
        var catalog = Get("getFullCatalogPricesByCustomer?customerExternalId=C001")!.AsArray();
        Assert.Equal(new[] { "1001", "1002", "1003", "1005" }, Skus(catalog).OrderBy(s => s));
        var soap = catalog.First(p => (string)p!["Sku"]! == "1005")!;
        Assert.Equal(13m, (decimal)soap["Impuesto"]!);
        Assert.Equal("N", (string)soap["Exento"]!);

        // pricePerTotalWeight: the box of 12 at list 1's price, and the boxes in warehouse 2
        var box = Get("getFullCatalogPricesByCustomer?customerExternalId=C001", "variante/")!.AsArray().First(p => (string)p!["Sku"]! == "1005")!;
        // 18000 is the price of the whole box of 12, not of one unit, and Qty counts boxes rather
        // than units.
        Assert.Equal(18000m, (decimal)box["Price"]!);
        Assert.Equal(3, (int)box["Qty"]!);
    }

    [Fact]
    public void StockLessWhatPendingOrdersHold()
    {
        // 100 in stock, 10 in a pending order; the delivered order and the one older than MaxDiasPedido don't count
        Assert.Equal(90, (int)Get("disponible?artcode=1001")!);
    }

    [Fact]
    public void StockMovesTakeOutAndPutBack()
    {
        Assert.Equal("Exito", (string)Post("inventario?cantidad=5&tipo=I&artcod=1006", new { })!);
        Assert.Equal(25, (int)Get("disponible?artcode=1006")!);
        Assert.Equal("Exito", (string)Post("actualizaCantAct?cantidad=5&tipo=R&artcod=1006", new { })!);
        Assert.Equal(30, (int)Get("disponible?artcode=1006")!);
    }

    [Fact]
    public void ProductImages()
    {
        // An empty imagesOnDevice sends no known images. The image comes back as base64 in
        // PictureUrl and decodes to 69 bytes.
        var images = Get("getProductImages?sku=1001&imagesOnDevice=")!;
        Assert.True((bool)images["success"]!);
        var image = images["data"]![0]!;
        Assert.Equal("png", (string)image["Extension"]!);
        Assert.Equal(69, Convert.FromBase64String((string)image["PictureUrl"]!).Length);

        // A code that is not numeric is looked up too.
        Assert.Equal("A100", (string)Get("getProductImages?sku=A100&imagesOnDevice=")!["data"]![0]!["Name"]!);
    }

    [Fact]
    public void PriceForAClient()
    {
        var price = Get("getPrecioArticulo?sku=1003&externalId=C002")!;
        Assert.Equal(1400m, (decimal)price["Price"]!);
        Assert.Equal("02", (string)price["idGrupo"]!);
    }

    [Fact]
    public void OrderGoesInUnderTheNextNumber()
    {
        // The regex keeps only all-digit document numbers, so TMAS and APP- numbers do not count.
        // Comparing as text gives the numeric maximum because the numbers are zero-padded to 8
        // digits.
        int highest = int.Parse((string)Row("select max(Documento) from VEMA005 where Documento ~ '^[0-9]+$'")[0]!);
        string number = (string)Post("insertaPedido", Order("C001", null, ("1003", 4, false), ("1004", 2, true)))!;
        // If the highest is 119, the order comes back as "00000120".
        Assert.Equal((highest + 1).ToString("D8"), number);

        var items = Get("getOrderItems?codigoPedido=" + number)!.AsArray();
        Assert.Equal(new[] { "1003", "1004" }, Skus(items).OrderBy(s => s));
        // 4 at 1500 less 10% gives 5400.
        Assert.Equal(5400m, (decimal)items.First(i => (string)i!["Sku"]! == "1003")!["Total"]!);

        // two orders at the same time, to two applications of the service, held while they read the prices,
        // take the next two numbers
        using var prices = Erp();
        using var hold = prices.BeginTransaction();
        // The lock lasts until hold.Commit, so both posts below block on INPA006 and run at the
        // same time instead of one after the other.
        new Npgsql.NpgsqlCommand("lock table INPA006", prices, hold).ExecuteNonQuery();
        var both = new[] { "", "grupo/" }.Select(app => Task.Run(() => (string)Post("insertaPedido", Order("C002", null, ("1002", 1, false)), app)!)).ToArray();
        // Polls up to 300 times at 100 ms, for at most 30 seconds, until two sessions wait on a
        // lock. Committing earlier could let one post finish before the other starts.
        for (int i = 0; i < 300 && (long)Row("select count(*) from pg_stat_activity where wait_event_type = 'Lock'")[0]! < 2; i++) Thread.Sleep(100);
        hold.Commit();
        // The first order took highest + 1, so the two concurrent ones must get highest + 2 and
        // highest + 3 with no duplicate.
        Assert.Equal(new[] { highest + 2, highest + 3 }, both.Select(t => int.Parse(t.Result)).OrderBy(n => n));
    }

    [Fact]
    public void OrderUnderTheAppsNumberAddsUpThenTakesTodaysDate()
    {
        Assert.Equal("APP-0001", (string)Post("insertaPedidoTriquitraque", Order("C001", "APP-0001", ("1005", 2, false)))!);
        // The same number sent again adds to the existing order instead of making a new one: 1005
        // goes from 2 to 3, and 1004 is a new line.
        Assert.Equal("APP-0001", (string)Post("insertaPedidoTriquitraque", Order("C001", "APP-0001", ("1005", 1, false), ("1004", 1, true)))!);

        var items = Get("getOrderItems?codigoPedido=APP-0001")!.AsArray();
        Assert.Equal(3, (int)items.First(i => (string)i!["Sku"]! == "1005")!["Quantity"]!);
        Assert.Equal(1, (int)items.First(i => (string)i!["Sku"]! == "1004")!["Quantity"]!);
        // the line added to keeps C001's 5%
        Assert.Equal(5m, Row("select Descuento from VEDE007 where Documento = 'APP-0001' and IdArticulo = '1005'")[0]);
        // 1900-01-01 stands as the order date until updateOrderDate sets today's.
        Assert.Equal(new DateTime(1900, 1, 1), Row("select FechaPedido from VEMA005 where Documento = 'APP-0001'")[0]);

        Assert.True((bool)Post("updateOrderDate", new { consecutivo = "APP-0001" })!);
        Assert.Equal(DateTime.Today, Row("select FechaPedido from VEMA005 where Documento = 'APP-0001'")[0]);
    }

    [Fact]
    public void OrderItemsAgainstTodaysPrice()
    {
        var beans = Get("getOrderItems?codigoPedido=00000120")!.AsArray().First(i => (string)i!["Sku"]! == "1003")!;
        Assert.Equal(1400m, (decimal)beans["SoldPrice"]!);
        Assert.Equal(1500m, (decimal)beans["CurrentPrice"]!);
        // Diference is CurrentPrice less SoldPrice: 1500 − 1400 = 100.
        Assert.Equal(100m, (decimal)beans["Diference"]!);
    }

    [Fact]
    public void Credit()
    {
        var limit = Get("getLimiteCredito?clienteId=C001")!;
        // The credit limit of 500000 less the 120000 pending gives 380000.
        Assert.Equal(380000m, (decimal)limit["Disponible"]!);
        Assert.Equal(120000m, (decimal)limit["TotalPendiente"]!);

        var overdue = Get("checkFacturasVencidas?clienteId=C003")!;
        Assert.True((bool)overdue["facturasVencidas"]!);
        Assert.Equal("F0002", (string)overdue["documento"]!);
        Assert.Equal(40, (int)overdue["diasVencida"]!);
        Assert.False((bool)Get("checkFacturasVencidas?clienteId=C001")!["facturasVencidas"]!);

        Assert.Empty(Get("getPerfilCredito?agente=1")!.AsArray());
    }

    [Fact]
    public void Invoices()
    {
        var pending = Get("getFacturas?clienteId=C001")!;
        Assert.Equal(new[] { "F0001" }, Skus(pending, "Id"));
        Assert.Equal("Pendiente", (string)pending[0]!["estado"]!);
        Assert.Equal(8000m, (decimal)pending[0]!["Subtotal"]!);
        // diasPago arrives as a JSON number read through double before the cast to int.
        Assert.Equal(10, (int)(double)pending[0]!["diasPago"]!);

        var lines = Get("getLineasFactura?codigoFac=F0001")!;
        // Lines are sorted by Id, since the exempt flags are compared in order.
        Assert.Equal(new[] { "S", "N" }, lines.AsArray().OrderBy(l => (int)l!["Id"]!).Select(l => (string)l!["Exento"]!));

        var recent = Get("getFacturasEmployee")!;
        // No sorting here: the order the service returns is itself asserted.
        Assert.Equal(new[] { "F0001", "F0003", "F0002", "F0004" }, Skus(recent, "Id"));
        Assert.Equal("Cancelada", (string)recent[1]!["estado"]!);
        Assert.Equal("Super El Ahorro", (string)recent[1]!["Name"]!);

        Assert.Empty(Get("getFacturasActivas?agente=1")!.AsArray());
    }

    [Fact]
    public void HistoryOfAnArticleForAClient()
    {
        // the invoice of 400 days ago is older than a year
        var history = Get("getProductHistory?clienteId=C001&artcode=1001")!;
        Assert.Equal(new[] { "F0001" }, Skus(history, "CodigoFact"));
        Assert.Equal(5, (int)history[0]!["Cantidad"]!);
    }

    [Fact]
    public void BestSellersTheClientHasNotBought()
    {
        var best = Get("getBestSellers?clienteId=C001")!;
        Assert.Equal(new[] { "1002", "1005" }, Skus(best).OrderBy(s => s));
        Assert.Equal(2000m, (decimal)best.AsArray().First(p => (string)p!["Sku"]! == "1002")!["Price"]!);

        // and gives its connections back: asked again, it opens no more of them on the ERP
        long Connections() => (long)Row("select count(*) from pg_stat_activity where datname = 'erp'")[0]!;
        // The count includes the connection Row opens to take it, so both counts are taken the
        // same way. The "<=" comparison allows the count to drop.
        long open = Connections();
        for (int i = 0; i < 3; i++) Get("getBestSellers?clienteId=C001");
        Assert.True(Connections() <= open);
    }

    [Fact]
    public void Units()
    {
        Assert.Equal(new[] { "Caja", "Kilo", "Unidad" }, Skus(Get("getUnidadesMedida"), "Descripcion").OrderBy(s => s));
    }

    [Fact]
    public void SpecialDiscount()
    {
        // descuento is the special discount on the article, and descuentoMaestroAsignado is C001's
        // own 5%.
        var discount = Get("getDescuentoEspecial?clienteId=C001&sku=1003", "variante/")!;
        Assert.Equal(12.50m, (decimal)discount["descuento"]!);
        Assert.Equal(5.00m, (decimal)discount["descuentoMaestroAsignado"]!);
    }

    [Fact]
    public void PurchasesSinceADate()
    {
        // One call returns two arrays, the purchase headers under "Compras" and their lines under
        // "LineasCompra".
        var purchases = Get("getCompras?fecha=" + Date(7))!;
        Assert.Equal(new[] { "CP001" }, Skus(purchases["Compras"], "Documento"));
        Assert.Equal(new[] { "1001", "1003" }, Skus(purchases["LineasCompra"]).OrderBy(s => s));
    }
}
