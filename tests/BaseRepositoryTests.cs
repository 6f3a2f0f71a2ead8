/*
 * Exercises the entity operations that the repositories share, against the fixture's database. It
 * covers a liveness probe that returns the server version text, a create, read, update and delete
 * round trip by id, and writes that are handed a caller's open transaction so that a rollback
 * undoes them. Every test class joins the "Database" collection and so shares one fixture
 * instance. Rows made here stay for later tests, which is why the assertions only look at rows
 * these tests create.
 */
using System.Data.SqlClient;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts.Database;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class BaseRepositoryTests
{
    private readonly DatabaseFixture _fixture;

    public BaseRepositoryTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task AliveByVersion_ReturnsTheServerVersion()
    {
        var version = await _fixture.Repositories.Media.AliveByVersionAsync();

        Assert.Contains("SQL Server", version);
    }

    [Fact]
    public async Task Row_IsCreatedReadUpdatedAndDeletedById()
    {
        var changeLogs = _fixture.Repositories.ChangeLogs;
        var saveDate = new DateTime(2026, 3, 1, 12, 30, 15);

        var created = await changeLogs.CreateAsync(new ChangeLog { Description = "Lisätty", SaveDate = saveDate, SavedBy = "anna" });
        var read = await changeLogs.GetAsync(created.Id);
        Assert.Equal(("Lisätty", saveDate, "anna"), (read.Description, read.SaveDate, read.SavedBy));

        read.Description = "Muutettu";
        await changeLogs.UpdateAsync(read);
        Assert.Equal("Muutettu", (await changeLogs.GetAsync(created.Id)).Description);

        await changeLogs.DeleteAsync(created.Id);
        // Once the row is deleted, GetAsync does not return null. It throws RgException with
        // ErrEntityNotFoundWithId.
        var error = await Assert.ThrowsAsync<RgException>(() => changeLogs.GetAsync(created.Id));
        Assert.Equal(Errors.ErrEntityNotFoundWithId, error.ErrorCode);
    }

    [Fact]
    public async Task RowsWrittenInACallersTransaction_GoWhenItRollsBack()
    {
        var repositories = _fixture.Repositories;
        var kept = await repositories.SearchTermLogs.CreateAsync(new SearchTermLog { SearchTerm = "paristo", SaveDate = DateTime.UtcNow });

        await using (var connection = new SqlConnection(_fixture.ConnectionString))
        {
            await connection.OpenAsync();
            // The create, update and delete below run only on this transaction, which is never
            // committed. Rollback undoes all three, so the media row disappears and the search
            // term row keeps its first value.
            var transaction = connection.BeginTransaction();
            var media = await repositories.Media.CreateAsync(new Media { FileName = "kuva.png" }, transaction);
            kept.SearchTerm = "muuttunut";
            await repositories.SearchTermLogs.UpdateAsync(kept, transaction);
            await repositories.SearchTermLogs.DeleteAsync(kept.Id, transaction);
            Assert.Equal("kuva.png", media.FileName);
            transaction.Rollback();

            // This lookup runs after the rollback and is not given the transaction, so it finds no
            // media row.
            await Assert.ThrowsAsync<RgException>(() => repositories.Media.GetAsync(media.Id));
        }

        Assert.Equal("paristo", (await repositories.SearchTermLogs.GetAsync(kept.Id)).SearchTerm);
    }
}
