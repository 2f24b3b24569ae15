using System.Text;

namespace GartaTro.UI.Helpers;

/// <summary>
/// UTF-8 metni yanlis encoding ile okundugunda olusan mojibake kirilimlarini duzeltir.
///
/// Tipik bozulma: UTF-8 baytlari Windows-1252/Latin-1 gibi tek bayt encoding ile
/// okunursa her Turkce harf iki veya uc karaktere bolunur.
/// Bu helper metni karakter karakter tarayip bu dizileri yeniden tek karaktere cevirir.
/// </summary>
public static class TurkishMojibakeHelper
{
    /// <summary>
    /// Metin icinde mojibake imzasi var mi.
    /// </summary>
    public static bool MayContainMojibake(string? input)
    {
        // Null or empty input is treated as clean and returned unchanged by RepairMojibake.
        if (string.IsNullOrEmpty(input))
            return false;

        // One suspicious character is enough to return true, so correct Latin text such as "Ä" in
        // a German word also triggers a repair attempt.
        foreach (char ch in input)
        {
            // Turkce ve ilgili Latin-1/Unicode bozulma bolgeleri
            if (ch == 'Ã' ||  // C3 = Latin-1 icin UTF-8 lead byte (odak: ç, ö, ü)
                ch == 'Ä' ||  // C4 = Latin-1 icin UTF-8 lead byte (odak: ğ, ı)
                ch == 'Å' ||  // C5 = Latin-1 icin UTF-8 lead byte (odak: ş)
                ch == 'Â' ||  // C2 = Latin-1 icin UTF-8 lead byte
                ch == 'â' ||  // E2 = Latin-1 icin UTF-8 lead byte
                (ch >= '\u0080' && ch <= '\u009F'))  // 80-9F: C1 kontrol karakterleri
                return true;
        }

        return false;
    }

    /// <summary>
    /// Bozulmus Turkce metni duzeltir.
    /// </summary>
    public static string? RepairMojibake(string? input)
    {
        // Input without these signature characters is returned as the same instance, so nothing is
        // allocated.
        if (string.IsNullOrEmpty(input) || !MayContainMojibake(input))
            return input;

        var result = new StringBuilder(input!.Length);
        int i = 0;
        int len = input!.Length;
        bool anyReplaced = false;

        while (i < len)
        {
            char c = input[i];
            byte b1, b2;

            // 2 baytlik UTF-8: U+0080..U+07FF (lead byte C2..DF)
            // Turkce icin ornek: ç = U+00E7 = UTF-8: C3 A7
            if (c >= '\u00C2' && c <= 'ß' && !(i + 1 >= len) && TryGetUtf8Byte(input[i + 1], out b1))
            {
                // Example: 'Ã' (0xC3) followed by '§' (0xA7) gives ((0x03)<<6)|0x27 = 0xE7, which
                // is 'ç'.
                int decoded = (((byte)c & 0x1F) << 6) | (b1 & 0x3F);
                // Values below 0x80 would be overlong encodings, so the pair is not merged and
                // falls through.
                if (decoded >= 0x80)
                {
                    result.Append((char)decoded);
                    i += 2;
                    anyReplaced = true;
                    continue;
                }
            }

            // 3 baytlik UTF-8: U+0800..U+FFFF (lead byte E0..EF)
            // Ornek: € = U+20AC = UTF-8: E2 82 AC
            if (c >= 'à' && c <= 'ï' && i + 2 < len &&
                TryGetUtf8Byte(input[i + 1], out b1) &&
                TryGetUtf8Byte(input[i + 2], out b2))
            {
                // Example: 'â' (0xE2), '€' (0x80) and '¬' (0xAC) give 0x2000|0x0000|0x2C = 0x202C.
                int decoded = (((byte)c & 0x0F) << 12)
                            | ((b1 & 0x3F) << 6)
                            | (b2 & 0x3F);
                // Surrogate code points cannot stand alone in a string, so they are left as the
                // original characters.
                if (decoded >= 0x800 && !char.IsSurrogate((char)decoded))
                {
                    result.Append((char)decoded);
                    i += 3;
                    anyReplaced = true;
                    continue;
                }
            }

            // Eslesmeyen tek basina kalan lead byte'lar Turkce buyuk harf kabul edilir
            if (c == 'Å')
            {
                // "Å" (C5) tek basina -> Ş
                result.Append('Ş');
                // These single-character fallbacks run only when no pair or triple decoded at this
                // position.
                i++;
                anyReplaced = true;
                continue;
            }

            if (c == 'Ä')
            {
                // "Ä" (C4) tek basina -> Ğ
                result.Append('Ğ');
                i++;
                anyReplaced = true;
                continue;
            }

            if (c == 'Ã')
            {
                // "Ã" (C3) tek basina -> Ç
                result.Append('Ç');
                i++;
                anyReplaced = true;
                continue;
            }

            // C1 kontrol karakterleri (80-9F): atlanir
            if (c >= '\u0080' && c <= '\u009F')
            {
                // Stray C1 control characters are dropped from the output rather than copied.
                i++;
                anyReplaced = true;
                continue;
            }

            result.Append(c);
            i++;
        }

        // The original instance is returned when the scan changed nothing.
        return anyReplaced ? result.ToString() : input;
    }

    /// <summary>
    /// UTF-8 continuation byte (80-BF) çıkartır.
    /// </summary>
    private static bool TryGetUtf8Byte(char c, out byte result)
    {
        // Latin-1 reading: characters U+0080..U+00BF map directly to continuation bytes.
        if (c >= '\u0080' && c <= '\u00BF')
        {
            result = (byte)c;
            return true;
        }

        // Windows-1252 ek mapping: 80-9F araligindaki baytlarin Windows-1252 karsiliklari
        result = c switch
        {
            '€' => 0x80,
            '‚' => 0x82,
            'ƒ' => 0x83,
            '„' => 0x84,
            '…' => 0x85,
            '†' => 0x86,
            '‡' => 0x87,
            'ˆ' => 0x88,
            '‰' => 0x89,
            'Š' => 0x8A,
            '‹' => 0x8B,
            'Œ' => 0x8C,
            'Ž' => 0x8E,
            '‘' => 0x91,
            '’' => 0x92,
            '“' => 0x93,
            '”' => 0x94,
            '•' => 0x95,
            '–' => 0x96,
            '—' => 0x97,
            '˜' => 0x98,
            '™' => 0x99,
            'š' => 0x9A,
            '›' => 0x9B,
            'œ' => 0x9C,
            'ž' => 0x9E,
            'Ÿ' => 0x9F,
            _ => 0x00
        };

        // 0x00 doubles as the "no match" marker; it can never be a continuation byte, so there is
        // no ambiguity.
        return result != 0x00;
    }
}
