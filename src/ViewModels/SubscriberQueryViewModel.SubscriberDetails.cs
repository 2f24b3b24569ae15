/*
 * Resolves a phone number to one Subscriber for display. Subscriber rows matching any variation of
 * the number are loaded, limited to the projects named CurrentProjectName when that name is set,
 * then ranked by completeness. The top row's blank or "YOK" fields are then filled from the other
 * rows. With no subscriber row, a Subscriber is built from the first matching GSM call record
 * under the same project scope; with neither, null is returned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Messages;
using GartaTro.UI.Services;
using GartaTro.UI.Services.ContactAnalysis;
using GartaTro.UI.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using CommunityToolkit.Mvvm.Messaging;

namespace GartaTro.UI.ViewModels
{
    /// <summary>
    /// Abone Sorgulama ViewModel
    /// </summary>
    public partial class SubscriberQueryViewModel : ObservableObject, IRecipient<DateFilterChangedMessage>
    {
        private async Task<Subscriber?> LoadSubscriberDetailsAsync(string phoneNumber)
        {
            // Matching on the variations lets a subscriber stored under a different form of the
            // number still be found.
            var phoneVars = SubscriberLookupService.GetPhoneNumberVariations(phoneNumber);

            IQueryable<Subscriber> subscriberQuery = _dbContext.Subscribers
                .Where(s => s.PhoneNumber != null && phoneVars.Contains(s.PhoneNumber));

            // Null means no project filter; the GSM fallback reuses this list so both searches
            // share the same scope.
            List<int>? projectIds = null;
            if (!string.IsNullOrEmpty(CurrentProjectName))
            {
                // A list is fetched because more than one project row may carry the same name.
                projectIds = await _dbContext.Projects
                    .Where(p => p.ProjectName == CurrentProjectName)
                    .Select(p => p.Id)
                    .ToListAsync();

                // If the project name matches no rows, no subscriber is found.
                subscriberQuery = subscriberQuery.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));
            }

            // The query runs here, so the ordering below, which calls IsPlaceholderName, runs in
            // memory.
            var allSubscribers = await subscriberQuery.ToListAsync();

            // Sorting a bool in descending order puts true first: rows with a real name come
            // first, then rows with an identity number, then rows with an address. A row with a
            // placeholder name but a full address still ranks below any row with a real name.
            var subscribers = allSubscribers
                .OrderByDescending(s => !SubscriberLookupService.IsPlaceholderName($"{s.Name} {s.Surname}".Trim()))
                .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.IdentityNo) && s.IdentityNo != "YOK")
                .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.Address) && s.Address != "YOK")
                .ToList();

            var selectedSubscriber = subscribers.FirstOrDefault();

            if (selectedSubscriber != null)
            {
                // The chosen row keeps each field that is not blank or "YOK". Otherwise it takes
                // the value from each later row in ranked order until it gets a value that is
                // neither. This changes the loaded entity object itself. QueryDateRange is only
                // checked for blank, not for "YOK".
                foreach (var other in subscribers.Skip(1))
                {
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.IdentityNo) || selectedSubscriber.IdentityNo == "YOK")
                        selectedSubscriber.IdentityNo = other.IdentityNo;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.Address) || selectedSubscriber.Address == "YOK")
                        selectedSubscriber.Address = other.Address;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.BirthDate) || selectedSubscriber.BirthDate == "YOK")
                        selectedSubscriber.BirthDate = other.BirthDate;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.BirthPlace) || selectedSubscriber.BirthPlace == "YOK")
                        selectedSubscriber.BirthPlace = other.BirthPlace;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.MotherName) || selectedSubscriber.MotherName == "YOK")
                        selectedSubscriber.MotherName = other.MotherName;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.FatherName) || selectedSubscriber.FatherName == "YOK")
                        selectedSubscriber.FatherName = other.FatherName;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.District) || selectedSubscriber.District == "YOK")
                        selectedSubscriber.District = other.District;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.City) || selectedSubscriber.City == "YOK")
                        selectedSubscriber.City = other.City;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.Operator) || selectedSubscriber.Operator == "YOK")
                        selectedSubscriber.Operator = other.Operator;
                    if (string.IsNullOrWhiteSpace(selectedSubscriber.QueryDateRange))
                        selectedSubscriber.QueryDateRange = other.QueryDateRange;
                }
                Log.Information("Abone bulundu: {PhoneNumber} - {Name} {Surname}", phoneNumber, selectedSubscriber.Name, selectedSubscriber.Surname);
                return selectedSubscriber;
            }

            Log.Information("Subscribers tablosunda bulunamadı, gsm_gorusme'den aranıyor: {PhoneNumber}", phoneNumber);

            // This fallback matches only the exact number as given, not its variations.
            IQueryable<CdrRecord> gsmQuery = _dbContext.GsmCalls
                .Where(c => c.OtherNumber == phoneNumber);

            // Uses the same project scope as the subscriber search.
            if (projectIds != null)
            {
                gsmQuery = gsmQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            }

            // Without an ordering, which of several matching call rows is used depends on the
            // order the database returns them in.
            var gsmCdrRecord = await gsmQuery
                .Select(c => new { c.OtherNumber, c.OtherFullName, c.OtherIdentityNo, c.BaseCity, c.BaseDistrict, c.BaseNo })
                .FirstOrDefaultAsync();

            if (gsmCdrRecord != null)
            {
                Log.Information("GSM kayıtlarından bulundu: {PhoneNumber} - {Name}", phoneNumber, gsmCdrRecord.OtherFullName ?? "YOK");

                // Fields with no GSM source are set to "YOK". The whole name goes into Name and
                // Surname stays empty.
                return new Subscriber
                {
                    PhoneNumber = gsmCdrRecord.OtherNumber ?? phoneNumber,
                    Name = gsmCdrRecord.OtherFullName ?? "YOK",
                    Surname = string.Empty,
                    IdentityNo = gsmCdrRecord.OtherIdentityNo ?? "YOK",
                    Address = "YOK",
                    BirthDate = "YOK",
                    BirthPlace = "YOK",
                    District = gsmCdrRecord.BaseDistrict ?? "YOK",
                    City = gsmCdrRecord.BaseCity ?? "YOK",
                    MotherName = "YOK",
                    FatherName = "YOK",
                    FileName = "GSM Kayıtları"
                };
            }

            Log.Warning("Numara hiçbir tabloda bulunamadı: {PhoneNumber}", phoneNumber);
            // Null tells the caller that neither table has the number.
            return null;
        }
    }
}
