namespace DBObjectSearchLib
{
    /// <summary>
    /// Pairs a call outcome with a message; the data-access methods pass an empty message on
    /// success and the exception message on failure.
    /// </summary>
    public class CallState
    {
        private CallResult _result;
        private string _messsage;

        public CallState(CallResult result, string message)
        {
            _result = result;
            _messsage = message;
        }

        public CallResult Result
        {
            get { return _result; }
        }

        public string Message
        {
            get { return _messsage; }
        }
    }
}
