namespace App.Records
{
    /// <summary>
    /// One call row reduced to the fields the collective analysis compares (owner, counterpart,
    /// date, type, saved name, duration).
    /// </summary>
    internal sealed record CallRecord<TPhoneNumber, TOtherNumber, TCallDate, TType, TOtherFullName, TDuration>(
        TPhoneNumber PhoneNumber, TOtherNumber OtherNumber, TCallDate CallDate, TType Type, TOtherFullName OtherFullName, TDuration Duration);

    /// <summary>
    /// A call seen from the target's side: the counterpart (normalized and as written), its saved
    /// name, the duration, the direction and the date.
    /// </summary>
    internal sealed record TargetCallRecord<TCounterpartNorm, TCounterpartRaw, TCounterpartFullName, TDuration, TIsIncoming, TCallDate>(
        TCounterpartNorm CounterpartNorm, TCounterpartRaw CounterpartRaw, TCounterpartFullName CounterpartFullName, TDuration Duration, TIsIncoming IsIncoming, TCallDate CallDate);

    /// <summary>
    /// One message row reduced to owner, counterpart, type, saved name and date.
    /// </summary>
    internal sealed record PhoneMessage<TPhoneNumber, TOtherNumber, TType, TOtherFullName, TMessageDate>(
        TPhoneNumber PhoneNumber, TOtherNumber OtherNumber, TType Type, TOtherFullName OtherFullName, TMessageDate MessageDate);

    /// <summary>
    /// A message seen from the target's side: the counterpart (normalized and as written), its saved
    /// name, the direction and the date.
    /// </summary>
    internal sealed record TargetMessageRecord<TCounterpartNorm, TCounterpartRaw, TCounterpartFullName, TIsIncoming, TMessageDate>(
        TCounterpartNorm CounterpartNorm, TCounterpartRaw CounterpartRaw, TCounterpartFullName CounterpartFullName, TIsIncoming IsIncoming, TMessageDate MessageDate);
}
