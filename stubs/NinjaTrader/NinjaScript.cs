/*
 * Stand-in for the NinjaTrader 8 host, not the platform itself: the NinjaScript Indicator base
 * with the members the indicator calls, the application options, and empty placeholders for
 * namespaces the indicator imports without using. The host drives an indicator with SetState.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, DataLoaded, Realtime, Terminated }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public class Indicator
    {
        public State State { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsOverlay { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }
        public NinjaTrader.Gui.Chart.ChartControl ChartControl { get; set; }
        public NinjaTrader.Cbi.Instrument Instrument { get; set; }
        /// <summary>
        /// Elements the indicator shows on its chart.
        /// </summary>
        public ObservableCollection<UIElement> UserControlCollection { get; } = new ObservableCollection<UIElement>();

        /// <summary>
        /// What the host does on each lifecycle step: set State, then call OnStateChange.
        /// </summary>
        public void SetState(State state) { State = state; OnStateChange(); }
        public void Print(object value) { Console.WriteLine(value); }
        public virtual object Clone() { return Activator.CreateInstance(GetType()); }
        protected virtual void OnStateChange() { }
        protected virtual void OnBarUpdate() { }
    }
}

namespace NinjaTrader.Core
{
    public class GeneralOptions { public TimeZoneInfo TimeZoneInfo { get; set; } }
    public static class Globals { public static readonly GeneralOptions GeneralOptions = new GeneralOptions { TimeZoneInfo = TimeZoneInfo.Local }; }
}

// Imported by the indicator but nothing is taken from them.
namespace NinjaTrader.Data { public static class Placeholder { } }
namespace NinjaTrader.Gui.Tools { public static class Placeholder { } }
namespace NinjaTrader.NinjaScript.AddOns { public static class Placeholder { } }
namespace NinjaTrader.Vendor { public static class Placeholder { } }
