using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Calls the service as tests/run.sh starts it, and reads the ERP's database behind the SQL Server stand-in.
static class Service
{
    static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(2) };

    // app: "" for the service as configured in src/Web.config, "variante/" or "grupo/" for the tests' variants
    public static JsonNode? Get(string query, string app = "") => JsonNode.Parse(Send(HttpMethod.Get, app, query, null));

    // Mono's WCF reads one wrapped JSON body parameter; the others go in the query string, which it binds too.
    public static JsonNode? Post(string operation, object body, string app = "") =>
        JsonNode.Parse(Send(HttpMethod.Post, app, operation, JsonSerializer.Serialize(body)));

    public static string Fault(string query, string app = "") => Send(HttpMethod.Get, app, query, null, success: false);

    static string Send(HttpMethod method, string app, string path, string? body, bool success = true)
    {
        var request = new HttpRequestMessage(method, app + "LorlenoAPI.svc/" + path);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = Http.Send(request);
        string text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode == success, text);
        return text;
    }

    // The body of insertaPedido and insertaPedidoTriquitraque: the order as the app sends it, in one JSON string.
    public static object Order(string client, string? number, params (string sku, int quantity, bool exento)[] lines) => new
    {
        json = JsonSerializer.Serialize(new
        {
            agente = -1, cliCod = client, observaciones = "desde la app", consecutivo = number,
            lineas = lines.Select(l => new { artCod = l.sku, nombre = "articulo " + l.sku, cantidad = l.quantity, exento = l.exento }),
        }),
    };

    public static NpgsqlConnection Erp()
    {
        var connection = new NpgsqlConnection("Host=127.0.0.1;Username=lorleno;Password=lorleno;Database=erp");
        connection.Open();
        return connection;
    }

    public static object?[] Row(string sql, params object[] values)
    {
        using var connection = Erp();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read(), "no row for: " + sql);
        var row = new object?[reader.FieldCount];
        for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        return row;
    }

    public static string[] Skus(JsonNode? list, string field = "Sku") => list!.AsArray().Select(p => (string)p![field]!).ToArray();

    public static string Date(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-ddTHH:mm:ss");
}
