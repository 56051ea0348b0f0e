/*
 * Turns a number into Vietnamese words: the input is read as a double, its absolute value is
 * rounded up to a whole number, and that whole number is spelled out from its decimal digits.
 * ConvertToText is the entry point; TryToDouble reads the input and DocSoRaChu2 does the spelling,
 * splitting the digits into groups of three read as hundreds, tens and units, each followed by a
 * scale word for thousand, million or billion. Input that cannot be read, or whose rounded value
 * has more than 12 digits, yields an empty string.
 */
using System;
using System.Globalization;

namespace Sydara.Components.Shared
{
    public static class NumberToTextConverter
    {
        /// <summary>
        /// Any fraction counts as a whole unit and the sign is dropped, so 12.3 becomes 13 and -4.2
        /// becomes 5, both spelled as positive whole numbers; unreadable input, including null,
        /// gives an empty string.
        /// </summary>
        public static string ConvertToText(object num)
        {
            if (!TryToDouble(num, out var d))
                return "";

            // VBA: Math.Ceiling(Math.Abs(num))
            var n = Math.Ceiling(Math.Abs(d));

            return DocSoRaChu2(n);
        }

        /// <summary>
        /// Returns false only when the value is null or neither parse accepts its text form, and
        /// value is 0 whenever false is returned.
        /// </summary>
        private static bool TryToDouble(object? num, out double value)
        {
            value = 0d;
            if (num is null) return false;

            // double and decimal are taken directly without going through text.
            switch (num)
            {
                case double x: value = x; return true;
                case decimal x: value = (double)x; return true;
            }

            // Every other type, including int and string, is turned into invariant-culture text
            // first; a null from Convert.ToString becomes empty, which both parses reject.
            var s = Convert.ToString(num, CultureInfo.InvariantCulture) ?? "";
            // Thousands separators are excluded so a comma is not silently dropped: "1,5" fails
            // this invariant parse and falls to the current-culture parse, which in a culture
            // using a comma as the decimal separator reads it as 1.5.
            if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                return true;

            // fallback theo current culture
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return true;

            return false;
        }

