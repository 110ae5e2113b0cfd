/*
 * Reads and writes SQL Server tables behind a sales and inventory front end: clients, products,
 * price lists, stock, orders, invoices and supplier purchases. Most branches are chosen by
 * web.config app settings, and these are read again on every call. Each public query opens its own
 * connection from ConnectionString and maps rows into domain objects. Many methods catch failures
 * and return null, an empty or default object, or "Error", often after mailing the message through
 * valsanorErrorNotificationBeta. Orders are written by insertaPedido or insertaPedidoTriquitraque
 * inside one transaction: BuscarCliente reads the customer, a document number is read under locks,
 * ObtenerTipoDeCambio gives the exchange rate, loadLines prices every line through helpers that
 * share the caller's connection and transaction, header totals are summed from those lines, and
 * the header is inserted before its lines.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web.Configuration;
using TelleTo.Domain;
using System.Globalization;

namespace TelleTo
{
    /// <summary>
    /// Implements ILorlenoAPI and keeps no instance state. Every member reads configuration
    /// straight from WebConfigurationManager.AppSettings, so flags such as multiBodega,
    /// ListaPrecios, pricePerTotalWeight or Compania change both the SQL text and the row mapping
    /// on the next call.
    /// </summary>
    public class LorlenoAPI : ILorlenoAPI
    {
        /// <summary>
        /// Rebuilt on every read from four app settings, using SQL Server authentication rather
        /// than Windows login. A missing key makes ToString throw NullReferenceException, so every
        /// data method in the class depends on all four settings being present.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return String.Format("Data Source={0};Initial Catalog={1};" +
                    "Integrated Security=False;Persist Security Info=False;" +
                    "User ID={2};Password={3};",
                    WebConfigurationManager.AppSettings["Servidor_BD"].ToString(),
                    WebConfigurationManager.AppSettings["BaseDatos"].ToString(),
                    WebConfigurationManager.AppSettings["Usuario_BD"].ToString(),
                    WebConfigurationManager.AppSettings["Password"].ToString());
            }
        }

        /// <summary>
        /// Searches active clients by free text and can limit them to one salesperson; agente == -1
        /// means no salesperson filter. The text is split on spaces. A single word is matched
        /// anywhere in the name or the client id. Several words are chained into one LIKE pattern,
        /// so they must appear in that order. On any exception the returned list holds one
        /// SearchClient whose Username is the exception message, so a caller can't tell an error
        /// from a single hit by the count alone.
        /// </summary>
        public List<SearchClient> customSearchClients(string searchP, int agente)
        {
            List<SearchClient> lista = new List<SearchClient>();
            // The connection is closed explicitly on each exit path instead of by a using block,
            // so every return below is paired with its own Close call.
            SqlConnection connection = new SqlConnection(ConnectionString);

            try
            {
                connection.Open();

                // One command serves whichever branch runs; @SEARCH is bound in exactly one of the
                // two branches, right after that branch sets its SQL text.
                SqlCommand command = connection.CreateCommand();

                string[] terminos;

                //Metemos en un arreglo cada uno de los terminos de busqueda
                terminos = searchP.Split(' ');


                //el Agente 
                string clientesPorAgente = "";
                // agente is an int, so only its integer text goes into the WHERE clause; for
                // example 7 adds AND v.IdVendedor = '7'. Both joins to the salesperson are left
                // joins, so a client whose zone has no salesperson has a NULL IdVendedor and drops
                // out whenever this filter is on.
                if (agente != -1)
                {
                    clientesPorAgente = "AND v.IdVendedor = '" + agente.ToString() + "' ";
                }

                //Si es unicamente un termino, se aplica ese termino por defecto a los 3 campos
                if (terminos.Count() == 1)
                {
                    // Splitting an empty string on spaces gives one empty term. An empty search
                    // therefore lands here and becomes the pattern %%, which matches every active
                    // client.
                    string termino = terminos[0];

                    // Id and Username are aliases that the mapping loop reads by name. LTRIM and
                    // RTRIM strip padding from the stored description before it is shown.
                    StringBuilder queryP = new StringBuilder("select IdCliente as Id, LTRIM(RTRIM(c.DESCRIPCION)) as Username , c.EMail as Email, c.IdListaPrecio, c.LimiteColones, c.Descuento, v.IdVendedor, c.Telefono, c.Plazo ");
                    // For one Compania value the Notas column is selected as well. The same
                    // setting is compared again for the WHERE clause and for the row mapping, and
                    // all three tests must agree or reader["Notas"] will name a column the query
                    // didn't return.
                    if (WebConfigurationManager.AppSettings["Compania"].ToString() == "Viena")
                    {
                        queryP.Append(",Notas ");
                    }
                    queryP.Append("from CCPA001 c ");
                    queryP.Append("left join VEPA002 z on z.IdZona = c.IdZona ");
                    queryP.Append("left join VEPA001 v on v.IdVendedor = z.IdVendedor ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString() == "Viena")
                    {
                        // The agent filter is appended right after the closing parenthesis. It
                        // starts with AND and ends with a space, which keeps the ORDER BY that
                        // follows separated from it.
                        queryP.Append("where c.Activo = 1 AND ((c.DESCRIPCION LIKE @SEARCH) OR (c.IdCliente LIKE @SEARCH) OR (c.Notas LIKE @SEARCH))" + clientesPorAgente);
                    }
                    else
                    {
                        queryP.Append("where c.Activo = 1 AND ((c.DESCRIPCION LIKE @SEARCH) OR (c.IdCliente LIKE @SEARCH))" + clientesPorAgente);
                    }
                    queryP.Append("ORDER BY c.DESCRIPCION ASC ");

                    command.CommandText = queryP.ToString();
                    // Wrapping the term in % turns it into a contains-match, so "sol" becomes
                    // %sol% and finds "Tienda Sol". Any % or _ typed by the user still acts as a
                    // LIKE wildcard.
                    string term = "%" + termino + "%";
                    command.Parameters.AddWithValue("@SEARCH", term);

                    SqlDataReader reader = command.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {

                            SearchClient cliente = new SearchClient();
                            cliente.Id = reader["Id"].ToString();

                            if (WebConfigurationManager.AppSettings["Compania"].ToString() == "Viena")
                            {
                                // When Notas is filled it is placed before the name as Notas/Name,
                                // which lets clients with the same name be told apart in the list.
                                // An empty or NULL Notas leaves the plain name.
                                string notaCliente = reader["Notas"].ToString();
                                if (String.IsNullOrEmpty(notaCliente))
                                {
                                    cliente.Username = reader["Username"].ToString();
                                }
                                else
                                {
                                    cliente.Username = notaCliente + "/" + reader["Username"].ToString();
                                }
                            }
                            else
                            {
                                cliente.Username = reader["Username"].ToString();
                            }


                            cliente.Email = reader["Email"].ToString();
                            cliente.NivelPrecio = reader["IdListaPrecio"].ToString();
                            // LimiteColones and Descuento may be NULL. NULL becomes 0 instead of
                            // making the cast throw.
                            if (reader["LimiteColones"] != DBNull.Value)
                            {
                                cliente.LimiteCredito = (decimal)reader["LimiteColones"];
                            }
                            else
                            {
                                cliente.LimiteCredito = 0;
                            }

                            if (reader["Descuento"] != DBNull.Value)
                            {
                                cliente.Descuento = Convert.ToDecimal(reader["Descuento"]);
                            }
                            else
                            {
                                cliente.Descuento = 0;
                            }
                            // Agente 0 marks a client whose zone has no salesperson, since both
                            // joins are left joins and IdVendedor then comes back NULL.
                            if (reader["IdVendedor"] == DBNull.Value)
                            {
                                cliente.Agente = 0;
                            }
                            else
                            {
                                cliente.Agente = Convert.ToInt32(reader["IdVendedor"]);
                            }
                            cliente.Telefono = reader["Telefono"].ToString();
                            // Plazo has no NULL check. A NULL there makes Convert.ToInt32 throw
                            // InvalidCastException, and the whole search ends in the catch with
                            // the single error entry.
                            cliente.Plazo = Convert.ToInt32(reader["Plazo"]);

                            //Se agregan los datos de simbolo y codigo de moneda
                            cliente.Currency = "CRC";
                            // Currency code and symbol are set only in the single-term branch. The
                            // multi-term branch leaves them at their defaults.
                            cliente.CurrencySymbol = "₡";

                            lista.Add(cliente);

                        }
                    }
                    // Reader, command and connection are released in this order before the list is
                    // returned. The catch path closes only the connection.
                    reader.Close();
                    command.Dispose();
                    connection.Close();
                    return lista;
                }
                else
                {
                    //si son varios terminos de busqueda concatenamos cada una de las partes y las metemos en el LIKE del query
                    string term = "%";
                    // Each word is followed by %. For example "tienda sol" gives %tienda%sol%,
                    // which matches "Tienda del Sol" but not "Sol Tienda". Two spaces in a row
                    // produce an empty word and only add one more %.
                    foreach (string s in terminos)
                    {
                        term = term + s + "%";
                    }
                    StringBuilder queryP = new StringBuilder("select IdCliente as Id, LTRIM(RTRIM(c.DESCRIPCION)) as Username , c.EMail as Email, c.IdListaPrecio, c.LimiteColones, c.Descuento, v.IdVendedor, c.Telefono, c.Plazo ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString() == "Viena")
                    {
                        // Numero counts the clients that share exactly the same Descripcion. The
                        // mapping below uses it to decide whether the address must be shown to
                        // tell them apart.
                        queryP.Append(",Direccion, (SELECT COUNT(Descripcion) FROM CCPA001 where Descripcion = c.Descripcion) as Numero ");
                    }
                    queryP.Append("from CCPA001 c ");
                    queryP.Append("left join VEPA002 z on z.IdZona = c.IdZona ");
                    queryP.Append("left join VEPA001 v on v.IdVendedor = z.IdVendedor ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString() == "Viena")
                    {
                        // For that company a multi-word search also matches the address, so words
                        // from the street text can find a client.
                        queryP.Append("where c.Activo = 1 AND ((c.DESCRIPCION LIKE @SEARCH) OR (c.DIRECCION LIKE @SEARCH))" + clientesPorAgente);
                    }
                    else
                    {
                        queryP.Append("where c.Activo = 1 AND c.DESCRIPCION LIKE @SEARCH " + clientesPorAgente);
                    }
                    queryP.Append("ORDER BY c.DESCRIPCION ASC ");
                    command.CommandText = queryP.ToString();
                    command.Parameters.AddWithValue("@SEARCH", term);
                    SqlDataReader reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            SearchClient cliente = new SearchClient();
                            // Numero stays 1 for any other Compania value, so the address prefix
                            // is added only for the one configured company.
                            int Numero = 1;
                            if (WebConfigurationManager.AppSettings["Compania"].ToString() == "Viena")
                            {
                                Numero = Convert.ToInt32(reader["Numero"]);
                            }

                            cliente.Id = reader["Id"].ToString();

                            // Example: two active clients both named Tienda Sol give Numero 2, so
                            // each is listed as Address/Tienda Sol. A unique name stays plain.
                            if (Numero > 1)
                            {
                                string direccionCliente = reader["Direccion"].ToString();
                                cliente.Username = direccionCliente + "/" + reader["Username"].ToString();
                            }
                            else
                            {
                                cliente.Username = reader["Username"].ToString();
                            }

                            cliente.Email = reader["Email"].ToString();
                            cliente.NivelPrecio = reader["IdListaPrecio"].ToString();
                            if (reader["LimiteColones"] != DBNull.Value)
                            {
                                cliente.LimiteCredito = (decimal)reader["LimiteColones"];
                            }
                            else
                            {
                                cliente.LimiteCredito = 0;
                            }

                            if (reader["Descuento"] != DBNull.Value)
                            {
                                cliente.Descuento = Convert.ToDecimal(reader["Descuento"]);
                            }
                            else
                            {
                                cliente.Descuento = 0;
                            }
                            if (reader["IdVendedor"] == DBNull.Value)
                            {
                                cliente.Agente = 0;
                            }
                            else
                            {
                                cliente.Agente = Convert.ToInt32(reader["IdVendedor"]);
                            }
                            cliente.Telefono = reader["Telefono"].ToString();
                            cliente.Plazo = Convert.ToInt32(reader["Plazo"]);

                            lista.Add(cliente);
                        }
                    }
                    reader.Close();
                    command.Dispose();
                    connection.Close();
                    return lista;
                }
            }
            catch (Exception ex)
            {
                // The exception text is returned as a client entry instead of being thrown. The
                // caller gets one item whose Username holds the message and whose other fields
                // keep their defaults.
                SearchClient cliente = new SearchClient();
                cliente.Username = ex.Message;
                lista.Add(cliente);
                connection.Close();
                return lista;
            }
        }

        /// <summary>
        /// Searches sellable products for a customer's price list and returns name, price, stock
        /// net of pending orders, sku, tax flag and presentation. nivelPrecio is the customer's
        /// list id and defaults to 1 when empty. When listaDefault is set and differs from that
        /// list, prices from both lists are grouped per article and the lowest one is used. The
        /// text is split on commas. One term picks its query by the isAlphaNumericSKU setting or by
        /// whether it is all digits; several terms must appear in order in the description. Returns
        /// null on any failure inside the try.
        /// </summary>
        public List<Productos> customSearch(string searchP, string nivelPrecio)
        {
            // Convert.ToInt32 runs outside the try, so a non-numeric nivelPrecio throws
            // FormatException to the caller instead of producing null.
            int customerP = 1;
            if (!String.IsNullOrEmpty(nivelPrecio))
            {
                customerP = Convert.ToInt32(nivelPrecio);
            }

            // Items priced 0 are hidden unless allowPriceZero is "S". The replacement is a single
            // blank so the spacing of the WHERE clause stays intact when the string is
            // concatenated in.
            string pricemore = "and pr.Precio > 0 ";
            if (WebConfigurationManager.AppSettings["allowPriceZero"] != null && WebConfigurationManager.AppSettings["allowPriceZero"].ToString().Equals("S"))
            {
                pricemore = " ";
            }

            // multiBodega is read once and reused for the select list, the join and the warehouse
            // filter, so all three agree within one call.
            string multibodega = WebConfigurationManager.AppSettings["multiBodega"];
            // Without multiBodega the general balance must not be negative. With it this filter
            // becomes a blank.
            string saldoZero = " and p.SaldoGeneral >= 0 ";
            if (multibodega != null && multibodega.ToString().Equals("S"))
            {
                saldoZero = " ";
            }

            //Consulta el maximo de dias para sacarle vencimiento a los pedidos
            string maxDias = WebConfigurationManager.AppSettings["MaxDiasPedido"].ToString();
            //buscamos la cantidad pendiente de entregas
            StringBuilder cantidadPedida = new StringBuilder("");
            // MaxDiasPedido is read before the try, so a missing key throws to the caller. A
            // positive value adds a correlated subquery that sums quantities ordered in the last
            // maxDias days on orders whose Estado is not 4 or 6. For example 15 sums orders placed
            // from 15 days ago, and COALESCE turns no orders into 0.
            if (maxDias != null && Convert.ToInt32(maxDias) > 0)
            {
                cantidadPedida.Append(", (select COALESCE(SUM(l.CantPedida),0) from VEDE007 l ");
                cantidadPedida.Append("inner join VEMA005 pr on l.documento = pr.documento ");
                cantidadPedida.Append("where pr.Estado NOT IN (4,6) and l.IdArticulo = p.IdArticulo and pr.FechaPedido >= GETDATE()-" + maxDias + ") as CantidadPedida ");
            }

            List<Productos> lista = new List<Productos>();
            // The connection opens inside the try below. The select and join prefix is built
            // before that, outside it.
            SqlConnection connection = new SqlConnection(ConnectionString);
            StringBuilder query;

            //si la lista por defecto existe se le pone el precio que se quiere a todos los productos que esten en esa lista
            if (!WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals("0") && !WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals(customerP.ToString()))
            {
                // Grouped variant: both the customer's list and the default list join, giving up
                // to two price rows per article, so every column is wrapped in MIN and the query
                // ends in GROUP BY p.IdArticulo. For example list 3 at 1200 and default list 1 at
                // 1000 yield PRECIO 1000. p.Impuesto+0 turns the bit into a number because MIN
                // does not accept bit. Stock on this path always comes from SaldoGeneral, and the
                // warehouse join is not added.
                query = new StringBuilder("");
                query.Append("select min(p.Descripcion) as DESCRIPCION, min(pr.Precio) as PRECIO, min(p.SaldoGeneral) as DISPONIBLE, min(LTRIM(RTRIM(p.CodigoAuxiliar))) as ARTICULO, min(p.Impuesto+0) as IMPUESTO, MIN(LTRIM(RTRIM(p.IdArticulo))) as ID, min(p.CantUnidDiferente)  as CantUnidDiferente, min(p.IdPresentacion) as IdPresentacion ");
                // cantidadPedida is empty when MaxDiasPedido is 0. Otherwise it starts with a
                // comma and adds the CantidadPedida column after the fixed select list.
                query.AppendFormat(" {0} ", cantidadPedida);
                query.Append("from INPA001 p ");
                query.Append("INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo ");
            }
            else
            {
                query = new StringBuilder("");
                // With multiBodega the stock comes from the per-warehouse table. The filter that
                // narrows it to bodegaPrincipal is appended inside each non-grouped WHERE branch
                // below, so the join and the filter must be added together.
                if (multibodega != null && multibodega.ToString().Equals("S"))
                {
                    query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, bod.Saldo as DISPONIBLE, LTRIM(RTRIM(p.CodigoAuxiliar)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.CantUnidDiferente, p.IdPresentacion ");
                }
                else
                {
                    query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.CodigoAuxiliar)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.CantUnidDiferente, p.IdPresentacion ");
                }
                query.AppendFormat(" {0} ", cantidadPedida);
                query.Append("from INPA001 p ");
                query.Append("INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo ");
                if (multibodega != null && multibodega.ToString().Equals("S"))
                {
                    // This is an inner join, so an article with no row in INDE001 is left out
                    // entirely when multiBodega is on.
                    query.Append("INNER JOIN INDE001 bod on bod.IdArticulo = p.IdArticulo ");
                }
            }

            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                string[] terminos;

                //Metemos en un arreglo cada uno de los terminos de busqueda
                terminos = searchP.Split(',');

                //Si es unicamente un termino, se aplica ese termino por defecto a los 3 campos
                if (terminos.Count() == 1)
                {
                    // The split here is on commas, unlike the space split used for clients. An
                    // empty search still gives one empty term.
                    string termino = terminos[0];

                    //Revisar si el termino es numerico
                    bool isNumeric = termino.All(Char.IsDigit);

                    // Query choice for one term: with isAlphaNumericSKU "S" the term matches
                    // description or article id whatever it contains. Otherwise an all-digit term
                    // matches the auxiliary code or article id without the stock filter, and any
                    // other term matches only the description. All returns true on a string with
                    // no characters, so an empty term counts as numeric.
                    if (WebConfigurationManager.AppSettings["isAlphaNumericSKU"].ToString().Equals("S"))
                    {
                        //hay que ver si la lista por defecto es distinta de 0
                        if (!WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals("0") && !WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals(customerP.ToString()))
                        {
                            //se meten todos los listas en un arreglo para luego pasarselos al in del query
                            string[] listas = (customerP.ToString() + "," + WebConfigurationManager.AppSettings["listaDefault"].ToString()).Split(',');

                            // Each list id gets its own parameter, and listaDefault may itself
                            // hold several ids separated by commas. For example customer list 3
                            // with listaDefault "1,2" gives @idParam1=3, @idParam2=1 and
                            // @idParam3=2 for the IN clause.
                            int cont = 1;
                            string parametro = "";
                            string parametrosUnidos = "";
                            foreach (string listaId in listas)
                            {
                                parametro = "@idParam" + cont.ToString();
                                command.Parameters.AddWithValue(parametro, listaId);
                                parametrosUnidos = parametrosUnidos + parametro + ",";
                                cont++;
                            }
                            // Removes the trailing comma the loop leaves: "@idParam1,@idParam2,"
                            // becomes "@idParam1,@idParam2".
                            parametrosUnidos = parametrosUnidos.ToString().Remove(parametrosUnidos.LastIndexOf(","), 1);

                            query.Append("where pr.IdLista IN (" + parametrosUnidos + ") AND (p.DESCRIPCION LIKE @SEARCH OR p.IdArticulo LIKE @SEARCH) and p.Activo = 1 " + saldoZero + pricemore);
                            // For one Compania value, results are limited to a fixed set of
                            // product groups. The same group list is repeated in every query
                            // variant here and in the catalog methods, so a change must be made in
                            // each of them.
                            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                            {
                                query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                            }
                            // Grouping only by IdArticulo is why every selected column above and
                            // the ORDER BY use MIN.
                            query.Append("GROUP BY p.IdArticulo ");
                            query.Append("ORDER BY min(p.DESCRIPCION) ASC");
                        }
                        else
                        {
                            // The non-grouped path filters a single list and appends the warehouse
                            // filter when multiBodega is on.
                            query.Append("where pr.IdLista = @IdLista AND (p.DESCRIPCION LIKE @SEARCH OR p.IdArticulo LIKE @SEARCH) and p.Activo = 1 " + saldoZero + pricemore);
                            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                            {
                                query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                            }
                            if (multibodega != null && multibodega.ToString().Equals("S"))
                            {
                                // bodegaPrincipal is written into the SQL text rather than bound
                                // as a parameter, so it must be a plain warehouse id.
                                query.AppendFormat(" AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                            }
                            query.Append("ORDER BY p.DESCRIPCION ASC");
                            // Only the non-grouped path binds @IdLista. The grouped path binds the
                            // @idParam list instead, and each SQL text refers only to the
                            // parameters bound on its own path.
                            command.Parameters.AddWithValue("@IdLista", customerP);
                        }
                        // The %term% pattern again makes a contains-match on both description and
                        // article id.
                        command.Parameters.AddWithValue("@SEARCH", "%" + termino + "%");
                    }
                    else if (isNumeric == true)
                    {
                        //Este query contiene el Like si/no de productos inactivos agregados a lista de precios
                        //hay que ver si la lista por defecto es distinta de 0
                        if (!WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals("0") && !WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals(customerP.ToString()))
                        {
                            //se meten todos los listas en un arreglo para luego pasarselos al in del query
                            string[] listas = (customerP.ToString() + "," + WebConfigurationManager.AppSettings["listaDefault"].ToString()).Split(',');

                            int cont = 1;
                            string parametro = "";
                            string parametrosUnidos = "";
                            foreach (string listaId in listas)
                            {
                                parametro = "@idParam" + cont.ToString();
                                command.Parameters.AddWithValue(parametro, listaId);
                                parametrosUnidos = parametrosUnidos + parametro + ",";
                                cont++;
                            }
                            parametrosUnidos = parametrosUnidos.ToString().Remove(parametrosUnidos.LastIndexOf(","), 1);

                            // Numeric terms skip saldoZero, so an item with negative general stock
                            // can still be found by its code. The grouped ordering uses MIN
                            // because the column is aggregated.
                            query.Append("where pr.IdLista IN (" + parametrosUnidos + ") AND (p.CodigoAuxiliar LIKE @SEARCH OR p.IdArticulo LIKE @SEARCH) and p.Activo = 1 " + pricemore);
                            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                            {
                                query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                            }
                            query.Append("GROUP BY p.IdArticulo ");
                            query.Append("ORDER BY min(p.CodigoAuxiliar) ASC");
                        }
                        else
                        {
                            query.Append("where pr.IdLista = @IdLista AND (p.IdArticulo LIKE @SEARCH OR p.CodigoAuxiliar LIKE @SEARCH) and p.Activo = 1 " + pricemore);
                            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                            {
                                query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                            }
                            if (multibodega != null && multibodega.ToString().Equals("S"))
                            {
                                query.AppendFormat(" AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                            }
                            query.Append("ORDER BY p.CodigoAuxiliar ASC");
                            command.Parameters.AddWithValue("@IdLista", customerP);
                        }
                        command.Parameters.AddWithValue("@SEARCH", "%" + termino + "%");
                    }
                    else if (isNumeric == false)
                    {
                        //Este query contiene el Like si/no de productos inactivos agregados a lista de precios
                        //hay que ver si la lista por defecto es distinta de 0
                        if (!WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals("0") && !WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals(customerP.ToString()))
                        {
                            //se meten todos los listas en un arreglo para luego pasarselos al in del query
                            string[] listas = (customerP.ToString() + "," + WebConfigurationManager.AppSettings["listaDefault"].ToString()).Split(',');

                            int cont = 1;
                            string parametro = "";
                            string parametrosUnidos = "";
                            foreach (string listaId in listas)
                            {
                                parametro = "@idParam" + cont.ToString();
                                command.Parameters.AddWithValue(parametro, listaId);
                                parametrosUnidos = parametrosUnidos + parametro + ",";
                                cont++;
                            }
                            parametrosUnidos = parametrosUnidos.ToString().Remove(parametrosUnidos.LastIndexOf(","), 1);

                            // Non-numeric text matches the description only and keeps both the
                            // stock filter and the price filter.
                            query.Append("where pr.IdLista IN (" + parametrosUnidos + ") AND p.DESCRIPCION LIKE @SEARCH and p.Activo = 1 " + saldoZero + pricemore);
                            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                            {
                                query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                            }
                            query.Append("GROUP BY p.IdArticulo ");
                            query.Append("ORDER BY min(p.DESCRIPCION) ASC");
                        }
                        else
                        {
                            query.Append("where pr.IdLista = @IdLista AND p.DESCRIPCION LIKE @SEARCH and p.Activo = 1 " + saldoZero + pricemore);
                            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                            {
                                query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                            }
                            if (multibodega != null && multibodega.ToString().Equals("S"))
                            {
                                query.AppendFormat(" AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                            }
                            query.Append("ORDER BY p.DESCRIPCION ASC");
                            command.Parameters.AddWithValue("@IdLista", customerP);
                        }
                        command.Parameters.AddWithValue("@SEARCH", "%" + termino + "%");
                    }
                }
                else
                {
                    //si son varios terminos de busqueda concatenamos cada una de las partes y las metemos en el LIKE del query
                    string term = "%";
                    // Terms are chained in order, so "arroz,blanco" gives %arroz%blanco%. The
                    // parameter below adds one more % at each end, and LIKE treats %% the same as
                    // a single %.
                    foreach (string s in terminos)
                    {
                        term = term + s + "%";
                    }
                    //Este query contiene el Like si/no de productos inactivos agregados a lista de precios
                    //hay que ver si la lista por defecto es distinta de 0
                    if (!WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals("0") && !WebConfigurationManager.AppSettings["listaDefault"].ToString().Equals(customerP.ToString()))
                    {
                        //se meten todos los listas en un arreglo para luego pasarselos al in del query
                        string[] listas = (customerP.ToString() + "," + WebConfigurationManager.AppSettings["listaDefault"].ToString()).Split(',');

                        int cont = 1;
                        string parametro = "";
                        string parametrosUnidos = "";
                        foreach (string listaId in listas)
                        {
                            parametro = "@idParam" + cont.ToString();
                            command.Parameters.AddWithValue(parametro, listaId);
                            parametrosUnidos = parametrosUnidos + parametro + ",";
                            cont++;
                        }
                        parametrosUnidos = parametrosUnidos.ToString().Remove(parametrosUnidos.LastIndexOf(","), 1);

                        query.Append("where pr.IdLista IN (" + parametrosUnidos + ") AND p.DESCRIPCION LIKE @SEARCH and p.Activo = 1 " + saldoZero + pricemore);
                        if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                        {
                            query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                        }
                        query.Append("GROUP BY p.IdArticulo ");
                        query.Append("ORDER BY min(p.DESCRIPCION) ASC");
                    }
                    else
                    {
                        query.Append("where pr.IdLista = @IdLista AND p.DESCRIPCION LIKE @SEARCH and p.Activo = 1 " + saldoZero + pricemore);
                        if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                        {
                            query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                        }
                        if (multibodega != null && multibodega.ToString().Equals("S"))
                        {
                            query.AppendFormat(" AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                        }
                        query.Append("ORDER BY p.DESCRIPCION ASC ");
                        command.Parameters.AddWithValue("@IdLista", customerP);
                    }
                    command.Parameters.AddWithValue("@SEARCH", "%" + term + "%");
                }
                // The command text is assigned only after every branch has finished, because each
                // branch appends its own WHERE and ORDER BY.
                command.CommandText = query.ToString();

                SqlDataReader reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        Productos producto = new Productos();

                        producto.Name = reader["DESCRIPCION"].ToString();
                        // With pricePerTotalWeight "S" the list price is per unit and is
                        // multiplied by CantUnidDiferente, so 150 × 12 gives 1800 per package. In
                        // the grouped query the two values come from separate MIN aggregates.
                        if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                        {
                            producto.Price = (decimal)reader["PRECIO"] * Convert.ToInt32(reader["CantUnidDiferente"]);
                        }
                        else
                        {
                            producto.Price = (decimal)reader["PRECIO"];
                        }

                        //aqui hacemos la resta de la cantidad pedida y la entregada para mostrar la disponibilidad correcta
                        int cantidadPeds = 0;
                        // The CantidadPedida column exists only when the subquery was added, so
                        // this check must use the same MaxDiasPedido test as the query builder.
                        if (Convert.ToInt32(maxDias) > 0)
                        {
                            cantidadPeds = Convert.ToInt32(reader["CantidadPedida"]);
                        }

                        // Available equals stock minus pending orders. For example 20 − 25 = −5,
                        // which is shown as 0 just below.
                        int cantidadCalculada = Convert.ToInt32(reader["DISPONIBLE"]) - cantidadPeds;

                        //Aqui se asegura que la cantidad nunca sea negativa
                        if (cantidadCalculada < 0)
                        {
                            producto.Qty = 0;
                        }
                        else
                        {
                            producto.Qty = cantidadCalculada;
                        }

                        producto.Sku = reader["ID"].ToString();
                        // The Impuesto flag is inverted into Exento: a taxed item gets "N" and an
                        // untaxed one gets "S".
                        if (Convert.ToBoolean(reader["IMPUESTO"]))
                        {
                            producto.Exento = "N";
                        }
                        else
                        {
                            producto.Exento = "S";
                        }
                        // IdPresentacion has no NULL check. A NULL there makes the whole search
                        // return null.
                        producto.idPresentacion = Convert.ToInt32(reader["IdPresentacion"]);
                        lista.Add(producto);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return lista;
            }
            catch (Exception ex)
            {
                connection.Close();
                // Any failure inside the try, including a failed Open or a missing setting,
                // returns null without sending a notification.
                return null;
            }

        }
        //Funcion que sincroniza la informacion del cliente con el Web y el movil
        public ClientSync getClientbyId(string clienteId)
        {
            // Returns an empty ClientSync when the id is unknown or the client is inactive, and
            // null only on an exception. Callers must check a field such as ExternalId to tell an
            // empty result from a found client.
            SqlConnection connection = new SqlConnection(ConnectionString);
            try
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();
                // Uses the same left joins as the client search, so a client without a zone
                // salesperson still comes back, with Agente and Comision 0.
                string query = "select c.IdCliente, c.Descripcion, c.EMail, c.Direccion, c.LimiteColones, c.Descuento, v.IdVendedor, v.Comision1, c.Telefono, c.Plazo, c.IdListaPrecio from CCPA001 c left join VEPA002 z on z.IdZona = c.IdZona left join VEPA001 v on v.IdVendedor = z.IdVendedor where c.Activo = 1 and c.IdCliente = @codigo ";
                command.CommandText = query;
                command.Parameters.AddWithValue("@codigo", clienteId);
                SqlDataReader reader = command.ExecuteReader();
                ClientSync cliente = new ClientSync();
                if (reader.HasRows)
                {
                    // If several rows match, each one overwrites the previous and the last row
                    // wins.
                    while (reader.Read())
                    {
                        cliente.ExternalId = reader["IdCliente"].ToString();
                        cliente.Username = reader["Descripcion"].ToString();
                        cliente.Email = reader["EMail"].ToString();
                        cliente.Direccion = reader["Direccion"].ToString();
                        if (reader["LimiteColones"] != DBNull.Value)
                        {
                            cliente.LimiteCredito = (decimal)reader["LimiteColones"];
                        }
                        else
                        {
                            cliente.LimiteCredito = 0;
                        }
                        if (reader["Descuento"] != DBNull.Value)
                        {
                            cliente.Descuento = Convert.ToDecimal(reader["Descuento"]);
                        }
                        else
                        {
                            cliente.Descuento = 0;
                        }
                        // Transporte is fixed at 0; no column is read for it.
                        cliente.Transporte = 0;
                        if (reader["IdVendedor"] == DBNull.Value)
                        {
                            cliente.Agente = 0;
                            cliente.Comision = 0;
                        }
                        else
                        {
                            cliente.Agente = Convert.ToInt32(reader["IdVendedor"]);
                            // Comision1 has no NULL check. A client whose salesperson has a NULL
                            // Comision1 makes Convert.ToDecimal throw, and the method returns
                            // null.
                            cliente.Comision = Convert.ToDecimal(reader["Comision1"]);
                        }
                        string nombreFantasia = reader["Descripcion"].ToString();
                        if (nombreFantasia != "")
                        {
                            cliente.NombreFantasia = nombreFantasia;
                        }
                        else
                        {
                            cliente.NombreFantasia = cliente.Username;
                        }
                        cliente.Telefono = reader["Telefono"].ToString();
                        cliente.Plazo = Convert.ToInt32(reader["Plazo"]);
                        cliente.NivelPrecio = reader["IdListaPrecio"].ToString();
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return cliente;
            }
            catch (Exception ex)
            {
                connection.Close();
                return null;
            }
        }

        //Funcion para cargar productos que hayan cambiado desde la ultima fecha de sync del dispositivo
        public List<ProductosSync> getProductChanges(DateTime fecha)
        {
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<ProductosSync> lista = new List<ProductosSync>();

            // For one Compania value no changes are reported: an empty list is returned before the
            // database is touched.
            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
            {
                return lista;
            }

            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                // An article is returned when it was modified at or after fecha, or bought on or
                // after the start of fecha's day, because @FECHA2 is fecha.Date and 14:30 becomes
                // 00:00. INPA006 is joined without a list filter, so an article appears once for
                // each price-list row it has.
                command.CommandText = "select LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Descripcion as DESCRIPCION, p.SaldoGeneral as DISPONIBLE, p.PrecioUltimaCompraC, pr.Precio as PRECIO, p.PrecioCompraC, p.CantUnidDiferente, p.Impuesto, p.MontoDescuento, p.CodigoBarra, p.IdPresentacion from INPA001 p INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo where p.Activo = 1 and (p.FechaModificacion >= @FECHA OR p.FechaUltimaCompra >= @FECHA2)";
                command.Parameters.AddWithValue("@FECHA", fecha);
                command.Parameters.AddWithValue("@FECHA2", fecha.Date);

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {


                        ProductosSync producto = new ProductosSync();

                        producto.Codigo = reader["ARTICULO"].ToString();
                        producto.Nombre = reader["DESCRIPCION"].ToString();
                        producto.Cantidad = Convert.ToInt32(reader["DISPONIBLE"]);
                        // Only PrecioUltimaCompraC is NULL-checked. A NULL in PRECIO,
                        // PrecioCompraC or MontoDescuento makes the cast throw, and the whole sync
                        // returns null.
                        producto.PrecioAnterior = reader["PrecioUltimaCompraC"] == DBNull.Value ? 0 : (decimal)reader["PrecioUltimaCompraC"];
                        producto.PrecioActual = (decimal)reader["PRECIO"];
                        producto.PrecioCosto = (decimal)reader["PrecioCompraC"];
                        producto.OrdenMinima = Convert.ToInt32(reader["CantUnidDiferente"]);
                        if (Convert.ToBoolean(reader["Impuesto"]))
                        {
                            producto.Exento = false;
                        }
                        else
                        {
                            producto.Exento = true;
                        }
                        // CantidadMinDesc is fixed at 1, and DescuentoCantidad takes the product's
                        // MontoDescuento.
                        producto.CantidadMinDesc = 1;
                        producto.DescuentoCantidad = (decimal)reader["MontoDescuento"];
                        producto.CodigoBarras = reader["CodigoBarra"].ToString();
                        // idPresentacion is kept as text in ProductosSync, while Productos stores
                        // it as an int.
                        producto.idPresentacion = reader["IdPresentacion"].ToString();
                        lista.Add(producto);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return lista;
            }
            catch (Exception)
            {
                connection.Close();
                return null;
            }
        }
        //Funcion para cargar datos del producto para modo Offline
        public ProductosSync getProduct(string artcode)
        {
            SqlConnection connection = new SqlConnection(ConnectionString);
            // The object is created before the query, so an unknown code returns a ProductosSync
            // with default fields instead of null. Null comes back only on an exception.
            ProductosSync producto = new ProductosSync();
            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                // TOP 1 has no ORDER BY. When the article has prices in several lists, the server
                // decides which list's price is returned.
                command.CommandText = "select TOP 1 LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Descripcion as DESCRIPCION, p.SaldoGeneral as DISPONIBLE, p.PrecioUltimaCompraC, pr.Precio as PRECIO, p.PrecioCompraC, p.CantUnidDiferente, p.Impuesto, p.MontoDescuento, p.CodigoBarra, p.IdPresentacion from INPA001 p INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo where p.IdArticulo = @CODIGO";

                command.Parameters.AddWithValue("@CODIGO", artcode);

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        producto.Codigo = reader["ARTICULO"].ToString();
                        producto.Nombre = reader["DESCRIPCION"].ToString();
                        // A NULL stock becomes 0 and most price columns fall back to 0 on NULL
                        // here, unlike in getProductChanges.
                        producto.Cantidad = Convert.ToInt32(reader["DISPONIBLE"] == DBNull.Value ? 0 : reader["DISPONIBLE"]);
                        if (reader["PrecioUltimaCompraC"] != DBNull.Value)
                        {
                            producto.PrecioAnterior = Convert.ToDecimal(reader["PrecioUltimaCompraC"]);
                        }
                        else
                        {
                            producto.PrecioAnterior = 0;
                        }

                        // With pricePerTotalWeight the unit price is scaled to the package and
                        // OrdenMinima becomes 1, so 150 × 12 gives 1800 with a minimum of 1.
                        // Otherwise the unit price is kept and the package size 12 becomes the
                        // minimum order. A NULL package size counts as 1 on both paths.
                        if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                        {
                            decimal precioUnitario = Convert.ToDecimal(reader["PRECIO"] == DBNull.Value ? 0 : reader["PRECIO"]);
                            int cantidadUnidadDiferente = Convert.ToInt32(reader["CantUnidDiferente"] == DBNull.Value ? 1 : reader["CantUnidDiferente"]);
                            producto.PrecioActual = precioUnitario * cantidadUnidadDiferente;
                            producto.OrdenMinima = 1;
                        }
                        else
                        {
                            producto.PrecioActual = Convert.ToDecimal(reader["PRECIO"] == DBNull.Value ? 0 : reader["PRECIO"]);
                            producto.OrdenMinima = Convert.ToInt32(reader["CantUnidDiferente"] == DBNull.Value ? 1 : reader["CantUnidDiferente"]);
                        }
                        producto.PrecioCosto = Convert.ToDecimal(reader["PrecioCompraC"] == DBNull.Value ? 0 : reader["PrecioCompraC"]);
                        if (Convert.ToBoolean(reader["Impuesto"]))
                        {
                            producto.Exento = false;
                        }
                        else
                        {
                            producto.Exento = true;
                        }
                        producto.CodigoBarras = reader["CodigoBarra"].ToString();
                        producto.CantidadMinDesc = 1;
                        // A NULL MontoDescuento fails this cast and turns the result into null.
                        producto.DescuentoCantidad = (decimal)reader["MontoDescuento"];
                        producto.idPresentacion = reader["IdPresentacion"].ToString();
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return producto;
            }
            catch (Exception)
            {
                connection.Close();
                return null;
            }
        }

        //Funcion para consultar la cantidad disponible de un producto o articulo
        public int? disponible(string artcode)
        {
            // Null stands for both "article not found" and "query failed". A found article always
            // yields 0 or more.
            int? response = null;
            SqlConnection connection = new SqlConnection(ConnectionString);

            //aun no se sabe que tablas tendran la hoja de ruta asi que se consulta en la tabla de inventarios en la general
            string multibodega = WebConfigurationManager.AppSettings["multiBodega"];
            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                //Consulta el maximo de dias para sacarle vencimiento a los pedidos
                string maxDias = WebConfigurationManager.AppSettings["MaxDiasPedido"].ToString();
                //buscamos la cantidad pendiente de entregas
                StringBuilder cantidadPedida = new StringBuilder("");
                // Same pending-order subquery as customSearch. Here MaxDiasPedido is read inside
                // the try, so a missing key returns null instead of throwing.
                if (maxDias != null && Convert.ToInt32(maxDias) > 0)
                {
                    cantidadPedida.Append(", (select COALESCE(SUM(l.CantPedida),0) from VEDE007 l ");
                    cantidadPedida.Append("inner join VEMA005 pr on l.documento = pr.documento ");
                    cantidadPedida.Append("where pr.Estado NOT IN (4,6) and l.IdArticulo = p.IdArticulo and pr.FechaPedido >= GETDATE()-" + maxDias + ") as CantidadPedida ");
                }

                StringBuilder query = new StringBuilder("");

                // With multiBodega the balance comes from the bodegaPrincipal warehouse row and is
                // aliased SaldoGeneral, so the mapping below reads one column name on both paths.
                // An article with no row in that warehouse returns null.
                if (multibodega != null && multibodega.ToString().Equals("S"))
                {
                    query.Append("select bod.Saldo as SaldoGeneral ");
                    query.AppendFormat("{0}", cantidadPedida);
                    query.Append("from INPA001 p ");
                    query.Append("INNER JOIN INDE001 bod on bod.IdArticulo = p.IdArticulo ");
                    query.AppendFormat("WHERE p.IdArticulo = @artcod AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                }
                else
                {
                    query.Append("select p.SaldoGeneral ");
                    query.AppendFormat("{0}", cantidadPedida);
                    query.Append("from INPA001 p ");
                    query.Append("WHERE p.IdArticulo = @artcod ");
                }

                command.CommandText = query.ToString();

                command.Parameters.AddWithValue("@artcod", artcode);

                SqlDataReader reader = command.ExecuteReader();

                // Example: a balance of 10 with 12 pending gives −2, which is clamped to 0.
                if (reader.Read())
                {
                    int cantidadPedidas = 0;
                    if (Convert.ToInt32(maxDias) > 0)
                    {
                        cantidadPedidas = Convert.ToInt32(reader["CantidadPedida"]);
                    }

                    response = Convert.ToInt32(reader["SaldoGeneral"]) - cantidadPedidas;
                    if (response < 0)
                    {
                        response = 0;
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return response;

            }
            catch (Exception)
            {

                connection.Close();
                return null;
            }
        }
        //Funcion para actualizar cantidades de productos de acuerdo a operacion
        public string actualizaCantAct(int cantidad, string tipo, string artcod)
        {
            // Adjusts the general stock of one article: tipo "I" subtracts cantidad, "R" adds it,
            // and any other value returns "Error" without touching data. Only rows flagged
            // Inventario = 1 change. The update commits even when no row matched, so "Exito" does
            // not prove the article exists; inventario is the variant that checks the row count.
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {

                SqlCommand command = connection.CreateCommand();

                // Stays null until a branch begins a transaction. If Open or anything else before
                // BeginTransaction throws, Rollback in the catch throws NullReferenceException,
                // and the inner catch returns "Error".
                SqlTransaction transaction = null;

                try
                {
                    connection.Open();

                    if (tipo == "I")
                    {
                        transaction = connection.BeginTransaction();

                        command.Connection = connection;
                        command.Transaction = transaction;
                        // The -= is applied inside the database, so concurrent calls add up rather
                        // than overwrite each other. The statement does not check the resulting
                        // balance.
                        command.CommandText = "update INPA001 set SaldoGeneral -= @QTY where IdArticulo = @CODIGO and Inventario = 1;";
                        command.Parameters.AddWithValue("@QTY", cantidad);
                        command.Parameters.AddWithValue("@CODIGO", artcod);
                        command.ExecuteNonQuery();

                        transaction.Commit();

                        return "Exito";
                    }
                    else if (tipo == "R")
                    {
                        transaction = connection.BeginTransaction();

                        command.Connection = connection;
                        command.Transaction = transaction;
                        command.CommandText = "update INPA001 set SaldoGeneral += @QTY where IdArticulo = @CODIGO and Inventario = 1;";
                        command.Parameters.AddWithValue("@QTY", cantidad);
                        command.Parameters.AddWithValue("@CODIGO", artcod);
                        command.ExecuteNonQuery();

                        transaction.Commit();

                        return "Exito";
                    }
                    connection.Close();
                    return "Error";

                }
                catch (Exception ex)
                {
                    //se manda a notificar justo al catch
                    valsanorErrorNotificationBeta("Error Actulizando Inventario (actualizaCantAct): " + ex.ToString() + " ; producto : " + artcod + " , cantidad : " + cantidad.ToString());
                    // The notification is sent before the rollback. valsanorErrorNotificationBeta
                    // has no catch of its own, so a mail failure leaves this catch block before
                    // Rollback and the return run.
                    try
                    {
                        transaction.Rollback();
                        connection.Close();
                        return "Error";
                    }
                    catch (Exception exc)
                    {
                        connection.Close();
                        return "Error";
                    }
                }

            }

        }
        //Funcion para actualizar cantidades de productos de acuerdo a operacion en el inventario general
        public string inventario(int cantidad, string tipo, string artcod)
        {
            // Same stock adjustment as actualizaCantAct, but it commits only when the update
            // touched at least one row. An unknown article, or one with Inventario = 0, rolls back
            // and returns "Error".
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {

                SqlCommand command = connection.CreateCommand();

                SqlTransaction transaction = null;

                try
                {
                    connection.Open();

                    if (tipo == "I")
                    {
                        transaction = connection.BeginTransaction();

                        command.Connection = connection;
                        command.Transaction = transaction;
                        command.CommandText = "update INPA001 set SaldoGeneral -= @QTY where IdArticulo = @CODIGO and Inventario = 1;";
                        command.Parameters.AddWithValue("@QTY", cantidad);
                        command.Parameters.AddWithValue("@CODIGO", artcod);
                        // ExecuteNonQuery returns the number of rows affected; 0 means no article
                        // with this code and Inventario = 1.
                        int result = command.ExecuteNonQuery();
                        if (result > 0)
                        {
                            transaction.Commit();
                            connection.Close();
                            return "Exito";
                        }
                        else
                        {
                            transaction.Rollback();
                            connection.Close();
                            return "Error";
                        }
                    }
                    else if (tipo == "R")
                    {
                        transaction = connection.BeginTransaction();

                        command.Connection = connection;
                        command.Transaction = transaction;
                        command.CommandText = "update INPA001 set SaldoGeneral += @QTY where IdArticulo = @CODIGO and Inventario = 1;";
                        command.Parameters.AddWithValue("@QTY", cantidad);
                        command.Parameters.AddWithValue("@CODIGO", artcod);
                        int result = command.ExecuteNonQuery();
                        if (result > 0)
                        {
                            transaction.Commit();
                            connection.Close();
                            return "Exito";
                        }
                        else
                        {
                            transaction.Rollback();
                            connection.Close();
                            return "Error";
                        }
                    }
                    connection.Close();
                    return "Error";

                }
                catch (Exception ex)
                {
                    //se manda a notificar justo al catch
                    valsanorErrorNotificationBeta("Error Actulizando Inventario (inventario): " + ex.ToString());
                    try
                    {
                        transaction.Rollback();
                        connection.Close();
                        return "Error";
                    }
                    catch (Exception exc)
                    {
                        connection.Close();
                        return "Error";
                    }
                }
            }

        }

        //Funcion para actualizar las imagenes de un producto en especifico
        public ImagesResponse getProductImages(string sku, string imagesOnDevice)
        {
            // Returns every stored photo of the sku as Base64 text with an extension taken from
            // its first characters. The photo bytes travel inline in PictureUrl. On success
            // errorMessage carries the SQL text followed by the sku; on failure success is false
            // and a fixed message is returned.
            SqlConnection connection = new SqlConnection(ConnectionString);

            try
            {

                List<ImageJSON> imageList = new List<ImageJSON>();

                List<string> deviceImages = new List<string>();
                // A null or empty device list leaves deviceImages empty; otherwise the names are
                // split on commas.
                if (!String.IsNullOrEmpty(imagesOnDevice))
                {
                    deviceImages = imagesOnDevice.Split(',').ToList();
                }

                string extraImagesParsed = "";

                connection.Open();

                SqlCommand command = connection.CreateCommand();

                StringBuilder query = new StringBuilder("select IdArticulo, Foto from INPA009 ");
                query.Append("where IdArticulo = @SKU ");

                command.CommandText = query.ToString();

                command.Parameters.AddWithValue("@SKU", sku);


                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        ImageJSON image = new ImageJSON();
                        // A NULL Foto can't be cast to byte[]. That throws and turns the whole
                        // call into the failure response.
                        byte[] foto = (byte[])reader["Foto"];
                        image.PictureUrl = Convert.ToBase64String(foto);
                        image.Name = reader["IdArticulo"].ToString();
                        // Every image gets the article id as Name and the fixed Title "1", so
                        // several photos of one sku share both.
                        image.Title = "1";
                        // GetFileExtension looks only at the first five Base64 characters. An
                        // empty photo encodes to "", so Substring throws and the call ends in the
                        // failure response.
                        var extension = GetFileExtension(image.PictureUrl);
                        image.Extension = extension;
                        imageList.Add(image);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                var imageResponse = new ImagesResponse() { success = true, data = imageList, extraImagesOnDevice = extraImagesParsed, errorMessage = query.ToString() + sku };
                return imageResponse;
            }
            catch (Exception ex)
            {
                connection.Close();
                var response = new ImagesResponse() { success = false, errorMessage = "Ha ocurrido un error al consultar las images para este producto!" };
                return response;
            }
        }
        //Funcion para consultar el precio de un producto de acuerdo a la lista de precio de un cliente
        public Productos getPrecioArticulo(string sku, string externalId)
        {

            // Prices one sku for a customer. BuscarCliente supplies the customer's price list,
            // then the list row gives price, list discount and product group. If no row matches, a
            // Productos with default values is returned; any failure is mailed and returns null.
            // BuscarCliente and this method each open their own connection, so this call never
            // takes part in an order transaction.
            Productos producto = new Productos();
            SqlConnection connection = new SqlConnection(ConnectionString);

            try
            {

                // An unknown customer still yields a DTO, and its default IdListaPrecio of 0 is
                // then used for the lookup.
                ClienteCompletoDTO cliente = BuscarCliente(externalId);
                StringBuilder query = new StringBuilder("select pr.Precio, p.CantUnidDiferente, pr.Descuento, p.IdGrupo ");
                query.Append("from INPA006 pr ");
                query.Append("inner join INPA001 p on pr.IdArticulo = p.IdArticulo ");
                query.Append("where pr.IdLista = @IdLista and pr.IdArticulo = @IdArticulo ");
                connection.Open();
                using (SqlCommand command = new SqlCommand(query.ToString(), connection))
                {
                    command.Parameters.Add(new SqlParameter("@IdLista", cliente.IdListaPrecio));
                    command.Parameters.Add(new SqlParameter("@IdArticulo", sku));
                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        // If several rows match, the last one read wins.
                        while (dataReader.Read())
                        {
                            if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                            {
                                // pricePerTotalWeight scales the unit price by package size, so
                                // 150 × 6 gives 900.
                                producto.Price = ((decimal)dataReader["Precio"] * Convert.ToInt32(dataReader["CantUnidDiferente"]));
                            }
                            else
                            {
                                producto.Price = (decimal)dataReader["Precio"];
                            }
                            // Descuento is cast without a NULL check; a NULL list discount throws,
                            // and the method returns null.
                            producto.Descuento = (decimal)dataReader["Descuento"];
                            producto.idGrupo = dataReader["IdGrupo"].ToString();
                        }
                    }
                    connection.Close();
                }

                return producto;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Error al consultar precio del articulo: " + sku + "; para el cliente " + externalId + " , DESCRIPCION : " + e);
                connection.Close();
                return null;
            }

        }

        /// <summary>
        /// Creates an order from JSON. Pedido is deserialized, then one transaction reads the next
        /// document number, prices each line through loadLines, sums taxable and exempt subtotals,
        /// discounts and tax into the header, inserts the header and then the lines, and runs the
        /// transfer stored procedure when mobile staging is on. Returns the new document number, or
        /// "Error" after mailing the failure. Deserialize runs before the try, so malformed JSON
        /// throws to the caller.
        /// </summary>
        public string insertaPedido(string json)
        {
            // With insertaMovil "S" orders go to the mobile staging tables. Prefixing string.Empty
            // turns a missing setting into "" so the comparison can't throw.
            string insertaEn = ((string.Empty + WebConfigurationManager.AppSettings["insertaMovil"]).Equals("S") ? "VEMA005Movil" : "VEMA005");
            StringBuilder queryCabecera = new StringBuilder("");

            queryCabecera.Append("insert into " + insertaEn + " (Documento, IdCliente, IdContacto, FechaPedido, FechaDespacho, Estado, Cotizacion, IdMoneda, IdVendedor, DescExento, DescGravado, MontoExento, MontoGravado, ImpVenta, TipoCambio, Observaciones, Realizador, IdBodega, IdRuta, Redondeo, Multiplo, Plazo, NombreCliente) ");
            queryCabecera.Append("values (@Documento, @IdCliente, @IdContacto, @FechaPedido, @FechaDespacho, @Estado, @Cotizacion, @IdMoneda, @IdVendedor, @DescExento, @DescGravado, @MontoExento, @MontoGravado, @ImpVenta, @TipoCambio, @Observaciones, @Realizador, @IdBodega, @IdRuta, @Redondeo, @Multiplo, @Plazo, @NombreCliente) ");

            //STring Builder para guardar el proceso de este metodo
            StringBuilder proceso = new StringBuilder("");
            //JSON de los pedidos
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Pedido pedido = ser.Deserialize<Pedido>(json);

            // The ?. operator turns a missing multiBodega into null, which compares as false.
            // bodegaPrincipal, by contrast, must be present, or ToString throws before the try.
            bool multiBodega = WebConfigurationManager.AppSettings["multiBodega"]?.ToString().ToUpper() == "S";
            string bodegaPrincipal = WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString();

            //Conexion del metodo
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                //Guarda comandos de consulta del sqsl
                SqlCommand command = connection.CreateCommand();
                //Variable tipo Transaccion
                SqlTransaction transaction = null;

                try
                {
                    // proceso records each step reached, so the failure mail shows how far the
                    // insert got.
                    proceso.Append("\n INICIO de la insercion \n ");
                    //Variables de apoyo para guardar las operacioens de comparacion
                    decimal subtotales = 0;
                    // Accumulators over all lines: taxable and exempt subtotals before discount,
                    // the discounts on each, and the tax.
                    decimal descuentosGravados = 0;
                    decimal descuentosExentos = 0;
                    decimal totalImpuestos = 0;
                    decimal subtotalGravado = 0;
                    decimal subtotalExento = 0;

                    connection.Open();
                    // The transaction starts before the document number is read. The locking read
                    // in the consecutive helpers therefore keeps its locks until commit or
                    // rollback, and a second order can't take the same number meanwhile.
                    transaction = connection.BeginTransaction();

                    command.Connection = connection;
                    command.Transaction = transaction;
                    // The header insert text is set now but runs only after every line is priced
                    // and the totals are computed.
                    command.CommandText = queryCabecera.ToString();

                    // An agent of -1 is stored as agent 1.
                    if (pedido.agente == -1)
                    {
                        pedido.agente = 1;
                    }

                    //Se busca la informacion del cliente
                    ClienteCompletoDTO customer = BuscarCliente(pedido.cliCod);

                    //Se busca el consecutivo activo de los pedidos y se le da +1
                    string consecutivo = "";

                    // consecutivoCustom "S" uses the prefixed number series; anything else uses
                    // the all-digit series. Both reads run under the current transaction.
                    if ((string.Empty + WebConfigurationManager.AppSettings["consecutivoCustom"]).Equals("S")) {
                        consecutivo = BuscarConsecutivoPedidosValsanor(connection, transaction);
                    }
                    else {
                        consecutivo = BuscarConsecutivoPedidos(connection, transaction);
                    }

                    //buscar precio de dolar
                    decimal tipoCambio = ObtenerTipoDeCambio();

                    //llenado de las lineas de pedidos
                    List<LineaPedidoDTO> lines = loadLines(consecutivo, Convert.ToDecimal(customer.Descuento), pedido.lineas, connection, transaction, customer.IdListaPrecio, tipoCambio, pedido.cliCod);

                    //inicio seccion para el decreto ejecutivo
                    string DescuentoGPActivo = WebConfigurationManager.AppSettings["DescuentoClienteGrupoProductos"];
                    // These two flags mirror the ones loadLines uses to pick each line's discount.
                    // When either is on, the per-line discounts summed below stay as the header
                    // discounts.
                    bool DescuentoGp = ((DescuentoGPActivo != null && DescuentoGPActivo.ToString().Equals("S")) ? true : false);

                    string DescuentoEsp = WebConfigurationManager.AppSettings["DescuentoEspecial"];
                    bool DescuentoEspecial = ((DescuentoEsp != null && DescuentoEsp.ToString().Equals("S")) ? true : false);

                    //se recorre el arreglo de las lineas de los pedidos
                    foreach (var line in lines)
                    {
                        //opeaciones para determinar los montos

                        if (line.ImpVenta > 0) //Es gravado
                        {
                            // A line with any tax rate above 0 counts as taxable. Exempt lines get
                            // ImpVenta 0 from loadLines.
                            subtotalGravado += line.Subtotal;

                            // Tax is charged on the discounted line total, so a Total of 2700 at
                            // rate 0.13 adds 351.
                            totalImpuestos += (line.Total * line.ImpVenta);

                            if (line.Descuento > 0)
                            {
                                // Descuento is a percentage of the undiscounted subtotal, so 3000
                                // × 10/100 = 300.
                                decimal descContabilizado = (line.Subtotal) * (line.Descuento / 100);

                                descuentosGravados += descContabilizado;
                            }
                        }
                        else   //Es exento
                        {
                            subtotalExento += line.Subtotal;

                            if (line.Descuento > 0)
                            {
                                decimal descContabilizado = (line.Subtotal) * (line.Descuento / 100);

                                descuentosExentos += descContabilizado;
                            }
                        }
                        subtotales += line.Subtotal;
                    }
                    // When neither per-line discount mode is on, header discounts are recomputed
                    // from the customer's discount. Subtotals of 5000, taxable 3000 and 10% give a
                    // total of 500.00, taxable 300.00 and exempt 500 − 300 = 200. Any rounding
                    // difference therefore lands in the exempt part.
                    if (!DescuentoGp && !DescuentoEspecial)
                    {
                        decimal descuentoTotal = Math.Round((subtotales * Convert.ToDecimal(customer.Descuento / 100)), 2);

                        descuentosGravados = Math.Round((subtotalGravado * Convert.ToDecimal(customer.Descuento / 100)), 2);

                        descuentosExentos = descuentoTotal - descuentosGravados;

                    }
                    //restarle al monto de subtotalGravado el monto de descuentosGravados

                    subtotalGravado = subtotalGravado - descuentosGravados;


                    //Se asigna los parametros para el query de insert del pedido
                    command.Parameters.Add(new SqlParameter("@Documento", consecutivo));
                    // The client code comes from the JSON, while name, zone and term come from the
                    // customer row that BuscarCliente read.
                    command.Parameters.Add(new SqlParameter("@IdCliente", pedido.cliCod));
                    command.Parameters.Add(new SqlParameter("@IdContacto", (object)0));
                    // Both dates are today's date at midnight, taken from the server clock.
                    command.Parameters.Add(new SqlParameter("@FechaPedido", DateTime.Today));
                    command.Parameters.Add(new SqlParameter("@FechaDespacho", DateTime.Today));
                    // Estado comes from estadoPedido. loadLines reads the same setting, and the
                    // value "3" also marks every line as fully delivered.
                    command.Parameters.Add(new SqlParameter("@Estado", WebConfigurationManager.AppSettings["estadoPedido"].ToString()));
                    command.Parameters.Add(new SqlParameter("@Cotizacion", ""));
                    // IdMoneda is fixed at 1 and IdContacto at 0 for every order.
                    command.Parameters.Add(new SqlParameter("@IdMoneda", 1));
                    command.Parameters.Add(new SqlParameter("@IdVendedor", pedido.agente));
                    command.Parameters.Add(new SqlParameter("@DescExento", descuentosExentos));
                    command.Parameters.Add(new SqlParameter("@DescGravado", descuentosGravados));
                    command.Parameters.Add(new SqlParameter("@MontoExento", subtotalExento));
                    // MontoGravado is the taxable subtotal after its discount, so 3000 − 300 =
                    // 2700. MontoExento stays before discount, and its discount goes to
                    // DescExento.
                    command.Parameters.Add(new SqlParameter("@MontoGravado", subtotalGravado));
                    // Only the tax total is rounded to two decimals; the other amounts are stored
                    // as computed.
                    command.Parameters.Add(new SqlParameter("@ImpVenta", Math.Round(totalImpuestos, 2)));
                    command.Parameters.Add(new SqlParameter("@TipoCambio", tipoCambio));
                    command.Parameters.Add(new SqlParameter("@Observaciones", pedido.observaciones));
                    // Realizador records the agent id after any -1 to 1 replacement.
                    command.Parameters.Add(new SqlParameter("@Realizador", "Pedido realizado por: " + pedido.agente));
                    // The header warehouse is bodegaPrincipal with multiBodega, otherwise 1.
                    // InsertarPedidoLinea applies the same rule to each line.
                    if (multiBodega)
                    {
                        command.Parameters.Add(new SqlParameter("@IdBodega", bodegaPrincipal));
                    }
                    else
                        command.Parameters.Add(new SqlParameter("@IdBodega", 1));
                    // IdRuta takes the customer's zone id.
                    command.Parameters.Add(new SqlParameter("@IdRuta", customer.IdZona));
                    command.Parameters.Add(new SqlParameter("@Redondeo", (object)0.00M));
                    command.Parameters.Add(new SqlParameter("@Multiplo", (object)0));
                    command.Parameters.Add(new SqlParameter("@NombreCliente", customer.Nombre));
                    command.Parameters.Add(new SqlParameter("@Plazo", customer.Plazo));

                    proceso.Append("insertando cabecera \n ");
                    //Ejecutar la insercion de la cabecera
                    if (command.ExecuteNonQuery() > 0)
                    {
                        proceso.Append("cabecera insertada con exito \n ");
                        proceso.Append("insertando lineas \n ");
                        //Realizar la insercion de las lineas del pedido
                        InsertarPedidoLinea(lines, connection, transaction, multiBodega, bodegaPrincipal);
                        proceso.Append("lineas insertadas con exito \n ");

                        // With mobile staging, the stored procedure runs inside the same
                        // transaction after header and lines exist, so its work commits or rolls
                        // back with them.
                        if ((string.Empty + WebConfigurationManager.AppSettings["insertaMovil"]).Equals("S"))
                        {
                            using (var comando = new SqlCommand("SPVEMA005TrasladoPedidosMovil", connection, transaction))
                            {
                                comando.CommandType = System.Data.CommandType.StoredProcedure;
                                proceso.Append("corriendo sp \n ");
                                comando.ExecuteNonQuery();
                                proceso.Append("sp finalizado con exito \n ");
                            }

                        }

                        // Commit happens only after the header, every line and the optional
                        // procedure have succeeded. A line failure is rethrown into the catch
                        // below.
                        transaction.Commit();
                        return consecutivo;
                    }

                    // Reached when the header insert reports no row. The transaction is not
                    // committed here, and the using block then disposes the connection.
                    valsanorErrorNotificationBeta("Error insertando pedido codigo : " + consecutivo + "; para el cliente (" + pedido.cliCod + ").");
                    return "Error";

                }
                catch (Exception ex)
                {
                    valsanorErrorNotificationBeta("Error insertando cabecera del pedido para el cliente : " + pedido.cliCod + " del agente : " + pedido.agente + "; Error : " + ex.ToString() + ". Descripcion del proceso : " + proceso.ToString());
                    // As in the stock methods, the mail goes out first. Rollback throws if the
                    // failure came before BeginTransaction, and the inner catch still returns
                    // "Error".
                    try
                    {
                        transaction.Rollback();
                        connection.Close();
                        return "Error";
                    }
                    catch (Exception exc)
                    {
                        connection.Close();
                        return "Error";
                    }
                }
            }
        }

        /// <summary>
        /// Inserts each priced line into the detail table that matches the header table chosen by
        /// insertaMovil, all on the caller's connection and transaction. A failing line is mailed
        /// and rethrown, so the caller rolls back the whole order, including the lines already
        /// inserted.
        /// </summary>
        private void InsertarPedidoLinea(List<LineaPedidoDTO> lineas, SqlConnection connection, SqlTransaction transaction, bool multiBodega, string bodegaPrincipal)
        {
            // The detail table follows the same insertaMovil switch as the header, so header and
            // lines always land in matching tables.
            string insertaEn = ((string.Empty + WebConfigurationManager.AppSettings["insertaMovil"]).Equals("S") ? "VEDE007Movil" : "VEDE007");
            StringBuilder queryLinea = new StringBuilder("");

            queryLinea.Append("insert into " + insertaEn + " (Documento, IdArticulo, CantPedida, CantEntregada, CantEntrAnt, CantEntrTotal, PrecioLista, Descuento, Total, ImpVenta, TipoCambio, IdItem, NombreArticulo, IdBodegaDetalle) ");
            queryLinea.Append("VALUES (@Documento, @IdArticulo, @CantPedida, @CantEntregada, @CantEntrAnt, @CantEntrTotal, @PrecioLista, @Descuento, @Total, @ImpVenta, @TipoCambio, @IdItem, @NombreArticulo, @IdBodegaDetalle) ");


            foreach (LineaPedidoDTO line in lineas)
            {
                try
                {
                    // A new command is built for each line and disposed after use, so parameters
                    // never carry over from one line to the next.
                    using (SqlCommand command = new SqlCommand(queryLinea.ToString(), connection, transaction))
                    {
                        command.Parameters.Add(new SqlParameter("@Documento", line.Documento));
                        command.Parameters.Add(new SqlParameter("@IdArticulo", line.IdArticulo));
                        command.Parameters.Add(new SqlParameter("@CantPedida", line.CantPedida));
                        command.Parameters.Add(new SqlParameter("@CantEntregada", line.CantEntregada));
                        command.Parameters.Add(new SqlParameter("@CantEntrAnt", line.CantEntrAnt));
                        command.Parameters.Add(new SqlParameter("@CantEntrTotal", line.CantEntrTotal));
                        command.Parameters.Add(new SqlParameter("@PrecioLista", line.PrecioLista));
                        command.Parameters.Add(new SqlParameter("@Descuento", line.Descuento));
                        command.Parameters.Add(new SqlParameter("@Total", line.Total));
                        command.Parameters.Add(new SqlParameter("@ImpVenta", line.ImpVenta));
                        command.Parameters.Add(new SqlParameter("@TipoCambio", line.TipoCambio));
                        command.Parameters.Add(new SqlParameter("@IdItem", line.IdItem));
                        command.Parameters.Add(new SqlParameter("@NombreArticulo", line.NombreArticulo));

                        if (multiBodega)
                        {
                            command.Parameters.Add(new SqlParameter("@IdBodegaDetalle", bodegaPrincipal));
                        }
                        else
                            command.Parameters.Add(new SqlParameter("@IdBodegaDetalle", 1));

                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    valsanorErrorNotificationBeta("Error insertando linea del pedido: " + line.Documento + ", producto " + line.IdArticulo + ", por una cantidad de " + line.CantPedida + ". Descripcion del error : " + ex.ToString());
                    throw;
                }
            }
        }




        //Funcion para consultar limite de credito del cliente
        public LimiteCreditoJSON getLimiteCredito(string clienteId)
        {

            // Available credit is the limit minus the current balance, so 500000 − 120000 =
            // 380000; it goes negative when the balance exceeds the limit. An unknown client
            // yields zeros because BuscarCliente returns default values. Abonado is always 0, and
            // Total equals TotalPendiente.
            try
            {
                ClienteCompletoDTO cliente = BuscarCliente(clienteId);

                LimiteCreditoJSON infoCredito = new LimiteCreditoJSON()
                {
                    Cliente = clienteId,
                    Disponible = Convert.ToDecimal(cliente.LimiteColones - cliente.SaldoColones),
                    Limite = Convert.ToDecimal(cliente.LimiteColones),
                    Abonado = 0,
                    Total = Convert.ToDecimal(cliente.SaldoColones),
                    TotalPendiente = Convert.ToDecimal(cliente.SaldoColones)
                };

                return infoCredito;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LIMITE DEL CLIENTE : " + clienteId + "DESCRIPCION : " + e);
                return null;
            }
        }
        //Funcion para consultar las facturas del cliente
        public List<FacturasEstadoCuenta> getFacturas(string clienteId)
        {
            // Lists the client's invoices with a positive balance and counts each one's days from
            // the invoice date.
            List<FacturasEstadoCuenta> lista = new List<FacturasEstadoCuenta>();

            StringBuilder query = new StringBuilder("select c.Documento, c.Monto, c.Saldo, c.Fecha, c.FechaUltimaPago, (c.MontoGravado + MontoExento) as Subtotal, c.Impuesto, c.Descuento ");
            query.Append("from CCMA001 c ");
            query.Append("where IdCliente = @CLICOD and Saldo > 0");
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        command.Parameters.Add(new SqlParameter("CLICOD", clienteId));
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                FacturasEstadoCuenta estadoCuenta = new FacturasEstadoCuenta();
                                estadoCuenta.Id = dataReader["Documento"].ToString();
                                estadoCuenta.Saldo = Convert.ToDouble(dataReader["Saldo"]);
                                estadoCuenta.Total = Convert.ToDouble(dataReader["Monto"]);

                                estadoCuenta.CreatedDate = Convert.ToDateTime(dataReader["Fecha"]);

                                // A zero balance would count days from issue to last payment;
                                // otherwise days run from issue to now. The value is floored, so
                                // 10.7 days shows as 10.
                                if (estadoCuenta.Saldo == 0)
                                {
                                    double diasPago = ((DateTime)dataReader["FechaUltimaPago"] - (DateTime)dataReader["Fecha"]).TotalDays;
                                    estadoCuenta.diasPago = Math.Floor(diasPago);
                                    estadoCuenta.estado = "Cancelada";
                                }
                                else
                                {
                                    double diasPago = (DateTime.Now - (DateTime)dataReader["Fecha"]).TotalDays;
                                    estadoCuenta.diasPago = Math.Floor(diasPago);
                                    estadoCuenta.estado = "Pendiente";
                                }

                                estadoCuenta.codigoImpreso = dataReader["Documento"].ToString();
                                // Subtotal is the taxable plus the exempt amount. The casts
                                // require these columns to be decimal and non-NULL.
                                estadoCuenta.Subtotal = (decimal)dataReader["Subtotal"];
                                estadoCuenta.DescuentoPorc = 0;
                                estadoCuenta.ImpVentas = (decimal)dataReader["Impuesto"];
                                estadoCuenta.Descuento = (decimal)dataReader["Descuento"];
                                estadoCuenta.Currency = "CRC";
                                estadoCuenta.CurrencySymbol = "₡";
                                // Every invoice is reported in colones with rate 1.
                                estadoCuenta.DocRate = 1;

                                lista.Add(estadoCuenta);
                            }
                        }
                    }
                }
                return lista;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LAS FACTURAS DEL CLIENTE : " + clienteId + "DESCRIPCION : " + e);
                return null;
            }
        }
        //Funcion para consultar el perfil de credito del agente
        public List<PerfilCreditoJson> getPerfilCredito(string agente)
        {
            try
            {
                List < PerfilCreditoJson > lista = new List<PerfilCreditoJson>();
                return lista;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LOS PERFILES DE CREDITO DEL AGENTE : " + agente + "DESCRIPCION : " + e);
                return null;
            }
        }
        //Funcion para consultar las facturas activa del agente
        public List<FacturasEstadoCuenta> getFacturasActivas(string agente)
        {
            try
            {
                List < FacturasEstadoCuenta > lista = new List<FacturasEstadoCuenta>();
                return lista;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LAS FACTURAS ACTIVAS DEL AGENTE : " + agente + "DESCRIPCION : " + e);
                return null;
            }
        }

        /// <summary>
        /// Returns the lines of one invoice, joined to the product for its description. For one
        /// Compania value the lines are ordered by package size, largest first; otherwise no order
        /// is requested. Exento is "S" when the line's tax is 0, and any failure is mailed and
        /// returns null.
        /// </summary>
        public List<LineaFactura> getLineasFactura(string codigoFac)
        {
            List <LineaFactura> lista = new List<LineaFactura> ();

            StringBuilder query = new StringBuilder("select l.IdItem, l.Cantidad, p.Descripcion, l.PrecioLista, l.Total, l.ImpVent, l.IdArticulo ");
            query.Append("from VEDE001 l ");
            query.Append("inner join INPA001 p on l.IdArticulo = p.IdArticulo ");
            query.Append("where Documento = @Documento  ");
            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
            {
                query.Append("order by p.CantUnidDiferente desc ");
            }

            try
            {
                // Trimming removes padding sent by the caller before the exact match on Documento.
                string documento = codigoFac.Trim();
                using (SqlConnection cConnection = new SqlConnection(ConnectionString))
                {
                    cConnection.Open();
                    using (SqlCommand cCommand = cConnection.CreateCommand())
                    {
                        cCommand.CommandText = query.ToString();
                        cCommand.Parameters.Add(new SqlParameter("Documento", documento));
                        using (SqlDataReader cReader = cCommand.ExecuteReader())
                        {
                            while (cReader.Read())
                            {
                                LineaFactura factura = new LineaFactura();
                                factura.Id = Convert.ToInt32(cReader["IdItem"]);
                                factura.Cantidad = Convert.ToInt32(cReader["Cantidad"]);
                                factura.Descripcion = cReader["Descripcion"].ToString();
                                factura.PrecioUnit = Convert.ToDouble(cReader["PrecioLista"]);
                                factura.TotalLinea = Convert.ToDouble(cReader["Total"]);
                                // ImpVent is cast to decimal, so a NULL there throws and the call
                                // returns null after mailing.
                                if ((decimal)cReader["ImpVent"] > 0)
                                {
                                    factura.Exento = "N";
                                }
                                else
                                {
                                    factura.Exento = "S";
                                }
                                factura.Sku = cReader["IdArticulo"].ToString();
                                lista.Add(factura);
                            }
                        }
                    }
                }
                return lista;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LAS LINEAS DE LA FACTURA : " + codigoFac + "DESCRIPCION : " + e);
                return null;
            }
        }

        /// <summary>
        /// Returns the 40 most recent invoices across all clients, paid or not, with the client id
        /// and name. A paid invoice counts days from issue to last payment, so one issued on the
        /// 1st and paid on the 15th gives 14; an open one counts to now. A NULL FechaUltimaPago on
        /// a paid invoice fails the cast and the method returns null.
        /// </summary>
        public List<FacturasEstadoCuenta> getFacturasEmployee()
        {
            List<FacturasEstadoCuenta> lista = new List<FacturasEstadoCuenta>();

            StringBuilder query = new StringBuilder("select top 40 c.Documento, c.Monto, c.Saldo, c.Fecha, c.FechaUltimaPago, (c.MontoGravado + MontoExento) as Subtotal, c.Impuesto, c.Descuento, cli.Descripcion, cli.IdCliente ");
            query.Append("from CCMA001 c ");
            query.Append("inner join CCPA001 cli on c.IdCliente = cli.IdCliente ");
            query.Append("order by Fecha desc ");

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                FacturasEstadoCuenta estadoCuenta = new FacturasEstadoCuenta();
                                estadoCuenta.Id = dataReader["Documento"].ToString();
                                estadoCuenta.Saldo = Convert.ToDouble(dataReader["Saldo"]);
                                estadoCuenta.Total = Convert.ToDouble(dataReader["Monto"]);

                                estadoCuenta.CreatedDate = Convert.ToDateTime(dataReader["Fecha"]);

                                if (estadoCuenta.Saldo == 0)
                                {
                                    double diasPago = ((DateTime)dataReader["FechaUltimaPago"] - (DateTime)dataReader["Fecha"]).TotalDays;
                                    estadoCuenta.diasPago = Math.Floor(diasPago);
                                    estadoCuenta.estado = "Cancelada";
                                }
                                else
                                {
                                    double diasPago = (DateTime.Now - (DateTime)dataReader["Fecha"]).TotalDays;
                                    estadoCuenta.diasPago = Math.Floor(diasPago);
                                    estadoCuenta.estado = "Pendiente";
                                }

                                estadoCuenta.codigoImpreso = dataReader["Documento"].ToString();
                                estadoCuenta.Subtotal = (decimal)dataReader["Subtotal"];
                                estadoCuenta.DescuentoPorc = 0;
                                estadoCuenta.ImpVentas = (decimal)dataReader["Impuesto"];
                                estadoCuenta.Descuento = (decimal)dataReader["Descuento"];
                                estadoCuenta.ExternalId = dataReader["IdCliente"].ToString();
                                estadoCuenta.Name = dataReader["Descripcion"].ToString();
                                estadoCuenta.Currency = "CRC";
                                estadoCuenta.CurrencySymbol = "₡";
                                estadoCuenta.DocRate = 1;

                                lista.Add(estadoCuenta);
                            }
                        }
                    }
                }
                return lista;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LAS FACTURAS EN MODO EMPLEADO (WEB) DESCRIPCION : " + e);
                return null;
            }
        }

        /// <summary>
        /// Mails mensaje synchronously over SMTP on port 587 with SSL and a ten-second timeout. The
        /// password comes from app settings and the Compania setting goes into the subject. Nothing
        /// here catches errors, so a failed send throws into whichever catch block called it and
        /// cuts off that block's rollback and return.
        /// </summary>
        public void valsanorErrorNotificationBeta(string mensaje)
        {
            SmtpClient smtpClient = new SmtpClient();
            smtpClient.Port = 587;
            smtpClient.Host = "smtp.gmail.com";
            smtpClient.EnableSsl = true;
            smtpClient.Timeout = 10000;
            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            smtpClient.UseDefaultCredentials = false;
            smtpClient.Credentials = new System.Net.NetworkCredential("notifier@mailer.example", WebConfigurationManager.AppSettings["Password_Correo"]);

            MailMessage mail = new MailMessage("developer@mailer.example",
                "alerts@mailer.example",
                "Error en el Web Service " + WebConfigurationManager.AppSettings["Compania"].ToString(),
                mensaje);

            mail.BodyEncoding = UTF8Encoding.UTF8;
            mail.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

            smtpClient.Send(mail);
        }

        /// <summary>
        /// Reads the next all-digit order number inside the caller's transaction. It must be called
        /// after BeginTransaction so that its locks last until the order commits.
        /// </summary>
        public string BuscarConsecutivoPedidos(SqlConnection connection, SqlTransaction transaction)
        {

            string consecutivo = "";
            string response = "";

            // UPDLOCK with HOLDLOCK keeps the rows and range read locked until the transaction
            // ends, so a concurrent order waits instead of reading the same last number. The
            // letter filter leaves only all-digit documents.
            StringBuilder query = new StringBuilder("select TOP 1 Documento from VEMA005 WITH (UPDLOCK, HOLDLOCK) WHERE Documento not like '%[a-zA-Z]%' ORDER BY Documento DESC");


            using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
            {
                using (SqlDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        consecutivo = Convert.ToString(dataReader["Documento"]);
                    }
                }
            }

            // Example: "000123" has no letters, so it becomes 124 padded back to six characters,
            // "000124". When there is no all-digit document, consecutivo stays "", Convert.ToInt32
            // throws FormatException, and the order rolls back.
            if (Regex.Matches(consecutivo, @"[a-zA-Z]").Count == 0)
            {
                response = (Convert.ToInt32(consecutivo) + 1).ToString().PadLeft(consecutivo.Length, '0');
            }
            else
            {
                response = RetornarSiguienteCodigoPedido(consecutivo);
            }

            return response;

        }

        /// <summary>
        /// Reads the next number of the prefixed series under the same locking read. When no
        /// document contains the prefix, the starting value is incremented, so the first number is
        /// TMAS000001.
        /// </summary>
        public string BuscarConsecutivoPedidosValsanor(SqlConnection connection, SqlTransaction transaction)
        {
            //seccion para el CONSECUTIVO CUSTOM
            string consecutivo = "TMAS000000";
            string response = "";

            StringBuilder query = new StringBuilder("select TOP 1 Documento from VEMA005 WITH (UPDLOCK, HOLDLOCK) WHERE Documento like '%TMAS%' ORDER BY Documento DESC");

            using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
            {
                using (SqlDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        consecutivo = Convert.ToString(dataReader["Documento"]);
                    }
                }
            }

            if (Regex.Matches(consecutivo, @"[a-zA-Z]").Count > 0)
            {

                // Every letter in the document is kept as the prefix, and the digits after the
                // last S are incremented at the same width, so "TMAS000123" gives "TMAS" +
                // "000124".
                string firstChar = new string(consecutivo.ToArray().Where(c => Char.IsLetter(c)).ToArray());

                int indexWhereNumberStarts = consecutivo.LastIndexOf('S') + 1;
                string numberDocumento = consecutivo.Substring(indexWhereNumberStarts, consecutivo.Length - indexWhereNumberStarts);

                response = firstChar + (Convert.ToInt32(numberDocumento) + 1).ToString().PadLeft(consecutivo.Length - indexWhereNumberStarts, '0');
                return response;

            }
            else
            {
                response = (Convert.ToInt32(consecutivo) + 1).ToString().PadLeft(consecutivo.Length, '0');
                return response;
            }

        }
        //cuando el consecutivo es muy viejo
        public string RetornarSiguienteCodigoPedido(string consecutivoPedido)
        {
            // Builds the next number for a code that contains letters. The letters are collected,
            // the digits after the last A are incremented, and a 0 is put between them before the
            // whole is left-padded with zeros to the original length. Example "PA0099": letters
            // "PA", number "0099" → 100, giving "PA0100".
            int length = consecutivoPedido.Count();
            string firstChar = new string(consecutivoPedido.ToArray().Where(c => Char.IsLetter(c)).ToArray());

            int indexWhereNumberStarts = consecutivoPedido.LastIndexOf('A') + 1;
            string numberDocumento = consecutivoPedido.Substring(indexWhereNumberStarts, consecutivoPedido.Length - indexWhereNumberStarts);

            string response = firstChar + "0" + (Convert.ToInt32(numberDocumento) + 1);

            // PadLeft only lengthens, so a result longer than the input is returned as it is.
            return response.ToString().PadLeft(length, '0');

        }

        public ClienteCompletoDTO BuscarCliente(string codigo)
        {
            // Always returns a DTO, with default values when no client has this code. It doesn't
            // filter on Activo and has no catch, so connection errors and NULL columns reach the
            // caller; Convert.ToInt32 on DBNull throws. It opens its own connection, even when
            // called while an order transaction is open.
            ClienteCompletoDTO response = new ClienteCompletoDTO();


            StringBuilder deCliente = new StringBuilder("select Descripcion, Plazo, Descuento, IdZona, IdListaPrecio, SaldoColones, LimiteColones from CCPA001 where IdCliente = @IdCliente ");

            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = deCliente.ToString();
                    // Sets the command timeout to 350 seconds instead of the default 30.
                    command.CommandTimeout = 350;
                    command.Parameters.Add(new SqlParameter("@IdCliente", codigo));

                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        // If several rows matched, each would overwrite the previous one and the
                        // last would win.
                        while (dataReader.Read())
                        {
                            response.Nombre = dataReader["Descripcion"].ToString();
                            response.Plazo = Convert.ToInt32(dataReader["Plazo"]);
                            response.Descuento = Convert.ToDecimal(dataReader["Descuento"]);
                            response.IdListaPrecio = Convert.ToInt32(dataReader["IdListaPrecio"]);
                            response.IdZona = Convert.ToInt32(dataReader["IdZona"]);
                            response.SaldoColones = Convert.ToDecimal(dataReader["SaldoColones"]);
                            response.LimiteColones = Convert.ToDecimal(dataReader["LimiteColones"]);
                        }


                    }
                }

                return response;
            }
        }

        /// <summary>
        /// Turns the requested lines into priced detail rows. For each line it fetches the list
        /// price, takes the tax rate from any decree covering the product, picks the discount by
        /// the active discount mode, and computes the undiscounted subtotal and the discounted
        /// total. The document number, exchange rate and item numbers from 1 are stamped on every
        /// line. Decree and group-discount rows are read once before the loop, on the caller's
        /// connection and transaction.
        /// </summary>
        private List<LineaPedidoDTO> loadLines(string codigoPedido, decimal descuento, List<LineaPedido> lin, SqlConnection connection, SqlTransaction transaction, int idLista, decimal tipoCambio, string clicod)
        {
            List<LineaPedidoDTO> list = new List<LineaPedidoDTO>();
            int num = 1;

            //seccion para el decreto ejecutivo
            string varExoneracion = WebConfigurationManager.AppSettings["ExoneracionPorCliente"];
            List<DecretoExoneracionCabecera> decretos = new List<DecretoExoneracionCabecera>();
            List<DecretoDetalleProducto> productosSegunDecreto = new List<DecretoDetalleProducto>();

            // With ExoneracionPorCliente "S" the client's decree headers are read. Their product
            // rows are loaded only when at least one header exists, because an empty IN list would
            // not be valid SQL.
            if (varExoneracion != null && varExoneracion.ToString().Equals("S"))
            {

                decretos = checkExonera(clicod, connection, transaction);

                if (decretos.Count() > 0)
                {
                    productosSegunDecreto = detalleProductosExonerados(decretos, connection, transaction);
                }
            }
            //Fin de seccion para el decreto Ejecutivo

            //Seccion para DESCUENTO POR CLIENTE GRUPO PRODUCTO
            string descuentoGPActivo = WebConfigurationManager.AppSettings["DescuentoClienteGrupoProductos"];
            List<DescuentoClienteGrupoProd> descuentosCLientePorGrupo = new List<DescuentoClienteGrupoProd>();

            // Group discounts are loaded only with DescuentoClienteGrupoProductos "S". An empty
            // list later sends every line on to the list-versus-customer comparison.
            if (descuentoGPActivo != null && descuentoGPActivo.ToString().Equals("S"))
            {
                descuentosCLientePorGrupo = getDescuentoPorGrupoProd(clicod, connection, transaction);
            }

            string descEspeciales = WebConfigurationManager.AppSettings["DescuentoEspecial"];
            bool activoDescEspeciales = ((descEspeciales != null && descEspeciales.ToString().Equals("S")) ? true : false);

            foreach (LineaPedido pedidoLinea in lin)
            {

                //busqueda de el precio en lista de precios del cliente
                List<decimal> priceNDisc;
                string idGrupo = "";

                // With pricePerTotalWeight the price comes from the public getPrecioArticulo. That
                // call opens its own connection outside the transaction, scales the price by
                // package size, and returns null on failure, which makes product.Price throw here.
                // Otherwise the overload below reads the unit price on the order's own connection.
                if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                {
                    Productos product = getPrecioArticulo(pedidoLinea.artCod, clicod);

                    priceNDisc = new List<decimal>();
                    priceNDisc.Add(product.Price);
                    priceNDisc.Add(product.Descuento);
                    idGrupo = product.idGrupo;

                }
                else
                {
                    priceNDisc = getPrecioArticulo(pedidoLinea.artCod, idLista, connection, transaction, out idGrupo);

                }

                //seccion para decreto ejecutivo
                decimal impuesto = 0.13M;
                // The default tax rate is 13%. A product listed in one of the client's decrees
                // takes its rate from the decree row instead, so a value of 1 becomes 0.01, and it
                // is marked esExento.
                bool esExento = false;
                if (productosSegunDecreto.Count() > 0)
                {
                    // The first decree row for the article wins if several decrees list it. The
                    // comparison is exact, so the requested code must equal the trimmed decree id.
                    DecretoDetalleProducto productoDecreto = productosSegunDecreto.FirstOrDefault(q => q.IdArticulo == pedidoLinea.artCod);
                    if (productoDecreto != null)
                    {
                        impuesto = productoDecreto.PorcentageGeneralExo / 100;
                        esExento = true;
                    }
                }
                //fin de seccion decreto ejecutivo

                LineaPedidoDTO pedidoLinePunch = new LineaPedidoDTO();

                pedidoLinePunch.Documento = codigoPedido;
                pedidoLinePunch.IdArticulo = pedidoLinea.artCod;
                pedidoLinePunch.CantPedida = pedidoLinea.cantidad;

                //Se guarda como entregada siempre y cuando se realice la transaccion desde la tablet, si se realiza desde la web no se guarda como efectuado!!
                if (WebConfigurationManager.AppSettings["estadoPedido"].ToString().Equals("3"))
                {
                    // estadoPedido "3" stores every line as fully delivered; any other state
                    // leaves the delivered quantities at 0.
                    pedidoLinePunch.CantEntregada = pedidoLinea.cantidad;
                    pedidoLinePunch.CantEntrTotal = pedidoLinea.cantidad;
                }
                else
                {
                    pedidoLinePunch.CantEntregada = 0;
                    pedidoLinePunch.CantEntrTotal = 0;
                }

                pedidoLinePunch.CantEntrAnt = 0;

                // PrecioLista is the per-unit price, or the package price when pricePerTotalWeight
                // is on.
                pedidoLinePunch.PrecioLista = priceNDisc[0];
                

                //aqui se comparan los descuentos si el de la lista de precio es mayor a lo definido en el sistema se queda con el de la lista de precio
                if (activoDescEspeciales)
                {
                    // Discount precedence: with DescuentoEspecial the special discount applies,
                    // and it is 0 when none exists. Otherwise, if the client has group discounts,
                    // the one for the product's group applies, and a product outside those groups
                    // leaves Descuento unset. Failing both, the larger of the customer's and the
                    // list's discount wins, so 5 against 8 gives 8.
                    pedidoLinePunch.Descuento = getDescuento(clicod, pedidoLinea.artCod, connection, transaction);
                }
                else if (descuentosCLientePorGrupo.Count() > 0)
                {
                    DescuentoClienteGrupoProd descuentoGP = descuentosCLientePorGrupo.FirstOrDefault(q => q.IdGrupo == idGrupo);
                    if (descuentoGP != null)
                    {
                        pedidoLinePunch.Descuento = descuentoGP.Descuento;
                    }
                }
                else
                {
                    if (descuento > priceNDisc[1])
                    {
                        pedidoLinePunch.Descuento = descuento;
                    }
                    else
                    {
                        pedidoLinePunch.Descuento = priceNDisc[1];
                    }
                }

                // Example: 3 units at 1000 with 10% give monto 3000, montoDescuento 300, Total
                // 2700 and Subtotal 3000.
                decimal monto = pedidoLinea.cantidad * pedidoLinePunch.PrecioLista;
                decimal montoDescuento = monto * (pedidoLinePunch.Descuento / 100);

                

                // A line the client flags as exempt gets rate 0 unless a decree covers the
                // product. In that case the decree rate applies even though the line was flagged.
                if (pedidoLinea.exento && !esExento)
                    pedidoLinePunch.ImpVenta = 0;
                else {
                    pedidoLinePunch.ImpVenta = impuesto;
                }
                
                //calcular montos antes de meter los datos al sistema
                pedidoLinePunch.Total = (pedidoLinea.cantidad * pedidoLinePunch.PrecioLista) - montoDescuento;
                // Total is the same product as monto minus montoDescuento, and Subtotal keeps the
                // undiscounted amount that the header sums.
                pedidoLinePunch.Subtotal = monto;
                // Every line carries the order's exchange rate.
                pedidoLinePunch.TipoCambio = tipoCambio;

                pedidoLinePunch.IdItem = num;
                pedidoLinePunch.NombreArticulo = pedidoLinea.nombre;
                // EXENTO keeps the client's own flag even when a decree changed the rate.
                pedidoLinePunch.EXENTO = pedidoLinea.exento;

                list.Add(pedidoLinePunch);
                num++;
            }
            return list;

        }



        //busqueda del precio del articulo de acuerdo al idLista
        public List<decimal> getPrecioArticulo(string codigo, int idLista, SqlConnection connection, SqlTransaction transaction, out string idGrupo)
        {

            // Reads the unit price, list discount and product group of one article in one list, on
            // the caller's connection and transaction. The result is always a two-element list
            // with the price at index 0 and the discount at index 1. An unknown article yields [0,
            // 0] and idGrupo "". A NULL discount reads as 0, but a NULL price throws.
            List<decimal> response = new List<decimal>();
            decimal precio = 0;
            decimal descuento = 0;
            idGrupo = "";

            StringBuilder query = new StringBuilder("select lp.Precio, lp.Descuento, p.IdGrupo ");
            query.Append("from INPA006 lp ");
            query.Append("inner join INPA001 p on lp.IdArticulo = p.IdArticulo ");
            query.Append("where lp.IdLista = @IdLista and lp.IdArticulo = @IdArticulo ");


            using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
            {
                command.Parameters.Add(new SqlParameter("@IdLista", idLista));
                command.Parameters.Add(new SqlParameter("@IdArticulo", codigo));
                using (SqlDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        precio = (decimal)dataReader["Precio"];

                        if (dataReader["Descuento"] != DBNull.Value)
                        {
                            descuento = Convert.ToDecimal(dataReader["Descuento"]);
                        }

                        // idGrupo is returned as read, without trimming, and loadLines compares it
                        // with the group ids that getDescuentoPorGrupoProd trims.
                        idGrupo = dataReader["IdGrupo"].ToString();
                    }

                }
            }

            // Adding price and then discount fixes the index order that loadLines reads.
            response.Add(precio);
            response.Add(descuento);
            return response;

        }

        //buscar descuentos especiales
        public decimal getDescuento(string clicod, string artcod, SqlConnection connection, SqlTransaction transaction)
        {

            // Looks up the special discount percentage for a client and an article: 0 when none
            // exists, and the last row read when several match. It runs on the caller's
            // transaction and has no catch, so a failure propagates into the order's rollback.
            decimal descuento = 0;

            StringBuilder query = new StringBuilder("select d.Porcentaje from INMA009DE1 d ");
            query.Append("inner join INMA009DE2 c on d.IdDescuento = c.IdDescuento ");
            query.Append("where IdArticulo = @IdArticulo and  c.IdCliente = @CodigoCliente ");



            using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
            {
                command.Parameters.Add(new SqlParameter("@IdArticulo", artcod));
                command.Parameters.Add(new SqlParameter("@CodigoCliente", clicod));
                using (SqlDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // Porcentaje is cast to decimal without a NULL check.
                        descuento = (decimal)dataReader["Porcentaje"];
                    }

                }
            }

            return descuento;

        }

        public decimal ObtenerTipoDeCambio()
        {

            // Fetches today's buying exchange rate from a remote indicators service. On any
            // failure it falls back to the rate stored on the newest order, so a network outage
            // doesn't stop an order but can price it with an older rate.
            try
            {

                string respuesta = "";
                // Today's date, in dd/MM/yyyy, is used for both ends of the range, asking for a
                // single day's value.
                var fecha = DateTime.Today.ToString("dd/MM/yyyy");

                string baseURL = "https://gee.bccr.fi.cr/Indicadores/Suscripciones/WS/wsindicadoreseconomicos.asmx/ObtenerIndicadoresEconomicos?Indicador=318&FechaInicio=" + fecha
                    + "&FechaFinal=" + fecha
                    + "&Nombre=Compra" +
                    "&SubNiveles=N" +
                    "&CorreoElectronico=consultas@mailer.example" +
                    "&Token=<BCCR_TOKEN>";

                // The request is synchronous with the default timeout. In the order methods the
                // transaction and its number locks are already held while this waits.
                System.Net.WebRequest request = System.Net.WebRequest.Create(baseURL);
                request.Method = "GET";
                // Get response  
                using (System.IO.StreamReader sr = new System.IO.StreamReader(request.GetResponse().GetResponseStream()))
                {
                    respuesta = sr.ReadToEnd();
                }

                //Analisis del XML recibido
                System.Xml.XmlDocument xmlResp = new System.Xml.XmlDocument();
                // With no resolver, references inside the response are not fetched while it is
                // parsed.
                xmlResp.XmlResolver = null;
                xmlResp.LoadXml(respuesta); //Pasar a un XML el resultado de la consulta
                //Navegar en el XML hasta encontrar la etiqueta NUM_VALOR y pregunta siempre por el primer valor con el metodo SelectSingleNode
                decimal valorReturn = Math.Round(Convert.ToDecimal(xmlResp.SelectSingleNode("//NUM_VALOR").InnerText, new System.Globalization.CultureInfo("en-US")), 2);

                // The first NUM_VALOR element holds the rate. It is parsed with en-US rules, so
                // the dot is the decimal separator, and 512.3456 becomes 512.35. A missing element
                // makes InnerText throw, which triggers the fallback.
                return valorReturn;
            }
            catch (Exception ex)
            {
                // The fallback reads the database through ultimoTipoCambio.
                return ultimoTipoCambio();
            }


        }

        public decimal ultimoTipoCambio()
        {
            // Returns the TipoCambio of the most recent order by FechaPedido, or 0 when there are
            // no orders. It has no catch, so a database failure escapes ObtenerTipoDeCambio's
            // catch and reaches the order method, which rolls back.
            decimal respuesta = 0;
            StringBuilder query = new StringBuilder("select top 1 TipoCambio from VEMA005 order by FechaPedido desc ");
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandText = query.ToString();
                    command.CommandTimeout = 350;
                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // TOP 1 returns at most one row, and a NULL TipoCambio fails the cast.
                            respuesta = (decimal)dataReader["TipoCambio"];
                        }


                    }
                }
                connection.Close();
            }
            return respuesta;
        }

        public List<ClientSync> getActiveClients(string code)
        {
            // Returns every active client with salesperson, commission, credit limit and price
            // list. Unlike getClientbyId, a NULL commission reads as 0. Any failure returns null
            // without notification.
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<ClientSync> lista = new List<ClientSync>();
            try
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();
                command.CommandText = "select c.IdCliente, c.Descripcion, c.EMail, c.Direccion, c.LimiteColones, c.Descuento, v.IdVendedor, v.Comision1, c.Telefono, c.Plazo, c.IdListaPrecio from CCPA001 c left join VEPA002 z on z.IdZona = c.IdZona left join VEPA001 v on v.IdVendedor = z.IdVendedor where c.Activo = 1";

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        ClientSync cliente = new ClientSync();
                        cliente.ExternalId = reader["IdCliente"].ToString();
                        cliente.Username = reader["Descripcion"].ToString();
                        cliente.Email = reader["EMail"].ToString();
                        cliente.Direccion = reader["Direccion"].ToString();

                        if (reader["LimiteColones"] != DBNull.Value)
                        {
                            cliente.LimiteCredito = (decimal)reader["LimiteColones"];
                        }
                        else
                        {
                            cliente.LimiteCredito = 0;
                        }

                        if (reader["Descuento"] != DBNull.Value)
                        {
                            cliente.Descuento = Convert.ToDecimal(reader["Descuento"]);
                        }
                        else
                        {
                            cliente.Descuento = 0;
                        }

                        cliente.Transporte = 0;
                        cliente.Comision = reader["Comision1"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Comision1"]);
                        if (reader["IdVendedor"] == DBNull.Value)
                        {
                            cliente.Agente = 0;
                        }
                        else
                        {
                            cliente.Agente = Convert.ToInt32(reader["IdVendedor"]);
                        }

                        string nombreFantasia = reader["Descripcion"].ToString();
                        if (nombreFantasia != "")
                        {
                            cliente.NombreFantasia = nombreFantasia;
                        }
                        else
                        {
                            cliente.NombreFantasia = cliente.Username;
                        }

                        cliente.Telefono = reader["Telefono"].ToString();
                        cliente.Plazo = Convert.ToInt32(reader["Plazo"]);
                        cliente.NivelPrecio = reader["IdListaPrecio"].ToString();
                        lista.Add(cliente);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return lista;
            }
            catch (Exception)
            {
                connection.Close();
                return null;
            }
        }

        //Funcion para cargar todos los productos activos con saldo
        public List<ProductosSync> getActiveCatalog(string code)
        {
            // Returns every active product with positive general stock for offline use. With
            // ListaPrecios "S" no price list is joined and PrecioActual is 0; otherwise prices
            // come from list 1 only. ListaPrecios is read twice, and both reads must agree, since
            // PRECIO exists only in the second query.
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<ProductosSync> lista = new List<ProductosSync>();
            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                StringBuilder query = new StringBuilder("");

                // For one Compania value the same fixed product groups are applied as in
                // customSearch.
                if (WebConfigurationManager.AppSettings["ListaPrecios"].ToString().Equals("S"))
                {
                    query.Append("select p.Descripcion as DESCRIPCION, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.PrecioUltimaCompraC, p.PrecioCompraC, p.CantUnidDiferente, p.MontoDescuento, p.CodigoBarra, p.IdPresentacion ");
                    query.Append("from INPA001 p ");
                    query.Append("where p.Activo = 1 AND p.SaldoGeneral > 0 ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                    {
                        query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013')");
                    }
                }
                else
                {
                    query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.PrecioUltimaCompraC, p.PrecioCompraC, p.CantUnidDiferente, p.MontoDescuento, p.CodigoBarra, p.IdPresentacion ");
                    query.Append("from INPA001 p ");
                    query.Append("INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo ");
                    query.Append("where pr.IdLista = 1 AND p.Activo = 1 AND p.SaldoGeneral > 0 ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                    {
                        query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013')");
                    }
                }

                command.CommandText = query.ToString();

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        ProductosSync producto = new ProductosSync();

                        producto.Codigo = reader["ARTICULO"].ToString();
                        producto.Nombre = reader["DESCRIPCION"].ToString();
                        // A NULL stock becomes 0 and a NULL package size becomes 1, as in
                        // getProduct.
                        producto.Cantidad = Convert.ToInt32(reader["DISPONIBLE"] == DBNull.Value ? 0 : reader["DISPONIBLE"]);

                        if (reader["PrecioUltimaCompraC"] != DBNull.Value)
                        {
                            producto.PrecioAnterior = Convert.ToDecimal(reader["PrecioUltimaCompraC"]);
                        }
                        else
                        {
                            producto.PrecioAnterior = 0;
                        }

                        // Same ListaPrecios test as the query builder, so PRECIO is read only when
                        // it was selected.
                        if (WebConfigurationManager.AppSettings["ListaPrecios"].ToString().Equals("S"))
                        {
                            producto.PrecioActual = 0;
                        }
                        else
                        {
                            producto.PrecioActual = Convert.ToDecimal(reader["PRECIO"] == DBNull.Value ? 0 : reader["PRECIO"]);
                        }

                        producto.PrecioCosto = Convert.ToDecimal(reader["PrecioCompraC"] == DBNull.Value ? 0 : reader["PrecioCompraC"]);
                        producto.OrdenMinima = Convert.ToInt32(reader["CantUnidDiferente"] == DBNull.Value ? 1 : reader["CantUnidDiferente"]);
                        if (Convert.ToBoolean(reader["Impuesto"]))
                        {
                            producto.Exento = false;
                        }
                        else
                        {
                            producto.Exento = true;
                        }

                        producto.CantidadMinDesc = 1;
                        producto.DescuentoCantidad = Convert.ToDecimal(reader["MontoDescuento"]);

                        // Barcodes are trimmed here but not in getProduct or getProductChanges.
                        producto.CodigoBarras = reader["CodigoBarra"].ToString().Trim();
                        producto.idPresentacion = reader["IdPresentacion"].ToString();
                        lista.Add(producto);

                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return lista;

            }
            catch (Exception)
            {
                connection.Close();
                return null;
            }


        }

        //Funcion para sincronizar la informacion del cliente con el Web y el movil
        public List<ClientSync> syncClients(string code, int seconds)
        {
            // Returns every active client as a ClientSync marked active with an empty Agentes
            // string. The field mapping matches getActiveClients, and any failure returns null.
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<ClientSync> lista = new List<ClientSync>();
            try
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();
                DateTime time = DateTime.Now.AddSeconds(-1 * (seconds + 600));
                command.CommandText = "select c.IdCliente, c.Descripcion, c.EMail, c.Direccion, c.LimiteColones, c.Descuento, v.IdVendedor, v.Comision1, c.Telefono, c.Plazo, c.IdListaPrecio from CCPA001 c left join VEPA002 z on z.IdZona = c.IdZona left join VEPA001 v on v.IdVendedor = z.IdVendedor where c.Activo = 1";
                command.Parameters.AddWithValue("@TIME", time);

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        ClientSync cliente = new ClientSync();
                        cliente.ExternalId = reader["IdCliente"].ToString();
                        cliente.Username = reader["Descripcion"].ToString();
                        cliente.Email = reader["EMail"].ToString();
                        cliente.Direccion = reader["Direccion"].ToString();

                        if (reader["LimiteColones"] != DBNull.Value)
                        {
                            cliente.LimiteCredito = (decimal)reader["LimiteColones"];
                        }
                        else
                        {
                            cliente.LimiteCredito = 0;
                        }

                        if (reader["Descuento"] != DBNull.Value)
                        {
                            cliente.Descuento = Convert.ToDecimal(reader["Descuento"]);
                        }
                        else
                        {
                            cliente.Descuento = 0;
                        }

                        cliente.Transporte = 0;
                        cliente.Comision = reader["Comision1"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["Comision1"]);
                        if (reader["IdVendedor"] == DBNull.Value)
                        {
                            cliente.Agente = 0;
                        }
                        else
                        {
                            cliente.Agente = Convert.ToInt32(reader["IdVendedor"]);
                        }

                        string nombreFantasia = reader["Descripcion"].ToString();
                        if (nombreFantasia != "")
                        {
                            cliente.NombreFantasia = nombreFantasia;
                        }
                        else
                        {
                            cliente.NombreFantasia = cliente.Username;
                        }

                        cliente.Telefono = reader["Telefono"].ToString();
                        cliente.Plazo = Convert.ToInt32(reader["Plazo"]);
                        cliente.NivelPrecio = reader["IdListaPrecio"].ToString();
                        cliente.Agentes = "";
                        cliente.Activo = true;
                        lista.Add(cliente);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return lista;
            }
            catch (Exception)
            {
                connection.Close();
                return null;
            }
        }
        //Funcion para el historial de articulos de un cliente
        public List<ProductHistory> getProductHistory(string clienteId, string artcode)
        {
            // Lists a client's invoice lines for one article from the last year, newest first. It
            // uses the name and price stored on each invoice line, not the current product data.
            List<ProductHistory> lista = new List<ProductHistory>();
            StringBuilder query = new StringBuilder("select f.Fecha, f.Documento, l.IdArticulo, l.NombreArticulo, l.Cantidad, l.Precio ");
            query.Append("from VEDE001 l ");
            query.Append("inner join VEMA001 f on l.Documento = f.Documento ");
            query.Append("where f.IdCliente = @CLIENTE and l.IdArticulo = @SKU and f.Fecha > DATEADD(year,-1,GETDATE()) ");
            query.Append("order by f.Fecha desc ");

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        command.Parameters.Add(new SqlParameter("@CLIENTE", clienteId));
                        command.Parameters.Add(new SqlParameter("@SKU", artcode));
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                ProductHistory product = new ProductHistory();
                                product.FechaFact = (DateTime)dataReader["Fecha"];
                                product.CodigoFact = dataReader["Documento"].ToString();
                                product.Sku = dataReader["IdArticulo"].ToString();
                                product.Descripcion = dataReader["NombreArticulo"].ToString();
                                product.Cantidad = Convert.ToInt32(dataReader["Cantidad"]);
                                product.PrecioUnit = Convert.ToDouble(dataReader["Precio"]);
                                lista.Add(product);
                            }
                        }
                    }
                }
                return lista;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR EL HISTORIAL DEL PRODUCTO : " + artcode + ", PARA EL CLIENTE : " + clienteId + ";DESCRIPCION : " + e);
                return null;
            }
        }

        public List<Productos> getBestSellers(string clienteId)
        {
            // Finds up to 30 articles invoiced most often in the last 180 days that this client
            // hasn't bought in that window, then prices them for the client through fillProds.
            // COUNT counts invoice lines, not units, so an article on 50 single-unit invoices
            // outranks one on 10 invoices of 100 units.
            SqlConnection connection = new SqlConnection(this.ConnectionString);

            List<string> prods = new List<string>();

            try
            {
                connection.Open();
                SqlCommand command = connection.CreateCommand();

                StringBuilder query = new StringBuilder("SELECT TOP(30) COUNT(li.IdArticulo) AS TotalQuantity, LTRIM(RTRIM(li.IdArticulo)) as IdArticulo ");
                query.Append("from VEDE001 li ");
                query.Append("inner join CCMA001 f on li.Documento = f.Documento ");
                // GETDATE()-180 subtracts days. The same window is used inside the NOT IN, so only
                // recent purchases by the client exclude an article.
                query.Append("WHERE f.FECHA > GETDATE()-180 AND  li.IdArticulo NOT IN ");
                query.Append("(select li.IdArticulo from VEDE001 li ");
                query.Append("inner join CCMA001 f on li.Documento = f.Documento ");
                query.Append("where f.IdCliente = @CLIENTE and f.FECHA > GETDATE()-180) ");
                query.Append("GROUP BY li.IdArticulo ");
                query.Append("ORDER BY TotalQuantity DESC ");
                command.CommandText = query.ToString();
                command.Parameters.AddWithValue("@CLIENTE", clienteId);

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        prods.Add(reader["IdArticulo"].ToString());
                    }

                }
                reader.Close();
                command.Dispose();
                connection.Close();

                return fillProds(prods, clienteId);
            }
            catch (Exception e)
            {
                connection.Close();
                return null;
            }
        }

        public List<Productos> fillProds(List<string> prods, string clienteId)
        {
            // Prices and stocks a list of skus for a client's price list. Any failure returns
            // null.
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<Productos> list = new List<Productos>();

            // An empty list returns at once, because IN () with no parameters would be invalid
            // SQL.
            if (prods.Count() > 0)
            {
                try
                {
                    connection.Open();
                    SqlCommand command = connection.CreateCommand();

                    //Consulta el maximo de dias para sacarle vencimiento a los pedidos
                    string maxDias = WebConfigurationManager.AppSettings["MaxDiasPedido"].ToString();
                    //buscamos la cantidad pendiente de entregas
                    StringBuilder cantidadPedida = new StringBuilder("");
                    if (maxDias != null && Convert.ToInt32(maxDias) > 0)
                    {
                        cantidadPedida.Append(", (select COALESCE(SUM(l.CantPedida),0) from VEDE007 l ");
                        cantidadPedida.Append("inner join VEMA005 pr on l.documento = pr.documento ");
                        cantidadPedida.Append("where pr.Estado NOT IN (4,6) and l.IdArticulo = p.IdArticulo and pr.FechaPedido >= GETDATE()-" + maxDias + ") as CantidadPedida ");
                    }

                    StringBuilder query = new StringBuilder("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.SaldoGeneral as DISPONIBLE, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.CantUnidDiferente, p.IdPresentacion ");
                    query.AppendFormat(" {0} ", cantidadPedida);
                    query.Append("from INPA001 p ");
                    query.Append("INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo ");
                    // {0} stays literal here because Append does no formatting. String.Format
                    // fills it with the parameter names just before the query runs.
                    query.Append("where p.IdArticulo IN ({0}) AND pr.IdLista = @IdLista AND p.Activo = 1 ");

                    List<string> parameterList = new List<string>();
                    int i = 0;
                    string parametro = "";

                    foreach (string sku in prods)
                    {
                        // Names start at @idParam0, so three skus give IN
                        // (@idParam0,@idParam1,@idParam2).
                        parametro = "@idParam" + i.ToString();
                        command.Parameters.AddWithValue(parametro, sku);
                        parameterList.Add(parametro);
                        i = i + 1;
                    }

                    // BuscarCliente opens a second connection while this one is still open. An
                    // unknown client gives the default IdListaPrecio of 0.
                    int idLista = BuscarCliente(clienteId).IdListaPrecio;

                    command.Parameters.AddWithValue("@IdLista", idLista);


                    // There is no ORDER BY, so rows don't come back in best-seller rank.
                    command.CommandText = String.Format(query.ToString(), String.Join(",", parameterList));

                    SqlDataReader reader = command.ExecuteReader();

                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            Productos producto = new Productos();

                            producto.Name = reader["DESCRIPCION"].ToString();
                            if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                            {
                                producto.Price = (decimal)reader["PRECIO"] * Convert.ToInt32(reader["CantUnidDiferente"]);
                            }
                            else
                            {
                                producto.Price = (decimal)reader["PRECIO"];
                            }

                            int cantidadPeds = 0;
                            if (Convert.ToInt32(maxDias) > 0)
                            {
                                cantidadPeds = Convert.ToInt32(reader["CantidadPedida"]);
                            }

                            // Unlike customSearch, pending orders are subtracted without clamping,
                            // so Qty can be negative: 5 − 8 gives −3.
                            producto.Qty = Convert.ToInt32(reader["DISPONIBLE"]) - cantidadPeds;

                            producto.Sku = reader["ID"].ToString();
                            if (Convert.ToBoolean(reader["IMPUESTO"]))
                            {
                                producto.Exento = "N";
                            }
                            else
                            {
                                producto.Exento = "S";
                            }
                            producto.idPresentacion = Convert.ToInt32(reader["IdPresentacion"]);
                            list.Add(producto);
                        }
                    }
                    reader.Close();
                    command.Dispose();
                    connection.Close();

                    return list;
                }
                catch (Exception e)
                {
                    connection.Close();
                    return null;
                }
            }
            else
            {
                return list;
            }
        }

        //Funcion para cargar todos los productos activos con saldo
        public List<Productos> getOfflineCatalog(string code)
        {
            // Returns the active, in-stock catalog as Productos for offline mode. Price is 0 with
            // ListaPrecios "S"; otherwise list 1 prices are used, with warehouse stock when
            // multiBodega is on. Qty is the raw stock, not reduced by pending orders. Failures are
            // mailed and return null.
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<Productos> list = new List<Productos>();

            string multibodega = WebConfigurationManager.AppSettings["multiBodega"];

            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                StringBuilder query = new StringBuilder("");

                if (WebConfigurationManager.AppSettings["ListaPrecios"].ToString().Equals("S"))
                {
                    query.Append("select p.Descripcion as DESCRIPCION, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.IdPresentacion ");
                    query.Append("from INPA001 p ");
                    query.Append("where p.Activo = 1 AND p.SaldoGeneral > 0 ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                    {
                        query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013')");
                    }
                }
                else
                {
                    if (multibodega != null && multibodega.ToString().Equals("S"))
                    {
                        query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, bod.Saldo as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.IdPresentacion ");
                    }
                    else
                    {
                        query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.IdPresentacion ");
                    }
                    
                    query.Append("from INPA001 p ");
                    query.Append("INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo ");
                    if (multibodega != null && multibodega.ToString().Equals("S"))
                    {
                        query.Append("INNER JOIN INDE001 bod on bod.IdArticulo = p.IdArticulo ");
                    }
                        
                    // The positive-stock test uses SaldoGeneral even when Qty comes from the
                    // warehouse row, so a product can be listed with warehouse stock 0.
                    query.Append("where pr.IdLista = 1 AND p.Activo = 1 AND p.SaldoGeneral > 0 ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                    {
                        query.Append(" AND IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                    }
                    if (multibodega != null && multibodega.ToString().Equals("S"))
                    {
                        query.AppendFormat(" AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                    }
                }

                command.CommandText = query.ToString();

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {

                        Productos producto = new Productos();
                        producto.Name = reader["DESCRIPCION"].ToString();

                        // Same ListaPrecios test as the builder, so PRECIO is read only when it
                        // was selected.
                        if (WebConfigurationManager.AppSettings["ListaPrecios"].ToString().Equals("S"))
                        {
                            producto.Price = 0;
                        }
                        else
                        {
                            producto.Price = (decimal)reader["PRECIO"];
                        }


                        producto.Qty = Convert.ToInt32(reader["DISPONIBLE"]);
                        producto.Sku = reader["ID"].ToString();
                        if (Convert.ToBoolean(reader["IMPUESTO"]))
                        {
                            producto.Exento = "N";
                        }
                        else
                        {
                            producto.Exento = "S";
                        }
                        producto.idPresentacion = Convert.ToInt32(reader["IdPresentacion"]);
                        list.Add(producto);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return list;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Error al sincronizar los productos con el modo offline, DESCRIPCION : " + e);
                connection.Close();
                return null;
            }
        }

        public List<Productos> getFullCatalogPricesByCustomer(string customerExternalId)
        {
            // Returns the active, in-stock catalog priced for one customer. With ListaPrecios "S"
            // the customer's list is used; otherwise list 1, with warehouse stock when multiBodega
            // is on. An empty id throws before any query, and later failures are mailed and return
            // null.
            SqlConnection connection = new SqlConnection(ConnectionString);
            List<Productos> list = new List<Productos>();
            string multibodega = WebConfigurationManager.AppSettings["multiBodega"];

            if (string.IsNullOrEmpty(customerExternalId))
            {
                throw new Exception("Imposible obtener el catalogo, customerExternalId es requerido.");
            }

            // BuscarCliente runs outside the try, so its exceptions reach the caller without being
            // mailed.
            ClienteCompletoDTO customer = BuscarCliente(customerExternalId);

            if (customer == null)
            {
                throw new Exception("Imposible obtener el catalogo, customerExternalId " + customerExternalId + " no existe.");
            }

            try
            {
                connection.Open();

                SqlCommand command = connection.CreateCommand();

                StringBuilder query = new StringBuilder("");

                // With ListaPrecios "S" the warehouse option is ignored and stock always comes
                // from SaldoGeneral.
                if (WebConfigurationManager.AppSettings["ListaPrecios"].ToString().Equals("S"))
                {
                    query.Append(" select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.CantUnidDiferente as UNIDAD, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.MontoImpuesto ");
                    query.Append(" from INPA001 p ");
                    query.Append(" inner join INPA006 pr on p.IdArticulo = pr.IdArticulo ");
                    query.Append(" where p.Activo = 1 AND p.SaldoGeneral > 0  ");

                    query.Append(" AND pr.IdLista = @IdLista ");

                    if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                    {
                        query.Append(" and IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013')");
                    }
                }
                else
                {
                    if (multibodega != null && multibodega.ToString().Equals("S"))
                    {
                        query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.CantUnidDiferente as UNIDAD, bod.Saldo as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.MontoImpuesto ");
                    }
                    else
                    {
                        query.Append("select p.Descripcion as DESCRIPCION, pr.Precio as PRECIO, p.CantUnidDiferente as UNIDAD, p.SaldoGeneral as DISPONIBLE, LTRIM(RTRIM(p.IdArticulo)) as ARTICULO, p.Impuesto as IMPUESTO, LTRIM(RTRIM(p.IdArticulo)) as ID, p.MontoImpuesto ");
                    }
                    
                    query.Append(" from INPA001 p ");
                    query.Append(" INNER JOIN INPA006 pr on pr.IdArticulo = p.IdArticulo ");
                    if (multibodega != null && multibodega.ToString().Equals("S"))
                    {
                        query.Append(" INNER JOIN INDE001 bod on bod.IdArticulo = p.IdArticulo ");
                    }
                    
                    query.Append(" where pr.IdLista = 1 AND p.Activo = 1 AND p.SaldoGeneral > 0 ");
                    if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
                    {
                        query.Append(" AND IdGrupo IN('0041', '0007', '0006', '0026', '0003', '0012', '0013') ");
                    }
                    if (multibodega != null && multibodega.ToString().Equals("S"))
                    {
                        query.AppendFormat(" AND bod.IdBodega = {0} ", WebConfigurationManager.AppSettings["bodegaPrincipal"].ToString());
                    }
                    
                }

                command.CommandText = query.ToString();

                if (WebConfigurationManager.AppSettings["ListaPrecios"].ToString().Equals("S"))
                {
                    // @IdLista is bound only when the query text refers to it.
                    command.Parameters.Add(new SqlParameter("@IdLista", customer.IdListaPrecio));
                }

                SqlDataReader reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Productos producto = new Productos();
                        producto.Name = reader["DESCRIPCION"].ToString();

                        // With pricePerTotalWeight, price and quantity are both stated per
                        // package. 100 per unit with UNIDAD 12 and 25 in stock gives price 1200
                        // and Qty 2, since integer division drops the remainder. UNIDAD 0 divides
                        // by zero, and the call returns null.
                        if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                        {
                            producto.Price = (decimal)reader["PRECIO"] * Convert.ToInt32(reader["UNIDAD"]);
                            producto.Qty = Convert.ToInt32(reader["DISPONIBLE"]) / Convert.ToInt32(reader["UNIDAD"]);
                        }
                        else
                        {
                            producto.Price = (decimal)reader["PRECIO"];
                            producto.Qty = Convert.ToInt32(reader["DISPONIBLE"]);
                        }
                        producto.Sku = reader["ID"].ToString();
                        if (Convert.ToBoolean(reader["IMPUESTO"]))
                        {
                            producto.Exento = "N";
                        }
                        else
                        {
                            producto.Exento = "S";
                        }
                        // MontoImpuesto has no NULL check.
                        producto.Impuesto = Convert.ToDecimal(reader["MontoImpuesto"]);
                        list.Add(producto);
                    }
                }
                reader.Close();
                command.Dispose();
                connection.Close();
                return list;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta(string.Format("Error al sincronizar los productos con el modo offline (getFullCatalogPricesByCustomer) para el cliente {0}, con la lista de precio {1}. Error : ", customerExternalId, customer.IdListaPrecio) + e.Message);
                connection.Close();
                return null;
            }
        }

        public static string GetFileExtension(string base64String)
        {
            // Compares the first five Base64 characters, upper-cased, with a fixed table of
            // prefixes and returns the matching extension. Because of the upper-casing, the table
            // entries must be written in upper case. Input shorter than five characters makes
            // Substring throw ArgumentOutOfRangeException.
            var data = base64String.Substring(0, 5);

            switch (data.ToUpper())
            {
                case "IVBOR":
                    return "png";
                case "/9J/4":
                    return "jpg";
                case "AAAAF":
                    return "mp4";
                case "JVBER":
                    return "pdf";
                case "AAABA":
                    return "ico";
                case "UMFYI":
                    return "rar";
                case "E1XYD":
                    return "rtf";
                case "U1PKC":
                    return "txt";
                case "MQOWM":
                    return "srt";
                case "77U/M":
                    return "srt";
            }
            // Unknown prefixes give an empty string, which getProductImages sends unchanged as the
            // extension.
            return String.Empty;
        }

        public FacturasVencidasCheckJSON checkFacturasVencidas(string clienteId) {

            // Reports whether the client has an open invoice older than the client's Plazo. When
            // none exists the result is false and has no document.
            FacturasVencidasCheckJSON resultado = new FacturasVencidasCheckJSON();
            resultado.facturasVencidas = false;

            // CONVERT(INT, date) gives a whole-day number, so the difference is the number of days
            // since the invoice. Plazo 30 and an invoice 45 days old give DiasActiva 45, which
            // counts as overdue. TOP 1 has no ORDER BY, so any one overdue invoice may be
            // reported.
            StringBuilder query = new StringBuilder("select top 1 c.Documento, cli.Plazo , (CONVERT(INT, getdate()) - CONVERT(INT, c.Fecha)) as DiasActiva ");
            query.Append("from CCMA001 c ");
            query.Append("inner join CCPA001 cli on c.IdCliente = cli.IdCliente ");
            query.Append("where c.IdCliente = @CLICOD and Saldo > 0 and cli.Plazo < (CONVERT(INT, getdate()) - CONVERT(INT, c.Fecha)) ");

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        command.Parameters.Add(new SqlParameter("CLICOD", clienteId));
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                // TOP 1 means the loop reads at most one row, and finding one sets
                                // facturasVencidas to true.
                                resultado.documento = dataReader["Documento"].ToString();
                                resultado.plazo = Convert.ToInt32(dataReader["Plazo"]);
                                resultado.diasVencida = Convert.ToInt32(dataReader["DiasActiva"]);
                                resultado.facturasVencidas = true;
                            }
                        }
                    }
                }
                return resultado;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS (checkFacturasVencidas) AL CHEQUEAR SI EL CLIENTE : " + clienteId + ", TIENE FACTURAS VENCIDAS; DESCRIPCION : " + e);
                return null;
            }
        }

        public List<OrderItemJSON> getOrderItems(string codigoPedido)
        {
            // Returns an order's lines with the price they were sold at and the current price from
            // the client's present list. The inner join drops any line whose article is no longer
            // in that list.
            List<OrderItemJSON> list = new List<OrderItemJSON>();

            StringBuilder query = new StringBuilder("select lin.CantPedida, p.Descripcion, lin.Total, lin.PrecioLista, lin.IdArticulo, pre.Precio, p.CantUnidDiferente ");
            query.Append("from VEDE007 lin ");
            query.Append("inner join VEMA005 doc on lin.Documento = doc.Documento ");
            query.Append("inner join CCPA001 cli on doc.IdCliente = cli.IdCliente ");
            query.Append("inner join INPA006 pre on pre.IdLista = cli.IdListaPrecio and pre.IdArticulo = lin.IdArticulo ");
            query.Append("inner join INPA001 p on pre.IdArticulo = p.IdArticulo ");
            query.Append("where lin.Documento = @Documento  ");
            if (WebConfigurationManager.AppSettings["Compania"].ToString().Equals("Rennetix"))
            {
                query.Append("order by p.CantUnidDiferente desc ");
            }
            try
            {
                string documento = codigoPedido.Trim();
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        command.Parameters.Add(new SqlParameter("Documento", documento));
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                OrderItemJSON item = new OrderItemJSON();
                                // Id is always 0; the lines are identified by Sku.
                                item.Id = 0;
                                item.Quantity = Convert.ToInt32(dataReader["CantPedida"]);
                                item.Name = dataReader["Descripcion"].ToString();
                                item.Total = Convert.ToDecimal(dataReader["Total"]);
                                item.SoldPrice = Convert.ToDecimal(dataReader["PrecioLista"]);
                                item.Diference = 0;
                                item.Sku = dataReader["IdArticulo"].ToString();
                                if (WebConfigurationManager.AppSettings["pricePerTotalWeight"].ToString().Equals("S"))
                                {
                                    // pricePerTotalWeight scales the current price to the package,
                                    // so it compares with PrecioLista, which loadLines stored
                                    // already scaled.
                                    item.CurrentPrice = ((decimal)dataReader["Precio"]) * Convert.ToInt32(dataReader["CantUnidDiferente"]);
                                }
                                else
                                {
                                    item.CurrentPrice = (decimal)dataReader["Precio"];
                                }



                                // Diference is the current price minus the sold price: sold at 900
                                // and now 1000 gives 100. Equal prices leave it 0.
                                if (item.SoldPrice != item.CurrentPrice)
                                {
                                    item.Diference = item.CurrentPrice - item.SoldPrice;
                                }
                                list.Add(item);
                            }
                        }
                    }
                }
                return list;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS AL CONSULTAR LAS LINEAS DEL PEDIDO : " + codigoPedido + "DESCRIPCION : " + e);
                return null;
            }
        }

        public List<UnidadMedida> getUnidadesMedida()
        {
            // Returns every unit-of-measure row as id and description, or null after mailing on
            // failure.
            List<UnidadMedida> list = new List<UnidadMedida>();

            StringBuilder query = new StringBuilder("select * from INPA003 ");

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                UnidadMedida unidadMedida = new UnidadMedida();
                                unidadMedida.idPresentacion = Convert.ToInt32(dataReader["IdPresentacion"]);
                                unidadMedida.Descripcion = dataReader["Descripcion"].ToString();
                                list.Add(unidadMedida);
                            }
                        }
                    }
                }
                return list;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("ERROR WS al consultar las unidades de medida. " + e);
                return null;
            }
        }

        /// <summary>
        /// Reads an order header by number from the given table. The result has a null Documento
        /// when no header exists, "error" when the query failed, and the stored amounts otherwise.
        /// tablename is written into the SQL text; within this class it is only ever one of the
        /// header tables chosen by insertaMovil.
        /// </summary>
        public CabeceraPedidoLorleno checkConsecutivo(string consecutivo, string tablename)
        {
            StringBuilder query = new StringBuilder("select Documento, DescExento, DescGravado, MontoExento, MontoGravado, ImpVenta ");
            query.AppendFormat("from {0} ", tablename);
            query.Append("where Documento = @Consecutivo ");

            CabeceraPedidoLorleno response = new CabeceraPedidoLorleno();
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        command.Parameters.Add(new SqlParameter("Consecutivo", consecutivo));
                        using (SqlDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {

                                response.Documento = dataReader["Documento"].ToString();
                                response.DescuentoExento = Convert.ToDecimal(dataReader["DescExento"]);
                                response.DescuentoGravado = Convert.ToDecimal(dataReader["DescGravado"]);
                                response.MontoExento = Convert.ToDecimal(dataReader["MontoExento"]);
                                response.MontoGravado = Convert.ToDecimal(dataReader["MontoGravado"]);
                                response.ImpVenta = Convert.ToDecimal(dataReader["ImpVenta"]);
                            }
                        }
                    }
                }
                return response;
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Error al consultar si existe el consecutivo TRIQUITRAQUE (checkConsecutivo(string consecutivo, string tablename)) del pedido. Error : " + e.InnerException);
                response.Documento = "error";
                return response;
            }
        }

        /// <summary>
        /// Creates or extends an order whose number is supplied by the caller in
        /// pedido.consecutivo. When checkConsecutivo finds no header, a new one is inserted, dated
        /// 1900-01-01. When one exists, the new amounts are added onto it and the lines are merged
        /// by article. Lines are priced by loadLines as in insertaPedido, all writes share one
        /// transaction, and the number is returned on success, or "Error" after mailing.
        /// </summary>
        public string insertaPedidoTriquitraque(string json)
        {
            string insertaEn = ((string.Empty + WebConfigurationManager.AppSettings["insertaMovil"]).Equals("S") ? "VEMA005Movil" : "VEMA005");
            //STring Builder para guardar el proceso de este metodo
            string tipoInsercion = "";
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Pedido pedido = ser.Deserialize<Pedido>(json);

            // The existence check runs on its own connection before the transaction opens.
            CabeceraPedidoLorleno documentoLorleno = checkConsecutivo(pedido.consecutivo, insertaEn);

            bool banderaCabecera = true;
            // A failed lookup stops here, before any write.
            if (documentoLorleno.Documento != null && documentoLorleno.Documento.Equals("error"))
            {
                return "Error";
            }
            StringBuilder queryCabecera = new StringBuilder("");
            if (string.IsNullOrEmpty(documentoLorleno.Documento))
            {
                /*insert query*/
                queryCabecera.AppendFormat("insert into {0} (Documento, IdCliente, IdContacto, FechaPedido, FechaDespacho, Estado, Cotizacion, IdMoneda, IdVendedor, DescExento, DescGravado, MontoExento, MontoGravado, ImpVenta, TipoCambio, Observaciones, Realizador, IdBodega, IdRuta, Redondeo, Multiplo, Plazo, NombreCliente) ", insertaEn);
                queryCabecera.Append("values (@Documento, @IdCliente, @IdContacto, @FechaPedido, @FechaDespacho, @Estado, @Cotizacion, @IdMoneda, @IdVendedor, @DescExento, @DescGravado, @MontoExento, @MontoGravado, @ImpVenta, @TipoCambio, @Observaciones, @Realizador, @IdBodega, @IdRuta, @Redondeo, @Multiplo, @Plazo, @NombreCliente) ");
                tipoInsercion = "insercion";
            }
            else
            {
                // Amounts are added with +=, so calling twice with the same lines adds them twice.
                queryCabecera.AppendFormat("update {0} set DescExento += @DescExento, DescGravado += @DescGravado, MontoExento += @MontoExento , MontoGravado += @MontoGravado , ImpVenta += @ImpVenta where Documento = @Documento ", insertaEn);
                tipoInsercion = "actualizacion";
                // banderaCabecera false tells InsertarPedidoLineaTriquitraque to merge the lines
                // into the existing order instead of inserting every one.
                banderaCabecera = false;
            }

            StringBuilder proceso = new StringBuilder("");

            //Conexion del metodo
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                //Guarda comandos de consulta del sqsl
                SqlCommand command = connection.CreateCommand();
                //Variable tipo Transaccion
                SqlTransaction transaction = null;

                try
                {
                    proceso.AppendFormat("\n INICIO de la {0} \n ", tipoInsercion);
                    //Variables de apoyo para guardar las operacioens de comparacion
                    decimal subtotales = 0;
                    decimal descuentosGravados = 0;
                    decimal descuentosExentos = 0;
                    decimal totalExcentos = 0;
                    decimal totalGravados = 0;
                    decimal totalImpuestos = 0;

                    connection.Open();
                    transaction = connection.BeginTransaction();

                    command.Connection = connection;
                    command.Transaction = transaction;
                    command.CommandText = queryCabecera.ToString();

                    if (pedido.agente == -1)
                    {
                        pedido.agente = 1;
                    }

                    //Se busca la informacion del cliente
                    ClienteCompletoDTO customer = BuscarCliente(pedido.cliCod);

                    //buscar precio de dolar
                    decimal tipoCambio = ObtenerTipoDeCambio();

                    //llenado de las lineas de pedidos
                    List<LineaPedidoDTO> lines = loadLines(pedido.consecutivo, Convert.ToDecimal(customer.Descuento), pedido.lineas, connection, transaction, customer.IdListaPrecio, tipoCambio, pedido.cliCod);


                    //inicio seccion para el decreto ejecutivo
                    string DescuentoGPActivo = WebConfigurationManager.AppSettings["DescuentoClienteGrupoProductos"];
                    bool DescuentoGp = ((DescuentoGPActivo != null && DescuentoGPActivo.ToString().Equals("S")) ? true : false);

                    string DescuentoEsp = WebConfigurationManager.AppSettings["DescuentoEspecial"];
                    bool DescuentoEspecial = ((DescuentoEsp != null && DescuentoEsp.ToString().Equals("S")) ? true : false);

                    //se recorre el arreglo de las lineas de los pedidos
                    foreach (var line in lines)
                    {
                        //opeaciones para determinar los montos

                        if (line.ImpVenta > 0) //Es gravado
                        {
                            totalGravados += line.Subtotal;

                            totalImpuestos += (line.Total * line.ImpVenta);

                            if (line.Descuento > 0)
                            {
                                decimal descContabilizado = (line.Subtotal) * (line.Descuento / 100);

                                descuentosGravados += descContabilizado;
                            }
                        }
                        else   //Es exento
                        {
                            totalExcentos += line.Subtotal;

                            if (line.Descuento > 0)
                            {
                                decimal descContabilizado = (line.Subtotal) * (line.Descuento / 100);

                                descuentosExentos += descContabilizado;
                            }
                        }
                        subtotales += line.Subtotal;
                    }
                    // Header discounts follow the same rule as in insertaPedido: with neither
                    // per-line mode on, they are recomputed from the customer's discount.
                    if (!DescuentoGp && !DescuentoEspecial)
                    {
                        decimal descuentoTotal = Math.Round((subtotales * Convert.ToDecimal(customer.Descuento / 100)), 2);

                        descuentosGravados = Math.Round((totalGravados * Convert.ToDecimal(customer.Descuento / 100)), 2);

                        descuentosExentos = descuentoTotal - descuentosGravados;

                    }
                    //restar al monto de totalGravados el monto de descuentosGravados

                    totalGravados = totalGravados - descuentosGravados;
                    //fin seccion para decreto ejecutivo
                    DateTime fecha = new DateTime(1900, 1, 1);
                    //Se asigna los parametros para el query de insert del pedido
                    command.Parameters.Add(new SqlParameter("@Documento", pedido.consecutivo));
                    command.Parameters.Add(new SqlParameter("@IdCliente", pedido.cliCod));
                    command.Parameters.Add(new SqlParameter("@IdContacto", (object)0));
                    // Both dates are stored as 1900-01-01. updateOrderDate in this class is what
                    // later sets them to today's date.
                    command.Parameters.Add(new SqlParameter("@FechaPedido", fecha));
                    command.Parameters.Add(new SqlParameter("@FechaDespacho", fecha));
                    command.Parameters.Add(new SqlParameter("@Estado", WebConfigurationManager.AppSettings["estadoPedido"].ToString()));
                    command.Parameters.Add(new SqlParameter("@Cotizacion", ""));
                    command.Parameters.Add(new SqlParameter("@IdMoneda", 1));
                    command.Parameters.Add(new SqlParameter("@IdVendedor", pedido.agente));
                    command.Parameters.Add(new SqlParameter("@DescExento", descuentosExentos));
                    command.Parameters.Add(new SqlParameter("@DescGravado", descuentosGravados));
                    command.Parameters.Add(new SqlParameter("@MontoExento", totalExcentos));
                    // Adding descuentosGravados back cancels the subtraction above, so this header
                    // stores the taxable subtotal before discount, for example 3000 rather than
                    // 2700, unlike insertaPedido.
                    command.Parameters.Add(new SqlParameter("@MontoGravado", (totalGravados + descuentosGravados)));
                    // The tax total is stored here without rounding.
                    command.Parameters.Add(new SqlParameter("@ImpVenta", totalImpuestos));
                    command.Parameters.Add(new SqlParameter("@TipoCambio", tipoCambio));
                    command.Parameters.Add(new SqlParameter("@Observaciones", pedido.observaciones));
                    command.Parameters.Add(new SqlParameter("@Realizador", "Pedido realizado por: " + pedido.agente));
                    // The warehouse is always 1 here; multiBodega isn't consulted.
                    command.Parameters.Add(new SqlParameter("@IdBodega", 1));
                    command.Parameters.Add(new SqlParameter("@IdRuta", customer.IdZona));
                    command.Parameters.Add(new SqlParameter("@Redondeo", (object)0.00M));
                    command.Parameters.Add(new SqlParameter("@Multiplo", (object)0));
                    command.Parameters.Add(new SqlParameter("@NombreCliente", customer.Nombre));
                    command.Parameters.Add(new SqlParameter("@Plazo", customer.Plazo));

                    proceso.AppendFormat("{0} cabecera \n ", tipoInsercion);
                    //Ejecutar la insercion de la cabecera
                    if (command.ExecuteNonQuery() > 0)
                    {
                        proceso.AppendFormat("cabecera {0} con exito \n ", tipoInsercion);
                        proceso.Append("insertando lineas \n ");
                        //Realizar la insercion de las lineas del pedido
                        bool resultado = InsertarPedidoLineaTriquitraque(lines, connection, transaction, banderaCabecera);
                        proceso.Append("lineas insertadas con exito \n ");

                        // A false result means InsertarPedidoLineaTriquitraque has already rolled
                        // back and mailed, so this path returns without committing.
                        if (resultado)
                        {
                            transaction.Commit();
                            return pedido.consecutivo;
                        }
                        else
                        {
                            valsanorErrorNotificationBeta(string.Format("Error {0} pedido codigo : " + pedido.consecutivo + "; para el cliente ("
                                + pedido.cliCod + "). !!!!!!!!!!!!!!!ERROR INSERTANDO LINEAS DE PEDIDO!!!!!!!!!!!!!! ", tipoInsercion));
                            return "Error";
                        }

                    }

                    // Reached when the header statement affects no row, for example an update
                    // whose document disappeared after the check. Nothing is committed.
                    valsanorErrorNotificationBeta(string.Format("Error {0} pedido codigo : " +
                        pedido.consecutivo + "; para el cliente (" + pedido.cliCod + ").", tipoInsercion));
                    return "Error";

                }
                catch (Exception ex)
                {
                    valsanorErrorNotificationBeta("Error insertando cabecera del pedido para el cliente : " + pedido.cliCod + " del agente : " + pedido.agente + "; Error : " + ex.ToString() + ". Descripcion del proceso : " + proceso.ToString());
                    try
                    {
                        transaction.Rollback();
                        connection.Close();
                        return "Error";
                    }
                    catch (Exception exc)
                    {
                        connection.Close();
                        return "Error";
                    }
                }
            }
        }

        /// <summary>
        /// Writes each line for insertaPedidoTriquitraque. For a new order every line is inserted
        /// with the text built first. For an existing order each article is checked first and is
        /// either added to its existing line, with quantities and total increased and the discount
        /// replaced, or inserted. On the first failure it rolls back the caller's transaction
        /// itself, mails, and returns false.
        /// </summary>
        private bool InsertarPedidoLineaTriquitraque(List<LineaPedidoDTO> lineas, SqlConnection connection, SqlTransaction transaction, bool nuevoPedido)
        {
            string insertaEn = ((string.Empty + WebConfigurationManager.AppSettings["insertaMovil"]).Equals("S") ? "VEDE007Movil" : "VEDE007");
            bool bandera = true;
            //Query de la linea
            StringBuilder queryLinea = new StringBuilder("");
            queryLinea.AppendFormat("insert into {0} (Documento, IdArticulo, CantPedida, CantEntregada, CantEntrAnt, CantEntrTotal, PrecioLista, Descuento, Total, ImpVenta, TipoCambio, IdItem, NombreArticulo) ", insertaEn);
            queryLinea.Append("VALUES (@Documento, @IdArticulo, @CantPedida, @CantEntregada, @CantEntrAnt, @CantEntrTotal, @PrecioLista, @Descuento, @Total, @ImpVenta, @TipoCambio, @IdItem, @NombreArticulo) ");

            //For de las lineas
            foreach (LineaPedidoDTO line in lineas)
            {
                //Verificacion si el pedido existia o no para que la insercion sea o no en forma de actualizacion
                if (!nuevoPedido)
                {
                    bool existeProducto = checkProductoExiste(line.Documento, insertaEn, line.IdArticulo, connection, transaction);
                    // The query is rebuilt for each line only for existing orders; a new order
                    // reuses the insert text built above.
                    queryLinea.Clear();
                    if (existeProducto)
                    {
                        // Existing line example: 2 ordered plus 3 new gives CantPedida 5, and
                        // Total grows by the new line's total. PrecioLista and ImpVenta keep their
                        // stored values.
                        queryLinea.AppendFormat("update {0} set CantPedida += @CantPedida, CantEntregada += @CantEntregada, CantEntrTotal +=@CantEntrTotal, Descuento = @Descuento, Total += @Total where Documento = @Documento and IdArticulo = @IdArticulo ", insertaEn);
                    }
                    else
                    {
                        queryLinea.AppendFormat("insert into {0} (Documento, IdArticulo, CantPedida, CantEntregada, CantEntrAnt, CantEntrTotal, PrecioLista, Descuento, Total, ImpVenta, TipoCambio, IdItem, NombreArticulo) ", insertaEn);
                        queryLinea.Append("VALUES (@Documento, @IdArticulo, @CantPedida, @CantEntregada, @CantEntrAnt, @CantEntrTotal, @PrecioLista, @Descuento, @Total, @ImpVenta, @TipoCambio, @IdItem, @NombreArticulo) ");
                    }
                }

                try
                {
                    using (SqlCommand command = new SqlCommand(queryLinea.ToString(), connection, transaction))
                    {
                        command.Parameters.Add(new SqlParameter("@Documento", line.Documento));
                        command.Parameters.Add(new SqlParameter("@IdArticulo", line.IdArticulo));
                        command.Parameters.Add(new SqlParameter("@CantPedida", line.CantPedida));
                        command.Parameters.Add(new SqlParameter("@CantEntregada", line.CantEntregada));
                        command.Parameters.Add(new SqlParameter("@CantEntrAnt", line.CantEntrAnt));
                        command.Parameters.Add(new SqlParameter("@CantEntrTotal", line.CantEntrTotal));
                        command.Parameters.Add(new SqlParameter("@PrecioLista", line.PrecioLista));
                        command.Parameters.Add(new SqlParameter("@Descuento", line.Descuento));
                        command.Parameters.Add(new SqlParameter("@Total", line.Total));
                        command.Parameters.Add(new SqlParameter("@ImpVenta", line.ImpVenta));
                        command.Parameters.Add(new SqlParameter("@TipoCambio", line.TipoCambio));
                        command.Parameters.Add(new SqlParameter("@IdItem", line.IdItem));
                        command.Parameters.Add(new SqlParameter("@NombreArticulo", line.NombreArticulo));
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    bandera = false;
                    // This Rollback ends the caller's transaction, so after a false return the
                    // caller must not commit it or roll it back again.
                    transaction.Rollback();
                    valsanorErrorNotificationBeta("Error insertando linea del pedido: " + line.Documento + ", producto " + line.IdArticulo + ", por una cantidad de " + line.CantPedida + ". Descripcion del error : " + ex.ToString());
                    return bandera;
                }
            }
            return bandera;
        }

        /// <summary>
        /// Returns true when the order already has a line for the article, read inside the caller's
        /// transaction. A failure is mailed and reported as false, which makes the caller insert a
        /// new line.
        /// </summary>
        public bool checkProductoExiste(string consecutivo, string tablename, string idArticulo, SqlConnection connection, SqlTransaction transaction)
        {
            StringBuilder query = new StringBuilder("select Documento ");
            query.AppendFormat("from {0} ", tablename);
            query.Append("where Documento = @Consecutivo and IdArticulo = @IdArticulo ");

            bool resultado = false;

            try
            {
                using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
                {
                    command.Parameters.Add(new SqlParameter("Consecutivo", consecutivo));
                    command.Parameters.Add(new SqlParameter("IdArticulo", idArticulo));
                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            resultado = true;
                        }
                    }
                }
                return resultado;
            }
            catch (Exception e)
            {
                resultado = false;
                valsanorErrorNotificationBeta("Error al checkProductoExiste TRIQUITRAQUE (checkProductoExiste(string consecutivo, string tablename) ) del pedido. Error : " + e.InnerException);
                return resultado;
            }
        }

        /// <summary>
        /// Sets both order dates to today for an order in the header table chosen by insertaMovil.
        /// Returns true when a row changed, and false when none matched or, after mailing, on
        /// error.
        /// </summary>
        public bool updateOrderDate(string consecutivo)
        {
            string insertaEn = ((string.Empty + WebConfigurationManager.AppSettings["insertaMovil"]).Equals("S") ? "VEMA005Movil" : "VEMA005");
            StringBuilder query = new StringBuilder("");
            query.AppendFormat("update {0} set FechaPedido = @FechaPedido, FechaDespacho = @FechaDespacho where Documento = @Consecutivo ", insertaEn);

            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = query.ToString();
                        command.Parameters.Add(new SqlParameter("@Consecutivo", consecutivo));
                        command.Parameters.Add(new SqlParameter("@FechaPedido", DateTime.Today));
                        command.Parameters.Add(new SqlParameter("@FechaDespacho", DateTime.Today));
                        if (command.ExecuteNonQuery() > 0)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Ha ocurrido un error al actualizar la fecha de la orden " + consecutivo + " (Autocheckout task). Error : " + e.InnerException);
                return false;
            }
        }

        public List<DescuentoClienteGrupoProd> getDescuentoPorGrupoProd(string cliente, SqlConnection connection, SqlTransaction transaction)
        {
            // Reads the client's per-group discounts on the order's connection and transaction.
            // Group ids are trimmed, so matching ignores padding. Errors are mailed and return the
            // rows read so far, so a failure simply means fewer group discounts.
            List<DescuentoClienteGrupoProd> lista = new List<DescuentoClienteGrupoProd>();

            try
            {
                StringBuilder query = new StringBuilder("select * from CCPA001DE5 where IdCliente = @CLIENTE ");

                using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
                {
                    command.Parameters.Add(new SqlParameter("@CLIENTE", cliente));
                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {

                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                DescuentoClienteGrupoProd descuento = new DescuentoClienteGrupoProd();
                                descuento.IdCliente = dataReader["IdCliente"].ToString();
                                string posibleGrupo = dataReader["IdGrupo"].ToString();
                                descuento.IdGrupo = posibleGrupo.Trim();
                                descuento.Descuento = Convert.ToDecimal(dataReader["Descuento"]);
                                lista.Add(descuento);
                            }

                        }
                    }
                    return lista;
                }

            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Ha ocurrido un error al ejecutar getDescuentoPorGrupoProd para el cliente " + cliente + " (Descuentos especiales por cliente por grupo de productos). Error : " + e.InnerException);
                return lista;
            }
        }

        //seccion para el decreto ejecutivo solo para checkeo
        public List<DecretoExoneracionCabecera> checkExonera(string cliente, SqlConnection connection, SqlTransaction transaction)
        {
            // Reads every decree header for the client on the order's transaction. All rows are
            // returned whatever their dates, and loadLines uses them only to load product rows.
            // Errors are mailed and return what was read so far.
            List<DecretoExoneracionCabecera> lista = new List<DecretoExoneracionCabecera>();

            try
            {
                StringBuilder query = new StringBuilder("select * from ccpa001de6 where IdCliente = @CLIENTE ");

                using (SqlCommand command = new SqlCommand(query.ToString(), connection, transaction))
                {
                    command.Parameters.Add(new SqlParameter("@CLIENTE", cliente));
                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {

                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                DecretoExoneracionCabecera encabezado = new DecretoExoneracionCabecera();
                                encabezado.IdExoneracion = dataReader["IdExoneracion"].ToString();
                                encabezado.IdCliente = dataReader["IdCliente"].ToString();
                                encabezado.PorcentageGeneralExo = Convert.ToDecimal(dataReader["PorcentajeGeneralExo"]);
                                encabezado.TieneVigencia = (bool)dataReader["TieneVigencia"];
                                encabezado.TodosArticulos = (bool)dataReader["TodosArticulos"];
                                encabezado.FechaEmisionExo = Convert.ToDateTime(dataReader["FechaEmisionExo"]);
                                encabezado.FechaVence = Convert.ToDateTime(dataReader["FechaVence"]);
                                lista.Add(encabezado);
                            }

                        }
                    }
                    return lista;
                }

            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Ha ocurrido un error al ejecutar checkExonera para el cliente " + cliente + " (Nueva Ley de Impuesto Canasta Basica). Error : " + e.InnerException);
                return lista;
            }
        }

        public List<DecretoDetalleProducto> detalleProductosExonerados(List<DecretoExoneracionCabecera> decretos, SqlConnection connection, SqlTransaction transaction)
        {
            // Loads the product rows of the given decrees through an IN list of generated
            // parameters, so two decrees give IN (@idParam0,@idParam1). Article ids are trimmed so
            // they can match order codes. Callers pass a non-empty list, since no parameters would
            // leave IN () invalid.
            List<DecretoDetalleProducto> lista = new List<DecretoDetalleProducto>();
            try
            {
                StringBuilder query = new StringBuilder("select * from ccpa001de61 ");
                query.Append("where IdExoneracion IN ({0}) ");
                using (SqlCommand command = new SqlCommand("", connection, transaction))
                {
                    List<string> parameterList = new List<string>();
                    int i = 0;
                    string parametro = "";

                    foreach (DecretoExoneracionCabecera decreto in decretos)
                    {
                        parametro = "@idParam" + i.ToString();
                        command.Parameters.AddWithValue(parametro, decreto.IdExoneracion);
                        parameterList.Add(parametro);
                        i = i + 1;
                    }

                    // String.Format replaces {0} with the joined parameter names before the query
                    // runs.
                    command.CommandText = String.Format(query.ToString(), String.Join(",", parameterList));

                    using (SqlDataReader dataReader = command.ExecuteReader())
                    {
                        if (dataReader.HasRows)
                        {
                            while (dataReader.Read())
                            {
                                DecretoDetalleProducto producto = new DecretoDetalleProducto();
                                producto.IdExoneracion = dataReader["IdExoneracion"].ToString();
                                string posibleArticulo = dataReader["IdArticulo"].ToString();
                                producto.IdArticulo = posibleArticulo.Trim();
                                // PorcentajeExo is stored as a percentage, and loadLines divides
                                // it by 100 to get the line's tax rate.
                                producto.PorcentageGeneralExo = Convert.ToDecimal(dataReader["PorcentajeExo"]);
                                lista.Add(producto);
                            }
                        }
                    }
                    return lista;
                }
            }
            catch (Exception e)
            {
                // The mail lists each decree's client, id and general percentage, which identifies
                // whose decrees failed to load.
                StringBuilder observados = new StringBuilder("");
                foreach (DecretoExoneracionCabecera decreto in decretos)
                {
                    observados.Append(decreto.IdCliente + " / " + decreto.IdExoneracion + " / % Exoneracion : " + decreto.PorcentageGeneralExo.ToString());
                }

                valsanorErrorNotificationBeta("Ha ocurrido un error al ejecutar detalleProductosExonerados para el cliente " + observados + " (Nueva Ley de Impuesto Canasta Basica). Error : " + e.InnerException);
                return lista;
            }
        }

        //Servicio web para  encontrar el descuento especial para un cliente y el producto de este
        public DescuentosPorProducto getDescuentoEspecial(string clienteId, string sku)
        {
            // Returns the client's discount for one sku from the group table or the special table,
            // depending on the settings, together with the product's MontoDescuento. With neither
            // setting on the command text is empty, ExecuteReader throws, and the default 0 is
            // returned after mailing.
            DescuentosPorProducto response = new DescuentosPorProducto();
            response.descuento = 0;
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    StringBuilder query = new StringBuilder("");
                    string descuentoGPActivo = WebConfigurationManager.AppSettings["DescuentoClienteGrupoProductos"];
                    string descEspeciales = WebConfigurationManager.AppSettings["DescuentoEspecial"];
                    if (descuentoGPActivo != null && descuentoGPActivo.ToString().Equals("S"))
                    {
                        query.Append("select d.Descuento, CONCAT(d.IdGrupo, d.IdCliente) AS IdDescuento, p.MontoDescuento from CCPA001DE5 d ");
                        query.Append("inner join INPA001 p on d.IdGrupo = p.IdGrupo ");
                        query.Append("where IdCliente = @CLIENTE and p.IdArticulo = @SKU ");
                    }
                    // When both settings are on, the two SELECTs run as one batch and only the
                    // first result set, the group discount, is read.
                    if (descEspeciales != null && descEspeciales.ToString().Equals("S"))
                    {
                        query.Append("select d.Porcentaje as Descuento, d.IdDescuento, p.MontoDescuento from INMA009DE1 d ");
                        query.Append("inner join INMA009DE2 c on d.IdDescuento = c.IdDescuento ");
                        query.Append("inner join INPA001 p on d.IdArticulo = p.IdArticulo ");
                        query.Append("where d.IdArticulo = @SKU and c.IdCliente = @CLIENTE ");
                    }
                    using (SqlCommand cmd = new SqlCommand(query.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("@CLIENTE", clienteId));
                        cmd.Parameters.Add(new SqlParameter("@SKU", sku));
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // The last matching row wins. For group discounts id is the
                                    // group and client ids joined together; for special ones it is
                                    // the discount id.
                                    response.id = reader["IdDescuento"].ToString();
                                    response.descuento = Convert.ToDecimal(reader["Descuento"]);
                                    response.descuentoMaestroAsignado = Convert.ToDecimal(reader["MontoDescuento"]);
                                }
                            }
                        }
                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Ha ocurrido un error al ejecutar getDescuentoEspecial para el cliente " + clienteId + ", del producto : " + sku + " (Descuentos especiales). Error : " + e.InnerException);
                return response;
            }
        }

        //Funcion para consultar las compras a proveedores hacia modo offline
        public ComprasDTO getCompras(DateTime fecha)
        {
            // Returns supplier purchases registered on or after fecha, oldest first, plus all
            // their lines, which a second query fetches with one parameter per document. The
            // response lists are created up front, so an error returns whatever was read so far,
            // after mailing.
            ComprasDTO response = new ComprasDTO();
            response.Compras = new List<CompraDTO>();
            response.LineasCompra = new List<DetalleCompraDTO>();

            try
            {
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    StringBuilder query = new StringBuilder("");
                    query.Append("select Documento, IdProveedor, FechaRegistro, OrdenCompra, DescExento, DescGravado, MontoExento, MontoGravado, Impuesto, TipoCambio, IdMoneda, Comentarios ");
                    query.Append("from COMA001 ");
                    query.Append("where FechaRegistro >= @FECHA ");
                    query.Append("order by FechaRegistro asc ");


                    string timeZone = System.Environment.OSVersion.Platform == PlatformID.Win32NT ? "Central America Standard Time" : "America/Costa_Rica";
                    TimeZoneInfo tst = TimeZoneInfo.FindSystemTimeZoneById(timeZone);

                    using (SqlCommand cmd = new SqlCommand(query.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("@FECHA", fecha));
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    CompraDTO compra = new CompraDTO();
                                    compra.Documento = reader["Documento"].ToString();
                                    compra.Proveedor = reader["IdProveedor"].ToString();
                                    compra.Fecha = Convert.ToDateTime(reader["FechaRegistro"]);
                                    compra.OrdenCompra = reader["OrdenCompra"].ToString();
                                    compra.DescuentoExento = Convert.ToDecimal(reader["DescExento"]);
                                    compra.DescuentoGravado = Convert.ToDecimal(reader["DescGravado"]);
                                    compra.MontoExento = Convert.ToDecimal(reader["MontoExento"]);
                                    compra.MontoGravado = Convert.ToDecimal(reader["MontoGravado"]);
                                    compra.Impuesto = Convert.ToDecimal(reader["Impuesto"]);
                                    compra.TipoCambio = Convert.ToDecimal(reader["TipoCambio"]);
                                    compra.Moneda = reader["IdMoneda"].ToString();
                                    compra.Comentarios = reader["Comentarios"].ToString();

                                    response.Compras.Add(compra);
                                }

                            }
                        }
                    }
                    // Lines are fetched only when purchases were found, since an empty IN list
                    // would be invalid.
                    if (response.Compras.Count() > 0)
                    {
                        SqlCommand command = new SqlCommand("", conn);
                        // Parameters start at @idParam1, and the trailing comma is removed as in
                        // customSearch.
                        string[] docs = response.Compras.Select(c => c.Documento).ToArray();

                        int i = 1;
                        string parametro = "";
                        string parametros = "";
                        foreach (string doc in docs)
                        {
                            parametro = "@idParam" + i.ToString();
                            command.Parameters.AddWithValue(parametro, doc);
                            parametros = parametros + parametro + ",";
                            i = i + 1;
                        }
                        parametros = parametros.ToString().Remove(parametros.LastIndexOf(","), 1);

                        StringBuilder query2 = new StringBuilder("");
                        query2.Append("select Documento, IdArticulo, IdItem, Cantidad, IdProveedor, Costo, Precio, Impuesto, Descuento, Total ");
                        query2.Append("from CODE001 ");
                        query2.Append("where Documento IN (" + parametros + ")");

                        command.CommandText = query2.ToString();

                        // The using block disposes the line command after its rows are read.
                        using (command)
                        {
                            using (SqlDataReader reader2 = command.ExecuteReader())
                            {
                                if (reader2.HasRows)
                                {
                                    while (reader2.Read())
                                    {
                                        DetalleCompraDTO compraLinea = new DetalleCompraDTO();
                                        compraLinea.Documento = reader2["Documento"].ToString();
                                        compraLinea.Sku = reader2["IdArticulo"].ToString().Trim();
                                        compraLinea.NumeroLinea = Convert.ToInt32(reader2["IdItem"]);
                                        compraLinea.CantidadPedida = Convert.ToDecimal(reader2["Cantidad"]);
                                        // Cantidad fills both the ordered and the received
                                        // quantity, and the line currency is left empty.
                                        compraLinea.CantidadRecibida = Convert.ToDecimal(reader2["Cantidad"]);
                                        compraLinea.Proveedor = reader2["IdProveedor"].ToString();
                                        compraLinea.Costo = Convert.ToDecimal(reader2["Costo"]);
                                        compraLinea.Precio = Convert.ToDecimal(reader2["Precio"]);
                                        compraLinea.Impuesto = Convert.ToDecimal(reader2["Impuesto"]);
                                        compraLinea.Descuento = Convert.ToDecimal(reader2["Descuento"]);
                                        compraLinea.Subtotal = Convert.ToDecimal(reader2["Total"]);
                                        compraLinea.Moneda = "";

                                        response.LineasCompra.Add(compraLinea);
                                    }

                                }
                            }
                        }

                    }

                    return response;
                }
            }
            catch (Exception e)
            {
                valsanorErrorNotificationBeta("Ha ocurrido un error al ejecutar getCompras en la fecha " + fecha.ToString() + ". (Descuentos especiales). Error : " + e.Message);
                return response;
            }
        }
    }
}
