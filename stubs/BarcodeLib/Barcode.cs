// Replaces the BarcodeLib package, which is not served here: only the members that VMMainWindow
// calls. ZXing.Net encodes the symbologies that it has a writer for; the others are encoded below
// from their public specifications.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;
using ZXing.OneD;

namespace BarcodeLib
{
    public enum TYPE
    {
        BOOKLAND, Codabar, CODE11, CODE128, CODE128A, CODE128B, CODE128C, CODE39, CODE39Extended, CODE93,
        EAN13, EAN8, FIM, Industrial2of5, Interleaved2of5, ISBN, ITF14, JAN13, LOGMARS, Modified_Plessey,
        MSI_2Mod10, MSI_Mod10, MSI_Mod11, MSI_Mod11_Mod10, PHARMACODE, PostNet, Standard2of5, TELEPEN,
        UCC12, UCC13, UPC_SUPPLEMENTAL_2DIGIT, UPC_SUPPLEMENTAL_5DIGIT, UPCA, UPCE, USD8
    }

    public class Barcode
    {
        private const string Code39Set = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        private const string Code11Set = "0123456789-";
        /// <summary>Code 11 element widths (bar, space, bar, space, bar), narrow 1 and wide 2.</summary>
        private static readonly string[] Code11Widths = { "11112", "21112", "12112", "22111", "11212", "21211", "12211", "11122", "21121", "21111", "11211" };
        private const string Code11StartStop = "11221";
        /// <summary>Narrow and wide elements of the digits in the two-out-of-five codes.</summary>
        private static readonly string[] TwoOfFive = { "NNWWN", "WNNNW", "NWNNW", "WWNNN", "NNWNW", "WNWNN", "NWWNN", "NNNWW", "WNNWN", "NWNWN" };
        /// <summary>PostNet digits, 1 for a tall bar and 0 for a short one.</summary>
        private static readonly string[] PostNetBars = { "11000", "00011", "00101", "00110", "01001", "01010", "01100", "10001", "10010", "10100" };
        private static readonly string[] FimBars = { "110010011", "101101101", "110101011", "111010111" };
        /// <summary>EAN set A (odd parity) digits; set B is set A's complement reversed.</summary>
        private static readonly string[] EanSetA = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        private static readonly string[] Supplement2Parity = { "AA", "AB", "BA", "BB" };
        private static readonly string[] Supplement5Parity = { "BBAAA", "BABAA", "BAABA", "BAAAB", "ABBAA", "AABBA", "AAABB", "ABABA", "ABAAB", "AABAB" };

        public bool IncludeLabel { get; set; }
        public Font LabelFont { get; set; }

        /// <summary>
        /// Draws the bars of data centred in a width x height image, a whole number of pixels a
        /// module, with the encoded text under them when IncludeLabel is set.
        /// </summary>
        public Image Encode(TYPE type, string data, Color foreColor, Color backColor, int width, int height)
        {
            string label = data;
            // '1' is a bar, '0' a space and 's' a short bar, one character a module.
            string modules = Modules(type, ref label);
            int moduleWidth = width / modules.Length;
            if (moduleWidth == 0)
                throw new ArgumentException(string.Format("The barcode needs {0} pixels across, but only {1} are available.", modules.Length, width));

            Bitmap image = new Bitmap(width, height);
            using (Graphics gfx = Graphics.FromImage(image))
            using (Brush brush = new SolidBrush(foreColor))
            {
                SizeF labelSize = IncludeLabel ? gfx.MeasureString(label, LabelFont) : SizeF.Empty;
                int barHeight = height - (int)Math.Ceiling(labelSize.Height);
                if (barHeight < 1)
                    throw new ArgumentException("The image is too low to hold the bars.");

                gfx.Clear(backColor);
                int left = (width - modules.Length * moduleWidth) / 2;
                for (int i = 0; i < modules.Length; i++)
                {
                    if (modules[i] == '0')
                        continue;
                    int top = modules[i] == 's' ? barHeight / 2 : 0;
                    gfx.FillRectangle(brush, left + i * moduleWidth, top, moduleWidth, barHeight - top);
                }
                if (IncludeLabel)
                    gfx.DrawString(label, LabelFont, brush, (width - labelSize.Width) / 2, barHeight);
            }
            return image;
        }