        /// <summary>
        /// Spells out a non-negative whole number of up to 12 digits. Each three-digit group
        /// follows one pattern: the hundreds digit plus Trăm, then Lẻ when the tens digit is zero
        /// but the units digit is not, then the tens as Mười for one or the digit name plus Mươi
        /// otherwise, then the units digit, using Mốt for a one that follows a tens digit above
        /// one.
        /// </summary>
        private static string DocSoRaChu2(double num)
        {
            // VBA Dim DocSo(9) As String -> .NET: 10 phần tử chỉ số 0..9
            string[] DocSo =
            {
                // 0..9 y như VBA (chú ý không có phần tử index 10)
                "Không", "Một", "Hai", "Ba", "Bốn", "Năm", "Sáu", "Bảy", "Tám", "Chín"
            };

            // Collects the words; each case below appends to it from the highest digit down.
            var chu = "";

            // VBA: Len(CStr(num))
            var s = num.ToString(CultureInfo.InvariantCulture) ?? "";
            // Above about 1e15, double prints in exponent form ("1E+15"), which is turned away
            // along with the length limit, so the digit parse below only sees plain digits.
            if (s.Length > 12 || s.Contains('E')) return ""; // VBA gán "" nếu > 12

            // so[k] là chữ số thứ k tính từ trái sang (so[0] là chữ số cao nhất)
            var so = new int[s.Length];
            for (var k = 0; k < s.Length; k++)
            {
                // Each character must be a digit; a '.' or 'E' here would throw, which the ceiling
                // and the checks above keep out.
                so[k] = int.Parse(s.Substring(k, 1), CultureInfo.InvariantCulture);
            }

            // The digit count picks the case; lengths 1 to 3 spell a single group, and longer
            // numbers read a leading group of one, two or three digits followed by full
            // three-digit groups, so a seven-digit number reads a one-digit million group and then
            // two full groups.
            switch (so.Length)
            {
                // A single digit, including 0, is just its name: 0 gives Không.
                case 1:
                    chu = DocSo[so[0]];
                    break;

                case 2:
                    // Ten to nineteen start with Mười; other tens use the digit name plus Mươi, so
                    // 20 starts with Hai Mươi.
                    chu = (so[0] == 1) ? chu + " Mười" : chu + " " + DocSo[so[0]] + " Mươi";
                    // A zero units digit adds nothing; 21 ends with Mốt while 11 ends with Một,
                    // since Mốt only follows a tens digit above one.
                    if (so[1] != 0)
                        chu = (so[1] == 1) ? (so[0] == 1 ? chu + " " + DocSo[so[1]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[1]];
                    break;

                case 3:
                    // Worked example 105: Một Trăm, then Lẻ because the tens digit is 0 and the
                    // units digit is not, then Năm, giving Một Trăm Lẻ Năm; 121 gives Một Trăm Hai
                    // Mươi Mốt and 111 gives Một Trăm Mười Một.
                    chu = chu + DocSo[so[0]] + " Trăm";
                    if (so[1] == 0 && so[2] != 0)
                        chu += " Lẻ";
                    else if (so[1] != 0)
                        chu = (so[1] == 1) ? chu + " Mười" : chu + " " + DocSo[so[1]] + " Mươi";

                    // The Mốt form is used only when the tens digit is two or more; after a zero
                    // or one tens digit a units 1 is read Một.
                    if (so[2] != 0)
                        chu = (so[2] == 1) ? ((so[1] == 1 || so[1] == 0) ? chu + " " + DocSo[so[2]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[2]];
                    break;

                case 4:
                    // The thousands digit comes first, then the last three digits are read as one
                    // hundreds group.
                    chu = chu + DocSo[so[0]] + " Nghìn";
                    // The hundreds word, even Không Trăm for a zero hundreds digit, is written
                    // only when the last three digits are not all zero: 3000 gives just Ba Nghìn,
                    // while 2005 gives Hai Nghìn Không Trăm Lẻ Năm.
                    if (so[1] != 0 || so[2] != 0 || so[3] != 0)
                        chu = chu + " " + DocSo[so[1]] + " Trăm";
                    if (so[2] == 0 && so[3] != 0)
                        chu += " Lẻ";
                    else if (so[2] != 0)
                        chu = (so[2] == 1) ? chu + " Mười" : chu + " " + DocSo[so[2]] + " Mươi";

                    if (so[3] != 0)
                        chu = (so[3] == 1) ? ((so[2] == 1 || so[2] == 0) ? chu + " " + DocSo[so[3]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[3]];
                    break;

                case 5:
                    // Five digits: the first two form a tens-and-units group read like the
                    // two-digit case, then Nghìn, then the last three digits as in the four-digit
                    // case, so 21000 yields the words Hai Mươi Mốt Nghìn.
                    var head5 = (so[0] == 1) ? chu + " Mười" : chu + " " + DocSo[so[0]] + " Mươi";
                    if (so[1] != 0)
                        head5 = (so[1] == 1) ? (so[0] == 1 ? head5 + " " + DocSo[so[1]] : head5 + " Mốt")
                                             : head5 + " " + DocSo[so[1]];
                    chu = head5 + " Nghìn";
                    // As in the four-digit case, the hundreds of the last group are written only
                    // if that group is non-zero.
                    if (so[2] != 0 || so[3] != 0 || so[4] != 0)
                        chu = chu + " " + DocSo[so[2]] + " Trăm";
                    if (so[3] == 0 && so[4] != 0)
                        chu += " Lẻ";
                    else if (so[3] != 0)
                        chu = (so[3] == 1) ? chu + " Mười" : chu + " " + DocSo[so[3]] + " Mươi";

                    if (so[4] != 0)
                        chu = (so[4] == 1) ? ((so[3] == 1 || so[3] == 0) ? chu + " " + DocSo[so[4]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[4]];
                    break;

                case 6:
                    // Six digits: the first three form a full hundreds group before Nghìn, read
                    // exactly like the three-digit case.
                    var head6 = chu + DocSo[so[0]] + " Trăm";
                    if (so[1] == 0 && so[2] != 0)
                        head6 += " Lẻ";
                    else if (so[1] != 0)
                        head6 = (so[1] == 1) ? head6 + " Mười" : head6 + " " + DocSo[so[1]] + " Mươi";

                    if (so[2] != 0)
                        head6 = (so[2] == 1) ? ((so[1] == 1 || so[1] == 0) ? head6 + " " + DocSo[so[2]] : head6 + " Mốt")
                                             : head6 + " " + DocSo[so[2]];

                    // Nghìn is always added after the leading group, which is never all zero
                    // because it holds the highest digit.
                    chu = head6 + " Nghìn";
                    if (so[3] != 0 || so[4] != 0 || so[5] != 0)
                        chu = chu + " " + DocSo[so[3]] + " Trăm";
                    if (so[4] == 0 && so[5] != 0)
                        chu += " Lẻ";
                    else if (so[4] != 0)
                        chu = (so[4] == 1) ? chu + " Mười" : chu + " " + DocSo[so[4]] + " Mươi";

                    if (so[5] != 0)
                        chu = (so[5] == 1) ? ((so[4] == 1 || so[4] == 0) ? chu + " " + DocSo[so[5]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[5]];
                    break;

                case 7:
                    // Seven digits: one digit plus Triệu, then a thousands group and a units
                    // group, each read as in the four-digit case.
                    chu = chu + DocSo[so[0]] + " Triệu";
                    if (so[1] != 0 || so[2] != 0 || so[3] != 0)
                        chu = chu + " " + DocSo[so[1]] + " Trăm";
                    if (so[2] == 0 && so[3] != 0)
                        chu += " Lẻ";
                    else if (so[2] != 0)
                        chu = (so[2] == 1) ? chu + " Mười" : chu + " " + DocSo[so[2]] + " Mươi";

                    if (so[3] != 0)
                        chu = (so[3] == 1) ? ((so[2] == 1 || so[2] == 0) ? chu + " " + DocSo[so[3]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[3]];
                    // Nghìn follows the middle group only when it is non-zero, so 1,000,000 gives
                    // Một Triệu and 1,005,000 gives Một Triệu Không Trăm Lẻ Năm Nghìn.
                    if (so[1] != 0 || so[2] != 0 || so[3] != 0)
                        chu += " Nghìn";

                    if (so[4] != 0 || so[5] != 0 || so[6] != 0)
                        chu = chu + " " + DocSo[so[4]] + " Trăm";
                    if (so[5] == 0 && so[6] != 0)
                        chu += " Lẻ";
                    else if (so[5] != 0)
                        chu = (so[5] == 1) ? chu + " Mười" : chu + " " + DocSo[so[5]] + " Mươi";

                    if (so[6] != 0)
                        chu = (so[6] == 1) ? ((so[5] == 1 || so[5] == 0) ? chu + " " + DocSo[so[6]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[6]];
                    break;
                case 8:
                    // Eight digits: a two-digit leading group before Triệu, read like the
                    // five-digit head, followed by the same thousands and units groups as the
                    // seven-digit case.
                    var head8 = (so[0] == 1) ? chu + " Mười" : chu + " " + DocSo[so[0]] + " Mươi";
                    if (so[1] != 0)
                        head8 = (so[1] == 1) ? (so[0] == 1 ? head8 + " " + DocSo[so[1]] : head8 + " Mốt")
                                             : head8 + " " + DocSo[so[1]];
                    chu = head8 + " Triệu";
                    if (so[2] != 0 || so[3] != 0 || so[4] != 0)
                        chu = chu + " " + DocSo[so[2]] + " Trăm";
                    if (so[3] == 0 && so[4] != 0)
                        chu += " Lẻ";
                    else if (so[3] != 0)
                        chu = (so[3] == 1) ? chu + " Mười" : chu + " " + DocSo[so[3]] + " Mươi";

                    if (so[4] != 0)
                        chu = (so[4] == 1) ? ((so[3] == 1 || so[3] == 0) ? chu + " " + DocSo[so[4]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[4]];
                    if (so[2] != 0 || so[3] != 0 || so[4] != 0)
                        chu += " Nghìn";

                    if (so[5] != 0 || so[6] != 0 || so[7] != 0)
                        chu = chu + " " + DocSo[so[5]] + " Trăm";
                    if (so[6] == 0 && so[7] != 0)
                        chu += " Lẻ";
                    else if (so[6] != 0)
                        chu = (so[6] == 1) ? chu + " Mười" : chu + " " + DocSo[so[6]] + " Mươi";

                    if (so[7] != 0)
                        chu = (so[7] == 1) ? ((so[6] == 1 || so[6] == 0) ? chu + " " + DocSo[so[7]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[7]];
                    break;
                case 9:
                    // Nine digits: a three-digit leading group before Triệu, read like the
                    // six-digit head.
                    var head9 = chu + DocSo[so[0]] + " Trăm";
                    if (so[1] == 0 && so[2] != 0)
                        head9 += " Lẻ";
                    else if (so[1] != 0)
                        head9 = (so[1] == 1) ? head9 + " Mười" : head9 + " " + DocSo[so[1]] + " Mươi";

                    if (so[2] != 0)
                        head9 = (so[2] == 1) ? ((so[1] == 1 || so[1] == 0) ? head9 + " " + DocSo[so[2]] : head9 + " Mốt")
                                             : head9 + " " + DocSo[so[2]];
                    chu = head9 + " Triệu";
                    if (so[3] != 0 || so[4] != 0 || so[5] != 0)
                        chu = chu + " " + DocSo[so[3]] + " Trăm";
                    if (so[4] == 0 && so[5] != 0)
                        chu += " Lẻ";
                    else if (so[4] != 0)
                        chu = (so[4] == 1) ? chu + " Mười" : chu + " " + DocSo[so[4]] + " Mươi";

                    if (so[5] != 0)
                        chu = (so[5] == 1) ? ((so[4] == 1 || so[4] == 0) ? chu + " " + DocSo[so[5]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[5]];
                    if (so[3] != 0 || so[4] != 0 || so[5] != 0)
                        chu += " Nghìn";

                    if (so[6] != 0 || so[7] != 0 || so[8] != 0)
                        chu = chu + " " + DocSo[so[6]] + " Trăm";
                    if (so[7] == 0 && so[8] != 0)
                        chu += " Lẻ";
                    else if (so[7] != 0)
                        chu = (so[7] == 1) ? chu + " Mười" : chu + " " + DocSo[so[7]] + " Mươi";

                    if (so[8] != 0)
                        chu = (so[8] == 1) ? ((so[7] == 1 || so[7] == 0) ? chu + " " + DocSo[so[8]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[8]];
                    break;

                case 10:
                    // Ten digits: one digit plus Tỷ, then million, thousand and units groups,
                    // where each middle scale word is added only when its group is non-zero.
                    chu = chu + DocSo[so[0]] + " Tỷ ";
                    if (so[1] != 0 || so[2] != 0 || so[3] != 0)
                        chu = chu + " " + DocSo[so[1]] + " Trăm";
                    if (so[2] == 0 && so[3] != 0)
                        chu += " Lẻ";
                    else if (so[2] != 0)
                        chu = (so[2] == 1) ? chu + " Mười" : chu + " " + DocSo[so[2]] + " Mươi";

                    if (so[3] != 0)
                        chu = (so[3] == 1) ? ((so[2] == 1 || so[2] == 0) ? chu + " " + DocSo[so[3]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[3]];
                    // Triệu here belongs to the second group (digits 1 to 3), so 1,000,000,000
                    // reads Một Tỷ with no Triệu or Nghìn.
                    if (so[1] != 0 || so[2] != 0 || so[3] != 0)
                        chu += " Triệu";

                    if (so[4] != 0 || so[5] != 0 || so[6] != 0)
                        chu = chu + " " + DocSo[so[4]] + " Trăm";
                    if (so[5] == 0 && so[6] != 0)
                        chu += " Lẻ";
                    else if (so[5] != 0)
                        chu = (so[5] == 1) ? chu + " Mười" : chu + " " + DocSo[so[5]] + " Mươi";

                    if (so[6] != 0)
                        chu = (so[6] == 1) ? ((so[5] == 1 || so[5] == 0) ? chu + " " + DocSo[so[6]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[6]];
                    if (so[4] != 0 || so[5] != 0 || so[6] != 0)
                        chu += " Nghìn";

                    if (so[7] != 0 || so[8] != 0 || so[9] != 0)
                        chu = chu + " " + DocSo[so[7]] + " Trăm";
                    if (so[8] == 0 && so[9] != 0)
                        chu += " Lẻ";
                    else if (so[8] != 0)
                        chu = (so[8] == 1) ? chu + " Mười" : chu + " " + DocSo[so[8]] + " Mươi";

                    if (so[9] != 0)
                        chu = (so[9] == 1) ? ((so[8] == 1 || so[8] == 0) ? chu + " " + DocSo[so[9]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[9]];
                    break;

                case 11:
                    // Eleven digits: a two-digit leading group before Tỷ, then the same three
                    // lower groups as the ten-digit case.
                    var head11 = (so[0] == 1) ? chu + " Mười" : chu + " " + DocSo[so[0]] + " Mươi";
                    if (so[1] != 0)
                        head11 = (so[1] == 1) ? (so[0] == 1 ? head11 + " " + DocSo[so[1]] : head11 + " Mốt")
                                              : head11 + " " + DocSo[so[1]];
                    chu = head11 + " Tỷ";
                    if (so[2] != 0 || so[3] != 0 || so[4] != 0)
                        chu = chu + " " + DocSo[so[2]] + " Trăm";
                    if (so[3] == 0 && so[4] != 0)
                        chu += " Lẻ";
                    else if (so[3] != 0)
                        chu = (so[3] == 1) ? chu + " Mười" : chu + " " + DocSo[so[3]] + " Mươi";

                    if (so[4] != 0)
                        chu = (so[4] == 1) ? ((so[3] == 1 || so[3] == 0) ? chu + " " + DocSo[so[4]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[4]];
                    if (so[2] != 0 || so[3] != 0 || so[4] != 0)
                        chu += " Triệu";

                    if (so[5] != 0 || so[6] != 0 || so[7] != 0)
                        chu = chu + " " + DocSo[so[5]] + " Trăm";
                    if (so[6] == 0 && so[7] != 0)
                        chu += " Lẻ";
                    else if (so[6] != 0)
                        chu = (so[6] == 1) ? chu + " Mười" : chu + " " + DocSo[so[6]] + " Mươi";

                    if (so[7] != 0)
                        chu = (so[7] == 1) ? ((so[6] == 1 || so[6] == 0) ? chu + " " + DocSo[so[7]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[7]];
                    if (so[5] != 0 || so[6] != 0 || so[7] != 0)
                        chu += " Nghìn";

                    if (so[8] != 0 || so[9] != 0 || so[10] != 0)
                        chu = chu + " " + DocSo[so[8]] + " Trăm";
                    if (so[9] == 0 && so[10] != 0)
                        chu += " Lẻ";
                    else if (so[9] != 0)
                        chu = (so[9] == 1) ? chu + " Mười" : chu + " " + DocSo[so[9]] + " Mươi";

                    if (so[10] != 0)
                        chu = (so[10] == 1) ? ((so[9] == 1 || so[9] == 0) ? chu + " " + DocSo[so[10]] : chu + " Mốt")
                                            : chu + " " + DocSo[so[10]];
                    break;
                case 12:
                    // Twelve digits, the largest length accepted: a full hundreds group before Tỷ,
                    // so 999,999,999,999 starts with Chín Trăm Chín Mươi Chín Tỷ.
                    var head12 = chu + DocSo[so[0]] + " Trăm";
                    if (so[1] == 0 && so[2] != 0)
                        head12 += " Lẻ";
                    else if (so[1] != 0)
                        head12 = (so[1] == 1) ? head12 + " Mười" : head12 + " " + DocSo[so[1]] + " Mươi";

                    if (so[2] != 0)
                        head12 = (so[2] == 1) ? ((so[1] == 1 || so[1] == 0) ? head12 + " " + DocSo[so[2]] : head12 + " Mốt")
                                              : head12 + " " + DocSo[so[2]];
                    chu = head12 + " Tỷ";
                    if (so[3] != 0 || so[4] != 0 || so[5] != 0)
                        chu = chu + " " + DocSo[so[3]] + " Trăm";
                    if (so[4] == 0 && so[5] != 0)
                        chu += " Lẻ";
                    else if (so[4] != 0)
                        chu = (so[4] == 1) ? chu + " Mười" : chu + " " + DocSo[so[4]] + " Mươi";

                    if (so[5] != 0)
                        chu = (so[5] == 1) ? ((so[4] == 1 || so[4] == 0) ? chu + " " + DocSo[so[5]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[5]];
                    if (so[3] != 0 || so[4] != 0 || so[5] != 0)
                        chu += " Triệu";

                    if (so[6] != 0 || so[7] != 0 || so[8] != 0)
                        chu = chu + " " + DocSo[so[6]] + " Trăm";
                    if (so[7] == 0 && so[8] != 0)
                        chu += " Lẻ";
                    else if (so[7] != 0)
                        chu = (so[7] == 1) ? chu + " Mười" : chu + " " + DocSo[so[7]] + " Mươi";

                    if (so[8] != 0)
                        chu = (so[8] == 1) ? ((so[7] == 1 || so[7] == 0) ? chu + " " + DocSo[so[8]] : chu + " Mốt")
                                           : chu + " " + DocSo[so[8]];
                    // The last group, digits 9 to 11, is read below with no scale word after it.
                    if (so[6] != 0 || so[7] != 0 || so[8] != 0)
                        chu += " Nghìn";

                    if (so[9] != 0 || so[10] != 0 || so[11] != 0)
                        chu = chu + " " + DocSo[so[9]] + " Trăm";
                    if (so[10] == 0 && so[11] != 0)
                        chu += " Lẻ";
                    else if (so[10] != 0)
                        chu = (so[10] == 1) ? chu + " Mười" : chu + " " + DocSo[so[10]] + " Mươi";

                    if (so[11] != 0)
                        chu = (so[11] == 1) ? ((so[10] == 1 || so[10] == 0) ? chu + " " + DocSo[so[11]] : chu + " Mốt")
                                            : chu + " " + DocSo[so[11]];
                    break;
            }

            // Returns the collected words; for every length from 1 to 12 one of the cases above
            // has filled them in.
            return chu;
        }
    }
}
