/*
 * Creates, updates, upserts, patches and deletes dynamic-entity records whose data is a JSON
 * document, with each public method running inside a unit of work bound to the current tenant.
 * Writes go through ProcessDocument, which fills schema defaults, maps select labels, resolves
 * Excel-import lookups, encrypts flagged fields and normalizes dates, numbers and booleans. Unless
 * told to override, it also merges in keys from the stored document, then validates, and a SHA-256
 * hash of the result is stored with it. After the resource manager saves, newly attached IndexedDB
 * file ids are linked in AppBinaryObjects, and CreateAndGetIdAsync, UpdateAsync and
 * UpdateOverrideAsync call registered post-save handlers. Patches are applied by dotted path to a
 * copy and, on PostgreSQL, written by one UPDATE that rewrites the jsonb column or chains
 * jsonb_set and #- per changed top-level key, filtered by id, tenant, soft-delete and an optional
 * modification time.
 */
using Abp.Domain.Uow;
using Bpm.Common;
using Bpm.Cryptography;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.Utils;
using Bpm.DynamicQL.Validation;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Resources.Cache;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.EntityFrameworkCore;
using Abp.UI;

namespace Bpm.DynamicQL.Resources
{
    /// <summary>
    /// Keeps no per-call state of its own; every public method reads the tenant from the current
    /// unit of work and re-applies it before touching data.
    /// </summary>
    public sealed class ResourceOperationManager : BpmDomainServiceBase, IResourceOperationManager
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IResourceManager _resourceManager;
        private readonly IResourceDefinitionManager _resourceDefinitionManager;
        private readonly EncryptionManager _encryptionManager;
        private readonly IDynamicEntityValidationService _dynamicEntityValidationService;
        private readonly IIocResolver _iocResolver;
        /// <summary>
        /// Each dotted-path segment must match this: one or more ASCII letters, digits or
        /// underscores. ParsePathSegments enforces it, and the segments are later written directly
        /// into SQL path literals such as '{a,b}', so this pattern limits which characters can
        /// reach that SQL text.
        /// </summary>
        private static readonly Regex SafeJsonPathSegment = new("^[a-zA-Z0-9_]+$", RegexOptions.Compiled);
        /// <summary>
        /// Documents whose serialized JSON is at most 16 * 1024 = 16384 characters are written back
        /// whole on PostgreSQL. The value is compared with string length, so it counts characters
        /// rather than encoded bytes.
        /// </summary>
        private const int FullUpdateSizeThresholdBytes = 16 * 1024;
        /// <summary>
        /// Above that size, the whole document is still written when four times the summed length
        /// of the changed top-level subtrees reaches the document length;
        /// ShouldUseFullDocumentUpdate has a worked case.
        /// </summary>
        private const int PatchPayloadRatio = 4;

