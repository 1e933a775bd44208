/*
 * Hides authentication token values in JSON text by replacing them with "hidden".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Braribex.Identity.Common
{
    internal class MessageGuard
    {
        /// <summary>
        /// Covers an "_authToken" value, and an "_sValue" directly after "_name":"authToken". Only
        /// compact JSON with non-empty values matches.
        /// </summary>
        private static readonly KeyValuePair<Regex, string>[] _Patterns = new[]
        {
            new KeyValuePair<Regex, string>(
                new Regex(@"""(_authToken)"":""([^""]+)""", RegexOptions.Multiline
                ),
                @"""$1"":""hidden"""
            ),
            new KeyValuePair<Regex, string>(
                new Regex(@"""(_name"":""authToken"",""_sValue)"":""([^""]+)""", RegexOptions.Multiline
                ),
                @"""$1"":""hidden"""
            )
        };

        /// <summary>
        /// Each pattern runs on the previous pattern's output.
        /// </summary>
        public static string Filter(string input) {
            return _Patterns.Aggregate(input, (ws, c) => c.Key.Replace(ws, c.Value));
        }
    }
}
