/*
 * Holds one subscriber's set of target numbers and an owner number, and uses them to filter and
 * reshape raw call, SMS and base-number rows. The Involves and Matches checks test whether a row's
 * numbers are in the target set. The Normalize methods then turn a row into a record seen from the
 * target's side, holding the counterpart number, its normalized form and the direction. The
 * IsExternal checks run on those normalized records and reject rows whose normalized counterpart
 * is empty or equals OwnerNumber. TargetNumbers must be assigned before any check that reaches it.
 */
using System.Collections.Generic;
using App.Records;
using GartaTro.UI.Services.ContactAnalysis;

namespace GartaTro.UI.Services.Analysis;

public partial class CollectiveAnalysisService
{
    private sealed class SubscriberContext
    {
        /// <summary>
        /// Starts as null behind the null-forgiving operator, so a check that reaches Contains
        /// throws until this set is assigned.
        /// </summary>
        public HashSet<string> TargetNumbers = null!;
        /// <summary>
        /// Compared by plain string equality with normalized counterparts; when null, only empty
        /// counterparts are rejected.
        /// </summary>
        public string? OwnerNumber;

        internal bool MatchesTargetCall(CallRecord<string, string, string, string, string, string> row)
        {
            // Unlike InvolvesTargetCall, only the row's own number counts, and a blank call date
            // rejects the row.
            return row.PhoneNumber != null && TargetNumbers.Contains(row.PhoneNumber) && !string.IsNullOrWhiteSpace(row.CallDate);
        }

        internal bool InvolvesTargetCall(CallRecord<string, string, string, string, string, string> row)
        {
            return row.PhoneNumber != null && TargetNumbers.Contains(row.PhoneNumber)
                || row.OtherNumber != null && TargetNumbers.Contains(row.OtherNumber);
        }

        internal TargetCallRecord<string, string, string, string, bool, string> NormalizeCallRecord(CallRecord<string, string, string, string, string, string> row)
        {
            // When both numbers are targets, the row is read from the PhoneNumber side; when
            // neither is, PhoneNumber becomes the counterpart.
            bool isTargetSide = row.PhoneNumber != null && TargetNumbers.Contains(row.PhoneNumber);
            string? counterpart = isTargetSide ? row.OtherNumber : row.PhoneNumber;
            string counterpartNorm = NormalizeNumber(counterpart);
            // The flag is inverted when the target is OtherNumber: a row whose type counts as
            // incoming for the counterpart becomes outgoing for the target.
            bool isIncoming = isTargetSide
                ? ContactRecordMatcherService.IsIncomingCallType(row.Type)
                : !ContactRecordMatcherService.IsIncomingCallType(row.Type);
            // A null counterpart is stored as an empty string, and OtherFullName is kept only from
            // the target side.
            return new TargetCallRecord<string, string, string, string, bool, string>(
                counterpartNorm,
                counterpart ?? string.Empty,
                isTargetSide ? row.OtherFullName : null,
                row.Duration,
                isIncoming,
                row.CallDate);
        }

        internal bool IsExternalCounterpart(TargetCallRecord<string, string, string, string, bool, string> row)
        {
            return !string.IsNullOrEmpty(row.CounterpartNorm) && row.CounterpartNorm != OwnerNumber;
        }

        internal bool InvolvesTargetSms(PhoneMessage<string, string, string, string, string> row)
        {
            return row.PhoneNumber != null && TargetNumbers.Contains(row.PhoneNumber)
                || row.OtherNumber != null && TargetNumbers.Contains(row.OtherNumber);
        }

        internal TargetMessageRecord<string, string, string, bool, string> NormalizeSmsRecord(PhoneMessage<string, string, string, string, string> row)
        {
            // Mirrors NormalizeCallRecord, using the SMS type check and the message date, with no
            // duration.
            bool isTargetSide = row.PhoneNumber != null && TargetNumbers.Contains(row.PhoneNumber);
            string? counterpart = isTargetSide ? row.OtherNumber : row.PhoneNumber;
            string counterpartNorm = NormalizeNumber(counterpart);
            bool isIncoming = isTargetSide
                ? ContactRecordMatcherService.IsIncomingSmsType(row.Type)
                : !ContactRecordMatcherService.IsIncomingSmsType(row.Type);
            return new TargetMessageRecord<string, string, string, bool, string>(
                counterpartNorm,
                counterpart ?? string.Empty,
                isTargetSide ? row.OtherFullName : null,
                isIncoming,
                row.MessageDate);
        }

        internal bool IsExternalSmsCounterpart(TargetMessageRecord<string, string, string, bool, string> row)
        {
            return !string.IsNullOrEmpty(row.CounterpartNorm) && row.CounterpartNorm != OwnerNumber;
        }

        internal bool MatchesBaseNumber(BaseNumberRecord row)
        {
            // Only the row's own number is matched, and a blank base number rejects the row.
            return row.PhoneNumber != null && TargetNumbers.Contains(row.PhoneNumber) && !string.IsNullOrWhiteSpace(row.BaseNumber);
        }
    }
}
