/*
 * Covers the document version repository. The tests draft a version from a node, read it with its
 * links and users, pick a node's version by state, and save edits to properties, links and node
 * notes. Publishing, unpublishing, reviewing, scheduling and the lists of versions that are due
 * are covered too. NodeWithDraft gives each test a fresh node with its own document type and
 * target group, plus its first draft, so no test touches another's rows. Several tests wait 20 ms
 * before making another version so that the newest-first orders they assert are not ties.
 */
using System.Data.SqlClient;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;
using static Galrodex.RecyclingGuide.Contracts.Constants.EntityConstants;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class DocumentVersionTests
{
    private readonly DatabaseFixture _fixture;
    /// <summary>
    /// A shortcut to the fixture's repositories, which every test class in the collection shares.
    /// </summary>
    private readonly Repositories _repositories;

    public DocumentVersionTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        _repositories = fixture.Repositories;
    }

    /// <summary>
    /// Returns a new node and its first draft. The null-forgiving operator is used because
    /// CreateDraftFromNode returns a nullable version.
    /// </summary>
    private async Task<(NodeDto Node, WasteDocumentVersionDto Draft)> NodeWithDraft(string name, params string[] propertyTypes)
    {
        var node = await _fixture.Node(name, await _fixture.DocumentType(propertyTypes), await _fixture.TargetGroup());
        return (node, (await _repositories.DocumentVersions.CreateDraftFromNode(node, "anna"))!);
    }

    [Fact]
    public async Task CreateDraftFromNode_SetsTheReviewDateAndADefaultPropertyPerPropertyType()
    {
        var (node, draft) = await NodeWithDraft("Kyllästetty puu", "Ohje", "Kuva");

        Assert.False(draft.IsPublished);
        // The fixture builds Repositories with a 30-day review interval, so the review date lands
        // near now plus 30 days. The one-day margin on each side leaves room for the time the test
        // takes.
        Assert.InRange(draft.ReviewDate, DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
        Assert.Equal(new[] { "Kuva", "Ohje" }, draft.WasteDocumentProperties.Select(p => p.PropertyType!.Name));
        // The check is made on the node object that was passed to CreateDraftFromNode, so drafting
        // marks that object as having a draft.
        Assert.True(node.HasDraftDocument);
    }

    [Fact]
    public async Task GetWasteDocumentVersion_HasLinksUsersAndDefaultsForPropertyTypesAddedLater()
    {
        var (node, draft) = await NodeWithDraft("Ikkunalasi", "Ohje");
        var targetGroup = await _fixture.TargetGroup();
        var treatment = await _repositories.WasteTreatments.CreateAsync(new WasteTreatment { TreatmentName = "Murskaus", TargetGroupId = targetGroup.Id });
        var instruction = await _repositories.DisposalInstructions.CreateAsync(new DisposalInstruction { DisposalInstructionName = "Vie asemalle" });
        await _repositories.DocumentTreatments.CreateAsync(new WasteDocumentTreatment { WasteDocumentVersionId = draft.Id, WasteTreatmentId = treatment.Id });
        await _repositories.DocumentDisposalInstructions.CreateAsync(new WasteDocumentDisposalInstruction { WasteDocumentVersionId = draft.Id, DisposalInstructionId = instruction.Id });
        var added = await _repositories.PropertyTypes.CreateAsync(new PropertyType { Name = "Lisätieto" });
        // This property type is linked after the draft exists, with Ordinal 9 so it sorts after
        // the existing one, which has Ordinal 1. The read still returns a default property for it,
        // even though the draft was created without one.
        await _repositories.DocumentTypeProperties.CreateAsync(new WasteDocumentTypeProperty { WasteDocumentTypeId = node.WasteDocumentTypeId, PropertyTypeId = added.Id, Ordinal = 9 });
        draft.Reviewer = "ville";
        await _repositories.DocumentVersions.UpdateAsync(draft);

        var read = await _repositories.DocumentVersions.GetWasteDocumentVersion(draft.Id);

        Assert.Equal(new[] { treatment.Id }, read.WasteTreatments.Select(t => t.Id));
        Assert.Equal(new[] { instruction.Id }, read.DisposalInstructions.Select(d => d.Id));
        // The stored SavedBy and Reviewer ids come back as user objects whose Id is that stored
        // id.
        Assert.Equal(("anna", "ville"), (read.SavedByUser!.Id, read.ReviewerUser!.Id));
        Assert.Equal(new[] { "Ohje", "Lisätieto" }, read.WasteDocumentProperties.Select(p => p.PropertyType!.Name));
        // An unknown id fails with ErrDocumentVersionNotFound, not the ErrEntityNotFoundWithId
        // that GetAsync uses.
        var error = await Assert.ThrowsAsync<RgException>(() => _repositories.DocumentVersions.GetWasteDocumentVersion(999999));
        Assert.Equal(Errors.ErrDocumentVersionNotFound, error.ErrorCode);
    }

    [Fact]
    public async Task GetDocumentVersionForNode_PicksTheVersionOfEachState()
    {
        var versions = _repositories.DocumentVersions;
        var (node, first) = await NodeWithDraft("Asbesti");
        // Before publishing, the only version is a draft. Asking for the published state throws
        // rather than returning null.
        Assert.Equal(first.Id, (await versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.Draft, "anna"))!.Id);
        Assert.Equal(Errors.ErrDocumentVersionNotFound,
            (await Assert.ThrowsAsync<RgException>(() => versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.Published, "anna"))).ErrorCode);

        // Publishing turns the draft into the published version. After that the same id answers
        // both Published and Saved, and asking for Draft fails.
        await versions.PublishWasteDocument(first.Id, node.Id);
        Assert.Equal(first.Id, (await versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.Published, "anna"))!.Id);
        Assert.Equal(first.Id, (await versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.Saved, "anna"))!.Id);
        await Assert.ThrowsAsync<RgException>(() => versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.Draft, "anna"));

        await Task.Delay(20);
        // LastEdit for a user, on a node with no draft, creates a new unpublished version saved by
        // that user. Asking again returns that same version instead of making another.
        var lastEdit = (await versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.LastEdit, "ville"))!;
        Assert.NotEqual(first.Id, lastEdit.Id);
        Assert.Equal(("ville", false), (lastEdit.SavedBy, lastEdit.IsPublished));
        Assert.Equal(lastEdit.Id, (await versions.GetDocumentVersionForNode(node.Id, WasteDocumentStates.LastEdit, "ville"))!.Id);

        // Casting 99 to the enum gives a state that is not defined, and the query fails with
        // ErrInvalidDocumentStateForQuery.
        var invalid = await Assert.ThrowsAsync<RgException>(() => versions.GetDocumentVersionForNode(node.Id, (WasteDocumentStates)99, "anna"));
        Assert.Equal(Errors.ErrInvalidDocumentStateForQuery, invalid.ErrorCode);
    }

    [Fact]
    public async Task GetDocumentVersionForNode_OfANodeWithoutVersions_FailsNotFound()
    {
        var node = await _fixture.Node("Tyhjä", await _fixture.DocumentType(), await _fixture.TargetGroup());

        // This overload takes the NodeDto itself. A node with no versions fails with not-found
        // even for the Saved state.
        var error = await Assert.ThrowsAsync<RgException>(() => _repositories.DocumentVersions.GetDocumentVersionForNode(node, WasteDocumentStates.Saved, "anna"));

        Assert.Equal(Errors.ErrDocumentVersionNotFound, error.ErrorCode);
    }

    [Fact]
    public async Task SaveWasteDocument_WritesPropertiesReplacesLinksAndSavesNodeNotes()
    {
        var (node, draft) = await NodeWithDraft("Kodinkoneet", "Ohje");
        var targetGroup = await _fixture.TargetGroup();
        var oldTreatment = await _repositories.WasteTreatments.CreateAsync(new WasteTreatment { TreatmentName = "Kaatopaikka", TargetGroupId = targetGroup.Id });
        var treatment = await _repositories.WasteTreatments.CreateAsync(new WasteTreatment { TreatmentName = "Kierrätys", TargetGroupId = targetGroup.Id });
        var instruction = await _repositories.DisposalInstructions.CreateAsync(new DisposalInstruction { DisposalInstructionName = "Vie liikkeeseen" });
        var oldNote = await _repositories.InternalNotes.CreateAsync(new InternalNote { NodeId = node.Id, Data = "vanha", SaveDate = DateTime.UtcNow, SavedBy = "anna" });
        await _repositories.DocumentTreatments.CreateAsync(new WasteDocumentTreatment { WasteDocumentVersionId = draft.Id, WasteTreatmentId = oldTreatment.Id });

        var document = await _repositories.DocumentVersions.GetWasteDocumentVersion(draft.Id);
        // The version's only property is the default for its single property type, at index 0.
        document.WasteDocumentProperties[0].Value = "Vie kodinkoneet SER-keräykseen";
        document.WasteTreatments = new List<WasteTreatmentDto> { new(treatment) };
        document.DisposalInstructions = new List<DisposalInstructionDto> { new(instruction) };
        // The first note keeps the existing note's id with new data, so it is updated. The second
        // is built without an id and is added, and the old text is gone afterwards.
        document.Node!.InternalNotes = new List<InternalNoteDto> { new(oldNote) { Data = "muutettu" }, new() { Data = "uusi" } };
        // Saving writes the property values and replaces the version's treatment and instruction
        // links with the given lists, so the old treatment link is gone. It also saves the notes
        // attached through document.Node.
        var saved = await _repositories.DocumentVersions.SaveWasteDocument(document);

        Assert.Equal("Vie kodinkoneet SER-keräykseen", saved.WasteDocumentProperties.Single().Value);
        Assert.Equal(new[] { treatment.Id }, saved.WasteTreatments.Select(t => t.Id));
        Assert.Equal(new[] { instruction.Id }, saved.DisposalInstructions.Select(d => d.Id));
        // Order() sorts the note texts, so the check does not depend on the order the notes are
        // read in.
        Assert.Equal(new[] { "muutettu", "uusi" }, (await _repositories.InternalNotes.GetInternalNotesForNode(node.Id)).Select(n => n.Data).Order());
    }

    [Fact]
    public async Task Publish_LeavesOneVersionPublishedAndUnpublishNone()
    {
        var versions = _repositories.DocumentVersions;
        var (node, first) = await NodeWithDraft("Renkaat");
        // The first version is published before the second draft exists, so publishing the second
        // must unpublish the first.
        await versions.PublishWasteDocument(first.Id, node.Id);
        await Task.Delay(20);
        var second = (await versions.CreateDraftFromNode(node, "anna"))!;

        await versions.PublishWasteDocument(second.Id, node.Id);
        var afterPublish = (await versions.GetWasteDocumentVersionsForNode(node)).ToList();
        await versions.UnpublishWasteDocument(second.Id, node.Id);
        var afterUnpublish = (await versions.GetWasteDocumentVersionsForNode(node)).ToList();

        // Versions are listed newest first, and after the second publish only the second is
        // published.
        Assert.Equal(new[] { second.Id, first.Id }, afterPublish.Select(v => v.Id));
        Assert.Equal(new[] { true, false }, afterPublish.Select(v => v.IsPublished));
        Assert.All(afterUnpublish, v => Assert.False(v.IsPublished));
        // Unpublishing stamps UnpublishDate on the version that had been published.
        Assert.NotNull(afterUnpublish[0].UnpublishDate);
    }

    [Fact]
    public async Task Reviewed_SetsTheReviewDates()
    {
        var versions = _repositories.DocumentVersions;
        var (node, draft) = await NodeWithDraft("Kaasupullot");
        await versions.PublishWasteDocument(draft.Id, node.Id);
        var nextReview = new DateTime(2027, 6, 1);

        // Marking a version as reviewed stores the given next review date and sets ReviewedDate.
        await versions.SetWasteDocumentAsReviewed(draft.Id, node.Id, nextReview);
        var read = await versions.GetAsync(draft.Id);

        Assert.Equal(nextReview, read.ReviewDate);
        Assert.NotNull(read.ReviewedDate);
        // The version is read back as unpublished with no PublishDate.
        Assert.Equal((false, null), (read.IsPublished, read.PublishDate));
    }

    [Fact]
    public async Task Scheduling_KeepsOneScheduledVersionPerNode()
    {
        var versions = _repositories.DocumentVersions;
        var (node, first) = await NodeWithDraft("Maalit");
        await Task.Delay(20);
        var second = (await versions.CreateDraftFromNode(node, "anna"))!;
        var publishDate = new DateTime(2027, 1, 1, 8, 0, 0);
        var unpublishDate = new DateTime(2027, 2, 1, 8, 0, 0);

        await versions.SchedulePublishWasteDocumentForNode(first.Id, node.Id, publishDate);
        await versions.ScheduleUnpublishWasteDocumentForNode(first.Id, node.Id, unpublishDate);
        // Scheduling the second version on the same node takes the schedule over. The last
        // assertion shows that the first version's publish and unpublish dates are cleared.
        await versions.SchedulePublishWasteDocumentForNode(second.Id, node.Id, publishDate);
        await versions.ScheduleUnpublishWasteDocumentForNode(second.Id, node.Id, unpublishDate);

        var firstRead = await versions.GetAsync(first.Id);
        var secondRead = await versions.GetAsync(second.Id);
        Assert.Equal((publishDate, unpublishDate), (secondRead.PublishDate, secondRead.UnpublishDate));
        Assert.Equal((null, null), (firstRead.PublishDate, firstRead.UnpublishDate));
    }

    [Fact]
    public async Task VersionOfAnotherNode_IsRefusedEverywhereAndNothingChanges()
    {
        var versions = _repositories.DocumentVersions;
        var (node, draft) = await NodeWithDraft("Oma");
        var (other, _) = await NodeWithDraft("Toinen");
        var date = new DateTime(2027, 1, 1);
        // Each call passes the draft together with a node it does not belong to.
        var calls = new Func<Task>[]
        {
            () => versions.PublishWasteDocument(draft.Id, other.Id),
            () => versions.UnpublishWasteDocument(draft.Id, other.Id),
            () => versions.SetWasteDocumentAsReviewed(draft.Id, other.Id, date),
            () => versions.SchedulePublishWasteDocumentForNode(draft.Id, other.Id, date),
            () => versions.ScheduleUnpublishWasteDocumentForNode(draft.Id, other.Id, date)
        };

        foreach (var call in calls)
        {
            // Every call must throw with ErrDocumentNodeMismatch.
            Assert.Equal(Errors.ErrDocumentNodeMismatch, (await Assert.ThrowsAsync<RgException>(call)).ErrorCode);
        }

        var read = await versions.GetAsync(draft.Id);
        // None of the refused calls changed the draft: it still belongs to its own node and has no
        // publication or dates. ReviewedDate is cast to DateTime? so that the tuple matches the
        // null literal.
        Assert.Equal((node.Id, false, null, null), (read.NodeId, read.IsPublished, read.PublishDate, (DateTime?)read.ReviewedDate));
    }

    [Fact]
    public async Task DueLists_HoldPastDatesAndNotFutureOnes()
    {
        var versions = _repositories.DocumentVersions;
        var (duePublish, duePublishDraft) = await NodeWithDraft("Julkaistava");
        var (laterPublish, laterPublishDraft) = await NodeWithDraft("Myöhemmin julkaistava");
        var (dueUnpublish, dueUnpublishDraft) = await NodeWithDraft("Poistuva");
        var (review, reviewDraft) = await NodeWithDraft("Tarkastettava");
        // A publish date of yesterday makes this version due. The next line's date of tomorrow
        // keeps that one out of the publish list.
        await versions.SchedulePublishWasteDocumentForNode(duePublishDraft.Id, duePublish.Id, DateTime.Now.AddDays(-1));
        await versions.SchedulePublishWasteDocumentForNode(laterPublishDraft.Id, laterPublish.Id, DateTime.Now.AddDays(1));
        // This version is published first so that the past unpublish date scheduled for it makes
        // it due for unpublishing.
        await versions.PublishWasteDocument(dueUnpublishDraft.Id, dueUnpublish.Id);
        await versions.ScheduleUnpublishWasteDocumentForNode(dueUnpublishDraft.Id, dueUnpublish.Id, DateTime.Now.AddDays(-1));
        // Only this version gets both a reviewer and a past ReviewDate. laterPublishDraft also
        // gets a reviewer but keeps its review date about 30 days ahead, so it is not due for
        // review.
        reviewDraft.Reviewer = "ville";
        reviewDraft.ReviewDate = DateTime.Now.AddDays(-1);
        await versions.UpdateAsync(reviewDraft);
        laterPublishDraft.Reviewer = "ville";
        await versions.UpdateAsync(laterPublishDraft);

        var forPublish = (await versions.GetWasteDocumentVersionsForPublish()).Select(v => v.Id).ToList();
        var forUnpublish = (await versions.GetWasteDocumentVersionsForUnpublish()).Select(v => v.Id).ToList();
        var forReview = (await versions.GetWasteDocumentsForReview()).Select(v => v.Id).ToList();

        Assert.Contains(duePublishDraft.Id, forPublish);
        Assert.DoesNotContain(laterPublishDraft.Id, forPublish);
        Assert.Contains(dueUnpublishDraft.Id, forUnpublish);
        // A version that is only scheduled to publish, with no unpublish date, is not in the
        // unpublish list.
        Assert.DoesNotContain(duePublishDraft.Id, forUnpublish);
        Assert.Contains(reviewDraft.Id, forReview);
        Assert.DoesNotContain(laterPublishDraft.Id, forReview);
    }

    [Fact]
    public async Task VersionsOfANode_AreListedNewestFirstAndDeletedInACallersTransaction()
    {
        var versions = _repositories.DocumentVersions;
        var (node, first) = await NodeWithDraft("Lamput", "Ohje");
        await Task.Delay(20);
        var second = (await versions.CreateDraftFromNode(node, "anna"))!;
        // The second version is given a disposal instruction link, so the delete below also runs
        // against a version that still has a link row.
        await _repositories.DocumentDisposalInstructions.CreateAsync(new WasteDocumentDisposalInstruction
        {
            WasteDocumentVersionId = second.Id,
            DisposalInstructionId = (await _repositories.DisposalInstructions.CreateAsync(new DisposalInstruction { DisposalInstructionName = "Keräys" })).Id
        });

        // Newest first: the second version comes before the first.
        Assert.Equal(new[] { second.Id, first.Id }, (await versions.GetWasteDocumentVersionsForNode(node)).Select(v => v.Id));

        await using (var connection = new SqlConnection(_fixture.ConnectionString))
        {
            await connection.OpenAsync();
            var transaction = connection.BeginTransaction();
            await versions.DeleteWasteDocumentVersionsForNode(node.Id, transaction);
            // The deletes must be committed before the read below, because that read runs on the
            // repository's own connection.
            transaction.Commit();
        }
        Assert.Empty(await versions.GetWasteDocumentVersionsForNode(node));
    }
}
