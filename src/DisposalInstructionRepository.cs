using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System.Data.SqlClient;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// DisposalInstruction-taulun tietokantamethodit
    /// </summary>
    public class DisposalInstructionRepository : BaseRepository<DisposalInstruction>, IDisposalInstructionRepository
    {
        private readonly IDisposalInstructionTargetGroupRepository _targetGroupRepository;

        public DisposalInstructionRepository(
            IDisposalInstructionTargetGroupRepository targetGroupRepository,
            IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
            _targetGroupRepository = targetGroupRepository;
        }

        /// <summary>
        /// Hae ohjeen tiedot ja siihen kytketyt kohderyhmät id-tunnisteen perusteella
        /// </summary>
        /// <param name="id">Ohjeen id</param>
        public async Task<DisposalInstructionDto> GetDisposalInstruction(int id)
        {
            await using var cn = Connection;
            await cn.OpenAsync();

            // GetAsync opens its own connection and throws RgException for an unknown id. Here cn
            // serves only the target group query.
            var di = await GetAsync(id);
            var disposalInstruction = new DisposalInstructionDto(di);

            disposalInstruction.TargetGroups.AddRange(await GetTargetGroupsForDisposalInstruction(cn, id));

            return disposalInstruction;
        }

        /// <summary>
        /// Luo uusi ohje, siihen kytketyt kohderyhmät ja palauta luodun ohjeen tiedot
        /// </summary>
        /// <param name="disposalInstruction">Ohjeen tiedot</param>
        public async Task<DisposalInstructionDto> CreateDisposalInstruction(DisposalInstructionDto disposalInstruction)
        {
            //Tallennetaan ohje ja siihen valitut kohderyhmät transaktiossa
            await using var cn = Connection;
            await cn.OpenAsync();
            // The instruction and its target group links are written in one transaction, so a
            // failure on any link also undoes the instruction.
            await using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Dapper.Contrib sets the generated key on the passed entity, which is why
                // disposalInstruction.Id is valid for the link rows below.
                await CreateAsync(disposalInstruction, transaction);

                foreach (var ohjekohde in disposalInstruction.TargetGroups)
                {
                    await _targetGroupRepository.CreateAsync(new DisposalInstructionTargetGroup
                    {
                        DisposalInstructionId = disposalInstruction.Id, TargetGroupId = ohjekohde.Id
                    }, transaction);
                }

                await transaction.CommitAsync();
                // Read after commit on a fresh connection, so the result includes the links just
                // written.
                return await GetDisposalInstruction(disposalInstruction.Id);
            }
            catch
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaction.Connection != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Päivitä ohjeen tiedot ja siihen kytketyt kohderyhmät ja palauta päivitetyn ohjeen tiedot
        /// </summary>
        /// <param name="disposalInstruction">Ohjeen tiedot</param>
        /// <returns>Ohjeen päivitetyt tiedot</returns>
        public async Task<DisposalInstructionDto> UpdateDisposalInstruction(DisposalInstructionDto disposalInstruction)
        {
            await using var cn = Connection;
            await cn.OpenAsync();
            await using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                await UpdateAsync(disposalInstruction, transaction);

                // Links are replaced as a whole: all old rows are removed, then the current list
                // is inserted. An empty TargetGroups leaves the instruction without groups.
                await cn.ExecuteAsync(@"
            DELETE FROM DisposalInstructionTargetGroup
            WHERE DisposalInstructionId = @DisposalInstructionId
        ", new { DisposalInstructionId = disposalInstruction.Id }, transaction);

                foreach (var ohjekohde in disposalInstruction.TargetGroups)
                {
                    await _targetGroupRepository.CreateAsync(new DisposalInstructionTargetGroup
                    {
                        DisposalInstructionId = disposalInstruction.Id, TargetGroupId = ohjekohde.Id
                    }, transaction);
                }

                await transaction.CommitAsync();

                return await GetDisposalInstruction(disposalInstruction.Id);
            }
            catch
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaction.Connection != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Poista ohjeen tiedot ja siihen kytketyt kohderyhmät
        /// </summary>
        /// <param name="id">Ohjeen id</param>
        /// <param name="deleteRelations">Poista myös tietoon liittyvät eloritukset</param>
        public async Task DeleteDisposalInstruction(int id, bool deleteRelations = false)
        {
            await using var cn = Connection;
            await cn.OpenAsync();

            await using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Link rows go before the instruction itself, so no DisposalInstructionTargetGroup
                // row is left pointing at a removed instruction.
                await cn.ExecuteAsync(@"
            DELETE FROM DisposalInstructionTargetGroup
            WHERE DisposalInstructionId = @DisposalInstructionId
        ", new { DisposalInstructionId = id }, transaction);

                // Without deleteRelations, rows in WasteDocumentDisposalInstruction are left in
                // place. Where the database enforces that reference, the final delete fails, the
                // transaction is rolled back and the error reaches the caller.
                if (deleteRelations)
                {
                    await cn.ExecuteAsync(@"
            DELETE FROM WasteDocumentDisposalInstruction
            WHERE DisposalInstructionId = @DisposalInstructionId
        ", new { DisposalInstructionId = id }, transaction);
                }

                await DeleteAsync(id, transaction);

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Hae ohjeiden tiedot hakusanan ja valitun kohderyhmän perusteella
        /// </summary>
        /// <param name="targetGroupId">Kohderyhmän id</param>
        /// <param name="searchString">Hakusana</param>
        public async Task<IEnumerable<DisposalInstructionDto>> SearchDisposalInstructions(int? targetGroupId,
            string searchString)
        {
            await using var cn = Connection;
            await cn.OpenAsync();

            // A user "*" becomes the SQL "%" wildcard, and no wildcard is added automatically.
            // "lasi" matches only that exact name, while "lasi*" matches names starting with it.
            searchString = searchString.Replace("*", "%");

            // The LEFT join keeps instructions that have no groups when no group filter is given. It
            // joins only the filtered group's link, so an instruction with several groups comes once.
            // Sorting uses Finnish_Swedish collation, so å, ä and ö come after z.
            const string sql = @"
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

            return (await cn.QueryAsync<DisposalInstruction>(sql, new { TargetGroupId = targetGroupId, SearchString = searchString }))
                .Select(x => new DisposalInstructionDto(x));
        }

        /// <summary>
        /// Hae ohjeeseen liittyvät kohderyhmät
        /// </summary>
        /// <param name="cn">Sql-yhteys</param>
        /// <param name="disposalInstructionId">Ohjeen id</param>
        /// <returns>Ohjeen kohderyhmät</returns>
        private static async Task<IEnumerable<TargetGroupDto>> GetTargetGroupsForDisposalInstruction(
            SqlConnection cn, int disposalInstructionId)
        {
            const string sqlTargetGroups = @"
            SELECT tg.*
            FROM
                TargetGroup tg
                INNER JOIN DisposalInstructionTargetGroup ditg ON tg.Id = ditg.TargetGroupId
            WHERE
                ditg.DisposalInstructionId = @DisposalInstructionId
            ORDER BY
                tg.Id
        ";

            // Ordered by tg.Id so the target group list has a stable order.
            return (await cn.QueryAsync<TargetGroup>(sqlTargetGroups, new { DisposalInstructionId = disposalInstructionId }))
                .Select(x => new TargetGroupDto(x));
        }
    }
}
