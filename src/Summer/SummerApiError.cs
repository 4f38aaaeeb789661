/*
 * Names the six kinds of failure a Summer API call is classed into.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraVia.Summer;

public enum SummerApiError
{
    SignedOut,
    OutOfCredits,
    Offline,
    TooLong,
    Busy,
    Server
}
