/*
 * How the about box leaves an update: none, requested now, or downloaded.
 */
namespace SolvoZa.Update {
    public enum UpdateRequest {
        None,
        Immediate,
        Delayed
    }
}
