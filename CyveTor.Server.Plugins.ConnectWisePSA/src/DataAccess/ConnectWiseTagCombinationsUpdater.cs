/*
 * Builds the tag combinations used by the tag-combinations store from ConnectWise project tickets,
 * service tickets and charge codes, and saves them only when their content hash changes. A full
 * rebuild fetches every item from the data provider, keys each entry by ticket id and type, sorts
 * the entries, hashes them into an ETag and compares that with the stored ETag. An hourly refresh
 * instead loads the stored set, lays the items changed in the last hour over it, and saves the
 * merged set under the same ETag test. The full paths hold the store's lock from read to save,
 * while the hourly path runs through the store's RefreshAsync. With multitenancy enabled, the full
 * update runs once per configured user inside a scope built from that user's context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Connectwise.Client;
using Connectwise.Model;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess
{
    public class ConnectWiseTagCombinationsUpdater
    {
        private readonly ILogger<ConnectWiseTagCombinationsUpdater> _logger;
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly IUserDatabase _userDatabase;
        private readonly IUserContextScopeFactory _userContextScopeFactory;
        private readonly UserContextFactory _userContextFactory;
        private readonly IEncryptor _encryptor;
        private readonly TagCombinationsCache _tagCombinationsCache;
        private readonly ITagCombinationStore _tagCombinationStore;
        private readonly IUserAccessor _userAccessor;
        private readonly IDataProvider _dataProvider;
        /// <summary>
        /// Created per instance and wraps every full update started through
        /// UpdateConnectWiseDataAsync, so overlapping calls on the same updater go through this one
        /// helper.
        /// </summary>
        private readonly SingleInstanceTask _updaterSingleInstanceTask;

        public ConnectWiseTagCombinationsUpdater(
            ILogger<ConnectWiseTagCombinationsUpdater> logger,
            GlobalAppSettings appSettings,
            IMultitenancySettings multitenancySettings,
            IUserDatabase userDatabase,
            IUserContextScopeFactory userContextScopeFactory,
            UserContextFactory userContextFactory,
            IEncryptor encryptor,
            TagCombinationsCache tagCombinationsCache,
            ITagCombinationStore tagCombinationStore,
            IUserAccessor userAccessor,
            IDataProvider dataProvider)
        {
            _logger = logger;
            _appSettings = appSettings;
            _multitenancySettings = multitenancySettings;
            _userDatabase = userDatabase;
            _userContextScopeFactory = userContextScopeFactory;
            _userContextFactory = userContextFactory;
            _encryptor = encryptor;
            _tagCombinationsCache = tagCombinationsCache;
            _tagCombinationStore = tagCombinationStore;
            _userAccessor = userAccessor;
            _dataProvider = dataProvider;
            _updaterSingleInstanceTask = new SingleInstanceTask();
        }

        /// <summary>
        /// The returned bool comes from SingleInstanceTask; false is passed to it along with the
        /// work delegate.
        /// </summary>
        public Task<bool> UpdateConnectWiseDataAsync(
            CancellationToken cancellationToken = default)
            => _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => DoUpdateConnectWiseDataAsync(cancellationToken), false);

        /// <summary>
        /// Passes null as the old ETag, and eTag.Equals(null) is false, so whenever ConnectWise
        /// settings exist the freshly built set is saved without any comparison against the stored
        /// one.
        /// </summary>
        public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
        {
            using (await _tagCombinationStore.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var storedTagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken)
                    .ConfigureAwait(false);

                if (storedTagCombinations != null)
                {
                    await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The store decides how this refresh is sequenced; this method only supplies the delegate
        /// that merges last-hour changes.
        /// </summary>
        public Task UpdateConnectWisePsaForLastHourAsync(CancellationToken cancellationToken = default)
        {
            return _tagCombinationStore.RefreshAsync(DoUpdateConnectWiseDataForLastHourAsync, cancellationToken);
        }

        private async Task DoUpdateConnectWiseDataAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogDebug("Updating ConnectWise data started.");

                if (_multitenancySettings.Enabled)
                {
                    // Every user is visited, but only those with a ConnectWise private key in
                    // their user-scoped settings get an update.
                    var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

                    foreach (var user in allUsers)
                    {
                        var appSettings = _appSettings.GetSnapshot(SettingsScopes.User(user.UserId));

                        var connectWiseConfiguration = appSettings.GetConnectWiseConfiguration(_encryptor);

                        if (connectWiseConfiguration?.PrivateKey == null)
                        {
                            continue;
                        }

                        var userContext = await _userContextFactory.CreateAsync(user, cancellationToken)
                            .ConfigureAwait(false);

                        // The update, including the store lock, the read and the save, runs inside
                        // the scope created from this user's context.
                        using (_userContextScopeFactory.Create(userContext))
                        {
                            try
                            {
                                await UpdateTagCombinations(cancellationToken)
                                    .ConfigureAwait(false);
                            }
                            catch (ApiException ex) when (!cancellationToken.IsCancellationRequested)
                            {
                                // Only ApiException is caught, and only while not cancelled, so
                                // one user's API failure is logged and the loop moves on. A
                                // cancellation or any other exception ends the whole run.
                                _logger.LogWarning(
                                    ex,
                                    "Updating ConnectWise PSA tickets failed for user {UserId}.",
                                    user.UserId);
                            }
                        }
                    }
                }
                else
                {
                    // Single-tenant mode uses the unscoped settings snapshot and runs one update
                    // with no user scope.
                    var appSettings = _appSettings.GetSnapshot();

                    var connectWiseConfiguration = appSettings.GetConnectWiseConfiguration(_encryptor);

                    if (connectWiseConfiguration?.PrivateKey != null)
                    {
                        await UpdateTagCombinations(cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Runs on success and on exception alike, so the start and end debug messages
                // always come in pairs.
                _logger.LogDebug("Updating ConnectWise PSA services ended.");
            }
        }

        /// <summary>
        /// Merges rather than rebuilds: stored entries for items that did not change in the last
        /// hour keep their old tags.
        /// </summary>
        private async Task DoUpdateConnectWiseDataForLastHourAsync(CancellationToken cancellationToken = default)
        {
            var appSettings = _appSettings.GetSnapshot();

            var connectWiseConfiguration = ConnectWiseSdkConfigurationProvider
                .CreateConnectWiseApiConfigurationFromSettings(appSettings, _encryptor);

            var maxTicketCount = appSettings.GetConnectWiseMaxTicketCount();

            var projectTickets = await _dataProvider
                .GetProjectsTicketsForLastHour(connectWiseConfiguration, maxTicketCount, cancellationToken)
                .ConfigureAwait(false);

            var serviceTickets = await _dataProvider
                .GetServiceTicketsForLastHour(connectWiseConfiguration, maxTicketCount, cancellationToken)
                .ConfigureAwait(false);

            var chargeCodes = await _dataProvider
                .GetChargeCodesForLastHour(connectWiseConfiguration, maxTicketCount, cancellationToken)
                .ConfigureAwait(false);

            // When nothing changed in the last hour, returns before reading or writing the store.
            if (projectTickets.Length == 0 &&
                serviceTickets.Length == 0 &&
                chargeCodes.Length == 0)
            {
                return;
            }

            // This read uses CancellationToken.None rather than the caller's token.
            var oldStoredTagCombinations = await _tagCombinationStore.GetAsync(CancellationToken.None)
                .ConfigureAwait(false);

            var tagCombinationsByIds = new Dictionary<TicketKey, StoredTagCombination>();

            foreach (var tagCombination in oldStoredTagCombinations?.TagCombinations ??
                                           Array.Empty<StoredTagCombination>())
            {
                // The key is rebuilt from each entry's JSON custom data; an entry with null custom
                // data or JSON that deserializes to null makes MustNotBeNull fail the refresh.
                var ticket = JsonSerializer
                    .Deserialize<ConnectWiseTagCombinationCustomData>(
                        tagCombination.CustomData.MustNotBeNull(),
                        JsonOptions.Default)
                    .MustNotBeNull();

                var ticketKey = new TicketKey(ticket.TicketId, ticket.TicketType);

                tagCombinationsByIds[ticketKey] = tagCombination;
            }

            // Fresh items replace stored entries with the same key. For example, if stored project
            // 3 and service ticket 7 exist and only service ticket 7 changed, the result keeps
            // project 3 as stored and holds the new service ticket 7.
            SetTagCombinations(tagCombinationsByIds, projectTickets, serviceTickets, chargeCodes);

            var array = SortByTypeAndId(tagCombinationsByIds);

            var eTag = CreateETag(array);

            // With nothing stored, the right side is null and the non-null ETag never matches, so
            // the merged set is saved.
            if (eTag == oldStoredTagCombinations?.ETag)
            {
                return;
            }

            var tagCombinations = new StoredTagCombinations(array, null, eTag);

            await SaveTagCombinationsAsync(
                tagCombinations,
                cancellationToken)
                .ConfigureAwait(false);
        }

        private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
        {
            // Holding the lock across reading the ETag, fetching and saving keeps another locked
            // writer from saving between the comparison and the save.
            using (await _tagCombinationStore.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var eTag = await _tagCombinationStore.GetETagAsync(cancellationToken)
                    .ConfigureAwait(false);

                var storedTagCombinations = await GetNewTagCombinationsAsync(eTag, cancellationToken)
                    .ConfigureAwait(false);

                if (storedTagCombinations == null)
                {
                    return;
                }

                await SaveTagCombinationsAsync(storedTagCombinations, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(
            string? oldETag,
            CancellationToken cancellationToken = default)
        {
            var appSettings = _appSettings.GetSnapshot();

            var connectWiseConfiguration = ConnectWiseSdkConfigurationProvider
                .CreateConnectWiseApiConfigurationFromSettings(appSettings, _encryptor);

            var connectWiseSettings = appSettings.GetConnectWiseSettings();

            // A null result tells both callers that there is nothing to save. The API
            // configuration is still created above before this check.
            if (connectWiseSettings == null)
            {
                return null;
            }

            // The same maximum count is passed to all three fetches, so it applies to each kind of
            // item separately.
            var maxTicketCount = appSettings.GetConnectWiseMaxTicketCount();

            var projectTickets = await _dataProvider
                .GetProjectsTickets(
                    connectWiseConfiguration,
                    maxTicketCount,
                    connectWiseSettings.ResolvedWithinDays,
                    cancellationToken)
                .ConfigureAwait(false);

            var serviceTickets = await _dataProvider
                .GetServiceTickets(
                    connectWiseConfiguration,
                    maxTicketCount,
                    connectWiseSettings.ResolvedWithinDays,
                    cancellationToken)
                .ConfigureAwait(false);

            var chargeCodes = await _dataProvider
                .GetChargeCodesAsync(connectWiseConfiguration, maxTicketCount, cancellationToken)
                .ConfigureAwait(false);

            var tagCombinationsByIds = new Dictionary<TicketKey, StoredTagCombination>();

            SetTagCombinations(tagCombinationsByIds, projectTickets, serviceTickets, chargeCodes);

            var array = SortByTypeAndId(tagCombinationsByIds);

            var eTag = CreateETag(array);

            // Returning null on an equal hash skips the save and the cache invalidation when the
            // ConnectWise data has not changed.
            if (eTag.Equals(oldETag))
            {
                return null;
            }

            var tagCombinations = new StoredTagCombinations(array, null, eTag);

            return tagCombinations;
        }

        /// <summary>
        /// Fills the dictionary in place, so it serves both for a fresh build and for overlaying on
        /// stored entries. Keys include the type, so equal ids from different collections never
        /// collide, while a repeated id within one collection keeps the last item.
        /// </summary>
        private static void SetTagCombinations(
            Dictionary<TicketKey, StoredTagCombination> tagCombinationsByIds,
            ProjectTicket[] projectTickets,
            Ticket[] serviceTickets,
            ChargeCode[] chargeCodes)
        {
            foreach (var projectTicket in projectTickets)
            {
                var ticketKey = new TicketKey(projectTicket.Id, TicketType.ProjectTicket);
                var tags = ConnectWiseTagFormatter.CreateProjectTicketTag(projectTicket);

                tagCombinationsByIds[ticketKey] = new StoredTagCombination(
                    tags,
                    null,
                    new ConnectWiseTagCombinationCustomData(
                        projectTicket.Id,
                        TicketType.ProjectTicket,
                        projectTicket.Owner?.Id).ToDotNetJson(JsonOptions.Default));
            }

            foreach (var serviceTicket in serviceTickets)
            {
                var ticketKey = new TicketKey(serviceTicket.Id, TicketType.ServiceTicket);
                var tags = ConnectWiseTagFormatter.CreateServiceTicketTag(serviceTicket);

                tagCombinationsByIds[ticketKey] = new StoredTagCombination(
                    tags,
                    null,
                    new ConnectWiseTagCombinationCustomData(
                        serviceTicket.Id,
                        TicketType.ServiceTicket,
                        serviceTicket.Owner?.Id).ToDotNetJson(JsonOptions.Default));
            }

            foreach (var chargeCode in chargeCodes)
            {
                var ticketKey = new TicketKey(chargeCode.Id, TicketType.ChargeCode);
                var tags = ConnectWiseTagFormatter.CreateChargeCodeTag(chargeCode);

                tagCombinationsByIds[ticketKey] = new StoredTagCombination(
                    tags,
                    null,
                    new ConnectWiseTagCombinationCustomData(chargeCode.Id, TicketType.ChargeCode,
                        null).ToDotNetJson(JsonOptions.Default));
            }
        }

        /// <summary>
        /// Sorting by type and then by id makes the array, and so the ETag, independent of
        /// dictionary order. For example, keys (9, ServiceTicket), (2, ProjectTicket), (5,
        /// ProjectTicket) come out as project 2, project 5, service 9, assuming ProjectTicket sorts
        /// before ServiceTicket in the enum.
        /// </summary>
        private static StoredTagCombination[] SortByTypeAndId(Dictionary<TicketKey, StoredTagCombination> dictionary)
        {
            return dictionary
                .OrderBy(c => c.Key.TicketType).ThenBy(c => c.Key.TicketId)
                .Select(c => c.Value)
                .ToArray();
        }

        /// <summary>
        /// Record value equality lets two separately created keys with the same id and type find
        /// the same dictionary slot.
        /// </summary>
        private record TicketKey(int TicketId, TicketType TicketType);

        private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
        {
            var jsonString = tagCombinations.ToJson();

            // The Base64 hash of the serialized array is wrapped in double quotes, the quoted form
            // of an HTTP entity tag. Equal arrays produce equal strings, which is what the change
            // checks compare.
            var eTag = "\"" + HashHelper.GetHashAsBase64String(jsonString) + "\"";

            return eTag;
        }

        private Task SaveTagCombinationsAsync(
            StoredTagCombinations tagCombinations,
            CancellationToken cancellationToken)
        {
            // The cache is invalidated before the save is started. In multitenant mode it is
            // invalidated for the current user's id, otherwise with null; the user accessor is
            // read only in multitenant mode.
            _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);

            return _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken);
        }
    }
}
