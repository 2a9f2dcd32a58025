/*
 * Wraps the Binance REST API in one static class. Public market-data calls go through
 * OpenCodeRequest. Account and order calls build a query string, sign it with GenerateSignature
 * and send it through SecretCodeRequest. Init has to run before any signed call, because those
 * calls read the shared static ApiKey and Secret, and GenerateTimeStamp itself makes a network
 * request for the server time. Both request helpers return either the raw reply body or a string
 * starting with "ERROR"; each API method screens that text the same way and then, apart from
 * CancelOrder, deserializes it with Json.NET into the nested import classes, handing results back
 * through out parameters and a bool.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Management;
using System.Windows.Forms;

namespace Kupec
{
    /// <summary>
    /// All members are static, so the whole process talks to the exchange with one key pair at a
    /// time; the nested classes at the end either mirror JSON replies (import) or carry results out
    /// to callers (export).
    /// </summary>
    public class Binance
    {
        #region Private Fields

        /// <summary>
        /// Read once, when the class is first used, from the BINANCE_API_URL environment variable,
        /// falling back to the public endpoint; every method appends a path beginning with a slash,
        /// so the base should not end with one.
        /// </summary>
        static string ApiUrl = Environment.GetEnvironmentVariable("BINANCE_API_URL") ?? "https://api.binance.com";
        /// <summary>
        /// Sent as the User-Agent on every request made by both helpers.
        /// </summary>
        static string userAgent = "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2228.0 Safari/537.36";

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Sent as the X-MBX-APIKEY header on every signed request.
        /// </summary>
        public static string ApiKey { get; set; }
        /// <summary>
        /// Used only as the HMAC key in GenerateSignature.
        /// </summary>
        public static string Secret { get; set; }

        /// <summary>
        /// Written only by GetOpenOrders: -1 when that call fails, 0 when the pair has no open
        /// orders, otherwise the number of orders returned.
        /// </summary>
        public static int ordCount { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Stores the credentials in the shared static properties; calling it again switches every
        /// later signed call to the new pair.
        /// </summary>
        public static void Init(string key, string token)
        {
            ApiKey = key;
            Secret = token;
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 bytes of message, keyed with the UTF-8 bytes of
        /// apiSecret. BitConverter renders the 32-byte hash as "AB-01-..."; removing the dashes and
        /// lowering the case gives 64 hex characters. Callers sign the query string built so far
        /// and then append "&amp;signature=", so the signature is always the last parameter and
        /// nothing may be added to data after signing.
        /// </summary>
        public static string GenerateSignature(string apiSecret, string message)
        {
            byte[] messageBytes = Encoding.UTF8.GetBytes(message);
            byte[] keyBytes = Encoding.UTF8.GetBytes(apiSecret);

            HMACSHA256 cryptographer = new HMACSHA256(keyBytes);
            byte[] hash = cryptographer.ComputeHash(messageBytes);

            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Prefers the server clock: on success TestConnection puts the server time into msg, so
        /// every signed call costs one extra unsigned request. Only when that fails does it fall
        /// back to local UTC seconds since the Unix epoch, truncated to Int32, with "000" appended
        /// to express them in milliseconds. For example, 12345.9 seconds becomes "12345000", losing
        /// the sub-second part.
        /// </summary>
        public static string GenerateTimeStamp()
        {
            string msg;
            if (TestConnection(out msg)) return msg;
            else return ((Int32)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalSeconds).ToString() + "000";
        }

        /// <summary>
        /// Sends a request that carries the API key header; every caller puts its parameters,
        /// including the signature, into the url query string. It returns the body on success. On
        /// an HTTP error status it returns "ERROR: &lt;code&gt; - &lt;name&gt; - &lt;body&gt;",
        /// which keeps the exchange's own error JSON. On any other WebException, such as a timeout
        /// or a refused connection, it returns the empty res, which callers reject through their
        /// length check. Exceptions other than WebException reach the caller.
        /// </summary>
        private static string SecretCodeRequest(string json, string url, string method)
        {
            string res = "";
            HttpWebRequest tRequest = (HttpWebRequest)WebRequest.Create(url); //Создаём объект запроса по url-адресу
            tRequest.Method = method; //GET/POST
            tRequest.ContentType = "application/json; ";
            // Headers.Add with a single "name:value" string splits it at the colon, so this adds
            // the X-MBX-APIKEY header with the key as its value.
            tRequest.Headers.Add("X-MBX-APIKEY:" + ApiKey);
            tRequest.UserAgent = userAgent;

            // This ServicePointManager setting is process-wide and is set before GetResponse opens
            // the connection, so it applies to this request and to every later one in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)tRequest.GetResponse()) /// Получаем информацию с сайта
                {
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()); //Поток для чтения информации с сайта
                    StringBuilder stringBuilder = new StringBuilder(); //Для записи информации в строку

                    try
                    {
                        stringBuilder.Append(streamReader.ReadToEnd());
                    }
                    catch
                    {
                        // Reached when a response arrived but its stream could not be read;
                        // returning inside the using block still disposes the response.
                        return "ERROR: Страница не вернула результат";
                    }

                    res = stringBuilder.ToString(); //Записываем всю страницу в строку документ
                    httpWebResponse.Close();
                }
            }
            catch (WebException webEx)
            {
                // Only HTTP error statuses come with a Response whose body can be read; any other
                // status skips this block and leaves res empty.
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    StreamReader eStreamReader = new StreamReader(webEx.Response.GetResponseStream());
                    StringBuilder bdr = new StringBuilder();
                    bdr.Append(eStreamReader.ReadToEnd());
                    eStreamReader.Close();
                    res = bdr.ToString();
                    HttpWebResponse errorResponse = (HttpWebResponse)webEx.Response;
                    // A 400 reply, for example, yields "ERROR: 400 - BadRequest - {...}"; the
                    // leading "ERROR" is what callers test with Substring(0, 5).
                    return "ERROR: " + (int)errorResponse.StatusCode + " - " + errorResponse.StatusCode + " - " + res;
                }
            }
            return res; //возвращаем строку с данными
        }

        /// <summary>
        /// Same flow and same result shapes as SecretCodeRequest, but always a GET and without the
        /// API key header, for public endpoints that need no signature.
        /// </summary>
        private static string OpenCodeRequest(string json, string url)
        {
            string res = "";
            HttpWebRequest tRequest = (HttpWebRequest)WebRequest.Create(url); //Создаём объект запроса по url-адресу
            tRequest.Method = "GET";
            tRequest.ContentType = "application/json";
            tRequest.UserAgent = userAgent;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)tRequest.GetResponse()) /// Получаем информацию с сайта
                {
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()); //Поток для чтения информации с сайта
                    StringBuilder stringBuilder = new StringBuilder(); //Для записи информации в строку

                    try
                    {
                        stringBuilder.Append(streamReader.ReadToEnd());
                    }
                    catch
                    {
                        return "ERROR: Страница не вернула результат";
                    }

                    res = stringBuilder.ToString(); //Записываем всю страницу в строку документ
                    httpWebResponse.Close();
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError)
                {
                    StreamReader eStreamReader = new StreamReader(webEx.Response.GetResponseStream());
                    StringBuilder bdr = new StringBuilder();
                    bdr.Append(eStreamReader.ReadToEnd());
                    eStreamReader.Close();
                    res = bdr.ToString();
                    HttpWebResponse errorResponse = (HttpWebResponse)webEx.Response;
                    return "ERROR: " + (int)errorResponse.StatusCode + " - " + errorResponse.StatusCode + " - " + res;
                }
            }
            return res; //возвращаем строку с данными
        }

        /// <summary>
        /// Queries /api/v1/time and, on success, returns the serverTime value as text in msg;
        /// GenerateTimeStamp relies on this to sign requests with the server's clock. On failure
        /// msg holds the short reply as it came, or the url followed by the reply for error strings
        /// and bodies that do not parse.
        /// </summary>
        public static bool TestConnection(out string msg)
        {
            string data = "";
            string url = ApiUrl + "/api/v1/time";
            string res = OpenCodeRequest(data, url);
            // A reply under five characters cannot carry the "ERROR" prefix, and this test has to
            // come first because Substring(0, 5) would throw on it; the empty string from a
            // non-HTTP failure also ends here.
            if (res.Length < 5)
            {
                msg = res;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                msg = url + "\n" + res;
                return false;
            }
            else
            {
                try
                {
                    Connect tmp = JsonConvert.DeserializeObject<Connect>(res);
                    // ServerTime is a double, and its text form is what later becomes the
                    // timestamp parameter of signed calls.
                    msg = tmp.ServerTime.ToString();
                    return true;
                }
                catch
                {
                    msg = url + "\n" + res;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the symbol names in the order the allPrices reply lists them; the prices parsed
        /// into Symbols are dropped.
        /// </summary>
        public static bool GetSymbols(out List<string> symbols) //получить список пар
        {
            string data = "";
            string url = ApiUrl + "/api/v1/ticker/allPrices";
            string res = OpenCodeRequest(data, url);
            if (res.Length < 5)
            {
                symbols = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                symbols = null;
                return false;
            }
            else //подключение есть
            {
                List<string> symbols2 = new List<string>();
                try
                {
                    List<Symbols> details = JsonConvert.DeserializeObject<List<Symbols>>(res);
                    // An empty array counts as a failure, with symbols set to null.
                    if (!(details.Count > 0))
                    {
                        symbols = null;
                        return false;
                    }
                    for (int i = 0; i < details.Count; i++) symbols2.Add(details[i].Symbol);
                    symbols = symbols2;
                    return true;
                }
                catch
                {
                    symbols = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends a signed request to /api/v3/account and splits each asset's balance into two maps
        /// keyed by asset name: depo holds the free amount, depo2 holds free plus locked.
        /// recvWindow=600000 lets the exchange accept the request up to 600000 ms after its
        /// timestamp. On success msg carries the raw JSON.
        /// </summary>
        public static bool GetBalances(out string msg, out Dictionary<string, double> depo, out Dictionary<string, double> depo2) //получение балансов по всем криптавалютам
        {
            string data = "recvWindow=600000" + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/account?" + data;
            string res = SecretCodeRequest("", url, "GET");
            if (res.Length < 5)
            {
                depo = null;
                depo2 = null;
                msg = res + "NULL string";
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                depo = null;
                depo2 = null;
                msg = res;
                return false;
            }
            else
            {
                try
                {
                    AccountInfo info = JsonConvert.DeserializeObject<AccountInfo>(res);
                    if (!(info.Balance.Count > 0))
                    {
                        depo = null;
                        depo2 = null;
                        msg = "Нет балансов";
                        return false;
                    }

                    Dictionary<string, double> free = new Dictionary<string, double>();
                    Dictionary<string, double> total = new Dictionary<string, double>();
                    for (int i = 0; i < info.Balance.Count; i++)
                    {
                        // For example, free 1.5 and locked 0.5 store 1.5 in depo and 2.0 in depo2.
                        // Dictionary.Add throws on a repeated asset name, and the catch below then
                        // returns both maps as null with "Нет балансов".
                        free.Add(info.Balance[i].Symbol, info.Balance[i].Free);
                        total.Add(info.Balance[i].Symbol, info.Balance[i].Free + info.Balance[i].Locked);
                    }

                    depo = free;
                    depo2 = total;
                    msg = res;
                    return true;
                }
                catch
                {
                    depo = null;
                    depo2 = null;
                    msg = "Нет балансов";
                    return false;
                }
            }
        }

        /// <summary>
        /// Lists the open orders for one symbol and updates the shared ordCount. An empty result
        /// counts as success but leaves orders null, so callers must check msg or ordCount rather
        /// than assume orders is non-null.
        /// </summary>
        public static bool GetOpenOrders(string symbol, out string msg, out List<OpenOrders> orders) //находим текущие ордера по паре
        {
            string data = "symbol=" + symbol + "&recvWindow=600000" + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/openOrders?" + data;
            string res = SecretCodeRequest("", url, "GET");
            // Reset before any branch, so a failed call leaves -1, which stays distinct from 0
            // orders.
            ordCount = -1;
            if (res.Length < 5)
            {
                // The empty JSON array "[]" is only two characters long, so the no-orders reply
                // lands in the short-reply branch and must be recognised here rather than after
                // deserialization.
                if (res == "[]")
                {
                    ordCount = 0;
                    orders = null;
                    msg = "Нет ордеров";
                    return true;
                }
                else
                {
                    orders = null;
                    msg = "0";
                    return false;
                }
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                orders = null;
                msg = res;
                return false;
            }
            else
            {
                try
                {
                    List<OpenOrders> details = JsonConvert.DeserializeObject<List<OpenOrders>>(res);
                    if (!(details.Count > 0))
                    {
                        ordCount = 0;
                        orders = null;
                        msg = "Нет ордеров";
                        return true;
                    }

                    ordCount = details.Count;
                    orders = details;
                    msg = res;
                    return true;
                }
                catch
                {
                    orders = null;
                    msg = res;
                    return false;
                }
            }
        }

        /// <summary>
        /// Fetches klines for symbol, with the interval tf passed through unchanged and limit as
        /// the number of bars. Each candle is a JSON array deserialized straight into double[];
        /// Json.NET turns both numbers and numeric strings into doubles, so index order follows the
        /// exchange's array layout. msg starts with the url on every path, success or failure.
        /// </summary>
        public static bool GetOHLC(string symbol, string tf, int limit, out string msg, out List<double[]> candles) //получаем данные баров в формате OHLC
        {
            string data = "symbol=" + symbol + "&interval=" + tf + "&limit=" + limit.ToString();
            string url = ApiUrl + "/api/v1/klines" + "?" + data;
            string res = OpenCodeRequest(data, url);
            if (res.Length < 5)
            {
                msg = url + "\n" + res;
                candles = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                msg = url + "\n" + res;
                candles = null;
                return false;
            }
            else
            {
                try
                {
                    // Unlike the other list calls, an empty array counts as success here and
                    // yields an empty list.
                    candles = JsonConvert.DeserializeObject<List<double[]>>(res);
                    msg = url + "\n" + res;
                    return true;
                }
                catch
                {
                    msg = url + "\n" + res;
                    candles = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Parses /api/v1/exchangeInfo into six maps keyed by symbol. details holds the quote asset
        /// and details2 the base asset; precision and min hold the LOT_SIZE stepSize and minQty,
        /// price_precision the PRICE_FILTER tickSize, and minNotional the MIN_NOTIONAL value. The
        /// step and tick values match the astep and precision arguments of SendOrder. On any
        /// failure all six are null together.
        /// </summary>
        public static bool GetSymbolDetails(out Dictionary<string, string> details, out Dictionary<string, string> details2, out Dictionary<string, double> precision, out Dictionary<string, double> price_precision, out Dictionary<string, double> min, out Dictionary<string, double> minNotional) //получение информации по всем парам
        {
            string data = "";
            string url = ApiUrl + "/api/v1/exchangeInfo";
            string res = OpenCodeRequest(data, url);
            if (res.Length < 5)
            {
                precision = null;
                details = null;
                details2 = null;
                price_precision = null;
                min = null;
                minNotional = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                precision = null;
                details = null;
                details2 = null;
                price_precision = null;
                min = null;
                minNotional = null;
                return false;
            }
            else
            {
                Dictionary<string, string> pars = new Dictionary<string, string>();
                Dictionary<string, string> bases = new Dictionary<string, string>();
                Dictionary<string, double> lotStep = new Dictionary<string, double>();
                Dictionary<string, double> tick = new Dictionary<string, double>();
                Dictionary<string, double> min1 = new Dictionary<string, double>();
                Dictionary<string, double> minNot = new Dictionary<string, double>();
                try
                {
                    Info exchangeInfo = JsonConvert.DeserializeObject<Info>(res);
                    if (!(exchangeInfo.Symbols.Count > 0)) //нет данных
                    {
                        details = null;
                        precision = null;
                        price_precision = null;
                        details2 = null;
                        min = null;
                        minNotional = null;
                        return false;
                    }

                    for (int i = 0; i < exchangeInfo.Symbols.Count; i++) //информация по парам из ответа json-а
                    {
                        pars.Add(exchangeInfo.Symbols[i].Symbol, exchangeInfo.Symbols[i].Depo);
                        bases.Add(exchangeInfo.Symbols[i].Symbol, exchangeInfo.Symbols[i].Base);
                        // Each symbol carries a list of filter objects of mixed types; Filter
                        // fields absent from a given object stay 0, which is why the type is
                        // tested before a field is read.
                        for (int i2 = 0; i2 < exchangeInfo.Symbols[i].Filter.Count; i2++)
                        {
                            if (exchangeInfo.Symbols[i].Filter[i2].Type == "LOT_SIZE")
                            {
                                // A symbol without one of these filter types is simply missing
                                // from that map, so lookups must handle an absent key. A repeated
                                // symbol, or a second filter of the same type, makes Add throw and
                                // the whole call returns false.
                                lotStep.Add(exchangeInfo.Symbols[i].Symbol, exchangeInfo.Symbols[i].Filter[i2].Step);
                                min1.Add(exchangeInfo.Symbols[i].Symbol, exchangeInfo.Symbols[i].Filter[i2].Min);
                            }
                            if (exchangeInfo.Symbols[i].Filter[i2].Type == "PRICE_FILTER")
                                tick.Add(exchangeInfo.Symbols[i].Symbol, exchangeInfo.Symbols[i].Filter[i2].Tick);
                            if (exchangeInfo.Symbols[i].Filter[i2].Type == "MIN_NOTIONAL")
                                minNot.Add(exchangeInfo.Symbols[i].Symbol, exchangeInfo.Symbols[i].Filter[i2].MinNotional);
                        }
                    }
                    details = pars;
                    precision = lotStep;
                    price_precision = tick;
                    details2 = bases;
                    min = min1;
                    minNotional = minNot;
                    return true;
                }
                catch
                {
                    details = null;
                    precision = null;
                    price_precision = null;
                    details2 = null;
                    min = null;
                    minNotional = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Places a GTC limit order. Quantity is floored to a multiple of the lot step in decimal
        /// arithmetic, which keeps step multiples exact: 1.2345 with astep 0.01 gives 123.45,
        /// floored to 123, so 1.23. Price is rounded to the nearest tick in double arithmetic,
        /// using Math.Round's default round-half-to-even: 10.3 with precision 0.5 gives 20.6,
        /// rounded to 21, so 10.5. An astep of 0 makes the decimal division throw
        /// DivideByZeroException, which nothing here catches. On success msg holds the new orderId.
        /// </summary>
        public static bool SendOrder(string symbol, string side, string type, double quantity, double price, double astep, double precision, out string msg) //выставление ордера
        {
            double adaptedQty = (double)((decimal)astep * Math.Floor((decimal)quantity / (decimal)astep)); //astep - шаг лота
            // The custom format prints up to 339 decimals without scientific notation, so a tiny
            // quantity is written as 0.00000123 rather than 1.23E-06. Replace turns a comma
            // decimal separator, as produced under some cultures, into a dot.
            string Qty1 = adaptedQty.ToString("0." + new string('#', 339)).Replace(",", ".");
            double adaptedPrice = precision * Math.Round(price / precision); //precision - шаг цены

            string Prc1 = adaptedPrice.ToString("0." + new string('#', 339)).Replace(",", ".");
            string data = "symbol=" + symbol + "&side=" + side + "&type=" + type + "&timeInForce=GTC&quantity=" + Qty1 + "&price=" + Prc1 + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            //если баланс 0, то выходим
            string url = ApiUrl + "/api/v3/order" + "?" + data;
            // Runs after the url is built so the message can include it; a quantity smaller than
            // one step floors to 0 and returns here without sending anything.
            if (adaptedQty < astep)
            {
                msg = "На депозите нет денег для проведения операции\n" + url;
                return false;
            }
            string res = SecretCodeRequest(data, url, "POST");
            if (res.Length < 5)
            {
                msg = "0";
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                msg = url + "\n" + res;
                return false;
            }
            else
            {
                try
                {
                    TradeResult order = JsonConvert.DeserializeObject<TradeResult>(res);
                    msg = order.ID.ToString();
                    return true;
                }
                catch
                {
                    msg = url + "\n" + res;
                    return false;
                }
            }
        }

        /// <summary>
        /// Places a market order carrying only a quantity, floored to the lot step as in SendOrder;
        /// unlike SendOrder, it sends the order even when the floored quantity is 0. On success msg
        /// is "orderId;symbol;executedQty;price;side;transactTime;---", with fields joined by
        /// semicolons so the caller can split them.
        /// </summary>
        public static bool SendOrderMarket(string symbol, string side, double quantity, double astep, out string msg) //выставление ордера по рынку
        {
            double adaptedQty = (double)((decimal)astep * Math.Floor((decimal)quantity / (decimal)astep)); //astep - шаг лота
            string Qty1 = adaptedQty.ToString("0." + new string('#', 339)).Replace(",", ".");
            string data = "symbol=" + symbol + "&side=" + side + "&type=MARKET&quantity=" + Qty1 + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/order" + "?" + data;
            string res = SecretCodeRequest(data, url, "POST");
            if (res.Length < 5)
            {
                msg = "0";
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                msg = res + "\n" + url;
                return false;
            }
            else
            {
                try
                {
                    TradeResult order = JsonConvert.DeserializeObject<TradeResult>(res);
                    // Quantity here is TradeResult's executedQty and Time is its transactTime,
                    // both as returned in the order reply.
                    msg = order.ID.ToString() + ";" + symbol + ";" + order.Quantity.ToString() + ";" + order.Price.ToString() + ";" + side + ";" + order.Time.ToString() + ";---";
                    return true;
                }
                catch
                {
                    msg = url + "\n" + res;
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads the account's trades for symbol and looks for those whose orderId text equals
        /// orderId. msg is "0" when there are no trades or none match. Otherwise it is
        /// "orderId;symbol;qty;price;" from the last matching trade in the list, because later
        /// matches overwrite earlier ones, so an order filled in several trades reports just one of
        /// them.
        /// </summary>
        public static bool GetHistOrders(string symbol, string orderId, out string msg) //найти историю ордеров
        {
            string data = "symbol=" + symbol + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/myTrades?" + data;
            string res = SecretCodeRequest("", url, "GET");
            if (res.Length < 5)
            {
                msg = "0";
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                msg = res;
                return false;
            }
            else
            {
                try
                {
                    List<HistOrders> orders = JsonConvert.DeserializeObject<List<HistOrders>>(res);
                    if (!(orders.Count > 0))
                    {
                        msg = "0";
                        return true;
                    }

                    msg = "0";
                    // The comparison is plain string equality on HistOrders.ID, which Json.NET
                    // fills from the numeric orderId, so orderId has to be passed as bare digits.
                    for (int i = 0; i < orders.Count; i++) if (orders[i].ID == orderId) msg = orders[i].ID.ToString() + ";" + symbol + ";" + orders[i].Quantity.ToString() + ";" + orders[i].Price.ToString() + ";";
                    return true;
                }
                catch
                {
                    msg = url + "\n" + res;
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds a map from symbol to last price using /api/v3/ticker/price; a repeated symbol
        /// makes Add throw, and the call returns false with null.
        /// </summary>
        public static bool GetAllQuotes(out Dictionary<string, double> qoutes) //получаем все цены по рынку
        {
            string data = "";
            string url = ApiUrl + "/api/v3/ticker/price";
            string res = OpenCodeRequest(data, url);
            if (res.Length < 5)
            {
                qoutes = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                qoutes = null;
                return false;
            }
            else //подключение есть
            {
                Dictionary<string, double> prices = new Dictionary<string, double>();
                try
                {
                    List<Symbols> details = JsonConvert.DeserializeObject<List<Symbols>>(res);
                    if (!(details.Count > 0))
                    {
                        qoutes = null;
                        return false;
                    }
                    for (int i = 0; i < details.Count; i++) prices.Add(details[i].Symbol, details[i].Price);
                    qoutes = prices;
                    return true;
                }
                catch
                {
                    qoutes = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends a signed DELETE for one order, identified by symbol and orderId. The reply is not
        /// parsed, so on success msg is the raw JSON returned for the cancelled order.
        /// </summary>
        public static bool CancelOrder(string symbol, string ordID, out string msg) //удаляем ордер
        {
            string data = "symbol=" + symbol + "&orderId=" + ordID + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/order" + "?" + data;

            string res = SecretCodeRequest("", url, "DELETE");
            if (res.Length < 5)
            {
                msg = "0";
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                msg = url + "\n" + res;
                return false;
            }
            else
            {
                msg = res;
                return true;
            }
        }

        /// <summary>
        /// Same as GetOpenOrders, but without a symbol, so it covers every pair, and it leaves
        /// ordCount untouched; an empty result is again success with orders null.
        /// </summary>
        public static bool GetAllOpenOrders(out string msg, out List<OpenOrders> orders) //получаем все открытые ордера по рынку
        {
            string data = "recvWindow=600000" + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/openOrders?" + data;
            string res = SecretCodeRequest("", url, "GET");
            if (res.Length < 5)
            {
                if (res == "[]")
                {
                    orders = null;
                    msg = "Нет ордеров";
                    return true;
                }
                else
                {
                    orders = null;
                    msg = "0";
                    return false;
                }
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                orders = null;
                msg = res;
                return false;
            }
            else
            {
                try
                {
                    List<OpenOrders> details = JsonConvert.DeserializeObject<List<OpenOrders>>(res);
                    if (!(details.Count > 0))
                    {
                        orders = null;
                        msg = "Нет ордеров";
                        return true;
                    }

                    orders = details;
                    msg = res;
                    return true;
                }
                catch
                {
                    orders = null;
                    msg = res;
                    return false;
                }
            }
        }

        /// <summary>
        /// Requests the deposit address for the fixed asset BTC from the /wapi/v3 endpoint. Any
        /// failure yields false and a null Wallet, with no text. On success the Wallet's Success
        /// flag is taken from the reply, so callers can check it as well.
        /// </summary>
        public static bool GetAddress(out Wallet msg) //получение адреса депозита
        {
            string data = "asset=BTC&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/wapi/v3/depositAddress.html?" + data;
            string res = SecretCodeRequest(data, url, "GET");
            if (res.Length < 5)
            {
                msg = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                msg = null;
                return false;
            }
            else
            {
                try
                {
                    msg = JsonConvert.DeserializeObject<Wallet>(res);
                    return true;
                }
                catch
                {
                    msg = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the same signed myTrades request as GetHistOrders but returns the parsed trade
        /// list; unlike GetHistOrders, an empty list counts as failure.
        /// </summary>
        public static bool GetHistory(string symbol, out List<HistOrders> msg) //получение истории торговли
        {
            string data = "symbol=" + symbol + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/myTrades?" + data;
            string res = SecretCodeRequest("", url, "GET");
            if (res.Length < 5)
            {
                msg = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                msg = null;
                return false;
            }
            else
            {
                try
                {
                    List<HistOrders> orders = JsonConvert.DeserializeObject<List<HistOrders>>(res);
                    if (!(orders.Count > 0))
                    {
                        msg = null;
                        return false;
                    }
                    msg = orders;
                    return true;
                }
                catch
                {
                    msg = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Fetches the best bid and ask, with their quantities, for one symbol from bookTicker into
        /// a single Quotes object.
        /// </summary>
        public static bool GetQoutes(string symbol, out Quotes quote) //получить лучшие цены по паре
        {
            string data = "symbol=" + symbol;
            string url = ApiUrl + "/api/v1/ticker/bookTicker?" + data;
            string res = OpenCodeRequest(data, url);
            if (res.Length < 5)
            {
                quote = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                quote = null;
                return false;
            }
            else
            {
                try
                {
                    quote = JsonConvert.DeserializeObject<Quotes>(res);
                    return true;
                }
                catch
                {
                    quote = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Places the same GTC limit order as the bool overload but returns one string: the orderId
        /// on success, "0" for a short reply, otherwise a message containing the url. Here the
        /// price is floored to the tick in decimal rather than rounded: 10.3 with precision 0.5
        /// gives 20.6, floored to 20, so 10.0, never above the requested price. Callers can tell
        /// success only by whether the returned text is a number.
        /// </summary>
        public static string SendOrder(string symbol, string side, string type, double quantity, double price, double astep, double precision) //выставление ордера
        {
            double adaptedQty = (double)((decimal)astep * Math.Floor((decimal)quantity / (decimal)astep));
            string Qty1 = adaptedQty.ToString("0." + new string('#', 339)).Replace(",", ".");
            double adaptedPrice = (double)((decimal)precision * Math.Floor((decimal)price / (decimal)precision));
            string Prc1 = adaptedPrice.ToString("0." + new string('#', 339)).Replace(",", ".");
            string data = "symbol=" + symbol + "&side=" + side + "&type=" + type + "&timeInForce=GTC&quantity=" + Qty1 + "&price=" + Prc1 + "&timestamp=" + GenerateTimeStamp();
            data += "&signature=" + GenerateSignature(Binance.Secret, data);
            string url = ApiUrl + "/api/v3/order" + "?" + data;

            // A quantity below one lot step returns this text without sending anything.
            if (adaptedQty < astep)
            {
                return "На депозите нет денег для проведения операции\n" + url;
            }

            string res = SecretCodeRequest(data, url, "POST");

            if (res.Length < 5)
            {
                return "0";
            }
            else if (res.Substring(0, 5) == "ERROR" || res.Contains("\"code\""))
            {
                return url + "\n" + res;
            }
            else
            {
                try
                {
                    TradeResult order = JsonConvert.DeserializeObject<TradeResult>(res);
                    return order.ID.ToString();
                }
                catch
                {
                    return url + "\n" + res;
                }
            }
        }

        /// <summary>
        /// Reads the order book for one symbol and turns each [price, quantity] pair into a Quote,
        /// bids into buy and asks into sell, in the order the reply gives them. If either side is
        /// empty, the call counts as a failure and returns both lists as null.
        /// </summary>
        public static bool GetLevel2Data(string symbol, out List<Quote> buy, out List<Quote> sell) //стакан цен
        {
            string data = "symbol=" + symbol;
            string url = ApiUrl + "/api/v1/depth?" + data;
            string res = OpenCodeRequest(data, url);
            if (res.Length < 5)
            {
                buy = null;
                sell = null;
                return false;
            }
            else if (res.Substring(0, 5) == "ERROR")
            {
                buy = null;
                sell = null;
                return false;
            }
            else
            {
                res = res.Replace(",[]", ""); //если пустой элемент в конце то десериализация почему-то ломается
                try
                {
                    LevelII details = JsonConvert.DeserializeObject<LevelII>(res);
                    if (details == null || details.Bids == null || !(details.Bids.Count > 0) || details.Asks == null || !(details.Asks.Count > 0))
                    {
                        buy = null;
                        sell = null;
                        return false;
                    }

                    List<Quote> b = new List<Quote>();
                    for (int i = 0; i < details.Bids.Count; i++)
                    {
                        Quote tmpQuote = new Quote();
                        // Index 1 is the quantity and index 0 the price; an entry with fewer than
                        // two elements throws, and the catch returns false.
                        tmpQuote.Quantity = details.Bids[i][1];
                        tmpQuote.Rate = details.Bids[i][0];
                        b.Add(tmpQuote);
                    }

                    List<Quote> s = new List<Quote>();
                    for (int i = 0; i < details.Asks.Count; i++)
                    {
                        Quote tmpQuote = new Quote();
                        tmpQuote.Quantity = details.Asks[i][1];
                        tmpQuote.Rate = details.Asks[i][0];
                        s.Add(tmpQuote);
                    }

                    buy = b;
                    sell = s;
                    return true;
                }
                catch
                {
                    buy = null;
                    sell = null;
                    return false;
                }
            }
        }

        #endregion Public Methods

        #region Public Classes

        #region Import table

        /// <summary>
        /// Json.NET binds reply keys to the properties named in JsonProperty and ignores any keys
        /// that have no matching property.
        /// </summary>
        public class Connect
        {
            [JsonProperty("serverTime")]
            public double ServerTime { get; set; }
        }

        public class Symbols
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("price")]
            public double Price { get; set; }
        }

        /// <summary>
        /// The free and locked amounts arrive as numeric strings, which Json.NET converts to
        /// double.
        /// </summary>
        public class Balances
        {
            [JsonProperty("asset")]
            public string Symbol { get; set; }

            [JsonProperty("free")]
            public double Free { get; set; }

            [JsonProperty("locked")]
            public double Locked { get; set; }
        }

        /// <summary>
        /// Of these, GetBalances reads only the balances list.
        /// </summary>
        public class AccountInfo
        {
            [JsonProperty("makerCommission")]
            public double Maker { get; set; }

            [JsonProperty("takerCommission")]
            public double Taker { get; set; }

            [JsonProperty("balances")]
            public List<Balances> Balance { get; set; }
        }

        /// <summary>
        /// Used by both open-order calls; Quantity is bound to origQty, and ID is held as a long.
        /// </summary>
        public class OpenOrders
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("clientOrderId")]
            public string ClientID { get; set; }

            [JsonProperty("price")]
            public double Price { get; set; }

            [JsonProperty("orderId")]
            public long ID { get; set; }

            [JsonProperty("origQty")]
            public double Quantity { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("side")]
            public string Side { get; set; }
        }

        /// <summary>
        /// Bound to the order reply; SendOrder reads only ID, while SendOrderMarket also reads
        /// Quantity, Price and Time.
        /// </summary>
        public class TradeResult
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("clientOrderId")]
            public string ClientID { get; set; }

            [JsonProperty("orderId")]
            public long ID { get; set; }

            [JsonProperty("transactTime")]
            public long Time { get; set; }

            [JsonProperty("price")]
            public double Price { get; set; }

            [JsonProperty("executedQty")]
            public double Quantity { get; set; }
        }

        /// <summary>
        /// Depo takes quoteAsset and Base takes baseAsset; GetSymbolDetails returns them as details
        /// and details2.
        /// </summary>
        public class SymbolDetails
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("quoteAsset")]
            public string Depo { get; set; }

            [JsonProperty("baseAsset")]
            public string Base { get; set; }

            [JsonProperty("baseAssetPrecision")]
            public int Pricission { get; set; }

            [JsonProperty("filters")]
            public List<Filter> Filter { get; set; }
        }

        /// <summary>
        /// One class holds the fields of several filter types; each filter object fills only its
        /// own fields and leaves the rest at 0.
        /// </summary>
        public class Filter
        {
            [JsonProperty("filterType")]
            public string Type { get; set; }

            [JsonProperty("stepSize")]
            public double Step { get; set; }

            [JsonProperty("tickSize")]
            public double Tick { get; set; }

            [JsonProperty("minQty")]
            public double Min { get; set; }

            [JsonProperty("minNotional")]
            public double MinNotional { get; set; }
        }

        /// <summary>
        /// GetSymbolDetails reads only the Symbols list.
        /// </summary>
        public class Info
        {
            [JsonProperty("timezone")]
            public string TZ { get; set; }

            [JsonProperty("symbols")]
            public List<SymbolDetails> Symbols { get; set; }
        }

        /// <summary>
        /// ID is a string so that GetHistOrders can compare it directly with the caller's text.
        /// </summary>
        public class HistOrders
        {
            [JsonProperty("orderId")]
            public string ID { get; set; }

            [JsonProperty("price")]
            public double Price { get; set; }

            [JsonProperty("qty")]
            public double Quantity { get; set; }

            [JsonProperty("time")]
            public long Time { get; set; }

            [JsonProperty("isBuyer")]
            public bool isBuyer { get; set; }
        }

        /// <summary>
        /// Filled from the deposit-address reply as it stands; GetAddress does not inspect Success.
        /// </summary>
        public class Wallet
        {
            [JsonProperty("address")]
            public string Address { get; set; }

            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("addressTag")]
            public string Tag { get; set; }

            [JsonProperty("asset")]
            public string Asset { get; set; }
        }

        /// <summary>
        /// Bid, Ask and their quantities give the top of the book for one symbol.
        /// </summary>
        public class Quotes
        {
            [JsonProperty("symbol")]
            public string Symbol { get; set; }

            [JsonProperty("bidPrice")]
            public double Bid { get; set; }

            [JsonProperty("bidQty")]
            public double bidQty { get; set; }

            [JsonProperty("askPrice")]
            public double Ask { get; set; }

            [JsonProperty("askQty")]
            public double askQty { get; set; }
        }

        /// <summary>
        /// Bids and Asks each hold [price, quantity] arrays; GetLevel2Data converts them into Quote
        /// lists.
        /// </summary>
        public class LevelII
        {
            [JsonProperty("lastUpdateId")]
            public long Update { get; set; }

            [JsonProperty("bids")]
            public List<double[]> Bids { get; set; }

            [JsonProperty("asks")]
            public List<double[]> Asks { get; set; }
        }

        #endregion Import table

        #region Export table

        /// <summary>
        /// Built by GetLevel2Data, one per order book level: Rate is the price and Quantity the
        /// amount at that price.
        /// </summary>
        public class Quote
        {
            public double Rate { get; set; }
            public double Quantity { get; set; }
        }

        #endregion Export table

        #endregion Public Classes
    }
}
