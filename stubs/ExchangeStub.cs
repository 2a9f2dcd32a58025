// Stand-in for the exchange's REST API, for the tests and the example: it is not the exchange.
// It serves, on loopback, only the endpoints that Kupec.Binance calls, and computes every answer
// from the state in market.json and the requests sent to it since it started. Errors are HTTP
// 400/401 with {"code":N,"msg":"..."}, as the exchange sends them. It also serves the licence
// server stand-in (LicenceStub.cs) at /auth.php.
// HTTP is parsed by hand over a TcpListener: Binance posts orders with no Content-Length, which
// HttpListener refuses with 411.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace ExchangeStub
{
    public class Market
    {
        public long NextOrderId { get; set; }
        public List<Pair> Pairs { get; set; }
        public Account Account { get; set; }
    }

    public class Pair
    {
        public string Symbol { get; set; }
        public string BaseAsset { get; set; }
        public string QuoteAsset { get; set; }
        public int BaseAssetPrecision { get; set; }
        public decimal TickSize { get; set; }
        public decimal StepSize { get; set; }
        public decimal MinQty { get; set; }
        public decimal MinNotional { get; set; }
        public List<decimal[]> Bids { get; set; }
        public List<decimal[]> Asks { get; set; }
        public List<decimal[]> Trades { get; set; }
    }

    public class Account
    {
        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public Dictionary<string, decimal> Balances { get; set; }
        public string DepositAsset { get; set; }
        public string DepositAddress { get; set; }
        public string DepositTag { get; set; }
        public Dictionary<string, decimal> Locked = new Dictionary<string, decimal>();
        public List<Order> OpenOrders = new List<Order>();
        public List<Fill> Fills = new List<Fill>();
    }

    public class Order
    {
        public string Symbol, Side, Type;
        public long Id;
        public decimal Price, Quantity;
    }

    public class Fill
    {
        public string Symbol;
        public long Id, OrderId, Time;
        public decimal Price, Quantity;
        public bool IsBuyer;
    }

    public class ApiError : Exception
    {
        public int Status, Code;
        public ApiError(int status, int code, string msg) : base(msg) { Status = status; Code = code; }
    }

    public class Server
    {
        public Market Market { get; private set; }
        public int Port { get; private set; }
        TcpListener listener;
        Thread thread;
        long bookUpdate = 1;

        public Server(int port, string marketFile)
        {
            Port = port;
            Market = JsonConvert.DeserializeObject<Market>(File.ReadAllText(marketFile));
            foreach (Pair p in Market.Pairs)
            {
                p.Bids = p.Bids.OrderByDescending(l => l[0]).ToList();
                p.Asks = p.Asks.OrderBy(l => l[0]).ToList();
                p.Trades = p.Trades.OrderBy(t => t[0]).ToList();
            }
        }

        public static string DefaultMarketFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "market.json"); }
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : DefaultMarketFile);
            server.Start();
            Console.WriteLine("exchange stand-in listening on http://127.0.0.1:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on the port given, or on a free one when it is 0; Stop and Start again keep the state and the port.</summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
            thread.Join();
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                using (client)
                {
                    try { Handle(client.GetStream()); }
                    catch (IOException) { }
                }
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        void Handle(NetworkStream stream)
        {
            string[] request = ReadLine(stream).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            string length;
            if (headers.TryGetValue("Content-Length", out length))
                for (int n = int.Parse(length); n > 0 && stream.ReadByte() >= 0; n--) { }

            string target = request.Length > 1 ? request[1] : "/";
            int mark = target.IndexOf('?');
            string path = mark < 0 ? target : target.Substring(0, mark);
            string query = mark < 0 ? "" : target.Substring(mark + 1);

            int status = 200;
            string body;
            try
            {
                lock (Market) body = Route(request[0] + " " + path, query, headers, ref status);
            }
            catch (ApiError e)
            {
                status = e.Status;
                body = JsonConvert.SerializeObject(new { code = e.Code, msg = e.Message });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : "Bad Request";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json\r\nContent-Length: "
                + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        string Route(string call, string query, Dictionary<string, string> headers, ref int status)
        {
            Dictionary<string, string> q = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(kv => kv.Split(new[] { '=' }, 2))
                .GroupBy(kv => Uri.UnescapeDataString(kv[0]))
                .ToDictionary(g => g.Key, g => Uri.UnescapeDataString((g.Last().Length > 1 ? g.Last()[1] : "").Replace('+', ' ')));
            switch (call)
            {
                case "POST /auth.php":
                    status = 403;
                    return LicenceStub.Refuse();
                case "GET /api/v1/time":
                    return Json(new { serverTime = Now() });
                case "GET /api/v1/ticker/allPrices":
                case "GET /api/v3/ticker/price":
                    return Json(Market.Pairs.Select(p => new { symbol = p.Symbol, price = Num(p.Trades.Last()[1]) }));
                case "GET /api/v1/exchangeInfo":
                    return Json(new { timezone = "UTC", symbols = Market.Pairs.Select(p => new
                    {
                        symbol = p.Symbol, baseAsset = p.BaseAsset, quoteAsset = p.QuoteAsset, baseAssetPrecision = p.BaseAssetPrecision,
                        filters = new object[]
                        {
                            new { filterType = "PRICE_FILTER", tickSize = Num(p.TickSize) },
                            new { filterType = "LOT_SIZE", minQty = Num(p.MinQty), stepSize = Num(p.StepSize) },
                            new { filterType = "MIN_NOTIONAL", minNotional = Num(p.MinNotional) }
                        }
                    }) });
                case "GET /api/v1/ticker/bookTicker":
                {
                    Pair p = PairOf(q);
                    decimal[] bid = p.Bids.FirstOrDefault() ?? new decimal[2], ask = p.Asks.FirstOrDefault() ?? new decimal[2];
                    return Json(new { symbol = p.Symbol, bidPrice = Num(bid[0]), bidQty = Num(bid[1]), askPrice = Num(ask[0]), askQty = Num(ask[1]) });
                }
                case "GET /api/v1/depth":
                {
                    Pair p = PairOf(q);
                    // Every level is sent whatever limit is asked for, while the exchange cuts the
                    // book to the requested limit.
                    return Json(new { lastUpdateId = bookUpdate, bids = Levels(p.Bids), asks = Levels(p.Asks) });
                }
                case "GET /api/v1/klines":
                    return Json(Klines(PairOf(q), q));
                case "GET /api/v3/account":
                case "GET /api/v3/openOrders":
                case "POST /api/v3/order":
                case "DELETE /api/v3/order":
                case "GET /api/v3/myTrades":
                case "GET /wapi/v3/depositAddress.html":
                    return Json(Signed(call, Authorize(query, headers), q));
            }
            throw new ApiError(404, -1000, "Unknown endpoint " + call + ".");
        }

        object Signed(string call, Account a, Dictionary<string, string> q)
        {
            switch (call)
            {
                case "GET /api/v3/account":
                    // This stand-in charges no commission.
                    return new
                    {
                        makerCommission = 0, takerCommission = 0,
                        balances = a.Balances.Keys.Union(a.Locked.Keys).Select(s => new { asset = s, free = Num(Get(a.Balances, s)), locked = Num(Get(a.Locked, s)) })
                    };
                case "GET /api/v3/openOrders":
                {
                    string symbol = q.ContainsKey("symbol") ? PairOf(q).Symbol : null;
                    return a.OpenOrders.Where(o => symbol == null || o.Symbol == symbol).Select(OrderJson);
                }
                case "POST /api/v3/order":
                    return PlaceOrder(a, PairOf(q), q);
                case "DELETE /api/v3/order":
                {
                    Pair p = PairOf(q);
                    long id;
                    if (!long.TryParse(Need(q, "orderId"), out id)) throw Mandatory("orderId");
                    Order o = a.OpenOrders.Find(x => x.Id == id && x.Symbol == p.Symbol);
                    if (o == null) throw new ApiError(400, -2011, "Unknown order sent.");
                    a.OpenOrders.Remove(o);
                    string asset;
                    decimal amount = Locks(p, o, out asset);
                    a.Locked[asset] = Get(a.Locked, asset) - amount;
                    a.Balances[asset] = Get(a.Balances, asset) + amount;
                    return OrderJson(o);
                }
                case "GET /api/v3/myTrades":
                {
                    string symbol = PairOf(q).Symbol;
                    return a.Fills.Where(f => f.Symbol == symbol).Select(f => new
                    {
                        symbol = f.Symbol, id = f.Id, orderId = f.OrderId, price = Num(f.Price), qty = Num(f.Quantity), time = f.Time, isBuyer = f.IsBuyer
                    });
                }
                default:
                {
                    string asset = Need(q, "asset");
                    bool known = asset == a.DepositAsset;
                    return new { address = known ? a.DepositAddress : "", success = known, addressTag = known ? a.DepositTag : "", asset = asset };
                }
            }
        }

        object PlaceOrder(Account a, Pair p, Dictionary<string, string> q)
        {
            string side = Need(q, "side"), type = Need(q, "type");
            if (side != "BUY" && side != "SELL") throw new ApiError(400, -1117, "Invalid side.");
            if (type != "LIMIT" && type != "MARKET") throw new ApiError(400, -1116, "Invalid orderType.");
            decimal qty = Dec(q, "quantity");
            // Only the minimum and the step are checked here; the exchange's LOT_SIZE filter also
            // refuses quantities above its maximum.
            if (qty < p.MinQty || (qty - p.MinQty) % p.StepSize != 0) throw Filter("LOT_SIZE");
            string pays = side == "BUY" ? p.QuoteAsset : p.BaseAsset, gets = side == "BUY" ? p.BaseAsset : p.QuoteAsset;
            Order order = new Order { Symbol = p.Symbol, Side = side, Type = type, Quantity = qty };

            // A limit order here always rests, with its funds locked until it is cancelled, even
            // when its price crosses the book; the exchange would match such an order at once.
            if (type == "LIMIT")
            {
                Need(q, "timeInForce");
                order.Price = Dec(q, "price");
                if (order.Price <= 0 || order.Price % p.TickSize != 0) throw Filter("PRICE_FILTER");
                if (order.Price * qty < p.MinNotional) throw Filter("MIN_NOTIONAL");
                decimal cost = Locks(p, order, out pays);
                Pay(a, pays, cost);
                order.Id = Market.NextOrderId++;
                a.Locked[pays] = Get(a.Locked, pays) + cost;
                a.OpenOrders.Add(order);
                return Result(order, 0);
            }

            // A market order walks the book from the best level until its quantity is filled.
            List<decimal[]> book = side == "BUY" ? p.Asks : p.Bids;
            List<decimal[]> fills = new List<decimal[]>();
            decimal left = qty, quote = 0;
            foreach (decimal[] level in book)
            {
                if (left == 0) break;
                decimal take = Math.Min(left, level[1]);
                fills.Add(new[] { level[0], take });
                left -= take;
                quote += take * level[0];
            }
            if (quote < p.MinNotional) throw Filter("MIN_NOTIONAL");
            decimal filled = qty - left;
            Pay(a, pays, side == "BUY" ? quote : filled);
            order.Id = Market.NextOrderId++;
            a.Balances[gets] = Get(a.Balances, gets) + (side == "BUY" ? filled : quote);

            long now = Now();
            foreach (decimal[] f in fills)
            {
                decimal[] level = book[0];
                level[1] -= f[1];
                if (level[1] == 0) book.RemoveAt(0);
                p.Trades.Add(new decimal[] { now, f[0], f[1] });
                a.Fills.Add(new Fill { Symbol = p.Symbol, Id = a.Fills.Count + 1, OrderId = order.Id, Time = now, Price = f[0], Quantity = f[1], IsBuyer = side == "BUY" });
            }
            bookUpdate++;
            // The exchange answers a market order with price 0; the fills carry the prices.
            return Result(order, filled);
        }

        Account Authorize(string query, Dictionary<string, string> headers)
        {
            Account a = Market.Account;
            string key;
            if (!headers.TryGetValue("X-MBX-APIKEY", out key) || key == "") throw new ApiError(400, -2014, "API-key format invalid.");
            if (key != a.ApiKey) throw new ApiError(401, -2015, "Invalid API-key, IP, or permissions for action.");
            // No timestamp parameter is required or compared with the clock here, unlike the
            // exchange, which refuses a signed request that lacks a timestamp or falls outside its
            // receive window.
            int at = query.LastIndexOf("&signature=", StringComparison.Ordinal);
            if (at < 0) throw Mandatory("signature");
            byte[] hash = new HMACSHA256(Encoding.UTF8.GetBytes(a.SecretKey)).ComputeHash(Encoding.UTF8.GetBytes(query.Substring(0, at)));
            string expected = BitConverter.ToString(hash).Replace("-", "");
            if (!string.Equals(expected, query.Substring(at + "&signature=".Length), StringComparison.OrdinalIgnoreCase))
                throw new ApiError(400, -1022, "Signature for this request is not valid.");
            return a;
        }

        static readonly Regex Interval = new Regex("^([0-9]+)([mhdw])$");

        IEnumerable<object[]> Klines(Pair p, Dictionary<string, string> q)
        {
            // Any count of minutes, hours, days or weeks is accepted here, such as 7m; the
            // exchange takes only its fixed list of intervals, which also includes months.
            Match m = Interval.Match(Need(q, "interval"));
            if (!m.Success) throw new ApiError(400, -1120, "Invalid interval.");
            long unit = m.Groups[2].Value == "m" ? 60000L : m.Groups[2].Value == "h" ? 3600000L : m.Groups[2].Value == "d" ? 86400000L : 604800000L;
            long ms = long.Parse(m.Groups[1].Value) * unit;
            // Weeks open on Monday, four days after the epoch's Thursday.
            long offset = m.Groups[2].Value == "w" ? 4 * 86400000L : 0;
            int limit = q.ContainsKey("limit") ? int.Parse(q["limit"]) : 500;
            // Each candle here has nine fields; the exchange's have twelve, adding the two
            // taker-buy volumes and an unused last field.
            List<object[]> candles = p.Trades.GroupBy(t => ((long)t[0] - offset) / ms * ms + offset).Select(g => new object[]
            {
                g.Key, Num(g.First()[1]), Num(g.Max(t => t[1])), Num(g.Min(t => t[1])), Num(g.Last()[1]), Num(g.Sum(t => t[2])),
                g.Key + ms - 1, Num(g.Sum(t => t[1] * t[2])), g.Count()
            }).ToList();
            return candles.Skip(Math.Max(0, candles.Count - limit));
        }

        static object Result(Order o, decimal executed)
        {
            // This reply lacks the status, timeInForce and fills fields that the exchange's full
            // order response carries.
            return new { symbol = o.Symbol, orderId = o.Id, clientOrderId = "stub" + o.Id, transactTime = Now(), price = Num(o.Price), executedQty = Num(executed) };
        }

        static object OrderJson(Order o)
        {
            return new { symbol = o.Symbol, orderId = o.Id, clientOrderId = "stub" + o.Id, price = Num(o.Price), origQty = Num(o.Quantity), type = o.Type, side = o.Side };
        }

        /// <summary>What a resting limit order holds: the quote asset for a BUY, the base asset for a SELL.</summary>
        static decimal Locks(Pair p, Order o, out string asset)
        {
            asset = o.Side == "BUY" ? p.QuoteAsset : p.BaseAsset;
            return o.Side == "BUY" ? o.Price * o.Quantity : o.Quantity;
        }

        static void Pay(Account a, string asset, decimal amount)
        {
            if (Get(a.Balances, asset) < amount) throw new ApiError(400, -2010, "Account has insufficient balance for requested action.");
            a.Balances[asset] -= amount;
        }

        Pair PairOf(Dictionary<string, string> q)
        {
            string symbol;
            q.TryGetValue("symbol", out symbol);
            Pair p = Market.Pairs.Find(x => x.Symbol == symbol);
            if (p == null) throw new ApiError(400, -1121, "Invalid symbol.");
            return p;
        }

        static string Need(Dictionary<string, string> q, string name)
        {
            string value;
            if (!q.TryGetValue(name, out value) || value == "") throw Mandatory(name);
            return value;
        }

        static decimal Dec(Dictionary<string, string> q, string name)
        {
            decimal value;
            if (!decimal.TryParse(Need(q, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw Mandatory(name);
            return value;
        }

        static ApiError Mandatory(string name)
        {
            return new ApiError(400, -1102, "Mandatory parameter '" + name + "' was not sent, was empty/null, or malformed.");
        }

        static ApiError Filter(string name)
        {
            return new ApiError(400, -1013, "Filter failure: " + name);
        }

        static decimal Get(Dictionary<string, decimal> d, string key)
        {
            decimal v;
            return d.TryGetValue(key, out v) ? v : 0;
        }

        static IEnumerable<string[]> Levels(List<decimal[]> side)
        {
            return side.Select(l => new[] { Num(l[0]), Num(l[1]) });
        }

        static string Num(decimal d)
        {
            return d.ToString("0.00000000", CultureInfo.InvariantCulture);
        }

        static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        static string Json(object o)
        {
            return JsonConvert.SerializeObject(o);
        }
    }
}
