/*
 * Turns a byte string into a QR module matrix and reads such a matrix back. Encoding runs
 * EncodeMatrix, then EncodeData (mode, count, payload, padding), then Interleave (blocks with
 * Reed-Solomon remainders from ComputeEcCodewords). Next, DrawFunctionPatterns fills a parallel
 * isFunction grid, which PlaceCodewords and DataModules use to skip fixed cells, and a mask is
 * picked by PenaltyScore before DrawFormatBits writes its format word. Decode rebuilds the same
 * function layout from the matrix size, checks the fixed patterns and the format and version
 * words, then unmasks and de-interleaves the codewords; it only verifies each block's syndromes
 * and corrects nothing. The exponent and logarithm tables built once by the static constructor are
 * the only shared state, and every matrix is indexed [row, column], that is [y, x].
 */
using System;
using System.Collections.Generic;

namespace App.Controls
{
    // Generates a single QR code (model 2) entirely in memory: Byte mode only,
    // version 1-10 auto-selected, Reed-Solomon EC level M, automatic masking.
    // Also reads such a code back from its module matrix.
    internal static class QrCodec
    {
        // ---- version tables (ISO 18004) ---------------------------------
        public const int MaxVersion = 10;
        /// <summary>
        /// Two-bit error-correction code written into the format word; zero is the pattern used for
        /// level M here, and it is the only level Decode accepts.
        /// </summary>
        private const int EcLevelM = 0;

        // total codewords per version, EC-M codewords per block,
        // EC blocks per version, alignment pattern centres per version
        private static readonly int[] TotalCodewords = { 0, 26, 44, 70, 100, 134, 172, 196, 242, 292, 346 };
        private static readonly int[] EcCodewordsPerBlock = { 0, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
        private static readonly int[] BlockCount = { 0, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5 };
        /// <summary>
        /// Every pairing of two entries is an alignment centre, except the three pairings that fall
        /// on finders; version 1 has none.
        /// </summary>
        private static readonly int[][] AlignmentCentres = {
            new int[0], new int[0], new[] {6, 18}, new[] {6, 22}, new[] {6, 26}, new[] {6, 30},
            new[] {6, 34}, new[] {6, 22, 38}, new[] {6, 24, 42}, new[] {6, 26, 46}, new[] {6, 28, 50}
        };

        // Reed-Solomon over GF(256) with primitive polynomial 0x11D, generator a=2
        private static readonly int[] ExpTable = new int[512], LogTable = new int[256];

        /// <summary>
        /// Fills the antilog table by repeated doubling, reducing by 0x11D whenever bit 8 is set,
        /// and records each power's exponent in the log table. LogTable[0] never receives a
        /// meaningful value, which is why Multiply tests for zero first.
        /// </summary>
        static QrCodec()
        {
            int value = 1;
            for (int i = 0; i < 255; i++) { ExpTable[i] = value; LogTable[value] = i; value <<= 1; if ((value & 0x100) != 0) value ^= 0x11D; }
            // The second copy of the cycle lets Multiply index with a sum of two logarithms (at
            // most 254 + 254 = 508) without a modulo 255.
            for (int i = 255; i < 512; i++) ExpTable[i] = ExpTable[i - 255];
        }

        // data codewords of a version at EC level M
        public static int DataCodewordCount(int version)
        {
            return TotalCodewords[version] - EcCodewordsPerBlock[version] * BlockCount[version];
        }

        // length of the Byte-mode character count indicator
        private static int CountBits(int version)
        {
            // Versions 1-9 use an 8-bit count and version 10 a 16-bit one, so the longest payload
            // length fits in the indicator.
            return version <= 9 ? 8 : 16;
        }

        // bytes that fit after the mode indicator and the count indicator
        public static int ByteCapacity(int version)
        {
            // Integer division drops any partial byte. Version 1: (16 × 8 - 4 - 8) / 8 = 116 / 8 =
            // 14 bytes; version 2: (28 × 8 - 12) / 8 = 26; version 10: (216 × 8 - 4 - 16) / 8 =
            // 213.
            return (DataCodewordCount(version) * 8 - 4 - CountBits(version)) / 8;
        }

        // exp(log(a)+log(b)) with zero short-circuit (log/antilog multiply)
        private static int Multiply(int left, int right)
        {
            // Addition in GF(256) is XOR, so callers combine products with ^ rather than +.
            return (left == 0 || right == 0) ? 0 : ExpTable[LogTable[left] + LogTable[right]];
        }

        // generator polynomial for a block of the given degree
        private static int[] GeneratorPolynomial(int degree)
        {
            // Coefficients are stored highest power first, with the leading x^degree term (always
            // 1) left implicit. Starting from the constant 1, each pass multiplies by (x +
            // alpha^i), since minus equals plus in GF(2^8). Degree 2 trace: [0,1] becomes [1,1]
            // after root 1 and [3,2] after root 2, giving x^2 + 3x + 2 = (x + 1)(x + 2).
            int[] coefficients = new int[degree];
            coefficients[degree - 1] = 1;          // x^0 coefficient
            int root = 1;                          // running alpha^i
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++)
                {
                    // Works in place in ascending j, so coefficients[j + 1] is still the old value
                    // when it is added into coefficients[j].
                    coefficients[j] = Multiply(coefficients[j], root);
                    if (j + 1 < degree) coefficients[j] ^= coefficients[j + 1];
                }
                root = Multiply(root, 2);
            }
            return coefficients;
        }

