/*
 * Holds one account's email, name, status and run permission, and builds a one-line label, falling
 * back to the email when the name is empty.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnotro.Connector.Msp;

namespace Belnotro.Connector.Auth;

public sealed record AccountInfo(string Email, string Name, string Status, bool CanRun, string Reason, bool TermsAccepted = true)
{
    public string Display => (Name.Length > 0 ? Name : Email) + (Name.Length > 0 && Email.Length > 0 ? $" ({Email})" : "") + " — " + Status;
}
