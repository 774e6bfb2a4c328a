/*
 * States a file transfer passes through, lowercased into FILE lines.
 */
namespace PcStreamTransfer {
    public enum TState { Waiting, Running, Paused, Interrupted, Done, Failed, Rejected, Cancelled }
}