        // remainder of data codewords divided by the generator polynomial
        internal static byte[] ComputeEcCodewords(byte[] data, int ecCount)
        {
            // Shift-register long division: the data bytes are the high coefficients of
            // data(x)·x^ecCount, and what is left after the last byte is the EC block appended
            // after the data. ecCount must be at least 1.
            int[] generator = GeneratorPolynomial(ecCount);
            int[] remainder = new int[ecCount];
            foreach (byte octet in data)
            {
                // Leading coefficient of the running dividend; shifting it out and adding factor ×
                // generator cancels it.
                int factor = octet ^ remainder[0];
                Array.Copy(remainder, 1, remainder, 0, ecCount - 1);
                remainder[ecCount - 1] = 0;
                for (int i = 0; i < ecCount; i++) remainder[i] ^= Multiply(generator[i], factor);
            }
            byte[] result = new byte[ecCount];
            for (int i = 0; i < ecCount; i++) result[i] = (byte)remainder[i];
            return result;
        }

        // Reed-Solomon syndrome check: a codeword polynomial divisible by
        // g(x)=prod(x-a^i) leaves a zero remainder. Used to validate decodes.
        private static bool HasZeroSyndromes(byte[] codeword, int ecCount)
        {
            for (int i = 0; i < ecCount; i++)
            {
                // Evaluates the codeword at alpha^i by Horner's rule, with the first byte as the
                // highest power. Data·x^n plus the ComputeEcCodewords remainder is a multiple of
                // the generator, whose roots are alpha^0 to alpha^(ecCount-1), so each evaluation
                // is zero for an intact block. A corrupted byte makes this return false; nothing
                // is corrected.
                int syndrome = 0, root = ExpTable[i];
                foreach (byte octet in codeword) syndrome = Multiply(syndrome, root) ^ octet;
                if (syndrome != 0) return false;
            }
            return true;
        }

        // ---- matrix drawing ---------------------------------------------
        private static void SetFunctionModule(bool[,] modules, bool[,] isFunction, int x, int y, bool dark)
        {
            // isFunction marks cells that carry no data, so placement, masking and decoding skip
            // them.
            modules[y, x] = dark;
            isFunction[y, x] = true;
        }

