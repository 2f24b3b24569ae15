/*
 * Holds one call-record event with its time, event type and badge styling, both parties, device
 * identifiers, duration, cell and location, coordinates, status and timeline placement. Every
 * stored member is a plain settable property with no validation. Display strings start from
 * StringTable defaults, identifiers start empty, and names and coordinates start null. The only
 * computed member is HasCoordinates. Paired values such as DateObj and DateString, or
 * DurationSeconds and DurationFormatted, are stored independently, so whoever fills a record must
 * set both halves.
 */
using System;
using App.Strings;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Tek bir HTS kaydını temsil eder (timeline, harita ve tablo için tek kaynak).
/// </summary>
public class ForensicRecord
{
    private long _id;
    public long Id
    {
        get => _id;
        set => _id = value;
    }

    /// <summary>
    /// Nullable, so a record can carry only the text form. Nothing here parses DateString into it
    /// or formats it back.
    /// </summary>
    private DateTime? _dateObj;
    public DateTime? DateObj
    {
        get => _dateObj;
        set => _dateObj = value;
    }

    private string _dateString = string.Empty;
    public string DateString
    {
        get => _dateString;
        set => _dateString = value;
    }

    private string _eventType = StringTable.Forensic_UiString_5();
    public string EventType
    {
        get => _eventType;
        set => _eventType = value;
    }

    private string _eventTypeIcon = StringTable.Shared_UiString_105();
    public string EventTypeIcon
    {
        get => _eventTypeIcon;
        set => _eventTypeIcon = value;
    }

    private string _eventTypeBadgeBg = StringTable.Forensic_UiString_2();
    public string EventTypeBadgeBg
    {
        get => _eventTypeBadgeBg;
        set => _eventTypeBadgeBg = value;
    }

    private string _eventTypeBadgeFg = StringTable.Chip_UiString_19();
    public string EventTypeBadgeFg
    {
        get => _eventTypeBadgeFg;
        set => _eventTypeBadgeFg = value;
    }

    private string _sourceNumber = string.Empty;
    public string SourceNumber
    {
        get => _sourceNumber;
        set => _sourceNumber = value;
    }

    /// <summary>
    /// Names start null while numbers start empty, so code that displays a name must handle null.
    /// </summary>
    private string _sourceName;
    public string SourceName
    {
        get => _sourceName;
        set => _sourceName = value;
    }

    private string _direction = StringTable.Forensic_UiString_14();
    public string Direction
    {
        get => _direction;
        set => _direction = value;
    }

    private string _directionColor = StringTable.Chip_UiString_19();
    public string DirectionColor
    {
        get => _directionColor;
        set => _directionColor = value;
    }

    private string _destinationNumber = string.Empty;
    public string DestinationNumber
    {
        get => _destinationNumber;
        set => _destinationNumber = value;
    }

    private string _destinationName;
    public string DestinationName
    {
        get => _destinationName;
        set => _destinationName = value;
    }

    private bool _isUnknownContact;
    public bool IsUnknownContact
    {
        get => _isUnknownContact;
        set => _isUnknownContact = value;
    }

    private string _imei = string.Empty;
    public string IMEI
    {
        get => _imei;
        set => _imei = value;
    }

    private string _imsi = string.Empty;
    public string IMSI
    {
        get => _imsi;
        set => _imsi = value;
    }

    /// <summary>
    /// DurationFormatted keeps its StringTable default until set explicitly. Changing this value
    /// does not update it.
    /// </summary>
    private int _durationSeconds;
    public int DurationSeconds
    {
        get => _durationSeconds;
        set => _durationSeconds = value;
    }

    private string _durationFormatted = StringTable.Forensic_UiString_9();
    public string DurationFormatted
    {
        get => _durationFormatted;
        set => _durationFormatted = value;
    }

    private string _cellId = string.Empty;
    public string CellId
    {
        get => _cellId;
        set => _cellId = value;
    }

    private string _locationName = string.Empty;
    public string LocationName
    {
        get => _locationName;
        set => _locationName = value;
    }

    private string _baseAddress = string.Empty;
    public string BaseAddress
    {
        get => _baseAddress;
        set => _baseAddress = value;
    }

    /// <summary>
    /// Latitude and Longitude are independent. HasCoordinates needs both, so a record with only one
    /// of them is treated as having no coordinates.
    /// </summary>
    private double? _latitude;
    public double? Latitude
    {
        get => _latitude;
        set => _latitude = value;
    }

    private double? _longitude;
    public double? Longitude
    {
        get => _longitude;
        set => _longitude = value;
    }

    private string _ipAddress = string.Empty;
    public string IpAddress
    {
        get => _ipAddress;
        set => _ipAddress = value;
    }

    private string _status = StringTable.Forensic_UiString_12();
    public string Status
    {
        get => _status;
        set => _status = value;
    }

    private string _statusDotColor = StringTable.Shared_UiString_113();
    public string StatusDotColor
    {
        get => _statusDotColor;
        set => _statusDotColor = value;
    }

    /// <summary>
    /// The timeline fields are only stored here and are filled by whatever lays out the timeline.
    /// IsAboveLine starts true, so unplaced records default to above the line.
    /// </summary>
    private int _timelineIndex;
    public int TimelineIndex
    {
        get => _timelineIndex;
        set => _timelineIndex = value;
    }

    private double _timelinePositionPercent;
    public double TimelinePositionPercent
    {
        get => _timelinePositionPercent;
        set => _timelinePositionPercent = value;
    }

    private bool _isAboveLine = true;
    public bool IsAboveLine
    {
        get => _isAboveLine;
        set => _isAboveLine = value;
    }

    /// <summary>
    /// The formatted time strings start empty and are not computed from DateObj.
    /// </summary>
    private string _formattedShortTime = string.Empty;
    public string FormattedShortTime
    {
        get => _formattedShortTime;
        set => _formattedShortTime = value;
    }

    private string _formattedTimelineHeader = string.Empty;
    public string FormattedTimelineHeader
    {
        get => _formattedTimelineHeader;
        set => _formattedTimelineHeader = value;
    }

    /// <summary>
    /// Checks only that both values are present, so a point at 0, 0 still counts as having
    /// coordinates.
    /// </summary>
    public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue;
}
