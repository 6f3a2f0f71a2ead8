/*
 * Runs the waste treatment repository on the shared database fixture. Each treatment belongs to
 * one target group. A treatment cannot be deleted while a document version links it unless its
 * relations are deleted too, and treatments are searched by target group with a star wildcard.
 */
using System.Data.SqlClient;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class WasteTreatmentTests
{
    private readonly DatabaseFixture _fixture;
    private readonly Repositories _repositories;

    public WasteTreatmentTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        _repositories = fixture.Repositories;
    }

    [Fact]
    public async Task Treatment_IsCreatedReadAndUpdatedWithItsTargetGroup()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");

        var created = await _repositories.WasteTreatments.CreateWasteTreatment(new WasteTreatmentDto { TreatmentName = "Poltto", TargetGroupId = households.Id });
        // Reading back by id loads the target group object, not only its id.
        Assert.Equal(households.Id, (await _repositories.WasteTreatments.GetWasteTreatment(created.Id))!.TargetGroup!.Id);

        created.TreatmentName = "Energiakäyttö";
        created.TargetGroupId = companies.Id;
        // Changing TargetGroupId must also refresh the loaded TargetGroup, which now names
        // Yritykset.
        var updated = await _repositories.WasteTreatments.UpdateWasteTreatment(created);

        Assert.Equal(("Energiakäyttö", companies.Id, "Yritykset"), (updated.TreatmentName, updated.TargetGroupId, updated.TargetGroup!.Name));
    }

    [Fact]
    public async Task Delete_OfATreatmentADocumentLinks_FailsUnlessRelationsGoToo()
    {
        var targetGroup = await _fixture.TargetGroup();
        var node = await _fixture.Node("Jäteöljy", await _fixture.DocumentType(), targetGroup);
        // A draft version of the node's document serves as the other end of the treatment link,
        // which the generic CreateAsync then creates.
        var version = (await _repositories.DocumentVersions.CreateDraftFromNode(node, "anna"))!;
        var treatment = await _repositories.WasteTreatments.CreateWasteTreatment(new WasteTreatmentDto { TreatmentName = "Regenerointi", TargetGroupId = targetGroup.Id });
        await _repositories.DocumentTreatments.CreateAsync(new WasteDocumentTreatment { WasteDocumentVersionId = version.Id, WasteTreatmentId = treatment.Id });

        // The link makes a plain delete fail with a SqlException and leaves the version's
        // treatment in place.
        await Assert.ThrowsAsync<SqlException>(() => _repositories.WasteTreatments.DeleteWasteTreatment(treatment.Id));
        Assert.Single((await _repositories.DocumentVersions.GetWasteDocumentVersion(version.Id)).WasteTreatments);

        // With deleteRelations the link goes too, and a later read by id throws RgException
        // instead of returning null.
        await _repositories.WasteTreatments.DeleteWasteTreatment(treatment.Id, deleteRelations: true);
        await Assert.ThrowsAsync<RgException>(() => _repositories.WasteTreatments.GetWasteTreatment(treatment.Id));
    }

    [Fact]
    public async Task SearchWasteTreatments_FiltersByTargetGroupAndTakesStarAsWildcard()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        await _repositories.WasteTreatments.CreateWasteTreatment(new WasteTreatmentDto { TreatmentName = "Kompostointi kotona", TargetGroupId = households.Id });
        await _repositories.WasteTreatments.CreateWasteTreatment(new WasteTreatmentDto { TreatmentName = "Kompostointi laitoksessa", TargetGroupId = companies.Id });

        // Both treatments match Kompostointi*, but only the one in the companies group is
        // returned; with no group and no star, nothing is found.
        var found = await _repositories.WasteTreatments.SearchWasteTreatments(companies.Id, "Kompostointi*");

        Assert.Equal(new[] { "Kompostointi laitoksessa" }, found.Select(t => t.TreatmentName));
        Assert.Empty(await _repositories.WasteTreatments.SearchWasteTreatments(null, "Kompostointi"));
    }
}
