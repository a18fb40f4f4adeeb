/*
 * Choice between showing distance for the session or the day.
 */
namespace WalkingPadRemote.Models;

public enum DistanceDisplayType { Session, Day }
