using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Serilog;
using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Graph;

/// <summary>
/// Contact Analysis Service
/// Groups and aggregates contacts from CDR and Messages
/// Strategy: Query activity events → Group by contact → Aggregate statistics
/// Input: filters → Output: Aggregated ContactRelation list
/// </summary>
public partial class ContactAnalysisService
{
    /// <summary>
    /// Get all contacts
    /// Aggregates calls and messages in memory by grouping unique contacts
    ///
    /// Process:
    /// 1. Query the number's CDR records (optionally filtered by file name and project)
    /// 2. Query the number's Message records (optionally filtered by file name and project)
    /// 3. Create event objects with contact info, timestamp, type
    /// 4. Group events by contact
    /// 5. Aggregate each group into a ContactRelation
    /// 6. Return list of ContactRelation objects ordered by score
    /// </summary>
    /// <param name="phoneNumber">Target phone number to analyze</param>
    /// <param name="fileName">Optional: Filter by filename (null = all files)</param>
    /// <param name="projectName">Optional: Filter by project name (null = all projects)</param>
    /// <returns>List of aggregated contact relations</returns>
    public async Task<List<ContactRelation>> GetContactsForNumberAsync(
        string phoneNumber,
        string? fileName = null,
        string? projectName = null,
        DateTime? startDate = null,
        DateTime? endDate = null,
        TimeSpan? startTime = null,
        TimeSpan? endTime = null)
    {
        Log.Information("🚀 ContactAnalysisService.GetContactsForNumberAsync: Phone={Phone}", projectName ?? "(all)");

        try
        {
            // ========== Database-side filtering ==========
            // Filter at database level using IQueryable + AsNoTracking()

            // Filter CDR calls at database level (use IQueryable for proper EF Core projection)
            IQueryable<CdrRecord> cdrQuery = dbContext.GsmCalls.AsNoTracking().AsQueryable();

            // Filter Messages at database level
            IQueryable<MessageRecord> messagesQuery = dbContext.Messages.AsNoTracking().AsQueryable();

            // Only the target number's own records are read
            cdrQuery = cdrQuery.Where(c => c.PhoneNumber == phoneNumber);
            messagesQuery = messagesQuery.Where(m => m.PhoneNumber == phoneNumber);

            // Apply file name filter at database level
            if (!string.IsNullOrEmpty(fileName))
            {
                // A null or empty file name means no file filter is applied. Otherwise the file
                // name must match exactly.
                cdrQuery = cdrQuery.Where(c => c.FileName == fileName);
                messagesQuery = messagesQuery.Where(m => m.FileName == fileName);
            }

            // ========== PROJECT FILTER ==========
            // Apply project name filter (filter by ProjectName via Project table)
            // PERFORMANCE: Use ToList() to materialize project IDs first, avoiding nested subquery issues
            List<int>? projectIds = null;
            // A null or empty project name means no project filter is applied.
            if (!string.IsNullOrEmpty(projectName))
            {
                // First materialize filtered project IDs to avoid nested subquery issues
                projectIds = await dbContext.Projects
                    .AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .Select(p => p.Id)
                    .ToListAsync();

                // Then use the materialized list in Where clause
                if (projectIds != null && projectIds.Any())
                {
                    // The Contains call on the materialized ID list becomes an SQL IN clause. The
                    // null check is needed because the filter reads ProjectId.Value. Rows without
                    // a project are excluded whenever this filter is applied.
                    cdrQuery = cdrQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                    // This applies the same project rule to messages, so both sources stay
                    // restricted to the same projects.
                    messagesQuery = messagesQuery.Where(m => m.ProjectId != null && projectIds.Contains(m.ProjectId.Value));
                }
            }

            // Step 1: Project only the required columns
            var cdrQuery2 = cdrQuery
                .Select(c => new
                {
                    c.PhoneNumber,
                    c.OtherNumber,
                    c.OtherFullName,
                    c.OtherIdentityNo,
                    c.CallDate,
                    c.Duration,
                    c.Type,
                    c.FileName
                });

            // Messages are projected into the same shape as calls, with MessageDate renamed to
            // CallDate. This lets both lists feed the same CallLogRecord constructor and be
            // concatenated.
            var messagesQuery2 = messagesQuery
                .Select(m => new
                {
                    m.PhoneNumber,
                    m.OtherNumber,
                    m.OtherFullName,
                    m.OtherIdentityNo,
                    CallDate = m.MessageDate,
                    m.Duration,
                    m.Type,
                    m.FileName
                });

            // Step 2: Execute both queries separately (only required columns!)
            var cdrData = await cdrQuery2.ToListAsync();
            // Calls and messages are fetched in two separate database round trips. Combining,
            // grouping and scoring all happen in memory, so memory use grows with the number of
            // matching rows.
            var messagesData = await messagesQuery2.ToListAsync();

            // Step 3: Convert to memory (CallLogRecord = lightweight in-memory object)
            var events = cdrData
                .Select(c => new CallLogRecord(c.PhoneNumber, c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.CallDate, c.Duration, c.Type, c.FileName))
                .Concat(messagesData.Select(m => new CallLogRecord(m.PhoneNumber, m.OtherNumber, m.OtherFullName, m.OtherIdentityNo, m.CallDate, m.Duration, m.Type, m.FileName)))
                .ToList();

            // If there are no calls or messages, the method returns an empty list rather than
            // null. Callers such as GetStatisticsAsync can then sum over it without a null check.
            if (!events.Any())
            {
                Log.Warning("⚠️ ZERO ACTIVITIES: PhoneNumber={PhoneNumber}");
                return new List<ContactRelation>();
            }

            // Step 4: Group by contact and aggregate statistics
            var contacts = events
                .Where(e => e.HasCounterpartyIdentity)
                .GroupBy(e => new { e.ResolvedPhoneNumber, e.ResolvedFullName })
                .Select(g => AggregateContacts(g))
                .OrderByDescending(rel => rel.Score)
                .ToList();

            Log.Information("✅ Contact Analysis Complete: {Count} unique contacts for {Phone} (Including Organizations/Police Stations)",
                contacts.Count);

            return contacts;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ ContactAnalysisService.GetContactsForNumberAsync failed: {Message}");
            // The exception is logged and then rethrown with a bare throw. This keeps the original
            // stack trace, and the caller still sees the failure.
            throw;
        }
    }
    /// <summary>
    /// Get contact statistics for a number
    /// Summary metrics showing total interactions, unique contacts, etc.
    /// </summary>
    public async Task<ContactStatistics> GetStatisticsAsync(
        string phoneNumber,
        string? fileName = null,
        string? projectName = null)
    {
        // The totals cover only events that have a counterpart identity, because others are
        // dropped before grouping. No date or time range is passed, so every date is included. The
        // Most Contacted fields come from the first contact because the list is sorted by Score in
        // descending order. They are null when no contacts are found.
        var contacts = await GetContactsForNumberAsync(phoneNumber, fileName, projectName);

        // Calculate aggregated statistics
        var stats = new ContactStatistics
        {
            PhoneNumber = phoneNumber,
            TotalUniqueContacts = contacts.Count,
            TotalCalls = contacts.Sum(c => c.TotalCalls),
            TotalIncomingCalls = contacts.Sum(c => c.IncomingCalls),
            TotalOutgoingCalls = contacts.Sum(c => c.OutgoingCalls),
            TotalSms = contacts.Sum(c => c.TotalSms),
            TotalDurationSeconds = contacts.Sum(c => c.TotalDurationSeconds),
            MostContactedNumber = contacts.FirstOrDefault()?.TargetPhoneNumber,
            MostContactedName = contacts.FirstOrDefault()?.TargetFullName
        };

        return stats;
    }
}
