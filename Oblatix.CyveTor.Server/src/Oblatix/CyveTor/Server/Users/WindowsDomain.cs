using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Windows;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// An Active Directory domain: its security identifier, DNS name and optional NetBIOS name.
/// </summary>
public sealed record WindowsDomain(string SecurityIdentifier, string DnsName, string? NetbiosName);