        public ResourceOperationManager(
            IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            EncryptionManager encryptionManager,
            IResourceDefinitionManager resourceDefinitionManager,
            IDynamicEntityValidationService dynamicEntityValidationService,
            IIocResolver iocResolver)
        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
            _resourceManager = resourceManager;
            _resourceDefinitionManager = resourceDefinitionManager;
            _encryptionManager = encryptionManager;
            _dynamicEntityValidationService = dynamicEntityValidationService;
            _iocResolver = iocResolver;
        }

        /// <summary>
        /// Fetched through the provider on every access instead of being cached, so raw SQL in this
        /// class runs against whatever context the provider returns at that moment.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        /// <summary>
        /// Stamps tenant and creator onto the entity, then runs the document through
        /// ProcessDocument with no existing document, so nothing is merged in. It stores the
        /// SHA-256 hash as both DocumentHash and InitialHash, saves, links new IndexedDB files to
        /// the returned id, then runs post-save handlers. The caller's entity is changed in place
        /// and ends up holding the new Id.
        /// </summary>
        public async Task<long> CreateAndGetIdAsync(DynamicEntity dynamicEntity, EntityStateEnum entityState,
            string schema, long? currentUserId)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // The tenant is read from the current unit of work and re-applied with
                // SetTenantId, so queries made inside this block, including those in
                // ProcessDocument, run under that same tenant.
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    dynamicEntity.TenantId = tenantId;

                    if (currentUserId.HasValue)
                    {
                        dynamicEntity.CreatorUserId = currentUserId.Value;
                    }

                    var documentProcessResult = await ProcessDocument(dynamicEntity, schema, currentUserId);
                    dynamicEntity.Document = documentProcessResult.Document;

                    // The hash is taken after processing, so it covers defaults, encrypted values
                    // and normalized dates rather than the raw input. InitialHash is set only on
                    // the create paths; the update paths in this class refresh DocumentHash alone.
                    var documentHash = HashGenerator.GenerateSha256Hash(dynamicEntity.Document);
                    dynamicEntity.DocumentHash = documentHash;
                    dynamicEntity.InitialHash = documentHash;

                    dynamicEntity.EntityState = entityState;
                    try
                    {
                        dynamicEntity.Id = await _resourceManager.CreateAndGetIdAsync(dynamicEntity);

                        // Linking files needs the database id, so it runs only after the insert
                        // has returned one; with no new files the extra UPDATE is skipped.
                        if (documentProcessResult.Files.Count > 0)
                        {
                            await UpdateBinaryObjectsInDatabaseAsync(documentProcessResult.Files, tenantId,
                                dynamicEntity.DynamicEntityDefinitionId, dynamicEntity.Id);
                        }

                        // Handlers see the entity with its final document and id. An exception
                        // from a handler is caught below only if it is itself a DbUpdateException;
                        // anything else propagates unchanged.
                        await InvokePostSaveHandlersAsync(dynamicEntity, isCreate: true, currentUserId);
                        return dynamicEntity.Id;
                    }
                    catch (DbUpdateException ex)
                    {
                        // A database error wrapped by EF Core is surfaced as a
                        // UserFriendlyException carrying the inner provider message. Without an
                        // inner exception, a new DbUpdateException is thrown that carries only the
                        // outer message.
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Synchronous counterpart of CreateAndGetIdAsync: it blocks on ProcessDocument and calls
        /// the synchronous save and file-link methods. Unlike the async version it runs no
        /// post-save handlers.
        /// </summary>
        public long CreateAndGetId(DynamicEntity dynamicEntity, EntityStateEnum entityState, string schema,
            long? currentUserId)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    dynamicEntity.TenantId = tenantId;

                    if (currentUserId.HasValue)
                    {
                        dynamicEntity.CreatorUserId = currentUserId.Value;
                    }

                    // Blocking on .Result means a validation UserFriendlyException from
                    // ProcessDocument reaches the caller wrapped in an AggregateException rather
                    // than on its own.
                    var documentProcessResult = ProcessDocument(dynamicEntity, schema, currentUserId).Result;
                    dynamicEntity.Document = documentProcessResult.Document;

                    var documentHash = HashGenerator.GenerateSha256Hash(dynamicEntity.Document);
                    dynamicEntity.DocumentHash = documentHash;
                    dynamicEntity.InitialHash = documentHash;

                    dynamicEntity.EntityState = entityState;

                    try
                    {
                        dynamicEntity.Id = _resourceManager.CreateAndGetId(dynamicEntity);

                        if (documentProcessResult.Files.Count > 0)
                        {
                            UpdateBinaryObjectsInDatabase(documentProcessResult.Files, tenantId,
                                dynamicEntity.DynamicEntityDefinitionId, dynamicEntity.Id);
                        }

                        return dynamicEntity.Id;
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Replaces the stored document with the entity's current one. ProcessDocument gets
        /// overrideDocument true, so keys present only in existingDocument are not copied back and
        /// disappear on save. existingDocument is still passed so file ids already stored are not
        /// linked again and validation receives it as ExistingDocument. The caller puts the new
        /// document on dynamicEntity and supplies the previous one separately, as UpsertAsync does.
        /// </summary>
        public async Task UpdateOverrideAsync(DynamicEntity dynamicEntity, JObject existingDocument,
            EntityStateEnum entityState, string schema, long? currentUserId)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    dynamicEntity.EntityState = entityState;
                    if (currentUserId.HasValue)
                    {
                        dynamicEntity.LastModifierUserId = currentUserId.Value;
                    }

                    var documentProcessResult =
                        await ProcessDocument(dynamicEntity, schema, currentUserId, existingDocument, true);
                    dynamicEntity.Document = documentProcessResult.Document;
                    // Only DocumentHash is refreshed; InitialHash keeps the value written at
                    // creation.
                    dynamicEntity.DocumentHash = HashGenerator.GenerateSha256Hash(dynamicEntity.Document);

                    try
                    {
                        await _resourceManager.UpdateAsync(dynamicEntity);

                        if (documentProcessResult.Files.Count > 0)
                        {
                            await UpdateBinaryObjectsInDatabaseAsync(documentProcessResult.Files, tenantId,
                                dynamicEntity.DynamicEntityDefinitionId, dynamicEntity.Id);
                        }

                        await InvokePostSaveHandlersAsync(dynamicEntity, isCreate: false, currentUserId);
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as UpdateOverrideAsync except overrideDocument stays null, so top-level keys
        /// the new document omits are copied from existingDocument: existing {a:1,b:2} and new
        /// {a:5} save as {a:5,b:2}. If b is a schema field with a default, ProcessDocument fills
        /// that default before the merge, and the default is kept instead of 2.
        /// </summary>
        public async Task UpdateAsync(DynamicEntity dynamicEntity, JObject existingDocument,
            EntityStateEnum entityState, string schema, long? currentUserId)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    dynamicEntity.EntityState = entityState;
                    if (currentUserId.HasValue)
                    {
                        dynamicEntity.LastModifierUserId = currentUserId.Value;
                    }

                    var documentProcessResult =
                        await ProcessDocument(dynamicEntity, schema, currentUserId, existingDocument);
                    dynamicEntity.Document = documentProcessResult.Document;
                    dynamicEntity.DocumentHash = HashGenerator.GenerateSha256Hash(dynamicEntity.Document);

                    try
                    {
                        await _resourceManager.UpdateAsync(dynamicEntity);

                        if (documentProcessResult.Files.Count > 0)
                        {
                            await UpdateBinaryObjectsInDatabaseAsync(documentProcessResult.Files, tenantId,
                                dynamicEntity.DynamicEntityDefinitionId, dynamicEntity.Id);
                        }

                        await InvokePostSaveHandlersAsync(dynamicEntity, isCreate: false, currentUserId);
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Loads the entity by id, swaps in the given document and saves it through the merging
        /// path of ProcessDocument, so omitted top-level keys keep their stored values. Unlike
        /// UpdateAsync it runs no post-save handlers.
        /// </summary>
        public async Task UpdateDocumentAsync(long id, JObject document, EntityStateEnum entityState,
            string schema, long? currentUserId)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    var existingEntity = await _resourceManager.GetAsync(id);
                    // When the normal lookup misses and the current tenant is null or 2, the
                    // lookup is retried with the MayHaveTenant filter disabled, so a row outside
                    // that filter can still be found. For any other tenant a miss goes straight to
                    // ResourceNotFound.
                    if (existingEntity == null
                        && (!tenantId.HasValue || (tenantId.HasValue && tenantId == 2)))
                    {
                        using (_unitOfWorkManager.Current.DisableFilter("MayHaveTenant"))
                        {
                            existingEntity = await _resourceManager.GetAsync(id);
                        }
                    }

                    if (existingEntity == null)
                    {
                        throw new UserFriendlyException(L("ResourceNotFound"));
                    }

                    if (existingEntity != null)
                    {
                        existingEntity.EntityState = entityState;
                    }
                    if (currentUserId.HasValue && existingEntity != null)
                    {
                        existingEntity.LastModifierUserId = currentUserId.Value;
                    }

                    var existingDocument = new JObject();
                    if (existingEntity != null)
                    {
                        // The stored document is deep-cloned before being replaced.
                        // ProcessDocument needs the previous values for the merge and to tell new
                        // file ids from stored ones.
                        existingDocument = JObject.FromObject(existingEntity.Document.DeepClone());
                        existingEntity.Document = document;
                    }

                    var documentProcessResult =
                        await ProcessDocument(existingEntity, schema, currentUserId, existingDocument);
                    existingEntity.Document = documentProcessResult.Document;
                    existingEntity.DocumentHash = HashGenerator.GenerateSha256Hash(existingEntity.Document);

                    try
                    {
                        // This overrides the conditional assignment above: when currentUserId is
                        // null, the modifier is set to null here.
                        existingEntity.LastModifierUserId = currentUserId;
                        await _resourceManager.UpdateAsync(existingEntity);

                        if (documentProcessResult.Files.Count > 0)
                        {
                            await UpdateBinaryObjectsInDatabaseAsync(documentProcessResult.Files, tenantId,
                                existingEntity.DynamicEntityDefinitionId, existingEntity.Id);
                        }
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same as UpdateDocumentAsync but takes an entity the caller has already loaded instead of
        /// an id, so the initial read is skipped and the caller's instance is changed and saved.
        /// </summary>
        public async Task UpdateDynamicEntityAsync(DynamicEntity existingEntity, JObject document,
            EntityStateEnum entityState, string schema, long? currentUserId)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    if (existingEntity == null
                        && (!tenantId.HasValue || (tenantId.HasValue && tenantId == 2)))
                    {
                        using (_unitOfWorkManager.Current.DisableFilter("MayHaveTenant"))
                        {
                            existingEntity = await _resourceManager.GetAsync(existingEntity.Id);
                        }
                    }

                    if (existingEntity != null)
                    {
                        existingEntity.EntityState = entityState;
                    }
                    if (currentUserId.HasValue && existingEntity != null)
                    {
                        existingEntity.LastModifierUserId = currentUserId.Value;
                    }

                    var existingDocument = new JObject();
                    if (existingEntity != null)
                    {
                        // The clone keeps the previous document intact after
                        // existingEntity.Document is pointed at the caller's new one.
                        existingDocument = JObject.FromObject(existingEntity.Document.DeepClone());
                        existingEntity.Document = document;
                    }

                    var documentProcessResult =
                        await ProcessDocument(existingEntity, schema, currentUserId, existingDocument);
                    existingEntity.Document = documentProcessResult.Document;
                    existingEntity.DocumentHash = HashGenerator.GenerateSha256Hash(existingEntity.Document);

                    try
                    {
                        existingEntity.LastModifierUserId = currentUserId;
                        await _resourceManager.UpdateAsync(existingEntity);

                        if (documentProcessResult.Files.Count > 0)
                        {
                            await UpdateBinaryObjectsInDatabaseAsync(documentProcessResult.Files, tenantId,
                                existingEntity.DynamicEntityDefinitionId, existingEntity.Id);
                        }
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Finds every non-deleted entity of the definition in the current tenant whose top-level
        /// propName has the text propValue. It applies the same document to each through
        /// UpdateDocumentAsync, one load, merge, validation and save per match. Zero matches does
        /// nothing; a failure on one match throws before later matches are processed.
        /// </summary>
        public async Task UpdateDocumentByPropAsync(string propName, string propValue, JObject document,
            EntityStateEnum entityState, int dynamicEntityDefinitionId, string schema, long? currentUserId)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    // Get all matching document IDs in one query
                    var existingIds = await GetDocumentIdsByProp(dynamicEntityDefinitionId, propName, propValue);

                    // Update each document
                    foreach (var id in existingIds)
                    {
                        // Each call reloads the entity by id and repeats the tenant lookup, the
                        // merge with its own stored document and the validation.
                        await UpdateDocumentAsync(id, document, entityState, schema, currentUserId);
                    }
                }
            });
        }

        /// <summary>
        /// Resolves the target by id first and, if that finds nothing, by business keys. With no
        /// match it creates a new entity from a clone of the document. Otherwise it checks the
        /// expected modification time and replaces the stored document via UpdateOverrideAsync.
        /// Returns the created or existing Id.
        /// </summary>
        public async Task<long> UpsertAsync(
            int dynamicEntityDefinitionId,
            JObject document,
            EntityStateEnum entityState,
            string schema,
            long? currentUserId,
            long? id = null,
            IReadOnlyCollection<string>? businessKeys = null,
            DateTime? expectedLastModificationTime = null)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    DynamicEntity existingEntity = null;
                    if (id.HasValue)
                    {
                        existingEntity = await _resourceManager.FindByIdAsync(id.Value);
                    }

                    // The property pattern is false for both null and an empty collection, so a
                    // missed id lookup with no keys leads straight to a create.
                    if (existingEntity == null && businessKeys is { Count: > 0 })
                    {
                        existingEntity = await FindByBusinessKeysAsync(
                            dynamicEntityDefinitionId,
                            document,
                            businessKeys,
                            tenantId);
                    }

                    if (existingEntity == null)
                    {
                        // The document is cloned so that defaults, encryption and date conversion
                        // applied during processing do not alter the caller's JObject.
                        var newEntity = new DynamicEntity
                        {
                            DynamicEntityDefinitionId = dynamicEntityDefinitionId,
                            Document = JObject.FromObject(document.DeepClone())
                        };

                        return await CreateAndGetIdAsync(newEntity, entityState, schema, currentUserId);
                    }

                    EnsureCanModifyResource(existingEntity, tenantId);
                    // Throws before any change if an expected time is given and it differs from
                    // the loaded entity's LastModificationTime.
                    EnsureOptimisticConcurrency(existingEntity, expectedLastModificationTime);

                    // The old document is cloned for UpdateOverrideAsync and the new one is a
                    // clone of the payload. Because override mode is used, keys absent from the
                    // payload are dropped rather than kept.
                    var existingDocument = JObject.FromObject(existingEntity.Document.DeepClone());
                    existingEntity.Document = JObject.FromObject(document.DeepClone());

                    await UpdateOverrideAsync(existingEntity, existingDocument, entityState, schema, currentUserId);
                    return existingEntity.Id;
                }
            });
        }

        /// <summary>
        /// Loads the entity, throwing ResourceNotFound if GetAsync returns null, and hands it to
        /// PatchLoadedEntityAsync inside a tenant-scoped unit of work. No post-save handlers run on
        /// this path.
        /// </summary>
        public async Task PatchDocumentAsync(long id, JObject patch, IReadOnlyCollection<string>? removePaths,
            EntityStateEnum entityState, string schema, long? currentUserId, DateTime? expectedLastModificationTime = null)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    var existingEntity = await _resourceManager.GetAsync(id)
                                         ?? throw new UserFriendlyException(L("ResourceNotFound"));

                    await PatchLoadedEntityAsync(existingEntity, patch, removePaths, entityState, schema, currentUserId,
                        expectedLastModificationTime);
                }
            });
        }

        /// <summary>
        /// Applies a partial change where patch property names are dotted paths. Blank-valued
        /// entries become removals, the rest are set on a working copy, and then each removal path
        /// is deleted. Example: patch {"address.city":"X","note":""} with removePaths ["tags"] sets
        /// address.city and removes note and tags.
        /// </summary>
        private async Task PatchLoadedEntityAsync(DynamicEntity existingEntity, JObject patch, IReadOnlyCollection<string>? removePaths,
            EntityStateEnum entityState, string schema, long? currentUserId, DateTime? expectedLastModificationTime = null)
        {
            var tenantId = _unitOfWorkManager.Current.GetTenantId();

            EnsureCanModifyResource(existingEntity, tenantId);
            EnsureOptimisticConcurrency(existingEntity, expectedLastModificationTime);

            var existingDocument = JObject.FromObject(existingEntity.Document.DeepClone());

            // Normalizing first means a key that is both set and removed ends up removed.
            var normalizedPatch = NormalizePatchDocument(patch, removePaths, out var normalizedRemovePaths);
            // A second clone is edited, so existingDocument stays the untouched before-image for
            // ProcessDocument and for the diff in PersistPatchedDocumentAsync.
            var workingDocument = JObject.FromObject(existingEntity.Document.DeepClone());

            foreach (var prop in normalizedPatch.Properties())
            {
                // SetValueByPath creates or replaces intermediate objects, so setting "a.b" on
                // {a:5} gives {a:{b:...}}.
                SetValueByPath(workingDocument, prop.Name, prop.Value.DeepClone());
            }

            foreach (var removePath in normalizedRemovePaths)
            {
                RemoveValueByPath(workingDocument, removePath);
            }

            existingEntity.EntityState = entityState;
            existingEntity.Document = workingDocument;
            if (currentUserId.HasValue)
            {
                existingEntity.LastModifierUserId = currentUserId.Value;
            }

            // Override mode stops ProcessDocument from copying removed keys back from
            // existingDocument. Passing the removal paths suppresses schema defaults for their
            // top-level keys, so a removed field that has a default is not refilled.
            var documentProcessResult = await ProcessDocument(existingEntity, schema, currentUserId, existingDocument, true, normalizedRemovePaths);

            var finalDocument = JObject.FromObject(documentProcessResult.Document.DeepClone());
            // Removals are applied once more to the processed copy, so no removed path is present
            // in what gets persisted, whatever ProcessDocument produced.
            foreach (var removePath in normalizedRemovePaths)
            {
                RemoveValueByPath(finalDocument, removePath);
            }

            // Persistence compares the before-image with the final document to decide which SQL to
            // run.
            await PersistPatchedDocumentAsync(existingEntity, existingDocument, finalDocument, entityState,
                currentUserId, expectedLastModificationTime);


            // New IndexedDB files are linked only after the row update succeeded; a failed
            // concurrency check throws first and leaves those files temporary.
            if (documentProcessResult.Files.Count > 0)
            {
                await UpdateBinaryObjectsInDatabaseAsync(
                    documentProcessResult.Files,
                    tenantId,
                    existingEntity.DynamicEntityDefinitionId,
                    existingEntity.Id);
            }
        }

        /// <summary>
        /// Writes a patched document. It diffs before and after into dotted set and remove paths
        /// and returns early when nothing changed and no concurrency check was requested.
        /// Non-PostgreSQL providers save through the resource manager; PostgreSQL gets one UPDATE
        /// whose WHERE clause carries id, soft-delete, tenant and an optional timestamp filter.
        /// </summary>
        private async Task PersistPatchedDocumentAsync(
            DynamicEntity existingEntity,
            JObject existingDocument,
            JObject finalDocument,
            EntityStateEnum entityState,
            long? currentUserId,
            DateTime? expectedLastModificationTime = null)
        {
            var tenantId = _unitOfWorkManager.Current.GetTenantId();
            var setPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var removePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            CollectDocumentMutationPaths(existingDocument, finalDocument, setPaths, removePaths);

            var documentHash = HashGenerator.GenerateSha256Hash(finalDocument);
            // Counts as unchanged only when the diff is empty, the hash equals the stored one and
            // the state is the same. With an expected timestamp the UPDATE still runs, so its
            // LastModificationTime filter acts as the concurrency check even for a patch that
            // changes nothing.
            var stateUnchanged = setPaths.Count == 0 && removePaths.Count == 0 &&
                                 string.Equals(documentHash, existingEntity.DocumentHash, StringComparison.Ordinal) &&
                                 existingEntity.EntityState == entityState;

            if (stateUnchanged && !expectedLastModificationTime.HasValue)
            {
                return;
            }

            // Outside PostgreSQL the whole entity goes through the resource manager, and the raw
            // UPDATE with its timestamp filter is not used.
            if (!IsNpgsqlProvider())
            {
                existingEntity.Document = finalDocument;
                existingEntity.DocumentHash = documentHash;
                await _resourceManager.UpdateAsync(existingEntity);
                return;
            }

            // These parameters are used by every form of the UPDATE; a null user is sent as
            // DBNull, so the modifier column is cleared.
            var parameters = new List<NpgsqlParameter>
            {
                new("p_id", NpgsqlDbType.Bigint) { Value = existingEntity.Id },
                new("p_document_hash", NpgsqlDbType.Text) { Value = documentHash },
                new("p_entity_state", NpgsqlDbType.Integer) { Value = (int)entityState },
                new("p_last_modifier_user_id", NpgsqlDbType.Bigint)
                    { Value = currentUserId.HasValue ? currentUserId.Value : DBNull.Value }
            };

            var setClauses = new List<string>();

            // With an empty diff the Document column is left out of the SET list, and only hash,
            // state, modifier and time are written.
            if (setPaths.Count > 0 || removePaths.Count > 0)
            {
                var finalDocumentJson = JsonConvert.SerializeObject(finalDocument);
                // The choice is based on the serialized length of the final document and of the
                // changed subtrees; see ShouldUseFullDocumentUpdate.
                var shouldUseFullUpdate = ShouldUseFullDocumentUpdate(finalDocument, finalDocumentJson.Length, setPaths, removePaths);

                if (shouldUseFullUpdate)
                {
                    parameters.Add(new NpgsqlParameter("p_document", NpgsqlDbType.Jsonb) { Value = finalDocumentJson });
                    setClauses.Add("\"Document\" = @p_document::jsonb");
                }
                else
                {
                    // Changes are grouped by top-level key. A change at "a.b" rewrites the whole
                    // "a" subtree from the final document, so nested diffs never become nested
                    // jsonb_set calls.
                    var topLevelKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var path in setPaths)
                    {
                        topLevelKeys.Add(ParsePathSegments(path)[0]);
                    }

                    foreach (var path in removePaths)
                    {
                        topLevelKeys.Add(ParsePathSegments(path)[0]);
                    }

                    var documentExpression = "\"Document\"";
                    var patchIndex = 0;

                    // Keys are sorted ordinally so the same diff always yields the same SQL text.
                    // Example: set "a.b" plus removed "d" builds jsonb_set("Document", '{a}',
                    // @p_patch_0::jsonb, true) #- '{d}', with the braces doubled in the raw text.
                    foreach (var topKey in topLevelKeys.OrderBy(k => k, StringComparer.Ordinal))
                    {
                        var segments = ParsePathSegments(topKey);
                        var pgPathLiteral = BuildPgRawSqlPathLiteral(segments);
                        var subtree = GetValueByPath(finalDocument, segments);

                        // A top-level key absent from the final document is dropped with the #-
                        // operator instead of being set.
                        if (subtree is null)
                        {
                            documentExpression = $"{documentExpression} #- '{pgPathLiteral}'";
                            continue;
                        }

                        // Each subtree gets its own jsonb parameter, numbered in key order from
                        // p_patch_0. The true argument lets jsonb_set add keys that were not
                        // stored before.
                        var parameterName = $"p_patch_{patchIndex++}";
                        parameters.Add(new NpgsqlParameter(parameterName, NpgsqlDbType.Jsonb)
                            { Value = JsonConvert.SerializeObject(subtree) });
                        documentExpression =
                            $"jsonb_set({documentExpression}, '{pgPathLiteral}', @{parameterName}::jsonb, true)";
                    }

                    setClauses.Add($"\"Document\" = {documentExpression}");
                }
            }

            setClauses.Add("\"DocumentHash\" = @p_document_hash");
            setClauses.Add("\"EntityState\" = @p_entity_state");
            setClauses.Add("\"LastModifierUserId\" = @p_last_modifier_user_id");
            // NOW() takes the new modification time from the database server clock rather than
            // from the application.
            setClauses.Add("\"LastModificationTime\" = NOW()");

            string tenantFilter;
            // Host rows are matched with IS NULL because comparing with = NULL is never true in
            // SQL.
            if (!tenantId.HasValue)
            {
                tenantFilter = $"\"TenantId\" IS NULL";
            }
            else
            {
                tenantFilter = "\"TenantId\" = @p_tenant_id";
                parameters.Add(new NpgsqlParameter("p_tenant_id", NpgsqlDbType.Integer) { Value = tenantId.Value });
            }

            var concurrencyFilter = string.Empty;
            // The expected time must equal the stored value exactly. A mismatch, a missing row, a
            // soft-deleted row or a row of another tenant all give zero affected rows.
            if (expectedLastModificationTime.HasValue)
            {
                concurrencyFilter = " AND \"LastModificationTime\" = @p_expected_last_modification_time";
                parameters.Add(new NpgsqlParameter("p_expected_last_modification_time", NpgsqlDbType.Timestamp)
                    { Value = expectedLastModificationTime.Value });
            }

            var command = $@"
