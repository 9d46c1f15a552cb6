/*
 * Defines test outcome states and a result type whose private constructor means results are
 * created only through the named factories. StatusToCode maps a status to the host's result code.
 */
namespace SSOnChecker
{
    internal enum SSOnTestStatus
    {
        /// <summary>
        /// No factory here creates this state, and StatusToCode reports it as Error.
        /// </summary>
        NotRun,
        Blocked,
        Passed,
        PassedWithIssues,
        Failed,
    }

    internal class SSOnTestResult
    {
        public SSOnTestStatus Status;
        public string Message;

        private SSOnTestResult(SSOnTestStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public static SSOnTestResult Blocked(string message)
        {
            return new SSOnTestResult(SSOnTestStatus.Blocked, message);
        }

        public static SSOnTestResult Passed(string message)
        {
            return new SSOnTestResult(SSOnTestStatus.Passed, message);
        }

        public static SSOnTestResult PassedWithIssues(string message)
        {
            return new SSOnTestResult(SSOnTestStatus.PassedWithIssues, message);
        }

        public static SSOnTestResult Failed(string message)
        {
            return new SSOnTestResult(SSOnTestStatus.Failed, message);
        }

        /// <summary>
        /// Only Passed maps to Success and only Failed to Failure. Blocked, PassedWithIssues,
        /// NotRun and any unlisted value all become Error, so a warning reaches the host as Error.
        /// </summary>
        public static Config.ResultCode StatusToCode(SSOnTestStatus status)
        {
            switch(status)
            {
                case SSOnTestStatus.NotRun:
                    return Config.ResultCode.Error;
                case SSOnTestStatus.Blocked:
                    return Config.ResultCode.Error;
                case SSOnTestStatus.Passed:
                    return Config.ResultCode.Success;
                case SSOnTestStatus.PassedWithIssues:
                    return Config.ResultCode.Error;
                case SSOnTestStatus.Failed:
                    return Config.ResultCode.Failure;
            }
            return Config.ResultCode.Error;
        }
    }
}
