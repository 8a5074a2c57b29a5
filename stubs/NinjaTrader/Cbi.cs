/*
 * Stand-in for the NinjaTrader 8 host, not the platform itself: the account, order, execution,
 * position and instrument types of NinjaTrader.Cbi, with only the members the indicator calls.
 * A host (a test or the example) fills Account.All and raises the account events through the
 * Raise* methods, with the account as sender, as the platform does.
 */
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// The platform's ConnectionStatus also has Disconnected, Disconnecting and ConnectionLost, but
    /// this stub has only Connected and Connecting, so no account here can report a lost or closed
    /// connection.
    /// </summary>
    public enum ConnectionStatus { Connected, Connecting }
    public enum Currency { UsDollar, Euro, BritishPound, JapaneseYen, SwissFranc, CanadianDollar, AustralianDollar }
    public enum InstrumentType { Cfd, Future, Stock }
    public enum MarketPosition { Flat, Long, Short }
    public enum Operation { Add, Update, Remove }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    /// <summary>
    /// NinjaTrader 8 also has a MIT order type, which this stub leaves out.
    /// </summary>
    public enum OrderType { Limit, Market, StopLimit, StopMarket }
    /// <summary>
    /// The platform's OrderState also has Initialized, Unknown and the pending and submitted states
    /// for changes and cancels, but this stub has only these eight.
    /// </summary>
    public enum OrderState { Accepted, Cancelled, Filled, PartFilled, Rejected, Submitted, TriggerPending, Working }

    public class ConnectOptions { public string Name { get; set; } }
    public class Connection { public ConnectOptions Options { get; set; } }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public InstrumentType InstrumentType { get; set; }
        public Currency Currency { get; set; }
        public double PointValue { get; set; }
        public double TickSize { get; set; }
    }

    public class Instrument
    {
        public MasterInstrument MasterInstrument { get; set; }
        public DateTime Expiry { get; set; }
    }

    public class Order
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public string OrderId { get; set; }
        public string Oco { get; set; }
        public string FromEntrySignal { get; set; }
        public string Name { get; set; }
        public OrderAction OrderAction { get; set; }
        public OrderType OrderType { get; set; }
        public OrderState OrderState { get; set; }
        public int Quantity { get; set; }
        public int Filled { get; set; }
        public double StopPrice { get; set; }
        public double LimitPrice { get; set; }
        public double AverageFillPrice { get; set; }
    }

    public class Execution
    {
        public long Id { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public Order Order { get; set; }
        public double Commission { get; set; }
        public double Fee { get; set; }
        public DateTime Time { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
        public Operation Operation { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
        public string OrderId { get; set; }
        public OrderState OrderState { get; set; }
        public int Quantity { get; set; }
        public int Filled { get; set; }
        public double StopPrice { get; set; }
        public double LimitPrice { get; set; }
        public double AverageFillPrice { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; set; }
        public Operation Operation { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    public class Account
    {
        /// <summary>
        /// Every account the host knows; callers lock the list while they enumerate it.
        /// </summary>
        public static readonly List<Account> All = new List<Account>();
        public string Name { get; set; }
        public Currency Denomination { get; set; }
        public Connection Connection { get; set; }
        public ConnectionStatus ConnectionStatus { get; set; }
        public readonly List<Position> Positions = new List<Position>();
        public readonly List<Order> Orders = new List<Order>();
        public readonly List<Execution> Executions = new List<Execution>();
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;

        /// <summary>
        /// Records an added execution in Executions, then raises ExecutionUpdate.
        /// </summary>
        public void RaiseExecutionUpdate(ExecutionEventArgs args)
        {
            if (args.Operation == Operation.Add) lock (Executions) Executions.Add(args.Execution);
            EventHandler<ExecutionEventArgs> handler = ExecutionUpdate;
            if (handler != null) handler(this, args);
        }

        public void RaiseOrderUpdate(OrderEventArgs args)
        {
            EventHandler<OrderEventArgs> handler = OrderUpdate;
            if (handler != null) handler(this, args);
        }

        public void RaisePositionUpdate(PositionEventArgs args)
        {
            EventHandler<PositionEventArgs> handler = PositionUpdate;
            if (handler != null) handler(this, args);
        }
    }
}
