/*
 * Checks that an internal note can be read by id and that a node's notes are listed newest first
 * by SaveDate. It also checks that deleting one node's notes inside a caller's transaction leaves
 * other nodes' notes alone.
 */
using Galrodex.RecyclingGuide.Contracts.Database;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class InternalNoteTests
{
    private readonly DatabaseFixture _fixture;

    public InternalNoteTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task NotesOfANode_AreReadNewestFirstAndDeletedInACallersTransaction()
    {
        var repositories = _fixture.Repositories;
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType();
        var node = await _fixture.Node("Biojäte", type, targetGroup);
        var other = await _fixture.Node("Sekajäte", type, targetGroup);
        var older = await repositories.InternalNotes.CreateAsync(new InternalNote { NodeId = node.Id, Data = "vanha", SaveDate = new DateTime(2026, 1, 1), SavedBy = "anna" });
        var newer = await repositories.InternalNotes.CreateAsync(new InternalNote { NodeId = node.Id, Data = "uusi", SaveDate = new DateTime(2026, 2, 1), SavedBy = "anna" });
        // This note belongs to another node and is newer than both, so the list must filter by
        // node before it orders.
        await repositories.InternalNotes.CreateAsync(new InternalNote { NodeId = other.Id, Data = "muu", SaveDate = new DateTime(2026, 3, 1), SavedBy = "anna" });

        Assert.Equal("uusi", (await repositories.InternalNotes.GetById(newer.Id)).Data);
        Assert.Equal(new[] { newer.Id, older.Id }, (await repositories.InternalNotes.GetInternalNotesForNode(node.Id)).Select(n => n.Id));

        await using (var connection = new System.Data.SqlClient.SqlConnection(_fixture.ConnectionString))
        {
            await connection.OpenAsync();
            var transaction = connection.BeginTransaction();
            await repositories.InternalNotes.DeleteForNode(node.Id, transaction);
            // The delete must be committed before the reads below, because they run on the
            // repository's own connection.
            transaction.Commit();
        }

        Assert.Empty(await repositories.InternalNotes.GetInternalNotesForNode(node.Id));
        // The other node's note is still there.
        Assert.Single(await repositories.InternalNotes.GetInternalNotesForNode(other.Id));
    }
}
