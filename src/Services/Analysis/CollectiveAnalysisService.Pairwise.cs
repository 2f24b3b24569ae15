/*
 * Counts the calls and text messages exchanged directly between two phone numbers in either
 * direction, optionally limited to given projects. Each number is expanded by GetNumberVariations,
 * and a record matches when one side is in A's set and the other in B's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models.Analysis;

namespace GartaTro.UI.Services.Analysis
{
    public partial class CollectiveAnalysisService
    {
        #region A ve B arasinda direkt iletisim

        public async Task<PairwiseCommunication> AnalyzePairwiseCommunication(
            string numberA, string numberB, List<int>? projectIds)
        {
            var result = new PairwiseCommunication
            {
                NumberA = numberA,
                NumberB = numberB
            };

            var qCdr = dbContext.GsmCalls.AsQueryable();
            var qSms = dbContext.Messages.AsQueryable();

            // A null project list means no project filter, so every project is searched; an empty
            // one matches no records.
            if (projectIds != null)
            {
                // The ProjectId null check means records without a project are excluded whenever a
                // filter is given.
                qCdr = qCdr.Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value));
                qSms = qSms.Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value));
            }

            var variationsA = GetNumberVariations(numberA);
            var variationsB = GetNumberVariations(numberB);

            // Both directions count, so one call A to B and one B to A give 2; records missing
            // either number never match.
            var totalCalls = await qCdr.CountAsync(x =>
                x.PhoneNumber != null && x.OtherNumber != null
                && ((variationsA.Contains(x.PhoneNumber) && variationsB.Contains(x.OtherNumber))
                    || (variationsB.Contains(x.PhoneNumber) && variationsA.Contains(x.OtherNumber))));

            // Awaited after the call count because one DbContext cannot run two queries at once.
            var totalSms = await qSms.CountAsync(x =>
                x.PhoneNumber != null && x.OtherNumber != null
                && ((variationsA.Contains(x.PhoneNumber) && variationsB.Contains(x.OtherNumber))
                    || (variationsB.Contains(x.PhoneNumber) && variationsA.Contains(x.OtherNumber))));

            // Only the two counts and input numbers are set on the result.
            result.TotalCalls = totalCalls;
            result.TotalSms = totalSms;
            return result;
        }

        #endregion
    }
}
