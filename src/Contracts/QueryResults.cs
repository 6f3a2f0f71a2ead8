using Galrodex.RecyclingGuide.Contracts.Database;

namespace Galrodex.RecyclingGuide.Contracts.QueryResults;

// One joined row of a multi-mapped query: the main row and the row of each joined table (null
// where an outer join found none).

public class NodeQueryResult : Node
{
    public NodeQueryResult(Node node) : base(node) { }

    public TargetGroup? TargetGroup { get; set; }
    public WasteDocumentType? WasteDocumentType { get; set; }
    public WasteDocumentVersion? WasteDocumentVersion { get; set; }
    public InternalNote? InternalNote { get; set; }
    public WasteSynonym? WasteSynonym { get; set; }
    public Node? ParentNode { get; set; }
    public WasteItem? WasteItem { get; set; }
    public int FractionCount { get; set; }
    public int WasteCount { get; set; }
}

/// <summary>
/// The child counts that SearchNodes reads after its "0 AS Id" column.
/// </summary>
public class ChildCounts
{
    public int FractionCount { get; set; }
    public int WasteCount { get; set; }
}

public class WasteDocumentVersionQueryResult : WasteDocumentVersion
{
    public WasteDocumentVersionQueryResult(WasteDocumentVersion version) : base(version) { }

    public Node? Node { get; set; }
    public WasteTreatment? WasteTreatment { get; set; }
    public DisposalInstruction? DisposalInstruction { get; set; }
}

public class WasteItemQueryResult : WasteItem
{
    public WasteItemQueryResult(WasteItem wasteItem) : base(wasteItem) { }

    public Node? Node { get; set; }
    public TargetGroup? TargetGroup { get; set; }
    public WasteSynonym? WasteSynonym { get; set; }
    public WasteTreatment? WasteTreatment { get; set; }
    public DisposalInstruction? DisposalInstruction { get; set; }
    public InternalNote? InternalNote { get; set; }
}

public class WasteSynonymQueryResult : WasteSynonym
{
    public WasteSynonymQueryResult(WasteSynonym wasteSynonym) : base(wasteSynonym) { }

    public Node? Node { get; set; }
    public WasteItem? WasteItem { get; set; }
}
