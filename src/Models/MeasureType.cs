/*
 * Units a measure is counted in: distance, steps or minutes.
 */
namespace WalkingPadRemote.Models;

public enum MeasureType { Miles, Kilometers, Steps, Minutes }
