/*
 * Lists five queue states: pending, running, completed, failed and cancelled.
 */
namespace Talmerel.Services;
public enum QueueState { Pending, Running, Completed, Failed, Cancelled }
