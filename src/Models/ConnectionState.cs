/*
 * Four connection states: connecting, online, offline and server unavailable.
 */
namespace Talmerel.Models;

public enum ConnectionState
{
    Connecting,
    Online,
    Offline,
    ServerUnavailable
}
