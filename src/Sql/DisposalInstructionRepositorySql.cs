/*
 * Holds the SQL for disposal instructions: a name search narrowed by target group, a listing of an
 * instruction's target groups, and two deletes that clear its target-group and document-version
 * links.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class DisposalInstructionRepositorySql
{
    public const string SearchDisposalInstructionsSql = @"
            SELECT di.*
            FROM
                DisposalInstruction di
                LEFT OUTER JOIN DisposalInstructionTargetGroup ditg ON di.Id = ditg.DisposalInstructionId AND ditg.TargetGroupId = @TargetGroupId
            WHERE
                (@TargetGroupId IS NULL OR ditg.TargetGroupId = @TargetGroupId)
                AND di.DisposalInstructionName LIKE @SearchString
            ORDER BY 
                di.DisposalInstructionName COLLATE Finnish_Swedish_CI_AS
        ";

    public const string GetTargetGroupsForDisposalInstruction = @"
            SELECT tg.*
            FROM
                TargetGroup tg
                INNER JOIN DisposalInstructionTargetGroup ditg ON tg.Id = ditg.TargetGroupId
            WHERE
                ditg.DisposalInstructionId = @DisposalInstructionId
            ORDER BY
                tg.Id
        ";

    public const string DeleteTargetGroupsForDisposalInstruction = @"
            DELETE FROM DisposalInstructionTargetGroup
            WHERE DisposalInstructionId = @DisposalInstructionId
        ";

    public const string DeleteWasteDocumentDisposalInstructions = @"
            DELETE FROM WasteDocumentDisposalInstruction
            WHERE DisposalInstructionId = @DisposalInstructionId
        ";
}
