/*
 * Loads subscriber records, optionally limited to projects whose name equals CurrentProjectName,
 * and merges records that share a normalized phone number into one best record. It then queries
 * call and message rows for every variation of those numbers and sets HasContacts on a subscriber
 * when any of its contacts passes IsIncompleteContact. Results replace AllSubscribers. IsLoading
 * and StatusMessage report progress, and errors are logged and shown rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using Serilog;
using ClosedXML.Excel;
using GartaTro.UI.Models;
using GartaTro.UI.Messages;
using GartaTro.UI.Services.ContactAnalysis;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Abone Sorgulama ViewModel - SubscriberQueryPage için ViewModel
    /// </summary>
    public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
    {
        public async Task LoadAllSubscribersAsync()
        {
            try
            {
                IsLoading = true;
                StatusMessage = "Aboneler yükleniyor...";

                var query = _dbContext.Subscribers.AsQueryable();

                // Proje filtresini uygula
                List<int>? projectIds = null;

                if (!string.IsNullOrEmpty(CurrentProjectName))
                {
                    projectIds = await _dbContext.Projects
                        .Where(p => p.ProjectName == CurrentProjectName)
                        .Select(p => p.Id)
                        .ToListAsync();

                    // If no project carries CurrentProjectName, this filter matches nothing and no
                    // subscriber is loaded.
                    query = query.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
                }

                // Sorting by name then surname fixes the final list order, because the in-memory
                // grouping below keeps groups in order of their first member.
                var subscribers = await query.OrderBy(s => s.Name).ThenBy(s => s.Surname).ToListAsync();

                var groupedSubscribers = subscribers
                    .GroupBy(s =>
                    {
                        var normalized = SubscriberLookupService.NormalizePhoneNumber(s.PhoneNumber);
                        // The raw number is the fallback grouping key when normalization yields
                        // nothing, so unnormalizable numbers group only with exact duplicates;
                        // a null or empty number gets a key of its own and is never grouped.
                        return string.IsNullOrEmpty(normalized) ? (string.IsNullOrEmpty(s.PhoneNumber) ? Guid.NewGuid().ToString() : s.PhoneNumber) : normalized;
                    })
                    .Select(g =>
                    {
                        // Each ordering key is a bool, so descending puts true first: a real name
                        // outranks a known identity number, which outranks a known address. For
                        // example, a record with a real name and identity "YOK" beats one with a
                        // placeholder name and a valid identity. The sort is stable, so ties keep
                        // name order.
                        var ordered = g.OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName($"{s.Name} {s.Surname}".Trim()))
                            .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.IdentityNo) && s.IdentityNo != "YOK")
                            .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.Address) && s.Address != "YOK")
                            .ToList();
                        var bestRecord = ordered.First();

                        // Blank or "YOK" fields on the best record are filled from lower-ranked
                        // records in rank order. A field is overwritten only while it is still
                        // unusable, so the first usable value wins. The values are written onto
                        // the best record's own object.
                        foreach (var other in ordered.Skip(1))
                        {
                            if (string.IsNullOrWhiteSpace(bestRecord.IdentityNo) || bestRecord.IdentityNo == "YOK")
                                bestRecord.IdentityNo = other.IdentityNo;
                            if (string.IsNullOrWhiteSpace(bestRecord.City) || bestRecord.City == "YOK")
                                bestRecord.City = other.City;
                            if (string.IsNullOrWhiteSpace(bestRecord.Operator) || bestRecord.Operator == "YOK")
                                bestRecord.Operator = other.Operator;
                        }
                        return bestRecord;
                    })
                    .ToList();

                // Every stored format of each number is added so that call and message rows match
                // whichever format they were saved in. Distinct keeps the Contains list small.
                var phoneNumbers = groupedSubscribers
                    .SelectMany(s => SubscriberLookupService.GetPhoneNumberVariations(s.PhoneNumber))
                    .Distinct()
                    .ToList();

                // CDR kayıtlarından irtibatları al
                var cdrQuery = _dbContext.GsmCalls
                    .Where(c => c.PhoneNumber != null && phoneNumbers.Contains(c.PhoneNumber) && !string.IsNullOrEmpty(c.OtherNumber));

                // Proje filtresini CDR kayıtlarına da uygula
                if (projectIds != null && projectIds.Any())
                {
                    // When a project name was set but no project matched, the subscriber query
                    // returned nothing, so phoneNumbers is already empty and this extra filter is
                    // not needed.
                    cdrQuery = cdrQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                }

                var cdrContacts = await cdrQuery
                    .Select(c => new { c.PhoneNumber, c.OtherNumber, c.OtherFullName })
                    .ToListAsync();

                // SMS kayıtlarından irtibatları al
                var smsQuery = _dbContext.Messages
                    .Where(m => m.PhoneNumber != null && phoneNumbers.Contains(m.PhoneNumber) && !string.IsNullOrEmpty(m.OtherNumber));

                // Proje filtresini SMS kayıtlarına da uygula
                if (projectIds != null && projectIds.Any())
                {
                    smsQuery = smsQuery.Where(m => m.ProjectId != null && projectIds.Contains(m.ProjectId.Value));
                }

                var smsContacts = await smsQuery
                    .Select(m => new { m.PhoneNumber, m.OtherNumber, m.OtherFullName })
                    .ToListAsync();

                // Eksik olmayan irtibatı bulunan numaraları bir HashSet'e topla
                var numbersWithCompleteContacts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // One complete contact from either calls or messages is enough to mark a number.
                foreach (var c in cdrContacts.Concat(smsContacts))
                {
                    if (!IsIncompleteContact(c.OtherNumber, c.OtherFullName))
                    {
                        var normalized = SubscriberLookupService.NormalizePhoneNumber(c.PhoneNumber);
                        numbersWithCompleteContacts.Add(string.IsNullOrEmpty(normalized) ? c.PhoneNumber ?? "" : normalized);
                    }
                }

                // Clearing first makes a reload replace the list instead of appending to it.
                AllSubscribers.Clear();
                foreach (var sub in groupedSubscribers)
                {
                    var normalized = SubscriberLookupService.NormalizePhoneNumber(sub.PhoneNumber);
                    bool hasCompleteContacts = numbersWithCompleteContacts.Contains(string.IsNullOrEmpty(normalized) ? (sub.PhoneNumber ?? "") : normalized);

                    AllSubscribers.Add(new SubscriberListItem
                    {
                        PhoneNumber = sub.PhoneNumber,
                        FullName = $"{sub.Name} {sub.Surname}".Trim(),
                        IdentityNo = sub.IdentityNo,
                        City = sub.City,
                        Operator = sub.Operator,
                        HasContacts = hasCompleteContacts
                    });
                }

                StatusMessage = $"{AllSubscribers.Count} abone yüklendi";
                // Raised by hand so that bindings on FilteredSubscribers read it again after the
                // bulk refill.
                OnPropertyChanged(nameof(FilteredSubscribers));
                Log.Information("Toplam {Count} abone yüklendi", AllSubscribers.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Aboneler yüklenirken hata oluştu");
                // An exception raised after the Clear leaves AllSubscribers empty or only partly
                // filled.
                StatusMessage = $"Hata: {ex.Message}";
            }
            finally
            {
                // IsLoading is reset in finally so it clears after both success and failure.
                IsLoading = false;
            }
        }
    }
}
