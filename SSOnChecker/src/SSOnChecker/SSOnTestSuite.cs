/*
 * Groups a named sequence of SSOnTestCase entries, stored as the given array in its order.
 */
using System.Collections.Generic;

namespace SSOnChecker
{
    class SSOnTestSuite
    {
        public string Name;
        public IEnumerable<SSOnTestCase> Tests;

        public SSOnTestSuite(string name, params SSOnTestCase[] tests)
        {
            this.Name = name;
            this.Tests = tests;
        }
    }
}
