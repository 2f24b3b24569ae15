/*
 * Summarises one target subscriber's traffic with a single counterpart line: call counts and
 * durations in each direction, SMS counts and a total duration. The numeric fields sit behind
 * plain get/set properties with no validation or derivation. The read-only Text properties turn
 * each number into a display string for report cells.
 */
using App.Strings;

namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// HTS karşı hat özet kaydı.
    /// </summary>
    public class CounterpartCallSummary
    {
        private string targetSubscriberNumber = string.Empty;
        private string counterpartFullName = string.Empty;
        private string counterpartNumber = string.Empty;
        /// <summary>
        /// Stored apart from the outgoing and incoming durations, and nothing here adds them
        /// together, so the code that fills this record decides how the total relates to them.
        /// </summary>
        private long totalDurationSeconds;
        private int outgoingCallCount;
        private long outgoingDurationSeconds;
        private int incomingCallCount;
        private long incomingDurationSeconds;
        private int sentSmsCount;
        private int receivedSmsCount;

        public string TargetSubscriberNumber
        {
            get => targetSubscriberNumber;
            set => targetSubscriberNumber = value;
        }

        public string CounterpartFullName
        {
            get => counterpartFullName;
            set => counterpartFullName = value;
        }

        public string CounterpartNumber
        {
            get => counterpartNumber;
            set => counterpartNumber = value;
        }

        public long TotalDurationSeconds
        {
            get => totalDurationSeconds;
            set => totalDurationSeconds = value;
        }

        public int OutgoingCallCount
        {
            get => outgoingCallCount;
            set => outgoingCallCount = value;
        }

        public long OutgoingDurationSeconds
        {
            get => outgoingDurationSeconds;
            set => outgoingDurationSeconds = value;
        }

        public int IncomingCallCount
        {
            get => incomingCallCount;
            set => incomingCallCount = value;
        }

        public long IncomingDurationSeconds
        {
            get => incomingDurationSeconds;
            set => incomingDurationSeconds = value;
        }

        public int SentSmsCount
        {
            get => sentSmsCount;
            set => sentSmsCount = value;
        }

        public int ReceivedSmsCount
        {
            get => receivedSmsCount;
            set => receivedSmsCount = value;
        }

        /// <summary>
        /// Each Text property shows the number only when it is above zero. Zero and negative values
        /// both fall back to the StringTable placeholder, so three sent messages read "3" and none
        /// reads as the placeholder.
        /// </summary>
        public string SentSmsText => SentSmsCount > 0 ? SentSmsCount.ToString() : StringTable.CachedString674();
        public string ReceivedSmsText => ReceivedSmsCount > 0 ? ReceivedSmsCount.ToString() : StringTable.CachedString674();
        public string OutgoingCallText => OutgoingCallCount > 0 ? OutgoingCallCount.ToString() : StringTable.CachedString674();
        /// <summary>
        /// Durations are written as raw seconds through ToString, with no conversion to minutes or
        /// hours, so 125 seconds appears as "125".
        /// </summary>
        public string OutgoingDurationText => OutgoingDurationSeconds > 0 ? OutgoingDurationSeconds.ToString() : StringTable.CachedString674();
        public string IncomingCallText => IncomingCallCount > 0 ? IncomingCallCount.ToString() : StringTable.CachedString674();
        public string IncomingDurationText => IncomingDurationSeconds > 0 ? IncomingDurationSeconds.ToString() : StringTable.CachedString674();
        public string TotalDurationText => TotalDurationSeconds > 0 ? TotalDurationSeconds.ToString() : StringTable.CachedString674();
    }
}
