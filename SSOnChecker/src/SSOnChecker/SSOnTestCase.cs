/*
 * Describes one check: a display name that is also its lookup key, an optional prerequisite test
 * name, the delegate that produces its result, and an estimated duration that weights progress
 * percentages. The shorter constructor leaves the prerequisite null.
 */
using System;

namespace SSOnChecker
{
    internal class SSOnTestCase
    {
        public string Name;
        public string PrerequisiteTestCase;
        public Func<SSOnTestResult> Execute;
        public TimeSpan EstimatedDuration;

        public SSOnTestCase(string name, Func<SSOnTestResult> execute, TimeSpan estimatedDuration)
            : this(name, null, execute, estimatedDuration)
        {
        }

        public SSOnTestCase(string name, string prerequisiteTestCase, Func<SSOnTestResult> execute, TimeSpan estimatedDuration)
        {
            Name = name;
            PrerequisiteTestCase = prerequisiteTestCase;
            Execute = execute;
            EstimatedDuration = estimatedDuration;
        }
    }
}
