using System;
using System.Collections.Generic;
using System.Linq;
using ExchangeStub;
using Xunit;

namespace Kupec.Tests
{
    // Read-only calls use ETHBTC, which no test trades; the market order trades BTCUSDT.
    [Collection("stand-ins")]
    public class BinanceTests
    {
        readonly Server stub;

        public BinanceTests(StandIns standIns)
        {
            stub = standIns.Stub;
            // xUnit builds a new instance for every test, so this Init also undoes the wrong
            // secret that Balances leaves set.
            Binance.Init(stub.Market.Account.ApiKey, stub.Market.Account.SecretKey);
        }

        static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        [Fact]
        public void ServerTime()
        {
            string msg;
            Assert.True(Binance.TestConnection(out msg));
            Assert.InRange(long.Parse(msg), NowMs() - 5000, NowMs() + 5000);
            Assert.InRange(long.Parse(Binance.GenerateTimeStamp()), NowMs() - 5000, NowMs() + 5000);
        }

        [Fact]
        public void Pairs()
        {
            List<string> symbols;
            Assert.True(Binance.GetSymbols(out symbols));
            Assert.Equal(new[] { "BTCUSDT", "ETHBTC" }, symbols);
        }

        [Fact]
        public void AllPrices()
        {
            Dictionary<string, double> quotes;
            Assert.True(Binance.GetAllQuotes(out quotes));
            Assert.Equal(0.05215, quotes["ETHBTC"]);
            Assert.Contains("BTCUSDT", quotes.Keys);
        }

        [Fact]
        public void PairRules()
        {
            Dictionary<string, string> quote, baseAsset;
            Dictionary<string, double> step, tick, min, minNotional;
            Assert.True(Binance.GetSymbolDetails(out quote, out baseAsset, out step, out tick, out min, out minNotional));
            Assert.Equal("BTC", quote["ETHBTC"]);
            Assert.Equal("ETH", baseAsset["ETHBTC"]);
            Assert.Equal(0.001, step["ETHBTC"]);
            Assert.Equal(0.000001, tick["ETHBTC"]);
            Assert.Equal(0.001, min["ETHBTC"]);
            Assert.Equal(0.0001, minNotional["ETHBTC"]);
        }

        [Fact]
        public void BestBidAndAsk()
        {
            Binance.Quotes quote;
            Assert.True(Binance.GetQoutes("ETHBTC", out quote));
            Assert.Equal(new[] { 0.0521, 3.5, 0.0522, 2.25 }, new[] { quote.Bid, quote.bidQty, quote.Ask, quote.askQty });
            Assert.False(Binance.GetQoutes("NOPAIR", out quote));
        }

        [Fact]
        public void OrderBook()
        {
            List<Binance.Quote> buy, sell;
            Assert.True(Binance.GetLevel2Data("ETHBTC", out buy, out sell));
            // The depth reply sends every level, so exactly the two ETHBTC bid levels and two ask
            // levels appear, best first.
            Assert.Equal(new[] { 0.0521, 3.5, 0.052, 10 }, buy.SelectMany(q => new[] { q.Rate, q.Quantity }));
            Assert.Equal(new[] { 0.0522, 2.25, 0.0524, 8 }, sell.SelectMany(q => new[] { q.Rate, q.Quantity }));
        }

        [Fact]
        public void Candles()
        {
            string msg;
            List<double[]> candles;
            Assert.True(Binance.GetOHLC("ETHBTC", "1h", 2, out msg, out candles));
            // limit=2 keeps the two latest hourly candles, so candles[0] is the older one; its
            // close time is the open time + 3600000 − 1 = 1796122799999, and Take(7) leaves out
            // the quote volume and trade count.
            Assert.Equal(2, candles.Count);
            // 10:00 to 11:00 UTC on 2026-12-01 holds two trades: 2.0 at 0.052, then 0.5 at 0.0523.
            Assert.Equal(new[] { 1796119200000, 0.052, 0.0523, 0.052, 0.0523, 2.5, 1796122799999 }, candles[0].Take(7));
        }

        [Fact]
        public void Balances()
        {
            string msg;
            Dictionary<string, double> free, total;
            Assert.True(Binance.GetBalances(out msg, out free, out total));
            Assert.Equal(10, free["ETH"]);
            Assert.Equal(10, total["ETH"]);

            Binance.Init(stub.Market.Account.ApiKey, "wrong secret");
            Assert.False(Binance.GetBalances(out msg, out free, out total));
            Assert.Contains("-1022", msg);
        }

