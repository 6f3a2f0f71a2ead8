/*
 * Reads, writes, deletes and searches waste treatments. Get, create and update go through the base
 * repository's GetAsync, CreateAsync and UpdateAsync, each followed by a lookup through the
 * injected target group repository, so their DTOs carry the group for the stored TargetGroupId.
 * Deletion runs in one SQL transaction and can first remove the WasteDocumentTreatment rows that
 * point at the treatment. Search filters by a name pattern and, optionally, by target group.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using Dapper;
using System.Transactions;
using System.Data.SqlClient;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteTreatmentRepository : BaseRepository<WasteTreatment>, IWasteTreatmentRepository
    {
        readonly ITargetGroupRepository _targetGroupRepository;

        public WasteTreatmentRepository(IOptions<DatabaseSettings> databaseSettings,
                                        ITargetGroupRepository targetGroupRepository) 
            : base(databaseSettings)
        {
            _targetGroupRepository = targetGroupRepository;
        }

        /// <summary>
        /// Makes two reads: the treatment, then its target group by the TargetGroupId copied into
        /// the DTO.
        /// </summary>
        public async Task<WasteTreatmentDto> GetWasteTreatment(int id)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                var wasteTreatment = await GetAsync(id);

                var ret = new WasteTreatmentDto(wasteTreatment);
                var targetGroup = await _targetGroupRepository.GetAsync(ret.TargetGroupId);
                ret.TargetGroup = new TargetGroupDto(targetGroup);

                return ret;
            }
        }

        /// <summary>
        /// Inserts the row, then fills TargetGroup from the group with the stored TargetGroupId, so
        /// any TargetGroup object on the incoming DTO is not what comes back.
        /// </summary>
        public async Task<WasteTreatmentDto> CreateWasteTreatment(WasteTreatmentDto wasteTreatment)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                var wt = await CreateAsync(wasteTreatment);

                var ret = new WasteTreatmentDto(wt);
                var targetGroup = await _targetGroupRepository.GetAsync(wt.TargetGroupId);
                ret.TargetGroup = new TargetGroupDto(targetGroup);

                return ret;
            }
        }

        public async Task<WasteTreatmentDto> UpdateWasteTreatment(WasteTreatmentDto wasteTreatment)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                // Follows the same order as create: write the row, then load the target group
                // named by the stored TargetGroupId.
                var wt = await UpdateAsync(wasteTreatment);
                
                var ret = new WasteTreatmentDto(wt);
                var targetGroup = await _targetGroupRepository.GetAsync(wt.TargetGroupId);
                ret.TargetGroup = new TargetGroupDto(targetGroup);

                return ret;
            }
        }

        /// <summary>
        /// With deleteRelations false, only the treatment row is deleted, still inside the
        /// transaction. With true, its WasteDocumentTreatment rows are deleted first, so none are
        /// left pointing at a missing treatment.
        /// </summary>
        public async Task DeleteWasteTreatment(int id, bool deleteRelations = false)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
                try
                {
                    if (deleteRelations) {
                        var sqlDeleteAllWasteDocumentTreatmentOfWasteTreatment =
                            @"
            DELETE FROM
                WasteDocumentTreatment
            WHERE
                WasteTreatmentId = @WasteTreatmentId
        ";

                        await cn.ExecuteAsync(sqlDeleteAllWasteDocumentTreatmentOfWasteTreatment, new { WasteTreatmentId = id }, transaction);
                    }

                    // The treatment row goes after its referencing rows, and an exception in
                    // either step rolls back both.
                    await DeleteAsync(id, transaction);

                    await transaction.CommitAsync();
                }
                catch
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        public async Task<IEnumerable<WasteTreatmentDto>> SearchWasteTreatments(int? targetGroupId, string searchString)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();
                searchString = searchString.Replace("*", "%");

                var sql = @"
            SELECT wt.*
            FROM
                WasteTreatment wt
            WHERE
                (@TargetGroupId IS NULL OR wt.TargetGroupId = @TargetGroupId)
                AND wt.TreatmentName LIKE @SearchString
            ORDER BY wt.TreatmentName COLLATE Finnish_Swedish_CI_AS
        ";

                // Only treatment columns are read, so these DTOs get no TargetGroup lookup; rows
                // sort by name, case-insensitive, with å, ä and ö after z.
                return (await cn.QueryAsync<WasteTreatment>(sql, new { TargetGroupId = targetGroupId, SearchString = searchString })).Select(x => new WasteTreatmentDto(x));
            }
        }
    }
}
