/*
 * Asks the checker for its test list and runs each test by name, printing the suite, name, time
 * share, result code and message of each.
 */
using System;
using SSOnChecker;

namespace Examples
{
    /// <summary>ssonchecker: does the checker host's part, running every test of the plug-in in order.</summary>
    public static class SSOnCheckerExample
    {
        public static int Run(string[] args)
        {
            Config.IChecker checker = new SSOnCheckerPlugin();
            foreach (Config.TestInfo info in checker.GetTestsInfo())
            {
                Config.TestResult result;
                // A test that throws is recorded as Error with the exception's message, so the
                // remaining tests still run; the exit code is 0 whatever the results.
                try
                {
                    result = checker.RunTest(info.Name);
                }
                catch (Exception e)
                {
                    result = new Config.TestResult { Code = Config.ResultCode.Error, Message = e.Message };
                }
                Console.WriteLine("{0} | {1} | {2}% | {3} | {4}", info.Suite, info.Name, info.PercentOfTotalTime, result.Code, result.Message);
            }
            return 0;
        }
    }
}
