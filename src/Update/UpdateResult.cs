/*
 * The three outcomes of an update: none, success or error.
 */
namespace SolvoZa.Update {
    public enum UpdateResult {
        None,
        Success,
        Error
    }
}
