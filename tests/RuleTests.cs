/*
 * Checks the pricing, discount, tax, numbering and stock rules by calling the service, then
 * reading the rows it wrote through Service.Row. The Header and Line helpers fetch an order's
 * fields in a fixed order, so each test compares them against an object array. Tests pass an app
 * path to reach the variant configurations.
 */
using static Service;

// The rules that the jobs rest on, each through a call; "variante/" and "grupo/" run with tests/*/Web.config.
public class RuleTests
{
    /// <summary>
    /// Columns are read in this order: exempt discount, taxed discount, exempt amount, taxed
    /// amount, tax. Row binds number to $1.
    /// </summary>
    static object?[] Header(string number) =>
        Row("select DescExento, DescGravado, MontoExento, MontoGravado, ImpVenta from VEMA005 where Documento = $1", number);

    static object?[] Line(string number, string sku) =>
        Row("select Descuento, Total, ImpVenta, PrecioLista from VEDE007 where Documento = $1 and IdArticulo = $2", number, sku);

    [Fact]
    public void OrderLineTakesTheLargerOfClientAndListDiscountAndExemptLineHasNoTax()
    {
        // C001 has 5%; 1003 has 10% in list 1, 1004 none
        string number = (string)Post("insertaPedido", Order("C001", null, ("1003", 4, false), ("1004", 2, true)))!;
        // 4 × 1500 = 6000, less 10% gives 5400, taxed at 0.13.
        Assert.Equal(new object[] { 10m, 5400m, 0.13m, 1500m }, Line(number, "1003"));
        // 2 × 2500 = 5000, less 5% gives 4750, with no tax since the line is exempt.
        Assert.Equal(new object[] { 5m, 4750m, 0m, 2500m }, Line(number, "1004"));
        // the header's discounts follow the client's 5%; the tax, the taxed lines' totals
        Assert.Equal(new object[] { 250m, 300m, 5000m, 5700m, 702m }, Header(number));
    }

    [Fact]
    public void OrderLineTakesTheClientsGroupDiscount()
    {
        // C002 has 8% on group 02 (1003) and nothing on group 03 (1005); list 2 prices
        string number = (string)Post("insertaPedido", Order("C002", null, ("1003", 1, false), ("1005", 2, true)), "grupo/")!;
        // 1400 less 8% gives 1288. 1005 is 2 × 1450 = 2900 with no discount.
        Assert.Equal(new object[] { 8m, 1288m, 0.13m, 1400m }, Line(number, "1003"));
        Assert.Equal(new object[] { 0m, 2900m, 0m, 1450m }, Line(number, "1005"));
        // 112 = 1400 − 1288, and the tax is 1288 × 0.13 = 167.44.
        Assert.Equal(new object[] { 0m, 112m, 2900m, 1288m, 167.44m }, Header(number));
    }

    [Fact]
    public void OrderLineTakesTheSpecialDiscountTheExonerationsRateAndThePriceOfTheWholeWeight()
    {
        // C001: 12.5% special discount on 1003 and an exoneration that taxes it at 4%, even sent as exempt;
        // 1005 comes in boxes of 12, priced for the box
        string number = (string)Post("insertaPedido", Order("C001", null, ("1003", 2, true), ("1005", 1, false)), "variante/")!;
        // 2 × 1500 = 3000, less 12.5% gives 2625, taxed at 0.04.
        Assert.Equal(new object[] { 12.50m, 2625m, 0.04m, 1500m }, Line(number, "1003"));
        Assert.Equal(new object[] { 0m, 18000m, 0.13m, 18000m }, Line(number, "1005"));
        // 375 = 3000 − 2625 and 20625 = 2625 + 18000. The tax is 2625 × 0.04 + 18000 × 0.13 = 105
        // + 2340 = 2445.
        Assert.Equal(new object[] { 0m, 375m, 0m, 20625m, 2445m }, Header(number));
    }

