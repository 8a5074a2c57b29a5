/*
 * The start: plays NinjaTrader's part on the host stand-in. One simulated account, one chart window
 * whose selected tab holds a ChartControl, and the real ObriZaApiSync indicator driven through
 * SetDefaults, DataLoaded and Realtime. Its chart buttons (TV, Notes, SL/TP, camera) open the real
 * setup and journal windows. Closing the chart terminates the indicator.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

static class Program
{
    [STAThread]
    static void Main()
    {
        Account.All.Add(new Account { Name = "Sim101", Denomination = Currency.UsDollar, ConnectionStatus = ConnectionStatus.Connected, Connection = new Connection { Options = new ConnectOptions { Name = "Simulated" } } });
        ChartControl chartControl = new ChartControl();
        Chart chart = new Chart { Title = "ES 03-27 - stand-in chart", Width = 1000, Height = 650 };
        TabItem tab = new TabItem { Header = "ES 03-27", Content = new ChartTab { Content = chartControl } };
        chart.MainTabControl.Items.Add(tab);
        chart.MainTabControl.SelectedItem = tab;
        ObriZaApiSync indicator = new ObriZaApiSync();
        indicator.SetState(State.SetDefaults);
        indicator.ChartControl = chartControl;
        indicator.Instrument = new Instrument { MasterInstrument = new MasterInstrument { Name = "ES", InstrumentType = InstrumentType.Future, Currency = Currency.UsDollar, PointValue = 50, TickSize = 0.25 }, Expiry = new DateTime(2027, 3, 1) };
        // The chart shows what the indicator puts in its UserControlCollection.
        indicator.UserControlCollection.CollectionChanged += (sender, args) => {
            if (args.OldItems != null) foreach (UIElement element in args.OldItems) chartControl.Children.Remove(element);
            if (args.NewItems != null) foreach (UIElement element in args.NewItems) chartControl.Children.Add(element);
        };
        indicator.SetState(State.DataLoaded);
        indicator.SetState(State.Realtime);
        chart.Closed += (sender, args) => indicator.SetState(State.Terminated);
        new Application().Run(chart);
    }
}
