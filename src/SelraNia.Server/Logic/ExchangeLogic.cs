/*
 * Caches exchange details per address in a static dictionary. Each address is loaded from
 * ExchangeCommands on its first request, and later requests return the cached object for the life
 * of the process.
 */
using System.Collections.Generic;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

namespace SelraNia.Server.Logic
{
    public class ExchangeLogic
    {
        private static Dictionary<string, ExchangeDetails> exchanges = new Dictionary<string, ExchangeDetails>();
        public static ExchangeDetails GetExchangeDetails(string exchangeAddress)
        {
            if (!exchanges.ContainsKey(exchangeAddress))
            {
                exchanges[exchangeAddress] = ExchangeCommands.GetExchangeDetails(exchangeAddress);
            }
            return exchanges[exchangeAddress];
        }
    }
}
