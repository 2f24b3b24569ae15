/*
 * Holds the fields of a court or prosecutor record for phone-record permission or expert
 * assignment, all as plain settable strings. AllowedDaysText starts from a StringTable default.
 * Every other field starts as null, so readers must handle null before calling string methods on
 * them.
 */
using App.Strings;

namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Adli makamlardan (Acil Ceza Hakimliği, Savcılık vb.) gelen HTS izni / EYS görevlendirmesi verilerini tutar.
/// </summary>
public class CourtRecordData
{
    private string _courtName;
    public string CourtName
    {
        get => _courtName;
        set => _courtName = value;
    }

    private string _courtCity;
    public string CourtCity
    {
        get => _courtCity;
        set => _courtCity = value;
    }

    private string _caseNo;
    public string CaseNo
    {
        get => _caseNo;
        set => _caseNo = value;
    }

    private string _complainant;
    public string Complainant
    {
        get => _complainant;
        set => _complainant = value;
    }

    private string _defendantsText;
    public string DefendantsText
    {
        get => _defendantsText;
        set => _defendantsText = value;
    }

    private string _crimeType;
    public string CrimeType
    {
        get => _crimeType;
        set => _crimeType = value;
    }

    private string _crimeDateText;
    public string CrimeDateText
    {
        get => _crimeDateText;
        set => _crimeDateText = value;
    }

    private string _assignmentDateText;
    public string AssignmentDateText
    {
        get => _assignmentDateText;
        set => _assignmentDateText = value;
    }

    /// <summary>
    /// The only field with a non-null default, so it shows text even when nothing was read into it.
    /// </summary>
    private string _allowedDaysText = StringTable.Court_UiString_24();
    public string AllowedDaysText
    {
        get => _allowedDaysText;
        set => _allowedDaysText = value;
    }

    private string _expertName;
    public string ExpertName
    {
        get => _expertName;
        set => _expertName = value;
    }

    private string _courtDecreeText;
    public string CourtDecreeText
    {
        get => _courtDecreeText;
        set => _courtDecreeText = value;
    }

    private string _incidentDetailsText;
    public string IncidentDetailsText
    {
        get => _incidentDetailsText;
        set => _incidentDetailsText = value;
    }

    /// <summary>
    /// RawText and SourceFileName are stored as given. No member here derives the other fields from
    /// them or keeps them in step.
    /// </summary>
    private string _rawText;
    public string RawText
    {
        get => _rawText;
        set => _rawText = value;
    }

    private string _sourceFileName;
    public string SourceFileName
    {
        get => _sourceFileName;
        set => _sourceFileName = value;
    }
}
