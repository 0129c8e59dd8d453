/*
 * Defines the contract for a message handler: CanHandle checks a message name, and Handle receives
 * that message's JSON payload.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Timer = System.Threading.Timer;

namespace RenteVo.TepManager
{
    internal interface ITepMessageHandler
    {
        bool CanHandle(string messageName);
        void Handle(JObject messageData);
    }
}
