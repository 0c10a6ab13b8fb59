/*
 * Records one check's outcome, with identifying text fixed at construction, a pass flag and detail
 * that stay changeable, and an optional asynchronous fix.
 */
using System;
using System.Threading.Tasks;

namespace Dranoto.Core.Security
{
    public sealed class TestResult
    {
        /// <summary>
        /// Required, so every object initializer must set all four strings.
        /// </summary>
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string Group { get; init; }
        public required string Why { get; init; }
        /// <summary>
        /// Settable after construction, unlike the init-only members, so results can be filled in
        /// later.
        /// </summary>
        public bool Passed { get; set; }
        public bool Info { get; init; }
        public string Detail { get; set; } = "";
        public int Weight { get; init; } = 2;
        public string? FixLabel { get; init; }         // button label, null = no auto-fix
        public Func<Task<string>>? Fix { get; init; }  // applies the fix; returns a message
    }
}