        [Fact]
        public void LimitOrderLife()
        {
            string msg;
            // Quantity is floored to the lot step, price rounded to the tick: 1 ETH at 0.05.
            Assert.True(Binance.SendOrder("ETHBTC", "BUY", "LIMIT", 1.0004, 0.0500004, 0.001, 0.000001, out msg), msg);
            long buyId = long.Parse(msg);
            Assert.True(buyId > int.MaxValue);
            // Exact multiples of the step and tick stay whole: 2.001 ETH at 0.062507.
            long sellId = long.Parse(Binance.SendOrder("ETHBTC", "SELL", "LIMIT", 2.001, 0.062507, 0.001, 0.000001));

            List<Binance.OpenOrders> orders;
            Assert.True(Binance.GetOpenOrders("ETHBTC", out msg, out orders));
            Assert.Equal(2, Binance.ordCount);
            Binance.OpenOrders buy = orders.Single(o => o.ID == buyId);
            Assert.Equal(new object[] { "BUY", 0.05, 1.0 }, new object[] { buy.Side, buy.Price, buy.Quantity });
            Binance.OpenOrders sell = orders.Single(o => o.ID == sellId);
            Assert.Equal(new[] { 0.062507, 2.001 }, new[] { sell.Price, sell.Quantity });
            Assert.True(Binance.GetAllOpenOrders(out msg, out orders));
            Assert.Equal(new[] { buyId, sellId }, orders.Select(o => o.ID));

            Dictionary<string, double> free, total;
            Assert.True(Binance.GetBalances(out msg, out free, out total));
            // The buy locks price × quantity = 0.05 × 1 = 0.05 BTC, and the sell locks its 2.001
            // ETH; total minus free must equal these amounts.
            Assert.Equal(0.05, total["BTC"] - free["BTC"], 8);
            Assert.Equal(2.001, total["ETH"] - free["ETH"], 8);

            Assert.True(Binance.CancelOrder("ETHBTC", buyId.ToString(), out msg), msg);
            Assert.True(Binance.CancelOrder("ETHBTC", sellId.ToString(), out msg), msg);
            Assert.False(Binance.CancelOrder("ETHBTC", buyId.ToString(), out msg));
            Assert.Contains("-2011", msg);
            Assert.True(Binance.GetOpenOrders("ETHBTC", out msg, out orders));
            Assert.Equal(0, Binance.ordCount);
            // With nothing open, the count drops to zero and the message is the library's fixed
            // empty-list text.
            Assert.Equal("Нет ордеров", msg);

            // 0.0005 is under one 0.001 step, so flooring leaves a zero quantity and the call must
            // fail with the message checked next.
            Assert.False(Binance.SendOrder("ETHBTC", "BUY", "LIMIT", 0.0005, 0.05, 0.001, 0.000001, out msg));
            Assert.StartsWith("На депозите нет денег", msg);
            Assert.False(Binance.SendOrder("ETHBTC", "BUY", "LIMIT", 100, 0.05, 0.001, 0.000001, out msg));
            Assert.Contains("-2010", msg);
        }

        [Fact]
        public void MarketOrder()
        {
            string msg;
            Dictionary<string, double> before, after, total;
            Assert.True(Binance.GetBalances(out msg, out before, out total));

            // 0.02 BTC takes 0.015 at 43010 and 0.005 at 43020 off the book: 860.25 USDT.
            Assert.True(Binance.SendOrderMarket("BTCUSDT", "BUY", 0.02, 0.000001, out msg), msg);
            string[] reply = msg.Split(';');
            // The reply puts the id first, then symbol, quantity and, at index 4, side; the
            // quantity is expected in the current culture's number format.
            Assert.Equal(new[] { "BTCUSDT", 0.02.ToString(), "BUY" }, new[] { reply[1], reply[2], reply[4] });

            Assert.True(Binance.GetBalances(out msg, out after, out total));
            Assert.Equal(0.02, after["BTC"] - before["BTC"], 8);
            Assert.Equal(-860.25, after["USDT"] - before["USDT"], 8);

            Assert.True(Binance.GetHistOrders("BTCUSDT", reply[0], out msg));
            // Of the order's two fills, only the last one, 0.005 at 43020, appears in this reply.
            Assert.Equal(reply[0] + ";BTCUSDT;" + 0.005 + ";" + 43020.0 + ";", msg);
            List<Binance.HistOrders> trades;
            Assert.True(Binance.GetHistory("BTCUSDT", out trades));
            // GetHistory, by contrast, lists both fills of the order, each at its own level's
            // price.
            Assert.Equal(new[] { 43010.0, 43020.0 }, trades.Where(t => t.ID == reply[0]).Select(t => t.Price));
        }

        [Fact]
        public void DepositAddress()
        {
            Binance.Wallet wallet;
            Assert.True(Binance.GetAddress(out wallet));
            Assert.Equal(new object[] { true, "BTC", stub.Market.Account.DepositAddress, stub.Market.Account.DepositTag },
                new object[] { wallet.Success, wallet.Asset, wallet.Address, wallet.Tag });
        }

        [Fact]
        public void ExchangeUnreachable()
        {
            string msg;
            // Stop closes the listener, so the connection attempt fails; the finally block
            // restarts on the same port, which the environment variables still name, so later
            // tests reach the server again.
            stub.Stop();
            try
            {
                Assert.False(Binance.TestConnection(out msg));
            }
            finally
            {
                stub.Start();
            }
        }
    }
}
