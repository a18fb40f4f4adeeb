namespace WalkingPadRemote.Models;

// Valued as the state byte of the treadmill's status frame
public enum BeltState
{
    Stopped = 0,
    Running = 1,
    Sleeping = 5,
    Countdown1 = 7,
    Countdown2 = 8,
    Countdown3 = 9
}
