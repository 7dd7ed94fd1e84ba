/*
 * Lists the directory attributes each search result loads: SID, names, mail, account flags and
 * expiry.
 */
using System.DirectoryServices;

namespace Oblatix.CyveTor.Server.Users;

public static class WindowsDirectoryAccountProperties
{
    public static readonly string[] All =
    [
        "objectSid",
        "sAMAccountName",
        "displayName",
        "mail",
        "msDS-PrincipalName",
        "userAccountControl",
        "accountExpires"
    ];
}
