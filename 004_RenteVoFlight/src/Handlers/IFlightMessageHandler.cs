/*
 * Defines the contract for message handlers: claim message names, then process them.
 */
using Newtonsoft.Json.Linq;

namespace RenteVo.Flight.Handlers;

internal interface IFlightMessageHandler
{
    bool CanHandle(string messageName);
    void Handle(JObject data);
}
