/*
 * The interface that Driver implements; nothing calls through it, so it declares no members.
 */
namespace Common {
    public interface IDriver {
    }
}