        /// <summary>
        /// Checks data for the type and encodes it. Where a check digit is computed, label becomes
        /// the data as encoded.
        /// </summary>
        private static string Modules(TYPE type, ref string label)
        {
            string data = label;
            switch (type)
            {
                case TYPE.CODE128:
                    return Zxing(new Code128Writer(), data);
                case TYPE.CODE128A:
                    return Zxing(new Code128Writer(), data, "A");
                case TYPE.CODE128B:
                    return Zxing(new Code128Writer(), data, "B");
                case TYPE.CODE128C:
                    return Zxing(new Code128Writer(), data, "C");
                case TYPE.CODE39:
                    CheckSet(data, Code39Set, "Code 39");
                    return Zxing(new Code39Writer(), data);
                case TYPE.CODE39Extended:
                    return Zxing(new Code39Writer(), data);
                case TYPE.LOGMARS:
                    // LOGMARS is Code 39 with its modulo 43 check character.
                    CheckSet(data, Code39Set, "LOGMARS");
                    return Zxing(new Code39Writer(), data + Code39Set[data.Sum(c => Code39Set.IndexOf(c)) % 43]);
                case TYPE.CODE93:
                    return Zxing(new Code93Writer(), data);
                case TYPE.BOOKLAND:
                    if (!data.StartsWith("978") && !data.StartsWith("979"))
                        throw new ArgumentException("Bookland data must start with 978 or 979.");
                    goto case TYPE.EAN13;
                case TYPE.EAN13:
                case TYPE.JAN13:
                case TYPE.UCC13:
                    label = Gtin(data, 13);
                    return Zxing(new EAN13Writer(), label);
                case TYPE.ISBN:
                    if (data.Length != 10 || !IsDigits(data.Substring(0, 9)) || !"0123456789X".Contains(data[9]))
                        throw new ArgumentException("An ISBN must have 9 digits and a check digit or X.");
                    label = Gtin("978" + data.Substring(0, 9), 13);
                    return Zxing(new EAN13Writer(), label);
                case TYPE.EAN8:
                    label = Gtin(data, 8);
                    return Zxing(new EAN8Writer(), label);
                case TYPE.UPCA:
                case TYPE.UCC12:
                    // UPC-A is EAN-13 with a leading 0.
                    label = Gtin(data, 12);
                    return Zxing(new EAN13Writer(), "0" + label);
                case TYPE.UPCE:
                    label = data.Length == 6 ? "0" + data : data;
                    if (!IsDigits(label) || label.Length < 7 || label.Length > 8)
                        throw new ArgumentException("UPC-E data must have 6, 7 or 8 digits.");
                    return Zxing(new UPCEWriter(), label);
                case TYPE.ITF14:
                    label = Gtin(data, 14);
                    return Zxing(new ITFWriter(), label);
                case TYPE.Interleaved2of5:
                    return Zxing(new ITFWriter(), data);
                case TYPE.Codabar:
                    return Zxing(new CodaBarWriter(), data);
                case TYPE.Modified_Plessey:
                    return Msi(data);
                case TYPE.MSI_Mod10:
                    return Msi(data + Mod10(data));
                case TYPE.MSI_2Mod10:
                    return Msi(data + Mod10(data) + Mod10(data + Mod10(data)));
                case TYPE.MSI_Mod11:
                    return Msi(data + Mod11(data));
                case TYPE.MSI_Mod11_Mod10:
                    return Msi(data + Mod11(data) + Mod10(data + Mod11(data)));
                case TYPE.CODE11:
                case TYPE.USD8:
                    return Code11(data);
                case TYPE.Industrial2of5:
                case TYPE.Standard2of5:
                    // Standard 2 of 5 is another name of Industrial 2 of 5: digits in the bars
                    // only, the spaces all narrow.
                    CheckDigits(data, "Industrial 2 of 5");
                    string bars = "WWN" + string.Concat(data.Select(c => TwoOfFive[c - '0'])) + "WNW";
                    return Widths(string.Join("1", bars.Select(b => b == 'W' ? "3" : "1")));
                case TYPE.PostNet:
                    return PostNet(data);
                case TYPE.TELEPEN:
                    return Telepen(data);
                case TYPE.FIM:
                    int face = "ABCD".IndexOf(data);
                    if (data.Length != 1 || face < 0)
                        throw new ArgumentException("FIM data must be one of the letters A, B, C and D.");
                    return string.Join("0", FimBars[face].ToCharArray());
                case TYPE.PHARMACODE:
                    return Pharmacode(data);
                case TYPE.UPC_SUPPLEMENTAL_2DIGIT:
                    if (data.Length != 2)
                        throw new ArgumentException("The supplement must have 2 digits.");
                    CheckDigits(data, "The supplement");
                    return Supplement(data, Supplement2Parity[int.Parse(data) % 4]);
                case TYPE.UPC_SUPPLEMENTAL_5DIGIT:
                    if (data.Length != 5)
                        throw new ArgumentException("The supplement must have 5 digits.");
                    CheckDigits(data, "The supplement");
                    int sum = data.Select((c, i) => (c - '0') * (i % 2 == 0 ? 3 : 9)).Sum();
                    return Supplement(data, Supplement5Parity[sum % 10]);
                default:
                    throw new ArgumentException(string.Format("The type {0} is not supported.", type));
            }
        }

