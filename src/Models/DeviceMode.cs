/*
 * Treadmill control modes, numbered as the mode byte the device uses.
 */
namespace WalkingPadRemote.Models;

public enum DeviceMode { Auto = 0, Manual = 1, Sleeping = 2 }
