using System.Text.Json;

namespace Belnotro.Connector.Hub;

// An update notice: the latest version, where to get it, and whether it applies.
public sealed record UpdateInfo(string Latest, string SetupUrl, bool Available);