        private static string Zxing(OneDimensionalCodeWriter writer, string contents, string codeSet = null)
        {
            var hints = new Dictionary<EncodeHintType, object>();
            if (codeSet != null)
                hints[EncodeHintType.FORCE_CODE_SET] = codeSet;
            return new string(writer.encode(contents, hints).Select(b => b ? '1' : '0').ToArray());
        }

        /// <summary>
        /// The first length - 1 digits of a GTIN with their check digit; a check digit given in
        /// data is replaced.
        /// </summary>
        private static string Gtin(string data, int length)
        {
            if (!IsDigits(data) || data.Length < length - 1 || data.Length > length)
                throw new ArgumentException(string.Format("The data must have {0} or {1} digits.", length - 1, length));
            return OneDimensionalCodeWriter.CalculateChecksumDigitModulo10(data.Substring(0, length - 1));
        }

        private static bool IsDigits(string data)
        {
            return data.All(c => c >= '0' && c <= '9');
        }

        private static void CheckDigits(string data, string name)
        {
            CheckSet(data, "0123456789", name);
        }

        private static void CheckSet(string data, string set, string name)
        {
            char bad = data.FirstOrDefault(c => set.IndexOf(c) < 0);
            if (bad != '\0')
                throw new ArgumentException(string.Format("{0} can't hold the character '{1}'.", name, bad));
        }

        /// <summary>Bars and spaces, starting with a bar, from their widths in modules.</summary>
        private static string Widths(string widths)
        {
            return string.Concat(widths.Select((w, i) => new string(i % 2 == 0 ? '1' : '0', w - '0')));
        }

        private static string Msi(string digits)
        {
            CheckDigits(digits, "MSI");
            return Zxing(new MSIWriter(), digits);
        }

        /// <summary>MSI modulo 10 (Luhn): from the right, every other digit doubled, starting with the last.</summary>
        private static string Mod10(string digits)
        {
            int sum = digits.Reverse().Select((c, i) => i % 2 == 0 ? (c - '0') * 2 % 10 + (c - '0') * 2 / 10 : c - '0').Sum();
            return ((10 - sum % 10) % 10).ToString();
        }

        /// <summary>MSI modulo 11 (IBM): weights 2 to 7 from the right; a remainder of 1 gives "10".</summary>
        private static string Mod11(string digits)
        {
            int sum = digits.Reverse().Select((c, i) => (c - '0') * (i % 6 + 2)).Sum();
            return ((11 - sum % 11) % 11).ToString();
        }

