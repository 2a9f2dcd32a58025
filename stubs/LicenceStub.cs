// Stand-in for the licence (authorization) server that Kupec.Security.isAuthorized asks, for the
// tests and the example: it is not a licence server. It ALWAYS refuses, whatever login, pass and
// code it is sent; it knows no licence and makes no key. Each refusal carries a new request id,
// so its text can never equal the code that Security compares it with.
using System;

namespace ExchangeStub
{
    static class LicenceStub
    {
        public static string Refuse()
        {
            return "licence refused by the stand-in licence server (request " + Guid.NewGuid().ToString("N") + ")";
        }
    }
}
