/*
 * Holds one distance milestone, its trivia text and the user's progress toward it in percent.
 */
namespace WalkingPadRemote.Services;
public class AchievementEntry
{
    public AchievementEntry(string name, UnitsNet.Length distance)
    {
        Name = name;
        Distance = distance;
        Trivia = string.Empty;
    }
    
    public string Name { get; set; }
    public UnitsNet.Length Distance { get; set; }
    public double PercentComplete  { get; set; }

    public string Trivia  { get; set; }

    /// <summary>
    /// Exact comparison, so it only holds when progress is capped to exactly 100.
    /// </summary>
    public bool IsComplete => PercentComplete == 100;
}