        /// <summary>Code 11: check character C, and K as well from 10 characters on.</summary>
        private static string Code11(string data)
        {
            CheckSet(data, Code11Set, "Code 11");
            string full = data + Code11Check(data, 10);
            if (data.Length >= 10)
                full += Code11Check(full, 9);
            var characters = new[] { Code11StartStop }.Concat(full.Select(c => Code11Widths[Code11Set.IndexOf(c)])).Concat(new[] { Code11StartStop });
            // Characters are parted by a narrow space.
            return Widths(string.Join("1", characters));
        }

        private static char Code11Check(string data, int maxWeight)
        {
            int sum = data.Reverse().Select((c, i) => Code11Set.IndexOf(c) * (i % maxWeight + 1)).Sum();
            return Code11Set[sum % 11];
        }

        /// <summary>PostNet: 5, 9 or 11 digits and a check digit between two tall frame bars.</summary>
        private static string PostNet(string data)
        {
            CheckDigits(data, "PostNet");
            if (data.Length != 5 && data.Length != 9 && data.Length != 11)
                throw new ArgumentException("PostNet data must have 5, 9 or 11 digits.");
            int check = (10 - data.Sum(c => c - '0') % 10) % 10;
            string bars = "1" + string.Concat((data + check).Select(c => PostNetBars[c - '0'])) + "1";
            return string.Join("0", bars.Select(b => b == '1' ? "1" : "s"));
        }

        /// <summary>
        /// Telepen: each ASCII character as a byte of even parity, least significant bit first. A
        /// 1 bit is a narrow bar and space; the 0 bits pair up in order: 00 is a wide bar and a
        /// narrow space, 010 a wide bar and a wide space, and 0 1..1 0 a narrow bar and a wide
        /// space at each end with a narrow bar and space for each inner 1. Start '_', stop 'z'.
        /// </summary>
        private static string Telepen(string data)
        {
            char bad = data.FirstOrDefault(c => c > 127);
            if (bad != '\0')
                throw new ArgumentException(string.Format("Telepen can't hold the character '{0}'.", bad));
            int check = (127 - data.Sum(c => c) % 127) % 127;
            var modules = new System.Text.StringBuilder();
            foreach (char c in "_" + data + (char)check + "z")
            {
                int bits = c | (Convert.ToString(c, 2).Count(b => b == '1') % 2) << 7;
                for (int i = 0; i < 8; i++)
                {
                    if ((bits >> i & 1) == 1)
                    {
                        modules.Append("10");
                        continue;
                    }
                    int next = i + 1;
                    while ((bits >> next & 1) == 1)
                        next++;
                    int ones = next - i - 1;
                    modules.Append(ones == 0 ? "1110" : ones == 1 ? "111000" : "1000" + string.Concat(Enumerable.Repeat("10", ones - 2)) + "1000");
                    i = next;
                }
            }
            return modules.ToString();
        }

        /// <summary>
        /// Pharmacode (one track): from the right, a wide bar for each even step and a narrow bar
        /// for each odd one, parted by spaces of two modules.
        /// </summary>
        private static string Pharmacode(string data)
        {
            int value;
            if (!IsDigits(data) || !int.TryParse(data, out value) || value < 3 || value > 131070)
                throw new ArgumentException("Pharmacode data must be a whole number from 3 to 131070.");
            var bars = new List<string>();
            while (value > 0)
            {
                bars.Insert(0, value % 2 == 0 ? "111" : "1");
                value = (value - (value % 2 == 0 ? 2 : 1)) / 2;
            }
            return string.Join("00", bars);
        }

        /// <summary>UPC/EAN add-on: start 1011, digits in sets A and B after parity, parted by 01.</summary>
        private static string Supplement(string data, string parity)
        {
            return "1011" + string.Join("01", data.Select((c, i) =>
            {
                string setA = EanSetA[c - '0'];
                return parity[i] == 'A' ? setA : new string(setA.Reverse().Select(m => m == '1' ? '0' : '1').ToArray());
            }));
        }
    }
}