UPDATE ""{nameof(DynamicEntity)}""
SET {string.Join("," + Environment.NewLine + "    ", setClauses)}
WHERE ""{nameof(DynamicEntity.Id)}"" = @p_id
  AND ""{nameof(DynamicEntity.IsDeleted)}"" = false
  AND {tenantFilter}
  {concurrencyFilter};";

            // With parameters supplied, ExecuteSqlRawAsync treats braces in the text as format
            // placeholders, which is why path literals come from BuildPgRawSqlPathLiteral.
            var affected = await DbContext.Database.ExecuteSqlRawAsync(command, parameters.ToArray());
            // Zero rows is reported as a concurrent modification, whichever WHERE condition
            // actually failed.
            if (affected == 0)
            {
                throw new UserFriendlyException(
                    "Patch update failed because the entity was modified by another request.");
            }

            // The in-memory entity is updated to match what was written, so callers see the final
            // document and hash.
            existingEntity.Document = finalDocument;
            existingEntity.DocumentHash = documentHash;
        }

        /// <summary>
        /// Chooses between raw PostgreSQL SQL and the generic resource-manager save by a
        /// case-insensitive substring test on the EF Core provider name; a null name counts as not
        /// PostgreSQL.
        /// </summary>
        private bool IsNpgsqlProvider()
        {
            return DbContext.Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Deletes through the resource manager inside a tenant-scoped unit of work, translating
        /// DbUpdateException the same way as the save paths.
        /// </summary>
        public async Task DeleteAsync(long id)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    try
                    {
                        await _resourceManager.DeleteAsync(id);
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same wrapping around the resource manager's TryDeleteAsync; how a missing id is handled
        /// is up to that call.
        /// </summary>
        public async Task TryDeleteAsync(long id)
        {
            await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                using (_unitOfWorkManager.Current.SetTenantId(tenantId))
                {
                    try
                    {
                        await _resourceManager.TryDeleteAsync(id);
                    }
                    catch (DbUpdateException ex)
                    {
                        if (ex.InnerException != null)
                        {
                            throw new UserFriendlyException(ex.InnerException.Message);
                        }
                        else
                        {
                            throw new DbUpdateException(ex.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Prepares a document for saving, walking each field of the parsed schema to fill
        /// defaults, map select labels, resolve Excel lookups, encrypt, collect new IndexedDB file
        /// ids and normalize dates, numbers and booleans. It then merges in stored keys unless
        /// overriding, strips static columns and validates, throwing one UserFriendlyException that
        /// lists the errors. dynamicEntity.Document is changed in place and returned with the new
        /// file ids.
        /// </summary>
        private async Task<ProcessedDocument> ProcessDocument(DynamicEntity dynamicEntity, string schema,
            long? currentUserId, JObject existingDocument = null, bool? overrideDocument = null,
            IReadOnlyCollection<string>? suppressedDefaultPaths = null)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                ProcessedDocument processedDocument = new ProcessedDocument();
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                // Suppressed paths are reduced to their first segment, so removing "a.b"
                // suppresses the default of the whole field "a". Blank paths are skipped, null or
                // empty input yields null (nothing suppressed), and a segment that fails the path
                // pattern throws here.
                var suppressedDefaults = suppressedDefaultPaths is { Count: > 0 }
                    ? new HashSet<string>(
                        suppressedDefaultPaths
                            .Where(path => !string.IsNullOrWhiteSpace(path))
                            .Select(path => ParsePathSegments(path)[0]),
                        StringComparer.OrdinalIgnoreCase)
                    : null;
                var parseSchema = DynamicEntityDefinitionHelper.ParseSchema(schema);
                Bpm.Resource.DynamicEntityDefinition resourceDefinition = await ResolveResourceDefinitionAsync(dynamicEntity.DynamicEntityDefinitionId);

                var indexedDbFiles = new HashSet<Guid>();
                foreach (var item in parseSchema)
                {
                    var componentType = item.Value.Type;
                    // documentValue is captured before any default is applied, so the later steps
                    // of this iteration act on the caller's value. A field filled from its default
                    // is not mapped, encrypted or type-checked in this pass.
                    dynamicEntity.Document.TryGetValue(item.Key, out var documentValueToken);
                    string documentValue = documentValueToken?.ToString();

                    // A default applies both when the key is missing and when its value is null,
                    // empty or whitespace. The != true test makes a null suppression set mean no
                    // suppression.
                    if (suppressedDefaults?.Contains(item.Key) != true && !string.IsNullOrEmpty(item.Value.DefaultValue))
                    {
                        if (!dynamicEntity.Document.ContainsKey(item.Key))
                        {
                            // Key does not exist → use default
                            var defaultValue = ResourceOperationHelper.ParseDefaultValue(item.Value.Type,
                                item.Value.DefaultValue);
                            dynamicEntity.Document.Add(item.Key, defaultValue);
                        }
                        else
                        {
                            // Key exists → check if value is empty
                            if (string.IsNullOrWhiteSpace(documentValue))
                            {
                                var defaultValue = ResourceOperationHelper.ParseDefaultValue(item.Value.Type,
                                    item.Value.DefaultValue);
                                dynamicEntity.Document[item.Key] = defaultValue;
                            }
                        }
                    }


                    // For select fields with static options, a value equal to an option's label or
                    // value is stored as that option's value: options [{label:"Red",value:"r"}]
                    // turn "Red" into "r". With no match, FirstOrDefault returns the default pair
                    // and the value is left as is.
                    if (componentType == "select" && item.Value.Item["data"]?["values"] is JArray values)
                    {
                        var dataValues = values
                            .Select(v => new KeyValuePair<string, string>((string)v["label"], (string)v["value"]))
                            .ToList();
                        if (!string.IsNullOrEmpty(documentValue))
                        {
                            var matchingDataValue =
                                dataValues.FirstOrDefault(dv => dv.Key == documentValue || dv.Value == documentValue);
                            if (!matchingDataValue.Equals(default(KeyValuePair<string, string>)))
                            {
                                dynamicEntity.Document[item.Key] = matchingDataValue.Value;
                            }
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(documentValue))
                    {
                        // For an Excel import, a select bound to another resource may hold a
                        // display value. This resolves it to a record id stored under "<key>_id",
                        // unless the document already has that key.
                        if (dynamicEntity.EntityState == EntityStateEnum.Excel)
                        {
                            if (!dynamicEntity.Document.ContainsKey(item.Key + "_id") && componentType == "select"
                                && !string.IsNullOrEmpty(item.Value.ValueProperty) && !string.IsNullOrEmpty(item.Value.DataResource))
                            {
                                try
                                {
                                    // The referenced definition is looked up by key for the
                                    // current tenant. A miss throws, but the catch below logs it
                                    // and the row continues without the _id field.
                                    var dynamicEntityDefinition = await _resourceDefinitionManager.GetByKeyAndTenantAsync(item.Value.DataResource, tenantId)
                                        ?? throw new Exception($"{item.Value.DataResource} not found in schema definition");

                                    // The referenced record is matched on ValueProperty as
                                    // top-level text; the first match's Id is used.
                                    var existing = await GetDocumentIdByProp(
                                        dynamicEntityDefinition.Id,
                                        item.Value.ValueProperty,
                                        documentValue);

                                    if (existing.HasValue)
                                    {
                                        dynamicEntity.Document[item.Key + "_id"] = existing.Value;
                                    }
                                    else
                                    {
                                        // With no match, a new record of the referenced resource
                                        // is built from this row's fields that the referenced
                                        // schema also defines, with that schema's defaults for the
                                        // rest. ValueProperty is set to the imported value, and
                                        // the record is created and its id stored.
                                        var parseSelectSchema = DynamicEntityDefinitionHelper.ParseSchema(dynamicEntityDefinition.JsonDefinition);
                                        JObject selectDocument = new JObject();

                                        foreach (var selectItem in parseSelectSchema)
                                        {
                                            if (dynamicEntity.Document.TryGetValue(selectItem.Key, out var selectItemValue))
                                            {
                                                selectDocument[selectItem.Key] = selectItemValue;
                                            }
                                            else if (!string.IsNullOrEmpty(selectItem.Value.DefaultValue))
                                            {
                                                selectDocument[selectItem.Key] = ResourceOperationHelper.ParseDefaultValue(selectItem.Value.Type, selectItem.Value.DefaultValue);
                                            }
                                        }

                                        selectDocument[item.Value.ValueProperty] = documentValue;
                                        var newId = await _resourceManager.CreateAutomaticallyWhenExcelImportingAsync(tenantId, currentUserId, dynamicEntityDefinition.Id, selectDocument);
                                        dynamicEntity.Document[item.Key + "_id"] = newId;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the lookup or creation is logged and
                                    // swallowed, so one bad reference does not stop processing of
                                    // the row.
                                    Logger.Error($"Error processing document for key {item.Key}: {ex.Message}", ex);
                                }
                            }
                        }
                    }


                    // The IsEncrypted check keeps a value that is already encrypted, such as a
                    // stored value sent back unchanged, from being encrypted a second time.
                    if (item.Value.Encrypted)
                    {
                        var isEncrypted = EncryptionManager.IsEncrypted(documentValue);
                        if (!string.IsNullOrEmpty(documentValue) && !isEncrypted)
                        {
                            dynamicEntity.Document[item.Key] = _encryptionManager.Encrypt(documentValue);
                        }
                    }

                    // For file fields stored in IndexedDB, ids in the new document are collected
                    // and ids already present in the stored document are removed, leaving only
                    // newly attached files. New [A,B] and stored [A] give {B}. An array that does
                    // not parse is ignored on either side.
                    if (componentType == "file" && item.Value.Item["storage"]?.ToString() == "indexeddb")
                    {
                        if (dynamicEntity.Document.ContainsKey(item.Key) && dynamicEntity.Document[item.Key] != null)
                        {
                            try
                            {
                                // ToString followed by JArray.Parse accepts either an array token
                                // or a string that holds array JSON; anything else throws and is
                                // skipped by the empty catch.
                                var fileArray = JArray.Parse(dynamicEntity.Document[item.Key].ToString());
                                foreach (var file in fileArray)
                                {
                                    if (Guid.TryParse(file["id"]?.ToString(), out var fileId))
                                    {
                                        indexedDbFiles.Add(fileId);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (existingDocument != null && existingDocument.ContainsKey(item.Key) &&
                            existingDocument[item.Key] != null)
                        {
                            try
                            {
                                var existingFileArray = JArray.Parse(existingDocument[item.Key].ToString());
                                foreach (var existingFile in existingFileArray)
                                {
                                    if (Guid.TryParse(existingFile["id"]?.ToString(), out var existingFileId))
                                    {
                                        indexedDbFiles.Remove(existingFileId);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Type normalization runs only for non-empty values; an empty string passes
                    // through untouched.
                    if (!string.IsNullOrEmpty(documentValue))
                    {
                        switch (componentType)
                        {
                            case "datetime":
                            case "date":
                                // Special-case: if the value is an array (repeatable), validate each element
                                if (documentValueToken is JArray)
                                {
                                    // Each element is handled on its own: blanks become JSON null,
                                    // dates and epoch milliseconds become DateTime values, and the
                                    // first invalid element fails the whole field.
                                    var arr = (JArray)documentValueToken;
                                    var resultArray = new JArray();
                                    foreach (var elem in arr)
                                    {
                                        var elemStr = elem?.ToString();
                                        if (string.IsNullOrWhiteSpace(elemStr))
                                        {
                                            resultArray.Add((string)null);
                                            continue;
                                        }

                                        if (TryParseAnyDate(elemStr, out var parsedElemDate))
                                        {
                                            // The kind is set to Unspecified, so the stored value
                                            // carries no Local or Utc marker.
                                            var dtUnspec = DateTime.SpecifyKind(parsedElemDate, DateTimeKind.Unspecified);
                                            resultArray.Add(dtUnspec);
                                            continue;
                                        }

                                        // long epoch ms
                                        if (long.TryParse(elemStr, out long msElem) && msElem > 1000000000000)
                                        {
                                            // Epoch values must exceed 1000000000000 milliseconds;
                                            // smaller integers fall through to the error. A
                                            // qualifying value becomes the UTC clock time of that
                                            // instant, stored with Unspecified kind.
                                            var dtElem = DateTimeOffset.FromUnixTimeMilliseconds(msElem).UtcDateTime;
                                            var dtElemUnspec = DateTime.SpecifyKind(dtElem, DateTimeKind.Unspecified);
                                            resultArray.Add(dtElemUnspec);
                                            continue;
                                        }

                                        throw new UserFriendlyException($"Field '{item.Key}' expects an array of valid DateTime strings, got invalid item: {elemStr}");
                                    }

                                    dynamicEntity.Document[item.Key] = resultArray;
                                    break;
                                }

                                // A single value goes through the same chain: a date in any known
                                // culture's format first, then epoch milliseconds, otherwise a
                                // UserFriendlyException naming the field.
                                if (TryParseAnyDate(documentValue, out var parsedDate))
                                {
                                    var dtUnspec = DateTime.SpecifyKind(parsedDate, DateTimeKind.Unspecified);
                                    dynamicEntity.Document[item.Key] = dtUnspec;
                                    break;
                                }

                                // Check if it's a long/timestamp (milliseconds since epoch)
                                if (long.TryParse(documentValue, out long milliseconds) && milliseconds > 1000000000000)
                                {
                                    // Convert from milliseconds to DateTime
                                    var dateTime = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                                    var dtUnspec = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
                                    dynamicEntity.Document[item.Key] = dtUnspec;
                                    break;
                                }

                                throw new UserFriendlyException(
                                    $"Field '{item.Key}' expects a valid DateTime string, got: {documentValue}");
                            case "number":
                                // A JSON number is accepted as is. A numeric string that parses in
                                // the current culture is accepted but stays a string. Only a value
                                // that needs quote or space trimming is rewritten, as a decimal
                                // parsed with the invariant culture: 5 wrapped in quote characters
                                // becomes the decimal 5, while plain "5" stays text.
                                if (documentValueToken is JValue jTokenValueNumber &&
                                    (jTokenValueNumber.Type == JTokenType.Integer || jTokenValueNumber.Type == JTokenType.Float))
                                    break; // Skip cast for numbers
                                if (decimal.TryParse(documentValue, out _))
                                    break; // Valid number
                                {
                                    // try trimming surrounding quotes and spaces, e.g. "\"5\"" or " 5 "
                                    var trimmed = documentValue.Trim().Trim('"', '\'');
                                    if (decimal.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture,
                                            out var trimmedParsed))
                                    {
                                        dynamicEntity.Document[item.Key] = trimmedParsed;
                                        break;
                                    }
                                }

                                throw new UserFriendlyException(
                                    $"Field '{item.Key}' expects a number, got: {documentValue}");
                            case "boolean":
                                // Only a JSON boolean or the text true or false in any letter case
                                // passes. The text form is kept as a string and is not converted.
                                if (documentValueToken is JValue jTokenValueBool && jTokenValueBool.Type == JTokenType.Boolean)
                                    break; // Skip cast for booleans
                                if (!documentValue.Equals("true", StringComparison.OrdinalIgnoreCase)
                                    && !documentValue.Equals("false", StringComparison.OrdinalIgnoreCase))
                                {
                                    throw new UserFriendlyException(
                                        $"Field '{item.Key}' expects a boolean, got: {documentValue}");
                                }

                                break;
                        }
                    }
                }

                // In non-override mode, top-level keys the new document lacks are copied from the
                // stored one after all field processing, so copied values are not defaulted,
                // encrypted or reformatted again. Keys that defaults already filled above keep the
                // default over the stored value.
                if (existingDocument != null && overrideDocument != true)
                {
                    foreach (var prop in existingDocument)
                    {
                        if (!dynamicEntity.Document.ContainsKey(prop.Key))
                        {
                            dynamicEntity.Document.Add(prop.Key, prop.Value);
                        }
                    }
                }

                // RemoveStaticColumns runs after the merge, so it also acts on keys copied from
                // the stored document.
                DynamicEntityDocumentSanitizer.RemoveStaticColumns(dynamicEntity.Document);

                // Validation gets the final processed document, the raw and parsed schema, the
                // stored document and the DbContext. IsCreate is inferred from Id <= 0, which
                // holds for a new entity whose Id has not been set before the insert.
                DynamicEntityValidationResult validationResult = await _dynamicEntityValidationService.ValidateAsync(
                    new DynamicEntityValidationContext
                    {
                        Entity = dynamicEntity,
                        DynamicEntityDefinitionId = dynamicEntity.DynamicEntityDefinitionId,
                        ResourceKey = resourceDefinition?.Key,
                        Schema = schema,
                        ParsedSchema = parseSchema,
                        Document = dynamicEntity.Document,
                        ExistingDocument = existingDocument,
                        DbContext = DbContext,
                        TenantId = tenantId,
                        CurrentUserId = currentUserId,
                        IsCreate = dynamicEntity.Id <= 0
                    });

                if (!validationResult.IsValid)
                {
                    // Errors are joined one per line as "key: message" into a single exception.
                    var errors = string.Join(Environment.NewLine,
                        validationResult.Errors.Select(e => $"{e.Key}: {e.Message}"));
                    throw new UserFriendlyException(errors);
                }

                processedDocument.Document = dynamicEntity.Document;
                processedDocument.Files = indexedDbFiles;

                return processedDocument;
            });
        }

        /// <summary>
        /// Finds the definition with the tenant filter disabled and all query filters ignored,
        /// excluding soft-deleted rows by hand, so a definition of another tenant or the host also
        /// resolves. Only when that finds nothing is the definition manager asked.
        /// </summary>
        private async Task<Bpm.Resource.DynamicEntityDefinition> ResolveResourceDefinitionAsync(int dynamicEntityDefinitionId)
        {
            using (_unitOfWorkManager.Current.DisableFilter("MayHaveTenant"))
            {
                var resourceDefinition = await DbContext.DynamicEntityDefinitions.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(x => x.Id == dynamicEntityDefinitionId && !x.IsDeleted);
                if (resourceDefinition != null)
                {
                    return resourceDefinition;
                }
            }

            return await _resourceDefinitionManager.GetAsync(dynamicEntityDefinitionId);
        }

        /// <summary>
        /// Strips surrounding whitespace, then double quotes, then single quotes. It then tries the
        /// invariant culture, the current culture and every culture .NET knows, returning the first
        /// success, so text that both month-first and day-first formats accept is read the
        /// invariant way. AssumeLocal marks results without an offset as local; the callers then
        /// drop the kind.
        /// </summary>
        private static bool TryParseAnyDate(string input, out DateTime result)
        {
            input = input.Trim();
            input = input.Trim('"');
            input = input.Trim('\'');

            // Invariant
            if (DateTime.TryParse(input, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                return true;

            // Current culture
            if (DateTime.TryParse(input, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out result))
                return true;

            // All culture
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
            {
                // Returns at the first culture that accepts the text, so text that no culture
                // accepts runs through all of them before false is returned.
                if (DateTime.TryParse(input, culture, DateTimeStyles.AssumeLocal, out result))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the Id of one non-deleted entity of the definition in the current tenant whose
        /// top-level property prop has the text value, or null. -&gt;&gt; compares JSON text, so a
        /// stored number 5 matches "5". There is no ORDER BY, so with several matches the database
        /// decides which row comes back.
        /// </summary>
        private async Task<long?> GetDocumentIdByProp(int dynamicEntityDefinitionId, string prop, string value)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                var where = $" \"TenantId\" = {tenantId} ";
                if (!tenantId.HasValue)
                {
                    where = $" \"TenantId\" IS NULL ";
                }

                where += $@" AND ""{nameof(DynamicEntity.IsDeleted)}"" = false
                         AND ""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" = {dynamicEntityDefinitionId}
                         AND ""{nameof(DynamicEntity.Document)}""->>@propParam = @dataParam";
                var rawSql = $@"SELECT * from ""DynamicEntity"" 
                            WHERE " + where;

                // prop and value are bound as parameters rather than written into the SQL. A null
                // prop is sent as DBNull, and ->> with a null key yields null, so nothing matches.
                var parameters = new List<NpgsqlParameter>
                {
                    new("propParam", NpgsqlDbType.Text) { Value = (object)prop ?? DBNull.Value },
                    new("dataParam", NpgsqlDbType.Text) { Value = value },
                };

                // FromSqlRaw maps each SELECT * row onto DynamicEntity; only the Id of the first
                // row is returned.
                var contextQuery = DbContext.DynamicEntities.FromSqlRaw(rawSql, parameters.ToArray());
                var result = await contextQuery.FirstOrDefaultAsync();
                return result?.Id;
            });
        }

        /// <summary>
        /// Same filter as GetDocumentIdByProp, but returns every matching Id in no set order, and
        /// an empty list when nothing matches.
        /// </summary>
        private async Task<List<long>> GetDocumentIdsByProp(int dynamicEntityDefinitionId, string prop, string value)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var tenantId = _unitOfWorkManager.Current.GetTenantId();
                var where = tenantId.HasValue
                    ? $"\"TenantId\" = {tenantId}"
                    : "\"TenantId\" IS NULL";

                where += $@" AND ""{nameof(DynamicEntity.IsDeleted)}"" = false
                     AND ""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" = {dynamicEntityDefinitionId}
                     AND ""{nameof(DynamicEntity.Document)}""->>@propParam = @dataParam";

                var rawSql = $@"SELECT ""Id"" FROM ""DynamicEntity""
                           WHERE " + where;

                var parameters = new List<NpgsqlParameter>
                {
                    new("propParam", NpgsqlDbType.Text) { Value = (object)prop ?? DBNull.Value },
                    new("dataParam", NpgsqlDbType.Text) { Value = value },
                };

                var contextQuery = DbContext.DynamicEntities.FromSqlRaw(rawSql, parameters.ToArray());
                return await contextQuery.Select(e => e.Id).ToListAsync();
            });
        }

        private async Task<DynamicEntity?> FindByBusinessKeysAsync(
            int dynamicEntityDefinitionId,
            JObject document,
            IReadOnlyCollection<string> businessKeys,
            int? tenantId)
        {
            var keys = businessKeys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // If every key is blank, no lookup is made and the result is treated as no match.
            if (keys.Count == 0)
            {
                return null;
            }

            var where = new System.Text.StringBuilder();
            var parameters = new List<NpgsqlParameter>
            {
                new("p_def_id", NpgsqlDbType.Integer) { Value = dynamicEntityDefinitionId }
            };

            where.Append(@"""IsDeleted""=false");
            where.Append($" AND \"DynamicEntityDefinitionId\"=@p_def_id");

            if (!tenantId.HasValue)
            {
                where.Append(" AND \"TenantId\" IS NULL");
            }
            else
            {
                where.Append(" AND \"TenantId\"=@p_tenant_id");
                parameters.Add(new NpgsqlParameter("p_tenant_id", NpgsqlDbType.Integer) { Value = tenantId.Value });
            }

            var i = 0;
            foreach (var key in keys)
            {
                var segments = ParsePathSegments(key);
                // The payload lookup is case-insensitive, but #>> in SQL matches the stored key's
                // exact case.
                var valueToken = GetValueByPath(document, segments)
                                 ?? throw new UserFriendlyException($"Business key '{key}' is missing in payload.");

                // Objects and arrays are rejected; every other token is compared through its
                // ToString text against the text that #>> returns.
                var keyValue = valueToken.Type switch
                {
                    JTokenType.Object or JTokenType.Array => throw new UserFriendlyException($"Business key '{key}' must be scalar."),
                    _ => valueToken.ToString()
                };

                var paramName = $"p_bk_{i++}";
                where.Append($" AND \"Document\"#>>'{BuildPgRawSqlPathLiteral(segments)}' = @{paramName}");
                parameters.Add(new NpgsqlParameter(paramName, NpgsqlDbType.Text) { Value = keyValue });
            }

            // ORDER BY Id DESC with LIMIT 1 picks the highest Id when several rows match.
            var sql = $@"
SELECT * FROM ""{nameof(DynamicEntity)}""
WHERE {where}
ORDER BY ""{nameof(DynamicEntity.Id)}"" DESC
LIMIT 1";

            return await DbContext.DynamicEntities
                .FromSqlRaw(sql, parameters.ToArray())
                .FirstOrDefaultAsync();
        }

        private static void EnsureCanModifyResource(DynamicEntity entity, int? tenantId)
        {
        }

        /// <summary>
        /// No expected time means no check. Otherwise both values are converted to UTC and must be
        /// equal to the tick, and an entity with a null LastModificationTime fails. ToUniversalTime
        /// treats Unspecified kind as local, so such a value is shifted by the local offset before
        /// the comparison.
        /// </summary>
        private static void EnsureOptimisticConcurrency(DynamicEntity entity,
            DateTime? expectedLastModificationTime)
        {
            if (!expectedLastModificationTime.HasValue)
            {
                return;
            }

            var expected = expectedLastModificationTime.Value.ToUniversalTime();
            var actual = entity.LastModificationTime?.ToUniversalTime();

            if (!actual.HasValue || actual.Value != expected)
            {
                throw new UserFriendlyException("The entity was modified by another request.");
            }
        }

        /// <summary>
        /// Splits a dotted path, trims segments, drops empty ones and rejects any segment outside
        /// the pattern. " a..b " gives ["a","b"], "a-b" throws, and "." leaves no segments and
        /// throws. Every path that reaches SQL text in this class comes through here, so a document
        /// key with other characters makes PersistPatchedDocumentAsync throw once it shows up in a
        /// diff.
        /// </summary>
        private static List<string> ParsePathSegments(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new UserFriendlyException("JSON path must not be empty.");
            }

            var segments = path
                .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            if (segments.Count == 0)
            {
                throw new UserFriendlyException($"Invalid JSON path: {path}");
            }

            foreach (var segment in segments)
            {
                if (!SafeJsonPathSegment.IsMatch(segment))
                {
                    throw new UserFriendlyException($"Invalid JSON path segment: {segment}");
                }
            }

            return segments;
        }

        /// <summary>
        /// Builds a PostgreSQL text-array path: ["a","b"] gives {a,b}.
        /// </summary>
        private static string BuildPgPathLiteral(IEnumerable<string> segments)
        {
            return "{" + string.Join(",", segments) + "}";
        }

        /// <summary>
        /// Doubles the braces, giving {{a,b}}, because the raw-SQL calls used here read single
        /// braces as format placeholders and turn doubled ones back into one.
        /// </summary>
        private static string BuildPgRawSqlPathLiteral(IEnumerable<string> segments)
        {
            return BuildPgPathLiteral(segments)
                .Replace("{", "{{", StringComparison.Ordinal)
                .Replace("}", "}}", StringComparison.Ordinal);
        }

        /// <summary>
        /// Treats C# null, JSON null, undefined, and blank or whitespace strings as a request to
        /// delete. 0, false, and empty objects or arrays count as real values.
        /// </summary>
        private static bool IsRemovalValue(JToken? value)
        {
            if (value is null)
            {
                return true;
            }

            return value.Type switch
            {
                JTokenType.Null => true,
                JTokenType.Undefined => true,
                JTokenType.String => string.IsNullOrWhiteSpace(value.Value<string>()),
                _ => false
            };
        }

        /// <summary>
        /// Splits a patch into values to set and paths to remove. Names are trimmed and blank ones
        /// skipped. Removal-valued entries and each non-blank removePaths entry go into a
        /// case-insensitive removal set, and a set entry whose name is also in that set is dropped,
        /// so removal wins. Patch {A:1,b:null} with removePaths ["a"] yields an empty patch and
        /// removals a and b.
        /// </summary>
        private static JObject NormalizePatchDocument(
            JObject patch,
            IReadOnlyCollection<string>? removePaths,
            out List<string> normalizedRemovePaths)
        {
            var normalizedPatch = new JObject();
            var removalSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (removePaths is not null && removePaths.Count > 0)
            {
                foreach (var path in removePaths.Where(p => !string.IsNullOrWhiteSpace(p)))
                {
                    removalSet.Add(path.Trim());
                }
            }

            if (patch is not null)
            {
                foreach (var property in patch.Properties())
                {
                    var propertyName = property.Name?.Trim();
                    if (string.IsNullOrWhiteSpace(propertyName))
                    {
                        continue;
                    }

                    if (IsRemovalValue(property.Value))
                    {
                        removalSet.Add(propertyName);
                        continue;
                    }

                    // Values are deep-cloned so later edits to the working document cannot reach
                    // the caller's patch.
                    normalizedPatch[propertyName] = property.Value.DeepClone();
                }
            }

            // ToList takes a snapshot first, so properties are not removed from the sequence being
            // enumerated.
            foreach (var removedProp in normalizedPatch.Properties().Where(p => removalSet.Contains(p.Name)).ToList())
            {
                removedProp.Remove();
            }

            normalizedRemovePaths = removalSet.ToList();
            return normalizedPatch;
        }

        /// <summary>
        /// Derives top-level removals for a full-replacement document. Removal-valued properties
        /// are deleted from authoritativeDocument, which is changed in place, and recorded, and
        /// each stored top-level key the replacement lacks (case-insensitively) is recorded too.
        /// Existing {a,b,c} and replacement {a:1,b:null} give removals b and c and leave {a:1}.
        /// </summary>
        private static List<string> GetAuthoritativeRemovePaths(JObject existingDocument, JObject authoritativeDocument)
        {
            var removePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var prop in authoritativeDocument.Properties().ToList())
            {
                if (!IsRemovalValue(prop.Value))
                {
                    continue;
                }

                removePaths.Add(prop.Name);
                prop.Remove();
            }

            foreach (var existingProp in existingDocument.Properties())
            {
                if (!authoritativeDocument.TryGetValue(existingProp.Name, StringComparison.OrdinalIgnoreCase, out _))
                {
                    removePaths.Add(existingProp.Name);
                }
            }

            return removePaths.ToList();
        }

        /// <summary>
        /// Diffs two documents from the root, visiting each top-level key found in either one
        /// case-insensitively and recursing. Existing {a:{b:1,c:2},d:3} and final {a:{b:5,c:2}}
        /// give set path a.b and remove path d.
        /// </summary>
        private static void CollectDocumentMutationPaths(
            JObject existingDocument,
            JObject finalDocument,
            ISet<string> setPaths,
            ISet<string> removePaths)
        {
            var allRootKeys = existingDocument.Properties().Select(p => p.Name)
                .Concat(finalDocument.Properties().Select(p => p.Name))
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var key in allRootKeys)
            {
                existingDocument.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var existingValue);
                finalDocument.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var finalValue);
                CollectDocumentMutationPaths(existingValue, finalValue, key, setPaths, removePaths);
            }
        }

        private static void CollectDocumentMutationPaths(
            JToken? existingValue,
            JToken? finalValue,
            string currentPath,
            ISet<string> setPaths,
            ISet<string> removePaths)
        {
            // Equal subtrees add nothing; this is what keeps unchanged siblings inside a changed
            // object out of the result.
            if (JToken.DeepEquals(existingValue, finalValue))
            {
                return;
            }

            // A key missing from the final document, or holding null or blank text there, counts
            // as removal of the whole path.
            if (finalValue is null || IsRemovalValue(finalValue))
            {
                removePaths.Add(currentPath);
                return;
            }

            // The diff goes deeper only when both sides are objects. An object replaced by an
            // array or scalar, or the other way round, is reported as one set at the current path.
            if (existingValue is JObject existingObject && finalValue is JObject finalObject)
            {
                var allKeys = existingObject.Properties().Select(p => p.Name)
                    .Concat(finalObject.Properties().Select(p => p.Name))
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                foreach (var key in allKeys)
                {
                    existingObject.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var existingNested);
                    finalObject.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var finalNested);
                    CollectDocumentMutationPaths(
                        existingNested,
                        finalNested,
                        $"{currentPath}.{key}",
                        setPaths,
                        removePaths);
                }

                return;
            }

            setPaths.Add(currentPath);
        }

        /// <summary>
        /// Chooses a whole-column rewrite over per-key jsonb_set. No changes gives false and a
        /// document of at most 16384 characters gives true. A larger one gives true when four times
        /// the length of the changed top-level subtrees reaches the document length: 40000
        /// characters with 12000 changed gives 48000 &gt;= 40000, full rewrite; with 5000 it gives
        /// 20000, per-key.
        /// </summary>
        private static bool ShouldUseFullDocumentUpdate(
            JObject finalDocument,
            int finalDocumentSize,
            ISet<string> setPaths,
            ISet<string> removePaths)
        {
            var mutationCount = setPaths.Count + removePaths.Count;
            if (mutationCount <= 0)
            {
                return false;
            }

            if (finalDocumentSize <= FullUpdateSizeThresholdBytes)
            {
                return true;
            }

            var topLevelKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in setPaths)
            {
                topLevelKeys.Add(ParsePathSegments(path)[0]);
            }

            foreach (var path in removePaths)
            {
                topLevelKeys.Add(ParsePathSegments(path)[0]);
            }

            var patchPayloadSize = 0;
            // Removed keys add nothing because they have no subtree in the final document.
            // Subtrees are measured in compact form, as the document length also is.
            foreach (var key in topLevelKeys)
            {
                var subtree = GetValueByPath(finalDocument, new[] { key });
                if (subtree is null)
                {
                    continue;
                }

                patchPayloadSize += subtree.ToString(Formatting.None).Length;
            }

            return patchPayloadSize * PatchPayloadRatio >= finalDocumentSize;
        }

        /// <summary>
        /// Walks or creates objects for every segment but the last, replacing any non-object value
        /// in the way, then assigns the value. The JObject indexer used here is exact-case, so
        /// "Name" and "name" are different keys.
        /// </summary>
        private static void SetValueByPath(JObject root, string path, JToken value)
        {
            var segments = ParsePathSegments(path);
            JObject current = root;

            for (var i = 0; i < segments.Count - 1; i++)
            {
                var segment = segments[i];
                if (current[segment] is not JObject nested)
                {
                    nested = new JObject();
                    current[segment] = nested;
                }

                current = nested;
            }

            current[segments[^1]] = value;
        }

        /// <summary>
        /// Deletes the last segment's key only if the whole parent chain exists as objects; a
        /// missing or non-object parent makes it a no-op. Matching is exact-case, unlike
        /// GetValueByPath.
        /// </summary>
        private static void RemoveValueByPath(JObject root, string path)
        {
            var segments = ParsePathSegments(path);
            JObject current = root;

            for (var i = 0; i < segments.Count - 1; i++)
            {
                if (current[segments[i]] is not JObject nested)
                {
                    return;
                }

                current = nested;
            }

            current.Remove(segments[^1]);
        }

        /// <summary>
        /// Follows segments case-insensitively through nested objects. It returns null for an empty
        /// path, a missing key or a non-object in the middle. A stored JSON null comes back as a
        /// JValue, not as C# null.
        /// </summary>
        private static JToken? GetValueByPath(JObject source, IReadOnlyList<string> segments)
        {
            if (segments.Count == 0)
            {
                return null;
            }

            JToken current = source;
            foreach (var segment in segments)
            {
                if (current is JObject currentObject &&
                    currentObject.TryGetValue(segment, StringComparison.OrdinalIgnoreCase, out var next))
                {
                    current = next;
                    continue;
                }

                return null;
            }

            return current;
        }

        /// <summary>
        /// Runs post-save handlers for the entity's resource key. It returns quietly when the
        /// entity is null, no IResourcePostSaveHandler is registered, the definition lookup throws,
        /// or the key is blank. Otherwise each resolved handler whose CanHandle accepts the key is
        /// awaited in turn with one shared context.
        /// </summary>
        private async Task InvokePostSaveHandlersAsync(DynamicEntity entity, bool isCreate, long? currentUserId)
        {
            if (entity is null) return;
            if (!_iocResolver.IsRegistered(typeof(IResourcePostSaveHandler))) return;

            string key;
            try
            {
                var def = await _resourceDefinitionManager.GetAsync(entity.DynamicEntityDefinitionId);
                key = def?.Key;
            }
            catch
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(key)) return;

            var handlers = _iocResolver.ResolveAll<IResourcePostSaveHandler>();
            try
            {
                var context = new ResourcePostSaveContext()
                {
                    Entity = entity,
                    ResourceKey = key,
                    IsCreate = isCreate,
                    CurrentUserId = currentUserId
                };

                foreach (var handler in handlers)
                {
                    if (handler.CanHandle(key))
                    {
                        await handler.HandleAsync(context);
                    }
                }
            }
            finally
            {
                // Resolved handlers are released in the finally block even if one throws; that
                // exception still propagates to the caller.
                foreach (var handler in handlers)
                {
                    _iocResolver.Release(handler);
                }
            }
        }

        /// <summary>
        /// Makes temporary binary objects permanent and attaches them to the saved entity. Rows in
        /// the tenant whose Id is in the set and whose IsTemp is true get IsTemp false, ReferenceId
        /// set to the entity id, and the definition id. Rows that are already permanent are not
        /// touched, so a second call with the same ids changes nothing. Returns the affected row
        /// count.
        /// </summary>
        private async Task<int> UpdateBinaryObjectsInDatabaseAsync(HashSet<Guid> indexedDbFiles, int? tenantId,
            long dynamicEntityDefinitionId, long dynamicEntityId)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                string tenancyFilter = tenantId == null ? @"""TenantId"" IS NULL" : @"""TenantId"" = @tenantId";
                var rawSql = $@"
                        UPDATE ""AppBinaryObjects""
                        SET ""IsTemp"" = false,
                            ""ReferenceId"" = @dynamicEntityId,
                            ""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" = @dynamicEntityDefinitionId
                        WHERE {tenancyFilter} 
                            AND ""{nameof(DynamicEntity.Id)}"" = ANY(@ids) 
                            AND ""IsTemp"" = true ";

                // The command is built on the DbContext's own connection and uses plain ADO.NET
                // parameters instead of EF Core's raw-SQL methods; the connection is opened below
                // if it is not already open.
                await using var command = DbContext.Database.GetDbConnection().CreateCommand();
                command.CommandText = rawSql;

                var tenantIdParameter = command.CreateParameter();
                tenantIdParameter.ParameterName = "tenantId";
                // tenantId is always added, as DBNull when null, even though the IS NULL filter
                // then does not refer to it.
                tenantIdParameter.Value = tenantId != null ? tenantId.Value : (object)DBNull.Value;
                command.Parameters.Add(tenantIdParameter);

                var dynamicEntityIdParameter = command.CreateParameter();
                dynamicEntityIdParameter.ParameterName = "dynamicEntityId";
                dynamicEntityIdParameter.Value = dynamicEntityId;
                command.Parameters.Add(dynamicEntityIdParameter);

                var dynamicEntityDefinitionIdParameter = command.CreateParameter();
                dynamicEntityDefinitionIdParameter.ParameterName = "dynamicEntityDefinitionId";
                dynamicEntityDefinitionIdParameter.Value = dynamicEntityDefinitionId;
                command.Parameters.Add(dynamicEntityDefinitionIdParameter);

                var idsParameter = command.CreateParameter();
                idsParameter.ParameterName = "ids";
                idsParameter.Value = indexedDbFiles.ToArray();
                command.Parameters.Add(idsParameter);

                // Set the NpgsqlDbType for the uuid[] parameter
                if (idsParameter is NpgsqlParameter npgsqlParameter)
                {
                    // The set is sent as a Guid array typed uuid[] to match ANY(@ids); for a
                    // parameter that is not an NpgsqlParameter, the type is left to the provider.
                    npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Uuid;
                }

                if (command.Connection != null && command.Connection.State != ConnectionState.Open)
                {
                    await command.Connection.OpenAsync();
                }

                return await command.ExecuteNonQueryAsync();
            });
        }

        /// <summary>
        /// Synchronous twin of UpdateBinaryObjectsInDatabaseAsync with the same SQL and parameters,
        /// called from CreateAndGetId.
        /// </summary>
        private int UpdateBinaryObjectsInDatabase(HashSet<Guid> indexedDbFiles, int? tenantId, long dynamicEntityDefinitionId, long dynamicEntityId)
        {
            return _unitOfWorkManager.WithUnitOfWork(() =>
            {
                string tenancyFilter = tenantId == null ? @"""TenantId"" IS NULL" : @"""TenantId"" = @tenantId";
                var rawSql = $@"
                        UPDATE ""AppBinaryObjects""
                        SET ""IsTemp"" = false,
                            ""ReferenceId"" = @dynamicEntityId,
                            ""{nameof(DynamicEntity.DynamicEntityDefinitionId)}"" = @dynamicEntityDefinitionId
                        WHERE {tenancyFilter} 
                            AND ""{nameof(DynamicEntity.Id)}"" = ANY(@ids) 
                            AND ""IsTemp"" = true ";

                using var command = DbContext.Database.GetDbConnection().CreateCommand();
                command.CommandText = rawSql;

                var tenantIdParameter = command.CreateParameter();
                tenantIdParameter.ParameterName = "tenantId";
                tenantIdParameter.Value = tenantId != null ? tenantId.Value : (object)DBNull.Value;
                command.Parameters.Add(tenantIdParameter);

                var dynamicEntityIdParameter = command.CreateParameter();
                dynamicEntityIdParameter.ParameterName = "dynamicEntityId";
                dynamicEntityIdParameter.Value = dynamicEntityId;
                command.Parameters.Add(dynamicEntityIdParameter);

                var dynamicEntityDefinitionIdParameter = command.CreateParameter();
                dynamicEntityDefinitionIdParameter.ParameterName = "dynamicEntityDefinitionId";
                dynamicEntityDefinitionIdParameter.Value = dynamicEntityDefinitionId;
                command.Parameters.Add(dynamicEntityDefinitionIdParameter);

                var idsParameter = command.CreateParameter();
                idsParameter.ParameterName = "ids";
                idsParameter.Value = indexedDbFiles.ToArray();
                command.Parameters.Add(idsParameter);

                // Set the NpgsqlDbType for the uuid[] parameter
                if (idsParameter is NpgsqlParameter npgsqlParameter)
                {
                    npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Uuid;
                }

                if (command.Connection != null && command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }

                return command.ExecuteNonQuery();
            });
        }
    }
}