    [Fact]
    public void CustomNumberGoesThroughTheMovilTablesIntoTheOrders()
    {
        // Substring(4) drops "TMAS" to leave the numeric part. D6 pads the next number back to six
        // digits.
        int highest = int.Parse(((string)Row("select max(Documento) from VEMA005 where Documento like 'TMAS%'")[0]!).Substring(4));
        string number = (string)Post("insertaPedido", Order("C003", null, ("1005", 1, false)), "variante/")!;
        Assert.Equal("TMAS" + (highest + 1).ToString("D6"), number);
        // inserted into VEMA005Movil and moved into VEMA005 by SPVEMA005TrasladoPedidosMovil, in the principal warehouse
        Assert.Equal(new object[] { 2, 2 }, Row("select m.IdBodega, l.IdBodegaDetalle from VEMA005 m join VEDE007 l using (Documento) where Documento = $1", number));
        // Both Movil tables are empty once the order has been moved.
        Assert.Equal(new object[] { 0L, 0L }, Row("select (select count(*) from VEMA005Movil), (select count(*) from VEDE007Movil)"));
    }

    [Fact]
    public void MultiBodegaCountsTheStockOfThePrincipalWarehouse()
    {
        // 40 in warehouse 2, less the 10 of the pending order
        Assert.Equal(30, (int)Get("disponible?artcode=1001", "variante/")!);
    }

    [Fact]
    public void ListaDefaultSearchesTheClientsListAndTheDefaultOneAtTheLowerPrice()
    {
        var rice = Get("customSearch?searchP=arroz&nivelPrecio=1", "variante/")!;
        Assert.Equal(new[] { "1001", "1002" }, Skus(rice));
        // The results come back in this order, each at the lower of the two lists' prices.
        Assert.Equal(new[] { 950m, 1900m }, rice.AsArray().Select(p => (decimal)p!["Price"]!));
        Assert.Equal(90, (int)rice[0]!["Qty"]!);
    }

    [Fact]
    public void PricePerTotalWeightPricesTheWholeUnit()
    {
        Assert.Equal(17400m, (decimal)Get("customSearch?searchP=jabon&nivelPrecio=1", "variante/")![0]!["Price"]!);
        Assert.Equal(18000m, (decimal)Get("getPrecioArticulo?sku=1005&externalId=C001", "variante/")!["Price"]!);
    }

    [Fact]
    public void VienaFindsClientsByNotesAndAddressAndNamesThemSo()
    {
        var byNotes = Get("customSearchClients?searchP=parque&agente=-1", "variante/")!;
        // Username joins the notes or address, a slash, and the client's name, so clients with the
        // same name can be told apart.
        Assert.Equal("Esquina del parque/Pulperia La Esquina", (string)byNotes[0]!["Username"]!);

        var sameName = Get("customSearchClients?searchP=pulperia%20esquina&agente=-1", "variante/")!.AsArray();
        Assert.Equal(new[] { "Alajuela, Barrio Norte/Pulperia La Esquina", "San Jose, Calle 1/Pulperia La Esquina" },
            sameName.Select(c => (string)c!["Username"]!).OrderBy(n => n));

        Assert.Equal(new[] { "C004" }, Skus(Get("customSearchClients?searchP=barrio%20norte&agente=-1", "variante/"), "Id"));
    }

    [Fact]
    public void InventarioRefusesAnotherTipoAndAnUnknownArticle()
    {
        Assert.Equal("Error", (string)Post("inventario?cantidad=1&tipo=X&artcod=1006", new { })!);
        Assert.Equal("Error", (string)Post("inventario?cantidad=1&tipo=I&artcod=9999", new { })!);
        // Neither refused call changed the stock of 1006.
        Assert.Equal(30, (int)Get("disponible?artcode=1006")!);
    }

    [Fact]
    public void CatalogWithoutAClientIsAFault()
    {
        // Fault requires a status that is not a success and returns the response body for the
        // message check.
        Assert.Contains("customerExternalId es requerido", Fault("getFullCatalogPricesByCustomer?customerExternalId="));
    }
}
