using Dapper.Contrib.Extensions;

namespace Galrodex.RecyclingGuide.Contracts.Database;

// One class per table. The copy constructors let the DTOs and query results start from a row.

[Table("Node")]
public class Node
{
    /// <summary>
    /// Dapper.Contrib takes the table name from the Table attribute. By convention it takes the Id
    /// property as the database-generated key, which an insert leaves out.
    /// </summary>
    public Node() { }

    /// <summary>
    /// The copy constructor is protected so that only the DTOs start from a row, and it copies the
    /// columns only.
    /// </summary>
    protected Node(Node node)
    {
        Id = node.Id;
        Name = node.Name;
        ParentNodeId = node.ParentNodeId;
        WasteDocumentTypeId = node.WasteDocumentTypeId;
        Slug = node.Slug;
        Uri = node.Uri;
        SaveDate = node.SaveDate;
    }

    public int Id { get; set; }
    /// <summary>
    /// Strings default to "" so that a new object never holds null in a non-nullable property.
    /// </summary>
    public string Name { get; set; } = "";
    public int? ParentNodeId { get; set; }
    public int WasteDocumentTypeId { get; set; }
    public string Slug { get; set; } = "";
    public string Uri { get; set; } = "";
    public DateTime SaveDate { get; set; }
}

[Table("TargetGroup")]
public class TargetGroup
{
    public TargetGroup() { }

    protected TargetGroup(TargetGroup targetGroup)
    {
        Id = targetGroup.Id;
        Name = targetGroup.Name;
    }

    public int Id { get; set; }
    public string Name { get; set; } = "";
}

[Table("WasteDocumentType")]
public class WasteDocumentType
{
    public WasteDocumentType() { }

    protected WasteDocumentType(WasteDocumentType wasteDocumentType)
    {
        Id = wasteDocumentType.Id;
        Name = wasteDocumentType.Name;
    }

    public int Id { get; set; }
    public string Name { get; set; } = "";
}

[Table("PropertyType")]
public class PropertyType
{
    public PropertyType() { }

    protected PropertyType(PropertyType propertyType)
    {
        Id = propertyType.Id;
        Name = propertyType.Name;
    }

    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// A property type of a document type, at its place (Ordinal) in the document.
/// </summary>
[Table("WasteDocumentTypeProperty")]
public class WasteDocumentTypeProperty
{
    /// <summary>
    /// This class has no copy constructor, because no DTO derives from this row.
    /// </summary>
    public int Id { get; set; }
    public int WasteDocumentTypeId { get; set; }
    public int PropertyTypeId { get; set; }
    public int Ordinal { get; set; }
}

[Table("WasteDocumentVersion")]
public class WasteDocumentVersion
{
    public WasteDocumentVersion() { }

    protected WasteDocumentVersion(WasteDocumentVersion version)
    {
        Id = version.Id;
        NodeId = version.NodeId;
        VersionGuid = version.VersionGuid;
        SaveDate = version.SaveDate;
        PublishDate = version.PublishDate;
        UnpublishDate = version.UnpublishDate;
        ReviewDate = version.ReviewDate;
        ReviewedDate = version.ReviewedDate;
        IsPublished = version.IsPublished;
        SavedBy = version.SavedBy;
        Reviewer = version.Reviewer;
    }

    public int Id { get; set; }
    public int NodeId { get; set; }
    public Guid VersionGuid { get; set; }
    public DateTime SaveDate { get; set; }
    public DateTime? PublishDate { get; set; }
    public DateTime? UnpublishDate { get; set; }
    /// <summary>
    /// ReviewDate is not nullable, so every version carries one. PublishDate, UnpublishDate and
    /// ReviewedDate can stay null.
    /// </summary>
    public DateTime ReviewDate { get; set; }
    public DateTime? ReviewedDate { get; set; }
    public bool IsPublished { get; set; }
    public string SavedBy { get; set; } = "";
    public string? Reviewer { get; set; }
}

/// <summary>
/// The value of one property of a document version.
/// </summary>
[Table("WasteDocumentProperty")]
public class WasteDocumentProperty
{
    public WasteDocumentProperty() { }

    protected WasteDocumentProperty(WasteDocumentProperty property)
    {
        Id = property.Id;
        WasteDocumentVersionId = property.WasteDocumentVersionId;
        PropertyTypeId = property.PropertyTypeId;
        Value = property.Value;
    }

    /// <summary>
    /// Value is nullable, so a property row can exist for a version without a value.
    /// </summary>
    public int Id { get; set; }
    public int WasteDocumentVersionId { get; set; }
    public int PropertyTypeId { get; set; }
    public string? Value { get; set; }
}

/// <summary>
/// A note on a node or on a waste item.
/// </summary>
[Table("InternalNote")]
public class InternalNote
{
    public InternalNote() { }

    protected InternalNote(InternalNote note)
    {
        Id = note.Id;
        NodeId = note.NodeId;
        WasteItemId = note.WasteItemId;
        Data = note.Data;
        SaveDate = note.SaveDate;
        SavedBy = note.SavedBy;
    }

