/*
 * Declares the service's WCF REST contract, in which every member is an OperationContract that the
 * WebHttp behavior exposes at a URL named after the method. GET operations bind their arguments
 * from the query string and answer in JSON. POST operations read one wrapped JSON object whose
 * members are named after the parameters, and they answer with a bare JSON value. The Domain
 * classes give the shapes of these replies, serialized by public property name.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using TelleTo.Domain;

namespace TelleTo
{
    [ServiceContract]
    public interface ILorlenoAPI
    {
        /// <summary>
        /// With no UriTemplate given, the URL takes the form
        /// customSearchClients?searchP=...&amp;agente=3, and each query value is converted to the
        /// parameter's type.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<SearchClient> customSearchClients(string searchP, int agente);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<Productos> customSearch(string searchP, string nivelPrecio);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ClientSync getClientbyId(string clienteId);

        /// <summary>
        /// WCF's query-string converter parses fecha before the method runs, so that converter, not
        /// this service, decides which date formats are accepted.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<ProductosSync> getProductChanges(DateTime fecha);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ProductosSync getProduct(string artcode);

        /// <summary>
        /// The nullable return lets the reply be the JSON literal null as well as a number.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        int? disponible(string artcode);

        /// <summary>
        /// With WrappedRequest the body is one JSON object such as
        /// {"cantidad":5,"tipo":"x","artcod":"A1"}, and the reply is a bare JSON string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string actualizaCantAct(int cantidad, string tipo, string artcod);

        /// <summary>
        /// Takes the same body shape as actualizaCantAct, with cantidad, tipo and artcod as members
        /// of one object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string inventario(int cantidad, string tipo, string artcod);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ImagesResponse getProductImages(string sku, string imagesOnDevice);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        Productos getPrecioArticulo(string sku, string externalId);

        /// <summary>
        /// The order arrives as text inside the wrapped body, as in {"json":"..."}, so the client
        /// must escape it and the method receives the inner JSON unparsed.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string insertaPedido(string json);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        LimiteCreditoJSON getLimiteCredito(string clienteId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<FacturasEstadoCuenta> getFacturas(string clienteId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<PerfilCreditoJson> getPerfilCredito(string agente);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<FacturasEstadoCuenta> getFacturasActivas(string agente);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<LineaFactura> getLineasFactura(string codigoFac);

        /// <summary>
        /// Takes no arguments, so its URL is just the operation name.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<FacturasEstadoCuenta> getFacturasEmployee();

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<ClientSync> getActiveClients(string code);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<ProductosSync> getActiveCatalog(string code);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<ClientSync> syncClients(string code, int seconds);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<ProductHistory> getProductHistory(string clienteId, string artcode);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<Productos> getBestSellers(string clienteId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<Productos> getOfflineCatalog(string code);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<Productos> getFullCatalogPricesByCustomer(string customerExternalId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        FacturasVencidasCheckJSON checkFacturasVencidas(string clienteId);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<OrderItemJSON> getOrderItems(string codigoPedido);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        List<UnidadMedida> getUnidadesMedida();

        /// <summary>
        /// Takes the same wrapped body as insertaPedido: a single json member holding the order
        /// text.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string insertaPedidoTriquitraque(string json);

        /// <summary>
        /// The reply is the bare JSON literal true or false.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool updateOrderDate(string consecutivo);

        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        DescuentosPorProducto getDescuentoEspecial(string clienteId, string sku);

        /// <summary>
        /// As in getProductChanges, fecha is converted from query-string text; the reply holds both
        /// lists in one JSON object.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        ComprasDTO getCompras(DateTime fecha);
    }
}
