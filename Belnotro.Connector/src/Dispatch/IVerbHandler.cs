using System.Text.Json;
using Belnotro.Connector.Msp;
using Belnotro.Protocol;

namespace Belnotro.Connector.Dispatch;

/// <summary>One verb's handler: runs the verb against the session with its (possibly absent)
/// payload and answers with the ack. <see cref="VerbHandler{TPayload, TResult}"/> is the typed base;
/// data-less verbs implement this directly.</summary>
internal interface IVerbHandler
{
    VerbAck Execute(MspSession session, JsonElement? payload);
}
