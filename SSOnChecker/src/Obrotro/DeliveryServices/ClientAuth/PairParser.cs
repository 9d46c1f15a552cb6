using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Obrotro.DeliveryServices.ClientAuth
{
    /// <summary>
    /// "PairParser" is used to parse key-value pairs that come over from obrotro auth Challenge response or
    /// parameters that are passed to the client from server
    /// </summary>
    public static class PairParser
    {
        private const string PAIR_EXTRACT_REGEX = @"\s*,?\s*(?<KeyName>\S+?)\s*=\s*(""(?<KeyValue>.*?)""|'(?<KeyValue>.*?)')"; // Allows having no commas, or using single quotes

        private static Regex parsePairsRegex = new Regex(PAIR_EXTRACT_REGEX, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static Dictionary<string, string> ParsePairs(string pairContainingString)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);

            if (!string.IsNullOrEmpty(pairContainingString))
            {
                MatchCollection matches = PairParser.parsePairsRegex.Matches(pairContainingString);
                foreach (Match match in matches)
                {
                    result[match.Groups["KeyName"].Value] = match.Groups["KeyValue"].Value; // a repeated key keeps its last value
                }
            }
            return result;
        }
    }
}
