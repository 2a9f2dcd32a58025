/*
 * Runs the library's calls once in a row: server time, the BTCUSDT best bid and ask, the free
 * balances and the pairs' trading rules. It then places a market buy of 0.01 BTC sized with
 * BTCUSDT's lot step, and finally looks up that order's fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kupec;

// A caller of the library, as a trading program would be: Example.exe API_KEY SECRET
class Example
{
    static void Main(string[] args)
    {
        Binance.Init(args[0], args[1]);
        string msg;
        Console.WriteLine("server time: " + Binance.TestConnection(out msg) + " " + msg);

        Binance.Quotes quote;
        Console.WriteLine("BTCUSDT bid/ask: " + Binance.GetQoutes("BTCUSDT", out quote) + " " + quote.Bid + " / " + quote.Ask);

        Dictionary<string, double> free, total;
        Console.WriteLine("balances: " + Binance.GetBalances(out msg, out free, out total) + " "
            + string.Join(", ", free.Select(b => b.Key + " " + b.Value)));

        Dictionary<string, string> quoteAsset, baseAsset;
        Dictionary<string, double> step, tick, min, minNotional;
        Binance.GetSymbolDetails(out quoteAsset, out baseAsset, out step, out tick, out min, out minNotional);
        Console.WriteLine("market buy 0.01 BTC: " + Binance.SendOrderMarket("BTCUSDT", "BUY", 0.01, step["BTCUSDT"], out msg) + " " + msg);

        // The order id is the first ';'-separated field of the market order's reply, the form the
        // tests also rely on.
        string id = msg.Split(';')[0];
        Console.WriteLine("its fill: " + Binance.GetHistOrders("BTCUSDT", id, out msg) + " " + msg);
    }
}
