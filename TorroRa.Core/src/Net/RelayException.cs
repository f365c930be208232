/*
 * Defines an exception that keeps a relay HTTP status code and response body, and puts both into
 * its message text.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorroRa.Core.Net;

public sealed class RelayException : Exception
{
    public int StatusCode { get; }
    public string Body { get; }
    public RelayException(int statusCode, string body) : base($"Relay returned HTTP {statusCode}: {body}")
    {
        StatusCode = statusCode;
        Body = body;
    }
}
