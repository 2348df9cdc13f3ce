using System.Net.Http;
using System.Xml;
using GpxTool.Providers.Routing;

namespace GpxTool.Providers.Strings;

/// <summary>
/// A failure said in the user's words, for the status line and the inspector: why it failed,
/// not what the runtime called it. What has no words of its own keeps its message, which at
/// least names the file or the host.
/// </summary>
public static class Explaining
{
    public static string Explain(IStrings strings, Exception exception) => exception switch
    {
        // A refusal carries the key of its reason: the router knows why, the table says it.
        RoutingException refused => strings[refused.Reason],
        HttpRequestException { StatusCode: { } code } => strings.Format("Reason.ServerSaid", (int)code),
        HttpRequestException => strings["Reason.Unreachable"],
        // HttpClient's time-out arrives as a cancellation nobody asked for.
        TaskCanceledException or TimeoutException => strings["Reason.TimedOut"],
        UnauthorizedAccessException => strings["Reason.Denied"],
        FileNotFoundException or DirectoryNotFoundException => strings["Reason.NotFound"],
        XmlException bad => strings.Format("Reason.NotXml", bad.LineNumber),
        _ => exception.Message,
    };
}
