/*
 * Display unit system; Unknown until the treadmill reports its units.
 */
namespace WalkingPadRemote.Models;

public enum UnitType { Unknown, Metric, Imperial }
