/*
 * One value for each of the app's four pages.
 */
namespace WalkingPadRemote.Models;

public enum PageEnum { Remote, Stats, Achivements, Settings }
