/*
 * Reads and writes versions of a node's waste document, together with their property rows, linked
 * treatments and disposal instructions, and the node's internal notes. Most public methods open
 * their own connection from the base repository. Multi-step writes run inside one SQL transaction,
 * and several pass that transaction on to the table-specific repositories. Reads join a version
 * with its node and link tables, then fold the resulting rows back into one DTO per version.
 * Publishing state is kept per node: publish, unpublish and review first clear the flag on the
 * node's published versions, and scheduling clears the pending date on all its versions before
 * setting one.
 */
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Interface;
using Galrodex.RecyclingGuide.Contracts.QueryResults;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using static Galrodex.RecyclingGuide.Contracts.Constants.EntityConstants;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// Inherits Connection and the single-row GetAsync, CreateAsync, UpdateAsync and DeleteAsync
    /// helpers used below from BaseRepository. Everything else comes from the injected repositories
    /// and services.
    /// </summary>
    public class WasteDocumentVersionRepository : BaseRepository<WasteDocumentVersion>, IWasteDocumentVersionRepository
    {
        /// <summary>
        /// Each injected repository handles one related table. This class only orders their calls
        /// and passes its transaction along when a write must succeed or fail as a whole.
        /// </summary>
        private readonly INodeRepository _nodeRepository;
        private readonly IWasteDocumentTypeRepository _wasteDocumentTypeRepository;
        private readonly IWasteDocumentPropertyRepository _wasteDocumentPropertyRepository;
        private readonly IWasteDocumentDisposalInstructionRepository _wasteDocumentDisposalInstructionRepository;
        private readonly IWasteDocumentTreatmentRepository _wasteDocumentTreatmentRepository;
        private readonly IInternalNoteRepository _noteRepository;
        /// <summary>
        /// The options value is read once, at construction. Only ReviewTimeIntervalDays is used
        /// here, to set a new draft's review date.
        /// </summary>
        private readonly ApplicationSettings _applicationSettings;
        /// <summary>
        /// Turns the SavedBy and Reviewer ids stored on a version into user details when a single
        /// version is loaded.
        /// </summary>
        private readonly IAzureAdService _azureAdService;

        public WasteDocumentVersionRepository(IOptions<DatabaseSettings> databaseSettings,
            INodeRepository nodeRepository, IWasteDocumentTypeRepository wasteDocumentTypeRepository,
            IWasteDocumentPropertyRepository wasteDocumentPropertyRepository,
            IWasteDocumentDisposalInstructionRepository wasteDocumentDisposalInstructionRepository,
            IWasteDocumentTreatmentRepository wasteDocumentTreatmentRepository,
            IInternalNoteRepository noteRepository, IAzureAdService azureAdService,
            IOptions<ApplicationSettings> applicationSettings) : base(databaseSettings)
        {
            _nodeRepository = nodeRepository;
            _wasteDocumentTypeRepository = wasteDocumentTypeRepository;
            _wasteDocumentPropertyRepository = wasteDocumentPropertyRepository;
            _wasteDocumentDisposalInstructionRepository = wasteDocumentDisposalInstructionRepository;
            _wasteDocumentTreatmentRepository = wasteDocumentTreatmentRepository;
            _noteRepository = noteRepository;
            _azureAdService = azureAdService;
            _applicationSettings = applicationSettings.Value;
        }

        /// <summary>
        /// Loads one version with its node, treatments, disposal instructions, resolved users and
        /// properties. First it adds any property rows that the version's document type expects but
        /// the version lacks. Throws ErrDocumentVersionNotFound when the id does not exist or the
        /// joined query returns no row.
        /// </summary>
        public async Task<WasteDocumentVersionDto> GetWasteDocumentVersion(int id)
        {
            // The connection is disposed at the end of the method, and the transaction begun
            // further down runs on it.
            using var cn = Connection;
            await cn.OpenAsync();

            // ExecuteScalarAsync yields null when no row matches, so a missing id is detected
            // before the heavier join. The NodeId it returns is then used to load the node DTO
            // through the node repository.
            var nodeId = await cn.ExecuteScalarAsync<int?>(@"
            SELECT wdv.NodeId
            FROM
                WasteDocumentVersion wdv
            WHERE
                wdv.Id = @WasteDocumentVersionId
        ", new { WasteDocumentVersionId = id });

            if (!nodeId.HasValue)
            {
                throw new RgException("Document version not found", Errors.ErrDocumentVersionNotFound);
            }

            var node = await _nodeRepository.GetNode(nodeId.Value);

            // The two left joins multiply rows. A version with 2 treatments and 3 instructions
            // returns 2 x 3 = 6 rows, and a version with neither returns 1 row. splitOn Id starts
            // each mapped object at its table's Id column, so a missing treatment or instruction
            // arrives as null. Versions on node ids 1000 and 1001 are filtered out here, so asking
            // for one ends in the not-found error below.
            var result = await cn.QueryAsync<WasteDocumentVersion, Node, WasteTreatment, DisposalInstruction, WasteDocumentVersionQueryResult>(@"
            SELECT wdv.*, n.*, wt.*, di.*
            FROM
                WasteDocumentVersion wdv
                INNER JOIN Node n ON wdv.NodeId = n.Id
                LEFT OUTER JOIN WasteDocumentTreatment wdt ON wdv.Id = wdt.WasteDocumentVersionId
                LEFT OUTER JOIN WasteTreatment wt ON wdt.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteDocumentDisposalInstruction wddi ON wdv.Id = wddi.WasteDocumentVersionId
                LEFT OUTER JOIN DisposalInstruction di ON wddi.DisposalInstructionId = di.Id
            WHERE
                wdv.Id = @WasteDocumentVersionId
                AND n.Id NOT IN (1000, 1001)
        ", (wasteDocumentVersion, node, wasteTreatment, disposalInstruction) => new WasteDocumentVersionQueryResult(wasteDocumentVersion)
            {
                Node = node,
                WasteTreatment = wasteTreatment,
                DisposalInstruction = disposalInstruction
            }, new { WasteDocumentVersionId = id }, splitOn: "Id");

            // Every row carries the same version id, so there is at most one group, and
            // SingleOrDefault yields either the DTO or null, which becomes the not-found error.
            var wasteDocument = result.GroupBy(d => d.Id).Select(g =>
            {
                var doc = new WasteDocumentVersionDto(g.First(), node);

                // Treatments are deduplicated by Id: in the 6-row example each treatment appears 3
                // times and collapses to one. Null entries group under a null key and become an
                // empty entity with Id 0, which the Id > 0 filter drops. A version without links
                // therefore gets an empty list.
                doc.WasteTreatments.AddRange(g.Select(x => x.WasteTreatment).GroupBy(x => x?.Id).Select(x => new WasteTreatmentDto(x.First() ?? new WasteTreatment())).Where(x => x.Id > 0));

                // Disposal instructions are folded the same way as the treatments above.
                doc.DisposalInstructions.AddRange(g.Select(x => x.DisposalInstruction).GroupBy(x => x?.Id).Select(x => new DisposalInstructionDto(x.First() ?? new DisposalInstruction())).Where(x => x.Id > 0));

                return doc;
            }).SingleOrDefault() ?? throw new RgException("Document version not found", Errors.ErrDocumentVersionNotFound);

            // SavedBy is looked up unconditionally. Reviewer is looked up only when it holds
            // non-blank text.
            wasteDocument.SavedByUser = await _azureAdService.GetAdUser(wasteDocument.SavedBy);
            if (!string.IsNullOrWhiteSpace(wasteDocument.Reviewer))
            {
                wasteDocument.ReviewerUser = await _azureAdService.GetAdUser(wasteDocument.Reviewer);
            }

            // Missing default properties are added on this read path as well. Any property type of
            // the document type that has no row for this version gets one when the version is
            // opened. If that step throws, the transaction is rolled back and the read carries on
            // with the properties that already existed.
            var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                await CreateDefaultPropertiesForDocumentVersion(wasteDocument, transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
            }
            
            // Properties are reloaded after commit because
            // CreateDefaultPropertiesForDocumentVersion refreshes them itself only when it is
            // given no transaction.
            wasteDocument.WasteDocumentProperties = (await _wasteDocumentPropertyRepository.GetPropertiesForDocumentVersion(wasteDocument.Id)).ToList();

            return wasteDocument;
        }
        
        /// <summary>
        /// This overload loads the node first and then defers to the NodeDto overload.
        /// </summary>
        public async Task<WasteDocumentVersionDto> GetDocumentVersionForNode(int nodeId, WasteDocumentStates state, string userId)
        {
            var node = await _nodeRepository.GetNode(nodeId);
            return await GetDocumentVersionForNode(node, state, userId);
        }

        /// <summary>
        /// Picks a version of the node by state, from its versions ordered newest SaveDate first,
        /// then loads that version fully through GetWasteDocumentVersion.
        /// </summary>
        public async Task<WasteDocumentVersionDto> GetDocumentVersionForNode(NodeDto node, WasteDocumentStates state, string userId)
        {
            using var cn = Connection;
            await cn.OpenAsync();

            var versions = await GetWasteDocumentVersionsForNode(node);

            // A null or empty version list is reported as ErrDocumentVersionNotFound naming the
            // node.
            if (versions == null || !versions.Any())
            {
                throw new RgException($"Node {node.Id} doesn't have any document versions", Errors.ErrDocumentVersionNotFound);
            }
            
            switch (state)
            {
                case WasteDocumentStates.Published:
                    // SingleOrDefault relies on each node having at most one published version,
                    // which the publish methods maintain. It throws if two are published.
                    var publishedVersion = versions.SingleOrDefault(x => x.IsPublished);
                    if (publishedVersion != null)
                    {
                        return await GetWasteDocumentVersion(publishedVersion.Id);
                    }
                    throw new RgException($"Node {node.Id} doesn't have a published document", Errors.ErrDocumentVersionNotFound);

                // Saved returns the most recently saved version, whether or not it is published.
                case WasteDocumentStates.Saved:
                    return await GetWasteDocumentVersion(versions.First().Id);

                // Draft accepts only an unpublished latest version. For example, with a published
                // version saved on day 3 and an older one saved on day 1, the result is an error,
                // not the day 1 version.
                case WasteDocumentStates.Draft:
                    if (versions.First().IsPublished)
                    {
                        throw new RgException($"The latest saved version for {node.Id} is published", Errors.ErrDocumentVersionNotFound);
                    }

                    return await GetWasteDocumentVersion(versions.First().Id);

                // LastEdit never hands back a published version. If the latest version is
                // published, a new draft is created from the node and returned; otherwise the
                // latest unpublished version is reused.
                case WasteDocumentStates.LastEdit:
                    if (versions.First().IsPublished)
                    {
                        var draft = await CreateDraftFromNode(node, userId);
                        return await GetWasteDocumentVersion(draft.Id);
                    }

                    return await GetWasteDocumentVersion(versions.First().Id);

                default:
                    throw new RgException("Invalid WasteDocumentState for query", Errors.ErrInvalidDocumentStateForQuery);
            }
        }

        /// <summary>
        /// Inserts a new unpublished version for the node and creates its default property rows in
        /// the same transaction. Returns the DTO with properties read after commit. The caller's
        /// NodeDto is modified: HasDraftDocument is set and WasteDocumentType is loaded.
        /// </summary>
        public async Task<WasteDocumentVersionDto> CreateDraftFromNode(NodeDto node, string userId)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            // The new row's review date is the save time plus ReviewTimeIntervalDays. With an
            // interval of 30, review falls due 30 days after the draft is created.
            try
            {
                // Create the document version
                var newDocument = await CreateAsync(new WasteDocumentVersion
                {
                    NodeId = node.Id,
                    VersionGuid = Guid.NewGuid(),
                    SaveDate = DateTime.UtcNow,
                    PublishDate = null,
                    UnpublishDate = null,
                    ReviewDate = DateTime.UtcNow.AddDays(_applicationSettings.ReviewTimeIntervalDays),
                    ReviewedDate = null,
                    IsPublished = false,
                    SavedBy = userId
                }, transaction);

                // The flag is set on the caller's node object before it is wrapped in the DTO.
                // Nothing here writes it to the database.
                node.HasDraftDocument = true;
                
                // Loading the document type here means CreateDefaultPropertiesForDocumentVersion
                // finds it already set and skips its own lookup.
                node.WasteDocumentType = await _wasteDocumentTypeRepository.GetWasteDocumentType(node.WasteDocumentTypeId);

                var document = new WasteDocumentVersionDto(newDocument, node);

                // Set the default properties
                await CreateDefaultPropertiesForDocumentVersion(document, transaction);

                await transaction.CommitAsync();

                // Read after commit so the new property rows are included. This call is made
                // without the transaction.
                document.WasteDocumentProperties = (await _wasteDocumentPropertyRepository.GetPropertiesForDocumentVersion(document.Id)).ToList();
                return document;
            }
            catch
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaction.Connection != null)
                    await transaction.RollbackAsync();
                // Rethrown so the caller sees the original failure.
                throw;
            }
        }

        /// <summary>
        /// Ensures the version has one property row per property type of its node's document type.
        /// It fills document.Node and its WasteDocumentType when they are absent, then compares
        /// existing rows by PropertyTypeId. If the type lists property types 1, 2 and 3 and the
        /// version has a row for 2, rows for 1 and 3 are inserted. Once those rows are saved, a
        /// second run inserts nothing.
        /// </summary>
        public async Task CreateDefaultPropertiesForDocumentVersion(WasteDocumentVersionDto document, SqlTransaction transaction)
        {
            document.Node ??= await _nodeRepository.GetNode(document.NodeId);
            document.Node.WasteDocumentType ??= await _wasteDocumentTypeRepository.GetWasteDocumentType(document.Node.WasteDocumentTypeId);

            document.WasteDocumentProperties = (await _wasteDocumentPropertyRepository.GetPropertiesForDocumentVersion(document.Id)).ToList();
            // Set the default properties
            var typicalProperties = document.Node.WasteDocumentType.PropertyTypes.Where(x =>
                !document.WasteDocumentProperties.Select(d => d.PropertyTypeId).Contains(x.Id));

            // typicalProperties is a lazy query that Any and foreach each evaluate again. Both see
            // the same result because document.WasteDocumentProperties is not replaced until after
            // the loop.
            if (typicalProperties.Any())
            {
                foreach (var typicalProperty in typicalProperties)
                {
                    await _wasteDocumentPropertyRepository.CreateAsync(new WasteDocumentProperty
                    {
                        PropertyTypeId = typicalProperty.Id,
                        WasteDocumentVersionId = document.Id
                    }, transaction);
                }

                // Callers that pass a transaction reload the properties themselves after commit,
                // as GetWasteDocumentVersion and CreateDraftFromNode do. Without a transaction,
                // the list is refreshed here.
                if (transaction == null)
                {
                    document.WasteDocumentProperties = (await _wasteDocumentPropertyRepository.GetPropertiesForDocumentVersion(document.Id)).ToList();
                }
            }
        }

        /// <summary>
        /// Writes an edited version and its related rows in one transaction, then returns a fresh
        /// read through GetWasteDocumentVersion. Properties are updated in place. Disposal
        /// instructions and treatments are replaced: all link rows for the version are deleted and
        /// one is inserted per item in the DTO list, so a null or empty list leaves the version
        /// with no links of that kind.
        /// </summary>
        public async Task<WasteDocumentVersionDto> SaveWasteDocument(WasteDocumentVersionDto document)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Save the document
                await UpdateAsync(document, transaction);

                // Save Properties
                foreach (var property in document.WasteDocumentProperties)
                {
                    // Only updates existing property rows; no property row is added or removed
                    // here.
                    await _wasteDocumentPropertyRepository.UpdateAsync(property, transaction);
                }

                // Save DisposalInstructions
                // First delete the existing DisposalInstructions for the document
                await _wasteDocumentDisposalInstructionRepository.DeleteForWasteDocumentVersion(document.Id,
                    transaction);

                // Next add them back in
                if (document.DisposalInstructions != null)
                {
                    foreach (var disposalInstruction in document.DisposalInstructions)
                    {
                        await _wasteDocumentDisposalInstructionRepository.CreateAsync(new WasteDocumentDisposalInstruction
                        {
                            DisposalInstructionId = disposalInstruction.Id,
                            WasteDocumentVersionId = document.Id
                        }, transaction);
                    }
                }

                // Save Treatments
                // First delete the existing Treatments for the document
                await _wasteDocumentTreatmentRepository.DeleteForWasteDocumentVersion(document.Id, transaction);

                // Next add them back in
                if (document.WasteTreatments != null)
                {
                    foreach (var treatment in document.WasteTreatments)
                    {
                        await _wasteDocumentTreatmentRepository.CreateAsync(new WasteDocumentTreatment
                        {
                            WasteTreatmentId = treatment.Id,
                            WasteDocumentVersionId = document.Id
                        }, transaction);
                    }
                }

                //Save Internal Notes
                if (document.Node?.InternalNotes != null && document.Node.InternalNotes.Any())
                {
                    // Every note is stamped with the document's saver, save date and node id
                    // before it is written, so notes record this save. A note with Id 0 has not
                    // been stored yet and is inserted; any other id is updated.
                    foreach (var note in document.Node.InternalNotes)
                    {
                        note.SavedBy = document.SavedBy;
                        note.SaveDate = document.SaveDate;
                        note.NodeId = document.Node.Id;

                        if (note.Id == 0)
                        {
                            await _noteRepository.CreateAsync(note, transaction);
                        }
                        else
                        {
                            await _noteRepository.UpdateAsync(note, transaction);
                        }
                    }
                }

                await transaction.CommitAsync();
                // The returned DTO comes from a new read after commit. It reflects the database
                // state, including any default properties that read adds, rather than the object
                // passed in.
                return await GetWasteDocumentVersion(document.Id);
            }
            catch
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaction.Connection != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Removes every version of the node inside the caller's transaction. Each version's
        /// property, disposal instruction and treatment rows are deleted before the version row
        /// itself, so nothing is left referring to a removed version. The version list is read
        /// through GetWasteDocumentVersionsForNode on its own connection, outside that transaction,
        /// and the query needs only the node id.
        /// </summary>
        public async Task DeleteWasteDocumentVersionsForNode(int nodeId, SqlTransaction transaction)
        {
            var wasteDocuments = await GetWasteDocumentVersionsForNode(new NodeDto { Id = nodeId });

            foreach (var doc in wasteDocuments)
            {
                await _wasteDocumentPropertyRepository.DeleteForWasteDocumentVersion(doc.Id, transaction);
                await _wasteDocumentDisposalInstructionRepository.DeleteForWasteDocumentVersion(doc.Id, transaction);
                await _wasteDocumentTreatmentRepository.DeleteForWasteDocumentVersion(doc.Id, transaction);
                await DeleteAsync(doc.Id, transaction);
            }
        }

        /// <summary>
        /// Checks that the version belongs to the node, else throws ErrDocumentNodeMismatch. Then,
        /// on every published version of that node, it clears the published flag, sets
        /// UnpublishDate and clears PublishDate. Finally it sets ReviewedDate to now and ReviewDate
        /// to the given date on the re-read version.
        /// </summary>
        public async Task SetWasteDocumentAsReviewed(int wasteDocumentVersionId, int nodeId, DateTime newReviewDate)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // This copy is used here only for the node check. The row that is written back is
                // read again further down.
                var document = await GetAsync(wasteDocumentVersionId);

                if (document.NodeId != nodeId)
                {
                    throw new RgException($"Document version {wasteDocumentVersionId} does not belong to node {nodeId}",
                        Errors.ErrDocumentNodeMismatch);
                }
                await cn.ExecuteAsync(@"
            UPDATE WasteDocumentVersion
            SET
                IsPublished = 0,
                UnpublishDate = GetDate(),
                PublishDate = NULL
            WHERE NodeId = @NodeId AND IsPublished = 1
        ",
                    new
                    {
                        NodeId = nodeId
                    }, transaction);

                // Read again, since the copy above predates the update and would publish this
                // version again when written back.
                document = await cn.GetAsync<WasteDocumentVersion>(wasteDocumentVersionId, transaction);
                // ReviewedDate is the current UTC time. ReviewDate takes the caller's date as
                // given.
                document.ReviewedDate = DateTime.UtcNow;
                document.ReviewDate = newReviewDate;

                await UpdateAsync(document, transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Makes one version the published version of its node. Every published version of that
        /// node is first unpublished, with UnpublishDate set to the database's current time. This
        /// version then gets PublishDate now, a cleared UnpublishDate and IsPublished set. Doing
        /// both in one transaction keeps at most one published version per node.
        /// </summary>
        public async Task PublishWasteDocument(int wasteDocumentVersionId, int nodeId)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                var document = await GetAsync(wasteDocumentVersionId);

                if (document.NodeId != nodeId)
                {
                    throw new RgException($"Document version {wasteDocumentVersionId} does not belong to node {nodeId}",
                        Errors.ErrDocumentNodeMismatch);
                }

                await cn.ExecuteAsync(@"
            UPDATE WasteDocumentVersion
            SET
                IsPublished = 0,
                UnpublishDate = GetDate(),
                PublishDate = NULL
            WHERE NodeId = @NodeId AND IsPublished = 1
        ",
                    new
                    {
                        NodeId = nodeId
                    }, transaction);

                // The copy was read before the UPDATE, but every field that UPDATE touches is
                // overwritten here. Writing it back therefore does not reapply stale values for
                // this version.
                document.PublishDate = DateTime.UtcNow;
                document.UnpublishDate = null;
                document.IsPublished = true;

                await UpdateAsync(document, transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Unpublishes whichever version of the node is published. wasteDocumentVersionId is used
        /// only to check that it belongs to nodeId, so it may name an unpublished version and the
        /// published one is still cleared.
        /// </summary>
        public async Task UnpublishWasteDocument(int wasteDocumentVersionId, int nodeId)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                var document = await GetAsync(wasteDocumentVersionId);

                if (document.NodeId != nodeId)
                {
                    throw new RgException($"Document version {wasteDocumentVersionId} does not belong to node {nodeId}",
                        Errors.ErrDocumentNodeMismatch);
                }

                await cn.ExecuteAsync(@"
            UPDATE WasteDocumentVersion
            SET
                IsPublished = 0,
                UnpublishDate = GetDate(),
                PublishDate = NULL
            WHERE NodeId = @NodeId AND IsPublished = 1
        ",
                    new
                    {
                        NodeId = nodeId
                    }, transaction);

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Schedules one version for publishing. PublishDate is cleared on every version of the
        /// node and then set on this one, so afterwards only this version carries a publish date.
        /// GetWasteDocumentVersionsForPublish returns it once that date has passed while it is
        /// still unpublished.
        /// </summary>
        public async Task SchedulePublishWasteDocumentForNode(int wasteDocumentVersionId, int nodeId,
            DateTime publishDate)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                var document = await GetAsync(wasteDocumentVersionId);

                if (document.NodeId != nodeId)
                {
                    throw new RgException($"Document version {wasteDocumentVersionId} does not belong to node {nodeId}",
                        Errors.ErrDocumentNodeMismatch);
                }

                // Unlike the publish step, this UPDATE has no IsPublished filter, so it clears the
                // date on all of the node's versions.
                await cn.ExecuteAsync(@"
            UPDATE WasteDocumentVersion
            SET
                PublishDate = NULL
            WHERE NodeId = @NodeId
        ",
                    new
                    {
                        NodeId = nodeId
                    }, transaction);

                document.PublishDate = publishDate;


                await UpdateAsync(document, transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Works like SchedulePublishWasteDocumentForNode but for UnpublishDate. The node's
        /// versions lose their unpublish date and only this version keeps the new one.
        /// GetWasteDocumentVersionsForUnpublish picks it up once that date has passed while the
        /// version is published.
        /// </summary>
        public async Task ScheduleUnpublishWasteDocumentForNode(int wasteDocumentVersionId, int nodeId,
            DateTime unpublishDate)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                var document = await GetAsync(wasteDocumentVersionId);
                if (document.NodeId != nodeId)
                {
                    throw new RgException($"Document version {wasteDocumentVersionId} does not belong to node {nodeId}",
                        Errors.ErrDocumentNodeMismatch);
                }
                await cn.ExecuteAsync(@"
            UPDATE WasteDocumentVersion
            SET
                UnpublishDate = NULL
            WHERE NodeId = @NodeId
        ",
                    new
                    {
                        NodeId = nodeId
                    }, transaction);

                document.UnpublishDate = unpublishDate;

                await UpdateAsync(document, transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns versions whose review date has passed and whose reviewer is set to something
        /// other than empty or '0'. For each node it keeps only published versions and the most
        /// recently saved one, which are the same row when the newest version is published.
        /// Treatments and instructions are folded as in GetWasteDocumentVersion, but users and
        /// properties are not loaded.
        /// </summary>
        public async Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentsForReview()
        {
            using var cn = Connection;
            await cn.OpenAsync();

            var results = await cn.QueryAsync<WasteDocumentVersion, Node, WasteTreatment, DisposalInstruction, WasteDocumentVersionQueryResult>(@"
            SELECT wdv.*, n.*, wt.*, di.*
            FROM
                WasteDocumentVersion wdv
                INNER JOIN Node n ON wdv.NodeId = n.Id
                LEFT OUTER JOIN WasteDocumentTreatment wdt ON wdv.Id = wdt.WasteDocumentVersionId
                LEFT OUTER JOIN WasteTreatment wt ON wdt.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteDocumentDisposalInstruction wddi ON wdv.Id = wddi.WasteDocumentVersionId
                LEFT OUTER JOIN DisposalInstruction di ON wddi.DisposalInstructionId = di.Id
            WHERE
	            wdv.ReviewDate < GetDate()
	            AND wdv.Reviewer IS NOT NULL
	            AND wdv.Reviewer <> ''
	            AND wdv.Reviewer <> '0'
	            AND (wdv.IsPublished = 1 OR wdv.SaveDate = (SELECT Max(SaveDate) FROM WasteDocumentVersion WHERE NodeId = wdv.NodeId))
                AND n.Id NOT IN (1000, 1001)
        ", (wasteDocumentVersion, node, wasteTreatment, disposalInstruction) => new WasteDocumentVersionQueryResult(wasteDocumentVersion)
            {
                Node = node,
                WasteTreatment = wasteTreatment,
                DisposalInstruction = disposalInstruction
            }, splitOn: "Id");

            var wasteDocuments = new List<WasteDocumentVersionDto>();
            // Grouping by version id folds the joined rows into one DTO per version. A null Node
            // falls back to an empty one.
            var groupedDocs = results.GroupBy(d => d.Id);
            foreach (var docResult in groupedDocs)
            {
                var firstDoc = docResult.First();
                var doc = new WasteDocumentVersionDto(firstDoc, new NodeDto(firstDoc.Node ?? new Node()));

                doc.WasteTreatments.AddRange(docResult.Select(x => x.WasteTreatment).GroupBy(x => x?.Id).Select(x => new WasteTreatmentDto(x.First() ?? new WasteTreatment())).Where(x => x.Id > 0));

                doc.DisposalInstructions.AddRange(docResult.Select(x => x.DisposalInstruction).GroupBy(x => x?.Id).Select(x => new DisposalInstructionDto(x.First() ?? new DisposalInstruction())).Where(x => x.Id > 0));

                wasteDocuments.Add(doc);
            }

            return wasteDocuments;
        }

        /// <summary>
        /// Returns the node's versions newest SaveDate first; callers rely on this order to treat
        /// First() as the latest save. Each DTO is built with the same node object passed in. The
        /// Select runs lazily over rows Dapper has already buffered, so it does not use the
        /// disposed connection.
        /// </summary>
        public async Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentVersionsForNode(NodeDto node)
        {
            using var cn = Connection;
            await cn.OpenAsync();

            return (await cn.QueryAsync<WasteDocumentVersion>(@"
            SELECT wdv.*
            FROM
                WasteDocumentVersion wdv
            WHERE
                wdv.NodeId = @NodeId
            ORDER BY
                wdv.SaveDate DESC
        ", new { NodeId = node.Id })).Select(x => new WasteDocumentVersionDto(x, node));
        }

        /// <summary>
        /// Returns versions due for publishing: unpublished, with a PublishDate at or before the
        /// database's current time, on any node except ids 1000 and 1001. splitOn Id starts the
        /// Node mapping at n.Id.
        /// </summary>
        public async Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentVersionsForPublish()
        {
            using var cn = Connection;
            await cn.OpenAsync();

            return await cn.QueryAsync<WasteDocumentVersion, Node, WasteDocumentVersionDto>(@"
            SELECT wdv.*, n.*
            FROM
	            WasteDocumentVersion wdv
	            INNER JOIN Node n ON wdv.NodeId = n.Id
		    WHERE
			    wdv.IsPublished = 0
			    AND wdv.PublishDate IS NOT NULL
			    AND wdv.PublishDate <= GetDate()
                AND n.Id NOT IN (1000, 1001)
        ",
                (wasteDocument, node) => new WasteDocumentVersionDto(wasteDocument, new NodeDto(node)),
                splitOn: "Id");
        }

        /// <summary>
        /// The unpublishing counterpart: returns published versions whose UnpublishDate has been
        /// reached, with the same node filter and mapping.
        /// </summary>
        public async Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentVersionsForUnpublish()
        {
            using var cn = Connection;
            await cn.OpenAsync();

            return await cn.QueryAsync<WasteDocumentVersion, Node, WasteDocumentVersionDto>(@"
            SELECT wdv.*, n.*
            FROM
	            WasteDocumentVersion wdv
	            INNER JOIN Node n ON wdv.NodeId = n.Id
		    WHERE
			    wdv.IsPublished = 1
			    AND wdv.UnpublishDate IS NOT NULL
			    AND wdv.UnpublishDate <= GetDate()
                AND n.Id NOT IN (1000, 1001)
        ",
                (wasteDocument, node) => new WasteDocumentVersionDto(wasteDocument, new NodeDto(node)),
                splitOn: "Id");
        }
    }
}
