/*
 * Declares numeric event and machine-status codes and the contract for a device that takes command
 * objects and returns responses. A caller passes an iUCBCommand to iUCB.SubmitCommand and gets an
 * iUCBResponse back. The command can also take raw reply bytes through SetResponse and yield an
 * iUCBResponse from GetResult.
 */
namespace DeviceService.Devices
{
    public enum UCBEventTypes
    {
        /// <summary>
        /// Values are implicit and sequential from zero, so numeric codes depend on declaration
        /// order; inserting or reordering members shifts every later value, e.g.
        /// EVENT_UNKNOWN_ID_40 is 40 only because forty members precede it.
        /// </summary>
        EVENT_NULL = 0,
        EVENT_POWER_UP,
        EVENT_DOOR_OPEN,
        EVENT_DOOR_CLOSED,
        EVENT_AUDIT_READOUT,
        EVENT_COIN_IN_CASHBOX,
        EVENT_COIN_IN_TUBE,
        EVENT_COIN_OUT,
        EVENT_COIN_PAYOUT,
        EVENT_COIN_REJECT,
        EVENT_BILL_IN,
        EVENT_BILL_ESCROW,
        EVENT_BILL_OUT,
        EVENT_BILL_REJECT,
        EVENT_CARD_IN,
        EVENT_CARD_REVALUE_LIMIT,
        EVENT_CARD_OUT,
        EVENT_SELECTION_START,
        EVENT_SELECTION_OK,
        EVENT_SELECTION_FAILED,
        EVENT_ESCROW,
        EVENT_ASK_CHANGE,
        EVENT_TOKEN_IN_CASHBOX,
        EVENT_TOKEN_IN_TUBE,
        EVENT_TOKEN_IN,
        EVENT_TOKEN_ESCROW,
        EVENT_FORCE_ESCROW,
        EVENT_STACKER_FULL,
        EVENT_SELECTION_WIN,
        EVENT_BILL_RECYCLE,
        EVENT_BILL_MANUAL_FILL_RECYCLE,
        EVENT_BILL_MANUAL_DISPENSE,
        EVENT_BILL_TRANSFER_RECYCLE,
        EVENT_HEALTH_TIMEOUT_ON,
        EVENT_HEALTH_TIMEOUT_OFF,
        EVENT_SELECTION_UNAVAIL,
        EVENT_BILL_PAYOUT,
        EVENT_PROGRAMMING_OPTION_SAVING,
        EVENT_SELECTION_ON_WAIT,
        EVENT_REMOTE_PRICE_CHANGE,
        EVENT_UNKNOWN_ID_40,
        EVENT_UNKNOWN_ID_41,
        EVENT_UNKNOWN_ID_42,
        EVENT_UNKNOWN_ID_43,
        EVENT_UNKNOWN_ID_44,
        EVENT_UNKNOWN_ID_45,
    }
    /// <summary>
    /// Members after READY get implicit sequential values, so UNKNOWN is 9; reordering or inserting
    /// members changes every later code.
    /// </summary>
    public enum UCBMachineStatus
    {
        READY = 0,
        READY_EXACT_CHANGE,
        SELECTION_START_MOTOR_START_MOVING,
        SELECTION_OK,
        SELECTION_FAILED,
        SELECTION_LOCKED,
        SELECTION_NOT_AVAILABLE,
        SELECTION_ISUFFICIENT_FUNDS,
        PROGRAMMING_MODE,
        UNKNOWN
    }

    /// <summary>
    /// Adds an availability flag and a single command entry point to whatever iDevice requires.
    /// </summary>
    public interface iUCB : iDevice
    {
        bool Available { get; }
        iUCBResponse SubmitCommand(iUCBCommand command);
    }
    
    /// <summary>
    /// One object holds both the request settings (Name, Timeout, Etx) and settable outcome flags
    /// (Completed, TimedOut). The same instance therefore reports its own state after submission.
    /// </summary>
    public interface iUCBCommand
    {
        string Name { get; set; }
        bool Completed { get; set; }
        int Timeout { get; set; }
        bool TimedOut { get; set; }
        bool Etx { get; set; }
        int GetTimeout();
        string GetCommand();
        /// <summary>
        /// Parameters arrive as an untyped object array, and the bool return is the only success
        /// signal the contract exposes.
        /// </summary>
        bool SetParams(object[] objParams);
        bool SetResponse(byte[] response);
        iUCBResponse GetResult();
    }

    /// <summary>
    /// Whatever the reply bytes held is carried here only as a string.
    /// </summary>
    public interface iUCBResponse
    {
        string Response { get; set; }
    }
}
