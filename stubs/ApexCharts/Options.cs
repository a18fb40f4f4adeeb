// Stand-in for Blazor-ApexCharts' options: the classes and enums the pages set. The stand-in chart
// reads Colors and the chart's size; the rest is kept as set.
namespace ApexCharts;

public class ApexChartOptions<TItem>
{
    public States? States { get; set; }
    public Chart? Chart { get; set; }
    public Tooltip? Tooltip { get; set; }
    public Theme? Theme { get; set; }
    public PlotOptions? PlotOptions { get; set; }
    public List<string>? Colors { get; set; }
}

public class States
{
    public StatesHover? Hover { get; set; }
    public StatesActive? Active { get; set; }
}

public class StatesHover
{
    public StatesFilter? Filter { get; set; }
}

public class StatesActive
{
    public StatesFilter? Filter { get; set; }
}

public class StatesFilter
{
    public StatesFilterType Type { get; set; }
}

public enum StatesFilterType { none }

public class Chart
{
    public ChartSparkline? Sparkline { get; set; }
    public string? Background { get; set; }
    public string? Width { get; set; }
    public string? Height { get; set; }
    public Animations? Animations { get; set; }
}

public class ChartSparkline
{
    public bool Enabled { get; set; }
}

public class Animations
{
    public bool Enabled { get; set; }
}

public class Tooltip
{
    public bool Enabled { get; set; }
}

public class Theme
{
    public Mode Mode { get; set; }
}

/// <summary>
/// Only Light exists in this stub, while Blazor-ApexCharts' Mode also has Dark.
/// </summary>
public enum Mode { Light }

public class PlotOptions
{
    public PlotOptionsBar? Bar { get; set; }
}

public class PlotOptionsBar
{
    public string? ColumnWidth { get; set; }
}

/// <summary>
/// Only Bar exists in this stub, while the library's SeriesType also has other chart types, such as
/// Line and Area.
/// </summary>
public enum SeriesType { Bar }
