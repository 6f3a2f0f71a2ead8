/*
 * Checks the disposal instruction repository. It creates and updates an instruction together with
 * its target-group links, searches by name with an optional target-group filter, and deletes an
 * instruction that a document version still links. Rows are built through the fixture helpers on
 * the shared database, so each search pattern relies on names that only its own test creates.
 */
using System.Data.SqlClient;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class DisposalInstructionTests
{
    private readonly DatabaseFixture _fixture;

    public DisposalInstructionTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Instruction_IsCreatedWithItsTargetGroupsAndUpdatedWithNewOnes()
    {
        var repository = _fixture.Repositories.DisposalInstructions;
        var first = await _fixture.TargetGroup("Kotitaloudet");
        var second = await _fixture.TargetGroup("Yritykset");
        var third = await _fixture.TargetGroup("Taloyhtiöt");

        // The target groups are given as second then first. The assertion below expects them back
        // as first then second, the order they were created in rather than the order they were
        // given.
        var created = await repository.CreateDisposalInstruction(new DisposalInstructionDto
        {
            DisposalInstructionName = "Vie keräyspisteeseen", TargetGroups = { second, first }
        });
        Assert.Equal(new[] { first.Id, second.Id }, (await repository.GetDisposalInstruction(created.Id)).TargetGroups.Select(t => t.Id));

        created.DisposalInstructionName = "Vie kierrätyskeskukseen";
        // The list is replaced rather than added to, so the update has to drop the old links: only
        // third is left afterwards.
        created.TargetGroups = new List<TargetGroupDto> { third };
        var updated = await repository.UpdateDisposalInstruction(created);

        Assert.Equal("Vie kierrätyskeskukseen", updated.DisposalInstructionName);
        Assert.Equal(new[] { third.Id }, updated.TargetGroups.Select(t => t.Id));
    }

    [Fact]
    public async Task Search_FiltersByTargetGroupAndTakesStarAsWildcard()
    {
        var repository = _fixture.Repositories.DisposalInstructions;
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        await repository.CreateDisposalInstruction(new DisposalInstructionDto { DisposalInstructionName = "Paristokeräys A", TargetGroups = { households } });
        await repository.CreateDisposalInstruction(new DisposalInstructionDto { DisposalInstructionName = "Paristokeräys B", TargetGroups = { companies } });
        await repository.CreateDisposalInstruction(new DisposalInstructionDto { DisposalInstructionName = "Paristokeräys C", TargetGroups = { households, companies } });

        // A trailing star matches any ending, while a pattern with no star must match the whole
        // name, so "Paristo" alone finds nothing. Passing companies.Id keeps only instructions
        // linked to that group, which are B and C but not A.
        var forCompanies = await repository.SearchDisposalInstructions(companies.Id, "Paristo*");
        var exact = await repository.SearchDisposalInstructions(null, "Paristo");
        var all = await repository.SearchDisposalInstructions(null, "Paristo*");

        Assert.Equal(new[] { "Paristokeräys B", "Paristokeräys C" }, forCompanies.Select(d => d.DisposalInstructionName));
        Assert.Equal(new[] { "Paristokeräys A", "Paristokeräys B", "Paristokeräys C" }, all.Select(d => d.DisposalInstructionName));
        Assert.Empty(exact);
    }

    [Fact]
    public async Task Delete_OfAnInstructionThatADocumentStillLinks_IsRolledBackUnlessRelationsGoToo()
    {
        var repositories = _fixture.Repositories;
        var targetGroup = await _fixture.TargetGroup();
        var node = await _fixture.Node("Paristot", await _fixture.DocumentType(), targetGroup);
        var version = await repositories.DocumentVersions.CreateDraftFromNode(node, "anna");
        var instruction = await repositories.DisposalInstructions.CreateDisposalInstruction(new DisposalInstructionDto
        {
            DisposalInstructionName = "Palauta kauppaan", TargetGroups = { targetGroup }
        });
        await repositories.DocumentDisposalInstructions.CreateAsync(new WasteDocumentDisposalInstruction
        {
            WasteDocumentVersionId = version!.Id, DisposalInstructionId = instruction.Id
        });

        // The link row from the document version makes the delete fail with a SqlException. The
        // read that follows still shows the target-group link, so the delete was not left half
        // done.
        await Assert.ThrowsAsync<SqlException>(() => repositories.DisposalInstructions.DeleteDisposalInstruction(instruction.Id));
        Assert.Equal(new[] { targetGroup.Id }, (await repositories.DisposalInstructions.GetDisposalInstruction(instruction.Id)).TargetGroups.Select(t => t.Id));

        // With deleteRelations set to true the delete succeeds. The version's DisposalInstructions
        // list is empty afterwards, so the document link went as well.
        await repositories.DisposalInstructions.DeleteDisposalInstruction(instruction.Id, deleteRelations: true);
        await Assert.ThrowsAsync<RgException>(() => repositories.DisposalInstructions.GetDisposalInstruction(instruction.Id));
        Assert.Empty((await repositories.DocumentVersions.GetWasteDocumentVersion(version.Id)).DisposalInstructions);
    }
}