    public int Id { get; set; }
    /// <summary>
    /// Both links are nullable, and nothing in this class makes exactly one of them set.
    /// </summary>
    public int? NodeId { get; set; }
    public int? WasteItemId { get; set; }
    public string Data { get; set; } = "";
    public DateTime SaveDate { get; set; }
    public string SavedBy { get; set; } = "";
}

[Table("WasteItem")]
public class WasteItem
{
    public WasteItem() { }

    protected WasteItem(WasteItem wasteItem)
    {
        Id = wasteItem.Id;
        Name = wasteItem.Name;
        Slug = wasteItem.Slug;
        WasteItemDescription = wasteItem.WasteItemDescription;
        SaveDate = wasteItem.SaveDate;
        SavedBy = wasteItem.SavedBy;
    }

    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string? WasteItemDescription { get; set; }
    public DateTime SaveDate { get; set; }
    public string SavedBy { get; set; } = "";
}

[Table("WasteSynonym")]
public class WasteSynonym
{
    public WasteSynonym() { }

    protected WasteSynonym(WasteSynonym wasteSynonym)
    {
        Id = wasteSynonym.Id;
        Synonym = wasteSynonym.Synonym;
        SaveDate = wasteSynonym.SaveDate;
    }

    public int Id { get; set; }
    public string Synonym { get; set; } = "";
    public DateTime SaveDate { get; set; }
}

[Table("WasteTreatment")]
public class WasteTreatment
{
    public WasteTreatment() { }

    protected WasteTreatment(WasteTreatment wasteTreatment)
    {
        Id = wasteTreatment.Id;
        TreatmentName = wasteTreatment.TreatmentName;
        TargetGroupId = wasteTreatment.TargetGroupId;
    }

    public int Id { get; set; }
    public string TreatmentName { get; set; } = "";
    /// <summary>
    /// A treatment belongs to exactly one target group through this column. A disposal instruction
    /// reaches its target groups through the DisposalInstructionTargetGroup link table instead.
    /// </summary>
    public int TargetGroupId { get; set; }
}

[Table("DisposalInstruction")]
public class DisposalInstruction
{
    public DisposalInstruction() { }

    protected DisposalInstruction(DisposalInstruction disposalInstruction)
    {
        Id = disposalInstruction.Id;
        DisposalInstructionName = disposalInstruction.DisposalInstructionName;
    }

    public int Id { get; set; }
    public string DisposalInstructionName { get; set; } = "";
}

/// <summary>
/// ChangeLog, Media and SearchTermLog have no copy constructors, so no DTO starts from them.
/// </summary>
[Table("ChangeLog")]
public class ChangeLog
{
    public int Id { get; set; }
    public string Description { get; set; } = "";
    public DateTime SaveDate { get; set; }
    public string SavedBy { get; set; } = "";
}

[Table("Media")]
public class Media
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
}

[Table("SearchTermLog")]
public class SearchTermLog
{
    public int Id { get; set; }
    public string SearchTerm { get; set; } = "";
    public DateTime SaveDate { get; set; }
}

// Link tables

[Table("NodeTargetGroup")]
public class NodeTargetGroup
{
    /// <summary>
    /// Each link row has its own Id besides the pair, and nothing in these classes keeps the same
    /// pair from being stored twice.
    /// </summary>
    public int Id { get; set; }
    public int NodeId { get; set; }
    public int TargetGroupId { get; set; }
}

[Table("NodeWasteSynonym")]
public class NodeWasteSynonym
{
    public int Id { get; set; }
    public int NodeId { get; set; }
    public int WasteSynonymId { get; set; }
}

[Table("WasteItemNode")]
public class WasteItemNode
{
    public int Id { get; set; }
    public int WasteItemId { get; set; }
    public int NodeId { get; set; }
}

[Table("WasteItemTargetGroup")]
public class WasteItemTargetGroup
{
    public int Id { get; set; }
    public int WasteItemId { get; set; }
    public int TargetGroupId { get; set; }
}

[Table("WasteItemTreatment")]
public class WasteItemTreatment
{
    public int Id { get; set; }
    public int WasteItemId { get; set; }
    public int WasteTreatmentId { get; set; }
}

[Table("WasteItemDisposalInstruction")]
public class WasteItemDisposalInstruction
{
    public int Id { get; set; }
    public int WasteItemId { get; set; }
    public int DisposalInstructionId { get; set; }
}

[Table("WasteItemSynonym")]
public class WasteItemSynonym
{
    public int Id { get; set; }
    public int WasteItemId { get; set; }
    public int WasteSynonymId { get; set; }
}

[Table("WasteDocumentTreatment")]
public class WasteDocumentTreatment
{
    public int Id { get; set; }
    /// <summary>
    /// Document treatments and disposal instructions link to a version, not to the node, so each
    /// version keeps its own set.
    /// </summary>
    public int WasteDocumentVersionId { get; set; }
    public int WasteTreatmentId { get; set; }
}

[Table("WasteDocumentDisposalInstruction")]
public class WasteDocumentDisposalInstruction
{
    public int Id { get; set; }
    public int WasteDocumentVersionId { get; set; }
    public int DisposalInstructionId { get; set; }
}

[Table("DisposalInstructionTargetGroup")]
public class DisposalInstructionTargetGroup
{
    public int Id { get; set; }
    public int DisposalInstructionId { get; set; }
    public int TargetGroupId { get; set; }
}
