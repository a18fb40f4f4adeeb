/*
 * Shows a settings-section navigation menu above a bar chart with one bar per effort zone for each
 * entry in Data. BuildRenderTree builds the tree by hand, and the chart's child content calls
 * AddZoneSeries once per zone over the same Data list. OnInitialized fills Data and Options before
 * the first render, so the chart starts with its sample entry and settings.
 */
using System;
using System.Collections.Generic;
using ApexCharts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WalkingPadRemote.Components.Shared;
using WalkingPadRemote.Models;

namespace WalkingPadRemote.Components.Pages
{
    [Route("/testchart")]
    public class TestChart : ComponentBase
    {
        private List<ChartData> Data { get; set; } = new List<ChartData>();
        private ApexChartOptions<ChartData> Options { get; set; } = new ApexChartOptions<ChartData>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NavMenu>(0);
            builder.AddComponentParameter(1, "CurrentPage", PageEnum.Settings);
            builder.CloseComponent();

            builder.OpenComponent<ApexChart<ChartData>>(2);
            builder.AddComponentParameter(3, "Options", Options);
            // With the single sample entry, this gives five bars at x "Base" with heights 5, 10,
            // 15, 20 and 25.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(series =>
            {
                AddZoneSeries(series, 5, e => (decimal?)e.SecondsInGreyZone);
                AddZoneSeries(series, 6, e => (decimal?)e.SecondsInBlueZone);
                AddZoneSeries(series, 7, e => (decimal?)e.SecondsInGreenZone);
                AddZoneSeries(series, 8, e => (decimal?)e.SecondsInOrangeZone);
                AddZoneSeries(series, 9, e => (decimal?)e.SecondsInRedZone);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The region gives each series its own sequence space, so every call can reuse 0 to 4
        /// while the caller's distinct numbers 5 to 9 keep the series apart. The selector returns
        /// decimal? to fit YValue, and the int zone counts convert without loss.
        /// </summary>
        private void AddZoneSeries(RenderTreeBuilder builder, int sequence, Func<ChartData, decimal?> yValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<ApexPointSeries<ChartData>>(0);
            // Every series reads the same list, so an added entry shows up in all five under its
            // Category.
            builder.AddComponentParameter(1, "Items", Data);
            builder.AddComponentParameter(2, "SeriesType", SeriesType.Bar);
            builder.AddComponentParameter(3, "XValue", new Func<ChartData, object>(e => e.Category));
            builder.AddComponentParameter(4, "YValue", yValue);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        protected override void OnInitialized()
        {
            Data.Add(new ChartData { Category = "Base", SecondsInGreyZone = 5, SecondsInBlueZone = 10, SecondsInGreenZone = 15, SecondsInOrangeZone = 20, SecondsInRedZone = 25 });

            // Setting the hover and active filters to None keeps bars from changing look when
            // pointed at or clicked.
            Options.States = new States
            {
                Hover = new StatesHover
                {
                    Filter = new StatesFilter
                    {
                        Type = StatesFilterType.none
                    }
                },
                Active = new StatesActive
                {
                    Filter = new StatesFilter
                    {
                        Type = StatesFilterType.none
                    }
                }
            };
            // Sparkline mode gives the compact drawing without axes or grid.
            Options.Chart = new Chart
            {
                Sparkline = new ChartSparkline
                {
                    Enabled = true
                },
                Background = "495057",
                Width = "100%"
            };
            Options.Tooltip = new Tooltip
            {
                Enabled = false,
            };
            Options.Theme = new Theme
            {
                Mode = Mode.Light
            };
            Options.PlotOptions = new PlotOptions
            {
                Bar = new PlotOptionsBar
                {
                    ColumnWidth = "100%"
                }
            };

            // Colours go to series by position, so reordering these or the AddZoneSeries calls
            // changes which zone gets which colour.
            Options.Colors =
            [
                "#e9ecef",
                "#339af0",
                "#37b24d",
                "#ff922b",
                "#fa5252"
            ];
        }

        /// <summary>
        /// Category is the x value shared by all five series. It starts empty rather than null.
        /// </summary>
        public class ChartData()
        {
            public int SecondsInGreyZone { get; set; }
            public int SecondsInBlueZone { get; set; }
            public int SecondsInGreenZone { get; set; }
            public int SecondsInOrangeZone { get; set; }
            public int SecondsInRedZone { get; set; }
            public string Category { get; set; } = string.Empty;
        }
    }
}
