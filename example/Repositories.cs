using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Interface;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data;
using Microsoft.Extensions.Options;

namespace Galrodex.RecyclingGuide.Example;

/// <summary>
/// The library's repositories, each constructed with its real dependencies, as a caller wires them.
/// </summary>
public class Repositories
{
    /// <summary>
    /// reviewTimeIntervalDays reaches only the document version repository, through
    /// ApplicationSettings, and is 365 when the caller gives none.
    /// </summary>
    public Repositories(string connectionString, IAzureAdService azureAdService, int reviewTimeIntervalDays = 365)
    {
        // One settings instance is shared by every repository, so all of them use the same
        // connection string.
        var database = Options.Create(new DatabaseSettings { ConnectionString = connectionString });
        var application = Options.Create(new ApplicationSettings { ReviewTimeIntervalDays = reviewTimeIntervalDays });

        // The repositories that need only the settings come first, because the ones below take
        // them as constructor arguments.
        TargetGroups = new TargetGroupRepository(database);
        PropertyTypes = new TableRepository<PropertyType>(database);
        DocumentTypeProperties = new TableRepository<WasteDocumentTypeProperty>(database);
        DocumentTypes = new WasteDocumentTypeRepository(database);
        DocumentProperties = new WasteDocumentPropertyRepostitory(database);
        InternalNotes = new InternalNoteRepository(database);
        ChangeLogs = new ChangeLogRepository(database);
        Media = new MediaRepository(database);
        SearchTermLogs = new SearchTermLogRepository(database);
        NodeTargetGroups = new NodeTargetGroupRepository(database);
        NodeWasteSynonyms = new NodeWasteSynonymRepository(database);
        WasteItemNodes = new WasteItemNodeRepository(database);
        WasteItemSynonyms = new WasteItemSynonymRepository(database);
        DisposalInstructionTargetGroups = new DisposalInstructionTargetGroupRepository(database);
        DocumentDisposalInstructions = new WasteDocumentDisposalInstructionRepository(database);
        DocumentTreatments = new WasteDocumentTreatmentRepository(database);

        // Nodes gets the same link repository instances that the properties expose, not instances
        // of its own.
        Nodes = new NodeRepository(NodeTargetGroups, TargetGroups, DocumentTypes, NodeWasteSynonyms, InternalNotes,
            WasteItemNodes, azureAdService, database);
        // Order matters from here. Document versions and waste synonyms take Nodes, and waste
        // items take WasteSynonyms, so each must be built after what it is given.
        DocumentVersions = new WasteDocumentVersionRepository(database, Nodes, DocumentTypes, DocumentProperties,
            DocumentDisposalInstructions, DocumentTreatments, InternalNotes, azureAdService, application);
        DisposalInstructions = new DisposalInstructionRepository(DisposalInstructionTargetGroups, database);
        WasteTreatments = new WasteTreatmentRepository(database, TargetGroups);
        WasteSynonyms = new WasteSynonymRepository(Nodes, NodeWasteSynonyms, WasteItemSynonyms, database);
        // The waste item's disposal instruction, treatment and target group link repositories are
        // built inline and are not exposed as properties.
        WasteItems = new WasteItemRepository(WasteItemNodes, new WasteItemDisposalInstructionRepository(database),
            new WasteItemTreatmentRepository(database), new WasteItemTargetGroupRepository(database), WasteItemSynonyms,
            InternalNotes, WasteSynonyms, database);
    }

    public TargetGroupRepository TargetGroups { get; }
    public TableRepository<PropertyType> PropertyTypes { get; }
    public TableRepository<WasteDocumentTypeProperty> DocumentTypeProperties { get; }
    public WasteDocumentTypeRepository DocumentTypes { get; }
    public WasteDocumentPropertyRepostitory DocumentProperties { get; }
    public InternalNoteRepository InternalNotes { get; }
    public ChangeLogRepository ChangeLogs { get; }
    public MediaRepository Media { get; }
    public SearchTermLogRepository SearchTermLogs { get; }
    public NodeTargetGroupRepository NodeTargetGroups { get; }
    public NodeWasteSynonymRepository NodeWasteSynonyms { get; }
    public WasteItemNodeRepository WasteItemNodes { get; }
    public WasteItemSynonymRepository WasteItemSynonyms { get; }
    public DisposalInstructionTargetGroupRepository DisposalInstructionTargetGroups { get; }
    public WasteDocumentDisposalInstructionRepository DocumentDisposalInstructions { get; }
    public WasteDocumentTreatmentRepository DocumentTreatments { get; }
    public NodeRepository Nodes { get; }
    public WasteDocumentVersionRepository DocumentVersions { get; }
    public DisposalInstructionRepository DisposalInstructions { get; }
    public WasteTreatmentRepository WasteTreatments { get; }
    public WasteSynonymRepository WasteSynonyms { get; }
    public WasteItemRepository WasteItems { get; }
}

/// <summary>
/// The base repository for a table that the library has no repository of its own for (property
/// types and their places in a document type).
/// </summary>
public class TableRepository<T> : BaseRepository<T> where T : class
{
    public TableRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }
}
