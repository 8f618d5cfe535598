using System;

namespace norveRio
{
    public static class wString
    {
        /// <summary>
        /// The best similarity, 0 to 1, of text to any candidate: 1 minus the edit distance over
        /// the longer length, ignoring case and surrounding white space. A null text gives 0.
        /// </summary>
        public static double similarity(string? text, string[] candidates)
        {
            if (text == null)
            {
                return 0;
            }

            string a = text.Trim().ToLowerInvariant();
            double best = 0;

            foreach (string candidate in candidates)
            {
                string b = candidate.Trim().ToLowerInvariant();
                int length = Math.Max(a.Length, b.Length);
                double value = length == 0 ? 1 : 1 - (double)editDistance(a, b) / length;

                best = Math.Max(best, value);
            }

            return best;
        }

        /// <summary>
        /// Levenshtein distance with one row kept.
        /// </summary>
        private static int editDistance(string a, string b)
        {
            var row = new int[b.Length + 1];

            for (int j = 0; j <= b.Length; j++)
            {
                row[j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                int diagonal = row[0];
                row[0] = i;

                for (int j = 1; j <= b.Length; j++)
                {
                    int above = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }

            return row[b.Length];
        }
    }
}
