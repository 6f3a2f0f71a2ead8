using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts.Database;

namespace Galrodex.RecyclingGuide.Contracts.Dto;

/// <summary>
/// A node with its links and the publishing state that the reads compute.
/// </summary>
public class NodeDto : Node
{
    public NodeDto() { }

    /// <summary>
    /// The copy constructor takes only the row's columns; links and computed state start empty or
    /// at their defaults.
    /// </summary>
    public NodeDto(Node node) : base(node) { }

    public NodeDto? ParentNode { get; set; }
    public WasteDocumentTypeDto? WasteDocumentType { get; set; }
    /// <summary>
    /// Lists start empty, not null, so callers can use collection initializers such as TargetGroups
    /// = { group }. Such an initializer adds to the existing list and would throw on null.
    /// </summary>
    public List<TargetGroupDto> TargetGroups { get; set; } = new();
    public List<InternalNoteDto> InternalNotes { get; set; } = new();
    public List<WasteSynonymDto> WasteSynonyms { get; set; } = new();
    public List<WasteItemDto> WasteItems { get; set; } = new();
    /// <summary>
    /// None of the properties from here down are Node columns.
    /// </summary>
    public EntityConstants.NodeStatuses Status { get; set; }
    public bool HasDraftDocument { get; set; }
    public bool HasPublishedDocument { get; set; }
    public DateTime? PublishAt { get; set; }
    public DateTime? UnpublishAt { get; set; }
    public DateTime? LastSavedDocumentDate { get; set; }
    public DateTime? PublishedVersionDate { get; set; }
    public AdUserDto? PublishedVersionUser { get; set; }
    public int FractionCount { get; set; }
    public int WasteCount { get; set; }
}

public class TargetGroupDto : TargetGroup
{
    public TargetGroupDto() { }

    public TargetGroupDto(TargetGroup targetGroup) : base(targetGroup) { }
}

public class WasteDocumentTypeDto : WasteDocumentType
{
    public WasteDocumentTypeDto() { }

    public WasteDocumentTypeDto(WasteDocumentType wasteDocumentType) : base(wasteDocumentType) { }

    /// <summary>
    /// In the order of the type's Ordinal.
    /// </summary>
    public List<PropertyTypeDto> PropertyTypes { get; set; } = new();
}

public class PropertyTypeDto : PropertyType
{
    public PropertyTypeDto() { }

    public PropertyTypeDto(PropertyType propertyType) : base(propertyType) { }
}

public class WasteDocumentPropertyDto : WasteDocumentProperty
{
    public WasteDocumentPropertyDto() { }

    public WasteDocumentPropertyDto(WasteDocumentProperty property) : base(property) { }

    public PropertyTypeDto? PropertyType { get; set; }
}

public class WasteDocumentVersionDto : WasteDocumentVersion
{
    public WasteDocumentVersionDto() { }

    /// <summary>
    /// This constructor always sets the node, so Node is null only on objects made with the
    /// parameterless constructor.
    /// </summary>
    public WasteDocumentVersionDto(WasteDocumentVersion version, NodeDto node) : base(version)
    {
        Node = node;
    }

    public NodeDto? Node { get; set; }
    public List<WasteTreatmentDto> WasteTreatments { get; set; } = new();
    public List<DisposalInstructionDto> DisposalInstructions { get; set; } = new();
    public List<WasteDocumentPropertyDto> WasteDocumentProperties { get; set; } = new();
    public AdUserDto? SavedByUser { get; set; }
    public AdUserDto? ReviewerUser { get; set; }
}

public class InternalNoteDto : InternalNote
{
    public InternalNoteDto() { }

    public InternalNoteDto(InternalNote note) : base(note) { }
}

public class WasteItemDto : WasteItem
{
    public WasteItemDto() { }

    /// <param name="nodeId">The node the item was read through, if any.</param>
    public WasteItemDto(WasteItem wasteItem, int? nodeId = null) : base(wasteItem)
    {
        NodeId = nodeId;
    }

    /// <summary>
    /// NodeId is not a WasteItem column; it stays null when the item is made without a node.
    /// </summary>
    public int? NodeId { get; set; }
    public bool HasDescription { get; set; }
    public List<NodeDto> Nodes { get; set; } = new();
    public List<TargetGroupDto> TargetGroups { get; set; } = new();
    public List<WasteSynonymDto> WasteSynonyms { get; set; } = new();
    public List<WasteTreatmentDto> WasteTreatments { get; set; } = new();
    public List<DisposalInstructionDto> DisposalInstructions { get; set; } = new();
    public List<InternalNoteDto> InternalNotes { get; set; } = new();
}

public class WasteSynonymDto : WasteSynonym
{
    public WasteSynonymDto() { }

    public WasteSynonymDto(WasteSynonym wasteSynonym) : base(wasteSynonym) { }

    public List<NodeDto> Nodes { get; set; } = new();
    public List<WasteItemDto> WasteItems { get; set; } = new();
}

public class WasteTreatmentDto : WasteTreatment
{
    public WasteTreatmentDto() { }

    public WasteTreatmentDto(WasteTreatment wasteTreatment) : base(wasteTreatment) { }

    public TargetGroupDto? TargetGroup { get; set; }
}

public class DisposalInstructionDto : DisposalInstruction
{
    public DisposalInstructionDto() { }

    public DisposalInstructionDto(DisposalInstruction disposalInstruction) : base(disposalInstruction) { }

    public List<TargetGroupDto> TargetGroups { get; set; } = new();
}

/// <summary>
/// A user of the directory behind IAzureAdService.
/// </summary>
public class AdUserDto
{
    /// <summary>
    /// Id is a string, unlike the integer ids of the rows.
    /// </summary>
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
