namespace Galrodex.RecyclingGuide.Contracts.Constants;

public static class EntityConstants
{
    /// <summary>
    /// Target group ids; None (0) stands for every group.
    /// </summary>
    public enum TargetGroups
    {
        None = 0
    }

    /// <summary>
    /// Which version of a node's document a read asks for.
    /// </summary>
    public enum WasteDocumentStates
    {
        Published,
        Saved,
        Draft,
        LastEdit
    }

    /// <summary>
    /// The publishing state of a node, from its document versions.
    /// </summary>
    public enum NodeStatuses
    {
        Empty,
        Draft,
        DraftScheduledToPublish,
        Published
    }
}

/// <summary>
/// The error codes that RgException carries.
/// </summary>
public static class Errors
{
    public const string ErrEntityNotFoundWithId = nameof(ErrEntityNotFoundWithId);
    public const string ErrDocumentVersionNotFound = nameof(ErrDocumentVersionNotFound);
    public const string ErrInvalidDocumentStateForQuery = nameof(ErrInvalidDocumentStateForQuery);
    public const string ErrDocumentNodeMismatch = nameof(ErrDocumentNodeMismatch);
}
