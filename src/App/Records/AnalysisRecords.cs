namespace App.Records
{
    /// <summary>
    /// One located call row as the co-location analysis reads it from the call, GPRS and WAP
    /// tables: the phone, the date text, the base fields and the coordinates.
    /// </summary>
    internal sealed record LocatedCall<TPhoneNumber, TCallDate, TBaseNo, TBaseCity, TBaseDistrict, TBaseNumber, TLatitude, TLongitude>(
        TPhoneNumber PhoneNumber, TCallDate CallDate, TBaseNo BaseNo, TBaseCity BaseCity, TBaseDistrict BaseDistrict,
        TBaseNumber BaseNumber, TLatitude Latitude, TLongitude Longitude);

    /// <summary>
    /// The records of one base: its key, first record, position, all records, the time span they
    /// cover and the numbers seen on it.
    /// </summary>
    internal sealed record LocationBatchRange<TKey, TFirst, TLatitude, TLongitude, TRecords, TMinDate, TMaxDate, TPhoneNumbers>(
        TKey Key, TFirst First, TLatitude Latitude, TLongitude Longitude, TRecords Records,
        TMinDate MinDate, TMaxDate MaxDate, TPhoneNumbers PhoneNumbers);
}
