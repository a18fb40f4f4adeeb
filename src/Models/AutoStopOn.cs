/*
 * Choice between a session and a whole day for auto stop.
 */
namespace WalkingPadRemote.Models;

public enum AutoStopOn { Session, Day }
