// Stand-in for BlazorDateRangePicker's calendar model: the month a calendar shows.
namespace BlazorDateRangePicker.Internal.Models;

public class CalendarType
{
    public DateTimeOffset Month { get; set; } = new(DateTime.Today.AddDays(1 - DateTime.Today.Day));
}
