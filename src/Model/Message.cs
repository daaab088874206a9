/*
 * Base message type holding only its kind; SyncParameters extends it with sync settings.
 */
namespace SyncOCI.Model
{
    class Message
    {
        public enum Mode
        {
            GET_PARAMETERS,
            GET_PARAMETERS_RESULT,
            GET_PARAMETERS_LOGPULLER,
            SET_EXECUTION_TIME
        }
        public Mode MessageType { get; set; }
    }
}
