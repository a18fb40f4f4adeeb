/*
 * The four preset speed levels, from slowest up to max.
 */
namespace WalkingPadRemote.Models;

public enum SpeedType { Slow, Medium, Fast, Max }
