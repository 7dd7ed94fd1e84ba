/*
 * Finds Windows user accounts that match a text query, searching the domain forest's global
 * catalog first and then adding matches from the local machine to the same list. SearchAsync runs
 * the blocking work on a thread-pool thread. SearchCore rejects non-Windows hosts and short
 * queries before any directory access. Both searches swallow their own failures, so the result can
 * still be marked available even when an error left it empty. A global catalog hit becomes an
 * account only if it has a SID and a username that can be resolved.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Windows;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Searches Active Directory (on domain-joined hosts) and this machine's local accounts
/// for Windows accounts matching a query.
/// </summary>
public class WindowsDirectorySearch : IWindowsDirectorySearch
{
    private readonly ILogger<WindowsDirectorySearch> _logger;

    public WindowsDirectorySearch(ILogger<WindowsDirectorySearch> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The token is passed only to Task.Run, so it can stop the search before it starts but cannot
    /// interrupt a directory query that is already running.
    /// </summary>
    public Task<WindowsDirectorySearchResult> SearchAsync(string query, CancellationToken cancellationToken)
    {
        return Task.Run(() => SearchCore(query), cancellationToken);
    }

    private WindowsDirectorySearchResult SearchCore(string query)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Unavailable("Directory search needs a Windows host.");
        }

        // A null query is treated as empty. After trimming, anything under two characters, such as
        // " a ", returns an available result with no accounts.
        var normalizedQuery = (query ?? "").Trim();
        if (normalizedQuery.Length < 2)
        {
            return new WindowsDirectorySearchResult(true, Array.Empty<WindowsDirectoryAccount>());
        }

        var accounts = new List<WindowsDirectoryAccount>();
        // Forest results go in first, so local matches only fill the room left under the
        // ten-account cap that AppendLocalMatches checks.
        accounts.AddRange(SearchForest(normalizedQuery));
        AppendLocalMatches(accounts, normalizedQuery);

        return new WindowsDirectorySearchResult(true, accounts.ToArray());
    }

    /// <summary>
    /// Discovery runs on every search, so it stays cheap: enumerating the GC: namespace
    /// yields the forest's global catalog root.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string DiscoverGlobalCatalogRootPath()
    {
        // The GC: namespace is expected to have exactly one child: the global catalog root.
        string? discoveredPath = null;
        // Every child is counted and disposed, but only the first path is kept. The count check
        // below rejects a namespace with zero roots or with several.
        var domainCount = 0;
        using (var rootEntry = new DirectoryEntry("GC:"))
        {
            foreach (DirectoryEntry entry in rootEntry.Children)
            {
                using (entry)
                {
                    domainCount++;
                    discoveredPath ??= entry.Path;
                }
            }
        }

        // SearchForest catches and logs this exception and then returns no forest accounts.
        if (domainCount != 1)
        {
            throw new InvalidOperationException(
                $"The global catalog namespace returned {domainCount} enterprise roots instead of one.");
        }

        return discoveredPath.MustNotBeNull();
    }

    /// <summary>
    /// Searches every domain in the forest through the Global Catalog, which holds a
    /// partial replica of every domain: one query covers all of them.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private List<WindowsDirectoryAccount> SearchForest(string query)
    {
        var accounts = new List<WindowsDirectoryAccount>();

        try
        {
            if (!SharedWindowsHelper.IsDomainJoined())
            {
                // Not domain-joined: only local accounts are searched.
                return accounts;
            }

            using var rootEntry = new DirectoryEntry(DiscoverGlobalCatalogRootPath());

            // The anr term uses ambiguous name resolution to match the query against several
            // naming attributes, and the query is escaped before it is placed in the filter.
            // SizeLimit keeps forest hits to ten, and both timeouts stop waiting on a slow server
            // after five seconds.
            using var searcher = new DirectorySearcher(rootEntry)
            {
                Filter =
                    "(&" +
                    "(objectCategory=person)(objectClass=user)" +
                    "(anr=" + WindowsLdapFilter.EscapeValue(query) + "))",
                SizeLimit = 10,
                ClientTimeout = TimeSpan.FromSeconds(5),
                ServerTimeLimit = TimeSpan.FromSeconds(5)
            };

            searcher.PropertiesToLoad.AddRange(WindowsDirectoryAccountProperties.All);

            using var searchResults = searcher.FindAll();
            foreach (SearchResult searchResult in searchResults)
            {
                // Hits with no SID or no resolvable username are dropped.
                if (Project(searchResult) is { } account)
                {
                    accounts.Add(account);
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, including global catalog discovery, is logged as a warning. The
            // accounts added before the failure are still returned.
            _logger.LogWarning(e, "Active Directory global catalog search failed.");
        }

        return accounts;
    }

    /// <summary>
    /// Adds this machine's local user accounts whose name or full name contains the query,
    /// as long as fewer than ten accounts have been gathered.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void AppendLocalMatches(List<WindowsDirectoryAccount> accounts, string query)
    {
        try
        {
            using var machine = new DirectoryEntry($"WinNT://{Environment.MachineName}");

            foreach (DirectoryEntry entry in machine.Children)
            {
                using (entry)
                {
                    // The cap of ten includes forest results. Once it is reached, the remaining
                    // children are still walked and disposed but are not examined.
                    if (accounts.Count >= 10)
                    {
                        continue;
                    }

                    // Only objects of the User schema class are considered.
                    if (!entry.SchemaClassName.Equals("User", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var userName = entry.Name;
                    // A missing FullName becomes an empty string, so the match below needs no null
                    // check.
                    var displayName = entry.Properties["FullName"].Value as string ?? "";

                    if (!userName.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                        !displayName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (entry.ToLocalWindowsDirectoryAccount() is { } account)
                    {
                        accounts.Add(account);
                    }
                }
            }
        }
        catch
        {
            // Local enumeration never matters more than the global catalog results
            // already gathered.
        }
    }

    /// <summary>
    /// Uses the username read from the result, or else translates the SID. A hit is dropped if it
    /// has no SID or if it ends up with an empty or unresolved name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static WindowsDirectoryAccount? Project(SearchResult searchResult)
    {
        var securityIdentifier = searchResult.GetSecurityIdentifier();
        if (securityIdentifier == null)
        {
            return null;
        }

        var data = searchResult.ToWindowsDirectoryAccountData(securityIdentifier);

        var username = data.Username ?? TranslateSidToAccountName(securityIdentifier);
        if (string.IsNullOrEmpty(username))
        {
            return null;
        }

        return data.ToDirectoryAccount(username);
    }

    /// <summary>
    /// Unmapped or malformed SIDs raise exceptions derived from SystemException, and these become
    /// null here so that Project drops the hit.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? TranslateSidToAccountName(string securityIdentifier)
    {
        try
        {
            return new SecurityIdentifier(securityIdentifier)
                .Translate(typeof(NTAccount))
                .Value;
        }
        catch (SystemException)
        {
            return null;
        }
    }

    private static WindowsDirectorySearchResult Unavailable(string error)
    {
        return new WindowsDirectorySearchResult(false, Array.Empty<WindowsDirectoryAccount>(), error);
    }
}
