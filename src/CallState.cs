namespace DBObjectSearchLib
{
    /// <summary>
    /// Immutable result of a library call; only this assembly can create one.
    /// Pairs a call outcome with a message; the data-access methods pass an empty message on
    /// success and the exception message on failure.
    /// </summary>
    public class CallState
    {        
        private readonly CallResult _result;
        private readonly string _message;

        /// <summary>
        /// Message is string.Empty on success and the exception message on failure.
        /// </summary>
        internal CallState(CallResult result, string message)
        {
            _result = result;
            _message = message;
        }

        public string Message
        {
            get
            {
                return _message;
            }
        }

        public CallResult Result
        {
            get
            {
                return _result;
            }
        }
    }

    /// <summary>
    /// result of calls
    /// </summary>
    public enum CallResult
    {
        Success = 0,
        DataAccessError = 1,
        NoPrevRev = 2,
        ProcessingError = 3
    }
}
