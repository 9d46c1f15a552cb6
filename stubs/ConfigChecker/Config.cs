// Stand-in for the configuration-checker host's plug-in contract (namespace Config), which the host hands to its checkers.
using System.Collections.Generic;

namespace Config
{
    public enum ResultCode
    {
        Success,
        Failure,
        Error
    }

    public class TestInfo
    {
        public string Name { get; set; }
        public string Suite { get; set; }
        public int PercentOfTotalTime { get; set; }
    }

    public class TestResult
    {
        public string Message { get; set; }
        public ResultCode Code { get; set; }
    }

    public interface IChecker
    {
        List<TestInfo> GetTestsInfo();
        TestResult RunTest(string testName);
    }
}
