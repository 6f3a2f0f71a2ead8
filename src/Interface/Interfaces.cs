/*
 * Declares the data-access contracts for the recycling guide. One generic contract covers create,
 * read, update and delete for a database entity type. Each entity has its own contract that
 * inherits it, and some add queries that return DTOs. The per-parent deletes take a
 * SqlTransaction. A caller that removes a node or a document version together with its dependent
 * rows can open one transaction, pass it to each of those deletes, and commit or roll back once.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;

namespace Galrodex.RecyclingGuide.Data.Interface;

/// <summary>
/// Generic CRUD over an entity class T keyed by an int id. Each write comes in two forms. One takes
/// no transaction. The other takes a SqlTransaction that the caller has opened and must commit or
/// roll back itself, so several writes can succeed or fail together.
/// </summary>
public interface IBaseRepository<T> where T : class
{
    Task<string> AliveByVersionAsync();

    Task<T> GetAsync(int id);

    Task<T> CreateAsync(T entity);

    Task<T> CreateAsync(T entity, SqlTransaction transaction);

    Task<T> UpdateAsync(T entity);

    Task<T> UpdateAsync(T entity, SqlTransaction transaction);

    Task DeleteAsync(int id);

    Task DeleteAsync(int id, SqlTransaction transaction);

}

/// <summary>
/// Disposal instructions are reached both as the entity, through the base members, and as
/// DisposalInstructionDto, through the members declared here.
/// </summary>
public interface IDisposalInstructionRepository : IBaseRepository<DisposalInstruction>
{
    Task<DisposalInstructionDto> GetDisposalInstruction(int id);

    Task<DisposalInstructionDto> CreateDisposalInstruction(DisposalInstructionDto disposalInstruction);

    Task<DisposalInstructionDto> UpdateDisposalInstruction(DisposalInstructionDto disposalInstruction);

    /// <summary>
    /// deleteRelations defaults to false, so links to document versions are left in place unless the
    /// caller asks for them to go, and the delete then fails where any remain.
    /// </summary>
    Task DeleteDisposalInstruction(int id, bool deleteRelations = false);

    Task<IEnumerable<DisposalInstructionDto>> SearchDisposalInstructions(int? targetGroupId, string searchString);
}

public interface IInternalNoteRepository : IBaseRepository<InternalNote>
{
    Task<InternalNoteDto> GetById(int id);

    Task<IEnumerable<InternalNoteDto>> GetInternalNotesForNode(int nodeId);

    /// <summary>
    /// Takes the caller's transaction, so the notes are gone only once the caller commits. The
    /// other deletes keyed by node id and a transaction do the same for target groups, synonyms,
    /// waste-item links and document versions.
    /// </summary>
    Task DeleteForNode(int nodeId, SqlTransaction transaction);
}

public interface INodeRepository : IBaseRepository<Node>
{
    Task<IEnumerable<NodeDto>> GetAllNodes(EntityConstants.TargetGroups forTargetGroup = EntityConstants.TargetGroups.None);

    Task<IEnumerable<NodeDto>> GetChildren(int nodeId);

    /// <summary>
    /// The nullable result means a node id can come back with no node.
    /// </summary>
    Task<NodeDto?> GetNode(int nodeId);

    Task<IEnumerable<NodeDto>> GetNodes(int[] nodeIds);

    Task<NodeDto> SaveNewNode(NodeDto node);

    Task<NodeDto> UpdateNode(NodeDto node);

    /// <summary>
    /// The version repository is passed in as an argument. Its DeleteWasteDocumentVersionsForNode
    /// takes a SqlTransaction, like the other per-node deletes.
    /// </summary>
    Task DeleteNodes(int[] nodeIds, IWasteDocumentVersionRepository wasteDocumentVersionRepository);

    /// <summary>
    /// Moves every node in nodeIds under parentNodeId, which may be null. recreateUrisForIds is a
    /// separate list, so the caller chooses which nodes get their URIs rebuilt, and it need not
    /// equal nodeIds.
    /// </summary>
    Task SetNewParentNodes(int[] nodeIds, int? parentNodeId, int[] recreateUrisForIds);

    Task RecreateUrisForNodes(int[] nodeIds);

    Task<IEnumerable<NodeDto>> SearchNodes(int[] wasteDocumentTypeIds, int? targetGroupId, string searchString);

    /// <summary>
    /// Returns whether the name is already in use for the given document type within the given
    /// target group.
    /// </summary>
    Task<bool> CheckNameDuplicateForTargetGroup(string name, int documentTypeId, int targetGroupId);
}

public interface INodeTargetGroupRepository : IBaseRepository<NodeTargetGroup>
{
    Task DeleteTargetGroupsForNode(int nodeId, SqlTransaction transaction);
}

public interface INodeWasteSynonymRepository : IBaseRepository<NodeWasteSynonym>
{
    Task DeleteForNode(int nodeId, SqlTransaction transaction);
}

public interface IWasteDocumentDisposalInstructionRepository : IBaseRepository<WasteDocumentDisposalInstruction>
{
    /// <summary>
    /// This delete, and those on the property and treatment repositories, takes the caller's
    /// transaction so that a version's dependent rows can be cleared together.
    /// </summary>
    Task DeleteForWasteDocumentVersion(int wasteDocumentVersionId, SqlTransaction transaction);
}

public interface IWasteDocumentPropertyRepository : IBaseRepository<WasteDocumentProperty>
{
    Task<IEnumerable<WasteDocumentPropertyDto>> GetPropertiesForDocumentVersion(int documentVersionId);

    Task<WasteDocumentPropertyDto> GetPropertyById(int id);

    Task DeleteForWasteDocumentVersion(int wasteDocumentVersionId, SqlTransaction transaction);
}

public interface IWasteDocumentTreatmentRepository : IBaseRepository<WasteDocumentTreatment>
{
    Task DeleteForWasteDocumentVersion(int wasteDocumentVersionId, SqlTransaction transaction);
}

public interface IWasteDocumentTypeRepository : IBaseRepository<WasteDocumentType>
{
    Task<WasteDocumentTypeDto> GetWasteDocumentType(int wasteDocumentTypeId);
}

public interface IWasteDocumentVersionRepository : IBaseRepository<WasteDocumentVersion>
{
    Task<WasteDocumentVersionDto?> GetWasteDocumentVersion(int id);

    /// <summary>
    /// userId is saved as the author of the draft that LastEdit creates when the latest version is
    /// published.
    /// </summary>
    Task<WasteDocumentVersionDto?> GetDocumentVersionForNode(int nodeId, EntityConstants.WasteDocumentStates state, string userId);

    /// <summary>
    /// Does the same lookup as the overload above, but starts from a NodeDto the caller already
    /// holds instead of a node id.
    /// </summary>
    Task<WasteDocumentVersionDto?> GetDocumentVersionForNode(NodeDto node, EntityConstants.WasteDocumentStates state, string userId);

    /// <summary>
    /// Throws, and creates nothing, when the draft or its default properties cannot be written.
    /// </summary>
    Task<WasteDocumentVersionDto?> CreateDraftFromNode(NodeDto node, string userId);

    /// <summary>
    /// Takes a transaction so the properties can be written in the same one as their version. This
    /// fits CreateDraftFromNode creating nothing when either write fails.
    /// </summary>
    Task CreateDefaultPropertiesForDocumentVersion(WasteDocumentVersionDto document, SqlTransaction transaction);
    
    Task<WasteDocumentVersionDto> SaveWasteDocument(WasteDocumentVersionDto document);

    Task DeleteWasteDocumentVersionsForNode(int nodeId, SqlTransaction transaction);

    /// <summary>
    /// This call, like the publish and schedule calls after it, takes both the version id and its
    /// node id, and none of them takes a transaction.
    /// </summary>
    Task SetWasteDocumentAsReviewed(int wasteDocumentVersionId, int nodeId, DateTime newReviewDate);

    Task PublishWasteDocument(int wasteDocumentVersionId, int nodeId);

    Task UnpublishWasteDocument(int wasteDocumentVersionId, int nodeId);

    Task SchedulePublishWasteDocumentForNode(int wasteDocumentVersionId, int nodeId, DateTime publishDate);

    Task ScheduleUnpublishWasteDocumentForNode(int wasteDocumentVersionId, int nodeId, DateTime unpublishDate);

    Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentsForReview();

    Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentVersionsForNode(NodeDto node);

    Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentVersionsForPublish();

    Task<IEnumerable<WasteDocumentVersionDto>> GetWasteDocumentVersionsForUnpublish();
}

public interface IWasteItemNodeRepository : IBaseRepository<WasteItemNode>
{
    Task DeleteForNode(int nodeId, SqlTransaction transaction);
}

public interface IWasteItemRepository : IBaseRepository<WasteItem>
{
    Task<WasteItemDto?> GetWasteItem(int id);

    Task<IEnumerable<WasteItemDto>> GetWasteItems(int[] ids);

    Task<IEnumerable<WasteItemDto>> SearchWasteItems(int? targetGroupId, string searchString);

    Task<WasteItemDto> CreateWasteItem(WasteItemDto wasteItem);

    Task<WasteItemDto> UpdateWasteItem(WasteItemDto wasteItem);

    Task DeleteWasteItem(int id);

    Task<IEnumerable<WasteItemDto>> GetWasteItemsByNode(int nodeId);

    Task<IEnumerable<WasteItemDto>> MoveWasteItems(int[] wasteItemIds, int fromNodeId, int toNodeId);

    Task DisconnectWasteItems(int[][] wasteItemIdsNodeIds);
}

public interface IWasteSynonymRepository : IBaseRepository<WasteSynonym>
{
    Task<WasteSynonymDto?> GetWasteSynonym(int id);

    Task<WasteSynonymDto> CreateWasteSynonym(WasteSynonymDto wasteSynonym);

    Task<WasteSynonymDto> UpdateWasteSynonym(WasteSynonymDto wasteSynonym);

    Task DeleteWasteSynonym(int id, bool deleteRelations = false);

    Task<IEnumerable<WasteSynonymDto>> SearchWasteSynonyms(string searchString);
}

public interface IWasteTreatmentRepository : IBaseRepository<WasteTreatment>
{
    Task<IEnumerable<WasteTreatmentDto>> SearchWasteTreatments(int? targetGroupId, string searchString);

    Task<WasteTreatmentDto?> GetWasteTreatment(int id);

    Task<WasteTreatmentDto> CreateWasteTreatment(WasteTreatmentDto wasteTreatment);

    Task<WasteTreatmentDto> UpdateWasteTreatment(WasteTreatmentDto wasteTreatment);

    Task DeleteWasteTreatment(int id, bool deleteRelations = false);
}

/// <summary>
/// This contract and the ones after it declare no members, so their entities have only the generic
/// get, create, update and delete.
/// </summary>
public interface IChangeLogRepository : IBaseRepository<ChangeLog>
{
}

public interface IDisposalInstructionTargetGroupRepository : IBaseRepository<DisposalInstructionTargetGroup>
{
}

public interface IMediaRepository : IBaseRepository<Media>
{
}

public interface ISearchTermLogRepository : IBaseRepository<SearchTermLog>
{
}

public interface ITargetGroupRepository : IBaseRepository<TargetGroup>
{
}

public interface IWasteItemDisposalInstructionRepository : IBaseRepository<WasteItemDisposalInstruction>
{
}

public interface IWasteItemSynonymRepository : IBaseRepository<WasteItemSynonym>
{
}

public interface IWasteItemTargetGroupRepository : IBaseRepository<WasteItemTargetGroup>
{
}

public interface IWasteItemTreatmentRepository : IBaseRepository<WasteItemTreatment>
{
}