        // function patterns: timing, finders, alignment, format reservation
        internal static void DrawFunctionPatterns(bool[,] modules, bool[,] isFunction, int version)
        {
            int size = modules.GetLength(0);
            // Timing row and column 6 are dark on even indices. They are drawn first so the
            // finders and alignment patterns drawn next overwrite the overlapping cells.
            for (int i = 0; i < size; i++) { SetFunctionModule(modules, isFunction, 6, i, i % 2 == 0); SetFunctionModule(modules, isFunction, i, 6, i % 2 == 0); }
            // Finders are centred three modules in from the top-left, top-right and bottom-left
            // corners; DrawFinder clips their separators at the matrix edge.
            DrawFinder(modules, isFunction, 3, 3); DrawFinder(modules, isFunction, size - 4, 3); DrawFinder(modules, isFunction, 3, size - 4);   // three finders
            int[] centres = AlignmentCentres[version];
            int count = centres.Length;
            for (int i = 0; i < count; i++)
                for (int j = 0; j < count; j++)
                {
                    // Skips the pairings (first,first), (first,last) and (last,first), which sit
                    // under finders. Version 2 with centres {6,18} therefore draws only (18,18),
                    // while version 7 draws six, some of them centred on the timing lines.
                    if (i == 0 && j == 0 || i == 0 && j == count - 1 || i == count - 1 && j == 0) continue; // overlaps finder
                    // 5×5 pattern: a dark centre (distance 0) and a dark outer ring (distance 2),
                    // with a light ring at distance 1.
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            SetFunctionModule(modules, isFunction, centres[i] + dx, centres[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                }
            // Marks both 15-bit format copies and the dark module as function cells before data
            // placement. Mask 0 writes the word 0x5412 there, which EncodeMatrix later replaces
            // with the chosen mask's word.
            DrawFormatBits(modules, isFunction, 0);            // reserve format info (overwritten later)
            if (version >= 7)                                  // version info
            {
                int versionBits = EncodeVersionInfo(version);
                for (int i = 0; i < 18; i++)
                {
                    bool bit = ((versionBits >> i) & 1) != 0;
                    // Bit i goes into a 3-wide, 6-tall block at x = size - 11 + i % 3, y = i / 3
                    // at the top right, and at the transposed position at the bottom left. For
                    // version 7 (size 45), bit 0 lands at (34,0) and (0,34).
                    int far = size - 11 + i % 3, near = i / 3;
                    SetFunctionModule(modules, isFunction, far, near, bit);
                    SetFunctionModule(modules, isFunction, near, far, bit);
                }
            }
        }

        // 9x9 finder pattern (7x7 plus white separator) centred at (centreX, centreY)
        private static void DrawFinder(bool[,] modules, bool[,] isFunction, int centreX, int centreY)
        {
            int size = modules.GetLength(0);
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int x = centreX + dx, y = centreY + dy;
                    // Finders centred at 3 reach index -1 with dx = -4, so the separator's
                    // outermost row or column is dropped at the matrix edge.
                    if (x < 0 || y < 0 || x >= size || y >= size) continue;
                    int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    // Chebyshev distance 0-1 gives the 3×3 dark core, 2 the light ring, 3 the dark
                    // ring and 4 the light separator.
                    SetFunctionModule(modules, isFunction, x, y, distance != 2 && distance != 4);
                }
        }

        // 15-bit format codeword: 5 bits (EC level + mask) + BCH(15,5) + mask 0b101010000010010
        internal static int EncodeFormatInfo(int ecLevel, int mask)
        {
            // Five data bits: the 2-bit level above the 3-bit mask. Level M (0) with mask 0 gives
            // data 0, remainder 0 and the word 0x5412.
            int data = (ecLevel << 3) | mask, remainder = data;
            // Polynomial remainder modulo 0x537 over ten shifts. The remainder stays below 1024
            // because whenever bit 9 is set, the shift carries into bit 10 and the XOR with 0x537
            // clears it, so remainder >> 9 is only ever 0 or 1.
            for (int i = 0; i < 10; i++) remainder = (remainder << 1) ^ ((remainder >> 9) * 0x537);
            // The 10-bit remainder follows the data bits, and the 15-bit result is XORed with the
            // fixed 0x5412.
            return ((data << 10) | remainder) ^ 0x5412;
        }

        // version info (versions 7-40; BCH(18,6)) - needed up to version 10 here
        internal static int EncodeVersionInfo(int version)
        {
            int remainder = version;
            // Same scheme with a 12-bit remainder modulo 0x1F25; the 18-bit result is not masked.
            for (int i = 0; i < 12; i++) remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
            return (version << 12) | remainder;
        }

        /// <summary>
        /// Writes both copies of the level-M format word for the given mask. ReadFormatBits reads
        /// the same cells in the same bit order, so the two methods must change together.
        /// </summary>
        private static void DrawFormatBits(bool[,] modules, bool[,] isFunction, int mask)
        {
            int size = modules.GetLength(0);
            int formatBits = EncodeFormatInfo(EcLevelM, mask);
            Func<int, bool> bit = (index) => ((formatBits >> index) & 1) != 0;   // bit 0 = least significant
            // copy 1: around finder 1
            for (int i = 0; i <= 5; i++) SetFunctionModule(modules, isFunction, 8, i, bit(i));
            // Row 6 is timing, so bit 6 skips from (8,5) to (8,7).
            SetFunctionModule(modules, isFunction, 8, 7, bit(6));
            SetFunctionModule(modules, isFunction, 8, 8, bit(7));
            SetFunctionModule(modules, isFunction, 7, 8, bit(8));
            // Bits 9-14 run leftwards along row 8 at x = 5 down to 0, skipping column 6.
            for (int i = 9; i < 15; i++) SetFunctionModule(modules, isFunction, 14 - i, 8, bit(i));
            // copy 2: below finder 2 / beside finder 3
            for (int i = 0; i < 8; i++) SetFunctionModule(modules, isFunction, size - 1 - i, 8, bit(i));
            for (int i = 8; i < 15; i++) SetFunctionModule(modules, isFunction, 8, size - 15 + i, bit(i));
            // The fixed dark cell just above the second copy's column part, drawn for every mask.
            SetFunctionModule(modules, isFunction, 8, size - 8, true);         // dark module
        }

        // reads one of the two 15-bit format copies
        private static int ReadFormatBits(bool[,] modules, bool secondCopy)
        {
            int size = modules.GetLength(0);
            int bits = 0;
            // Sets bit index for each dark cell, so the result uses the same numbering as the word
            // from EncodeFormatInfo.
            Action<int, int, int> read = (index, x, y) => { if (modules[y, x]) bits |= 1 << index; };
            if (!secondCopy)
            {
                for (int i = 0; i <= 5; i++) read(i, 8, i);
                read(6, 8, 7);
                read(7, 8, 8);
                read(8, 7, 8);
                for (int i = 9; i < 15; i++) read(i, 14 - i, 8);
            }
            else
            {
                for (int i = 0; i < 8; i++) read(i, size - 1 - i, 8);
                for (int i = 8; i < 15; i++) read(i, 8, size - 15 + i);
            }
            return bits;
        }

        // writes the codeword bits into the data modules, most significant bit first
        private static void PlaceCodewords(bool[,] modules, bool[,] isFunction, byte[] codewords)
        {
            int bitIndex = 0;
            // DataModules yields cells lazily in reading order. Once the codewords run out, the
            // loop stops and the remaining data cells keep the light (false) value of the fresh
            // matrix before masking.
            foreach (System.Drawing.Point position in DataModules(isFunction))
            {
                if (bitIndex >= codewords.Length * 8) break;
                // Bit index 0 is the top bit of codeword 0: the byte is bitIndex / 8 and the bit
                // is 7 - bitIndex % 8.
                modules[position.Y, position.X] = ((codewords[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) != 0;
                bitIndex++;
            }
        }

        // data module positions in the two-column zigzag, from the bottom-right corner
        private static IEnumerable<System.Drawing.Point> DataModules(bool[,] isFunction)
        {
            int size = isFunction.GetLength(0);
            // Walks two-column strips from right to left. Size is 4v + 17, so size - 1 is even and
            // the first strip is (size-1, size-2).
            for (int column = size - 1; column >= 1; column -= 2)
            {
                // Column 6 is the vertical timing line, so that strip shifts one left to (5,4),
                // and the later strips become (3,2) and (1,0).
                if (column == 6) column = 5;
                // Strips alternate direction, starting upward at the bottom-right corner. For
                // version 1 the strips at 20, 16, 12, 8 and 3 go upward, and those at 18, 14, 10,
                // 5 and 1 go downward.
                bool upward = ((column + 1) & 2) == 0;
                for (int step = 0; step < size; step++)
                    for (int offset = 0; offset < 2; offset++)
                    {
                        int x = column - offset;
                        int y = upward ? size - 1 - step : step;
                        // The right cell comes before the left in each row; function cells are
                        // skipped, so only data cells are numbered.
                        if (isFunction[y, x]) continue;
                        yield return new System.Drawing.Point(x, y);
                    }
            }
        }

        /// <summary>
        /// x is the column and y the row; any mask value other than 0-6 uses the last pattern.
        /// </summary>
        private static bool MaskBit(int mask, int x, int y)
        {
            switch (mask)
            {
                case 0: return (x + y) % 2 == 0;
                case 1: return y % 2 == 0;
                case 2: return x % 3 == 0;
                case 3: return (x + y) % 3 == 0;
                case 4: return (x / 3 + y / 2) % 2 == 0;
                case 5: return (x * y % 2 + x * y % 3) == 0;
                case 6: return ((x * y % 2 + x * y % 3) % 2) == 0;
                default: return (((x + y) % 2 + x * y % 3) % 2) == 0;
            }
        }

        /// <summary>
        /// An XOR toggle, so applying the same mask twice restores the matrix; EncodeMatrix relies
        /// on this to undo each trial mask.
        /// </summary>
        private static void ApplyMask(bool[,] modules, bool[,] isFunction, int mask)
        {
            int size = modules.GetLength(0);
            for (int row = 0; row < size; row++)
                for (int column = 0; column < size; column++)
                    if (!isFunction[row, column] && MaskBit(mask, column, row)) modules[row, column] = !modules[row, column];
        }

        // ISO 18004 penalty scoring (rules 1-4) - lower is better
        private static int PenaltyScore(bool[,] modules)
        {
            // The score covers the whole matrix, function and format modules included.
            int size = modules.GetLength(0), penalty = 0, dark = 0;
            for (int direction = 0; direction < 2; direction++)                 // 0 = rows, 1 = columns
                for (int line = 0; line < size; line++)
                {
                    int run = 1;
                    // position runs up to size so the final run of each line is scored on the
                    // extra pass, where same is false.
                    for (int position = 1; position <= size; position++)
                    {
                        bool same = position < size && ModuleAt(modules, direction, line, position) == ModuleAt(modules, direction, line, position - 1);
                        if (same) run++;
                        else
                        {
                            // Rule 1: a run of 5 scores 3, and each extra module adds 1, so a run
                            // of 7 scores 5.
                            if (run >= 5) penalty += 3 + run - 5;
                            run = 1;
                        }
                    }
                    // Rule 3: every 11-module window in the line is compared with both patterns;
                    // windows are not extended past the edge.
                    for (int start = 0; start + 11 <= size; start++)  // 1 0 1 1 1 0 1 0 0 0 0 (or reversed)
                    {
                        bool forward = true, backward = true;
                        for (int k = 0; k < 11; k++)
                        {
                            bool module = ModuleAt(modules, direction, line, start + k);
                            if (module != FinderLikePattern[k]) forward = false;
                            if (module != FinderLikePatternReversed[k]) backward = false;
                        }
                        if (forward) penalty += 40;
                        if (backward) penalty += 40;
                    }
                }
            for (int row = 0; row < size; row++)
                for (int column = 0; column < size; column++)
                {
                    if (modules[row, column]) dark++;
                    // Rule 2: each 2×2 block of one colour adds 3. Overlapping blocks each count,
                    // so a 3×3 single-colour square adds 12.
                    if (column + 1 < size && row + 1 < size && modules[row, column] == modules[row, column + 1] && modules[row, column] == modules[row + 1, column] && modules[row, column] == modules[row + 1, column + 1]) penalty += 3;
                }
            int total = size * size;
            // Integer steps: |20·dark - 10·total| / total equals 20 × |dark/total - 0.5|,
            // truncated, then times 10. Version 1 (441 modules) with 265 dark: |5300 - 4410| / 441
            // = 2, so 20 points.
            penalty += (Math.Abs(dark * 20 - total * 10) / total) * 10; // rule 4: dark-module ratio
            return penalty;
        }

        /// <summary>
        /// Dark, light, dark, dark, dark, light, dark, then four light modules; the reversed array
        /// puts the light run first.
        /// </summary>
        private static readonly bool[] FinderLikePattern = { true, false, true, true, true, false, true, false, false, false, false };
        private static readonly bool[] FinderLikePatternReversed = { false, false, false, false, true, false, true, true, true, false, true };

        // module lookup: direction 0 reads row 'line', direction 1 reads column 'line'
        private static bool ModuleAt(bool[,] modules, int direction, int line, int position)
        {
            return direction == 0 ? modules[line, position] : modules[position, line];
        }

        // ---- public API --------------------------------------------------

        // Black-on-white bitmap of the matrix with a 4-module quiet zone.
        public static System.Drawing.Bitmap Render(bool[,] modules, int scale)
        {
            // Four light modules of border on each side; version 1 at scale 4 gives (21 + 8) × 4 =
            // 116 pixels square.
            int size = modules.GetLength(0), border = 4, pixels = (size + 2 * border) * scale;
            // The caller owns the returned Bitmap and must dispose it; only the Graphics object is
            // disposed here.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(pixels, pixels);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                for (int row = 0; row < size; row++)
                    for (int column = 0; column < size; column++)
                        if (modules[row, column]) graphics.FillRectangle(System.Drawing.Brushes.Black, (column + border) * scale, (row + border) * scale, scale, scale);
            }
            return bitmap;
        }

        // Encode text into a Model 2 QR (Byte mode, versions 1-10, EL=M, auto mask).
        // Returns the dark/light matrix, or null if the UTF-8 text exceeds the 10-M capacity.
        public static bool[,] Encode(string text)
        {
            // Null text is encoded as the empty string, and the chosen version and mask are
            // discarded. More than 213 UTF-8 bytes returns null.
            int version, mask; return EncodeMatrix(System.Text.Encoding.UTF8.GetBytes(text ?? ""), -1, out version, out mask);
        }

        // forceMask < 0 = evaluate all 8 masks (strictly best score wins, first on ties);
        // 0-7 pin a mask. QR level M. Returns null if it does not fit in version 10.
        public static bool[,] EncodeMatrix(byte[] data, int forceMask, out int version, out int mask)
        {
            version = 0; mask = -1;
            // Takes the smallest version whose byte capacity holds the payload; 20 bytes skip
            // version 1 (14) and take version 2 (26). data must not be null.
            for (int candidate = 1; candidate <= MaxVersion; candidate++) if (data.Length <= ByteCapacity(candidate)) { version = candidate; break; }
            if (version == 0) return null;                       // does not fit in version 10-M
            byte[] dataCodewords = EncodeData(data, version), codewords = Interleave(dataCodewords, version);
            // Side length is 4 × version + 17: 21 for version 1 and 57 for version 10.
            int size = (version * 4) + 17;
            bool[,] modules = new bool[size, size], isFunction = new bool[size, size];
            DrawFunctionPatterns(modules, isFunction, version);
            PlaceCodewords(modules, isFunction, codewords);
            int chosen = forceMask; int bestScore = int.MaxValue;
            // Each trial masks the data, writes that mask's format word, scores the result, then
            // applies the same mask again to undo it. The strict < keeps the lower mask number
            // when scores are equal.
            if (chosen < 0) for (int candidate = 0; candidate < 8; candidate++)
                { ApplyMask(modules, isFunction, candidate); DrawFormatBits(modules, isFunction, candidate); int score = PenaltyScore(modules); if (score < bestScore) { bestScore = score; chosen = candidate; } ApplyMask(modules, isFunction, candidate); }
            // After the search the data cells are unmasked again, so the winning or forced mask is
            // applied once here, together with its format word.
            ApplyMask(modules, isFunction, chosen); DrawFormatBits(modules, isFunction, chosen); mask = chosen;
            return modules;
        }

        // Byte-mode codeword stream: mode, count, data, terminator, padding (EC level M, versions 1-10).
        internal static byte[] EncodeData(byte[] data, int version)
        {
            List<bool> bits = new List<bool>();
            // Appends the low count bits of value, most significant first.
            Action<int, int> appendBits = (value, count) => { for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); };
            appendBits(4, 4);                                      // mode indicator, Byte mode = 0100
            appendBits(data.Length, CountBits(version));           // character count (8 bits up to version 9)
            foreach (byte octet in data) appendBits(octet, 8);
            int capacityBits = DataCodewordCount(version) * 8;
            // Up to four zero terminator bits, fewer when capacity is reached. Version 1 with 14
            // bytes uses 4 + 8 + 112 = 124 bits and gets exactly 4, filling all 128.
            for (int i = 0; i < 4 && bits.Count < capacityBits; i++) bits.Add(false);              // terminator
            while (bits.Count % 8 != 0) bits.Add(false);                                            // byte align
            // pad alternates between 236 and 17 because XOR with 236 ^ 17 swaps them. The input
            // must fit ByteCapacity(version) for the result to have exactly
            // DataCodewordCount(version) bytes.
            for (int pad = 236; bits.Count < capacityBits; pad ^= 236 ^ 17) appendBits(pad, 8);     // 0xEC / 0x11 fill
            byte[] result = new byte[bits.Count / 8];
            // Packs the bits into bytes, most significant first.
            for (int i = 0; i < bits.Count; i++) if (bits[i]) result[i >> 3] |= (byte)(0x80 >> (i & 7));
            return result;
        }

        // Split into RS blocks and interleave data then EC codewords (EC level M).
        internal static byte[] Interleave(byte[] data, int version)
        {
            int blocks = BlockCount[version], ecPerBlock = EcCodewordsPerBlock[version], total = TotalCodewords[version];
            // Blocks hold shortLength bytes, and the last longBlocks of them hold one more.
            // Version 9: 292 - 5 × 22 = 182 data bytes, and 182 / 5 = 36 remainder 2, giving
            // blocks of 36, 36, 36, 37 and 37.
            int dataTotal = total - blocks * ecPerBlock, shortLength = dataTotal / blocks, longBlocks = dataTotal % blocks;
            List<byte[]> dataBlocks = new List<byte[]>(), ecBlocks = new List<byte[]>();
            for (int offset = 0, block = 0; block < blocks; block++)
            {
                int length = shortLength + ((block < blocks - longBlocks) ? 0 : 1);
                byte[] blockData = new byte[length];
                Array.Copy(data, offset, blockData, 0, length);
                offset += length;
                dataBlocks.Add(blockData);
                ecBlocks.Add(ComputeEcCodewords(blockData, ecPerBlock));
            }
            List<byte> result = new List<byte>(total);
            // Data bytes are taken column by column across the blocks; the pass at i = shortLength
            // only picks up the extra byte of the long blocks.
            for (int i = 0; i <= shortLength; i++) foreach (byte[] blockData in dataBlocks) { if (i < blockData.Length) result.Add(blockData[i]); }
            // Then the EC bytes, column by column, each block having ecPerBlock of them.
            for (int i = 0; i < ecPerBlock; i++) foreach (byte[] ecData in ecBlocks) result.Add(ecData[i]);
            return result.ToArray();
        }

        // Decode a module matrix back to text. Checks the finder and timing patterns, the format
        // information (nearest BCH 15,5 codeword within 3 bit errors), the version information and
        // the Reed-Solomon remainder of each block; returns null with a reason otherwise.
        public static string Decode(bool[,] modules, out string error)
        {
            error = null;
            int size = modules.GetLength(0);
            // The matrix must be square with side 4v + 17. Smaller sides either fail the remainder
            // test or yield a version of 0 or less, which the next check rejects; side 13 gives -4
            // % 4 = 0 and version -1.
            if (size != modules.GetLength(1) || (size - 17) % 4 != 0) { error = "not a QR size"; return null; }
            int version = (size - 17) / 4;
            if (version < 1 || version > MaxVersion) { error = "version " + version + " not supported"; return null; }
            bool[,] expected = new bool[size, size], isFunction = new bool[size, size];
            // expected and isFunction are rebuilt from the version alone. expected's format cells
            // hold mask 0's word, which is why format cells are excluded below.
            DrawFunctionPatterns(expected, isFunction, version);
            // finder and timing modules must read back exactly
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Covers the 8×8 corner squares (finder plus separator) and the timing row and
                    // column, which includes alignment modules centred on row or column 6 in
                    // versions 7-10; other alignment patterns are not compared.
                    bool inFinderOrTiming = ((x < 8 && y < 8) || (x >= size - 8 && y < 8) || (x < 8 && y >= size - 8) || x == 6 || y == 6);
                    bool inFormat = (x == 8 && (y < 9 || y >= size - 8)) || (y == 8 && (x < 9 || x >= size - 8));
                    // inFormat also covers the dark module, since it lies on column 8 at row size
                    // - 8.
                    if (!isFunction[y, x] || !inFinderOrTiming || inFormat) continue;
                    if (modules[y, x] != expected[y, x]) { error = "finder / timing pattern wrong at " + x + "," + y; return null; }
                }
            int formatBits1 = ReadFormatBits(modules, false), formatBits2 = ReadFormatBits(modules, true);
            int ecLevel = -1, mask = -1, bestDistance = 99;
            for (int level = 0; level < 4; level++)
                for (int candidate = 0; candidate < 8; candidate++)
                {
                    // All 32 level/mask words are compared with the first copy by Hamming
                    // distance; on ties the first minimum wins.
                    int codeword = EncodeFormatInfo(level, candidate), distance = BitCount(codeword ^ formatBits1);
                    if (distance < bestDistance) { bestDistance = distance; ecLevel = level; mask = candidate; }
                }
            if (bestDistance > 3) { error = "format information unreadable"; return null; }
            // The second copy is not corrected: it must equal the corrected word exactly.
            if (EncodeFormatInfo(ecLevel, mask) != formatBits2) { error = "the two format copies differ"; return null; }
            if (ecLevel != EcLevelM) { error = "error correction level is not M"; return null; }
            // version information (top-right copy, BCH(18,6)) must match
            if (version >= 7)
            {
                int versionBits = 0;
                for (int i = 0; i < 18; i++)
                {
                    // Reads the top-right block with the same bit placement DrawFunctionPatterns
                    // uses. The bottom-left copy is not read, and all 18 bits must match exactly.
                    int column = size - 11 + i % 3, row = i / 3;
                    if (modules[row, column]) versionBits |= 1 << i;
                }
                if (versionBits != EncodeVersionInfo(version)) { error = "version information wrong"; return null; }
            }
            // read and unmask the data modules in the two-column zigzag
            byte[] codewords = new byte[TotalCodewords[version]];
            int bitIndex = 0;
            foreach (System.Drawing.Point position in DataModules(isFunction))
            {
                if (bitIndex >= codewords.Length * 8) break;
                // XOR with the mask undoes ApplyMask. Reading stops at TotalCodewords bytes, so
                // leftover cells are ignored.
                bool dark = modules[position.Y, position.X] ^ MaskBit(mask, position.X, position.Y);
                if (dark) codewords[bitIndex >> 3] |= (byte)(0x80 >> (bitIndex & 7));
                bitIndex++;
            }
            // de-interleave and check each RS block
            int blocks = BlockCount[version], ecPerBlock = EcCodewordsPerBlock[version];
            // Same block split as Interleave, whose output order the following loops reverse.
            int dataTotal = codewords.Length - blocks * ecPerBlock, shortLength = dataTotal / blocks, longBlocks = dataTotal % blocks;
            int[] blockLengths = new int[blocks];
            for (int i = 0; i < blocks; i++) blockLengths[i] = shortLength + ((i < blocks - longBlocks) ? 0 : 1);
            var dataBlocks = new List<byte>[blocks]; for (int i = 0; i < blocks; i++) dataBlocks[i] = new List<byte>();
            int readIndex = 0;
            // readIndex advances through the data bytes in interleaved order and then continues
            // into the EC bytes.
            for (int i = 0; i <= shortLength; i++) for (int block = 0; block < blocks; block++) if (i < blockLengths[block]) dataBlocks[block].Add(codewords[readIndex++]);
            var ecBlocks = new List<byte>[blocks]; for (int i = 0; i < blocks; i++) ecBlocks[i] = new List<byte>();
            for (int i = 0; i < ecPerBlock; i++) for (int block = 0; block < blocks; block++) ecBlocks[block].Add(codewords[readIndex++]);
            List<byte> payload = new List<byte>();
            for (int block = 0; block < blocks; block++)
            {
                List<byte> blockCodewords = new List<byte>(dataBlocks[block]);
                blockCodewords.AddRange(ecBlocks[block]);
                // A block that fails any syndrome aborts the whole decode. The payload is the data
                // blocks concatenated in block order.
                if (!HasZeroSyndromes(blockCodewords.ToArray(), ecPerBlock)) { error = "Reed-Solomon check failed in block " + (block + 1); return null; }
                payload.AddRange(dataBlocks[block]);
            }
            // parse byte-mode bit stream
            int bitPosition = 0;
            byte[] data = payload.ToArray();
            // Reads count bits, most significant first, advancing the captured bitPosition, which
            // is shared across calls.
            Func<int, int> readBits = (count) => { int value = 0; for (int k = 0; k < count; k++, bitPosition++) value = (value << 1) | ((data[bitPosition >> 3] >> (7 - (bitPosition & 7))) & 1); return value; };
            if (readBits(4) != 4) { error = "not byte mode"; return null; }
            int length = readBits(CountBits(version));
            // Rejects a count that runs past the data codewords. Version 1 has 128 data bits and
            // 12 header bits, so 14 bytes (124 bits) is the most accepted, while 15 bytes would
            // need 132.
            if (length * 8 + bitPosition > data.Length * 8) { error = "length too long"; return null; }
            byte[] text = new byte[length]; for (int i = 0; i < length; i++) text[i] = (byte)readBits(8);
            // Padding after the payload is not inspected, and the default UTF-8 decoder turns
            // invalid sequences into replacement characters.
            return System.Text.Encoding.UTF8.GetString(text);
        }

        /// <summary>
        /// Counts set bits by shifting right; Decode only passes XORs of two 15-bit words.
        /// </summary>
        private static int BitCount(int value)
        {
            int count = 0; while (value != 0) { count += value & 1; value >>= 1; } return count;
        }
    }
}
