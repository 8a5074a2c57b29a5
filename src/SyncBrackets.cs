/*
 * Keeps per-symbol position state built from de-duplicated fills, the latest snapshot of each
 * order, and the last bracket key published for each symbol. ObserveFill and ConfirmPosition feed
 * the position state, and ObserveOrder feeds the order store. Candidate combines both to find one
 * OCO stop and limit pair sized to the whole open position. A caller checks NeedsPublish and,
 * after publishing, calls Published so the same bracket is not sent again; going flat clears that
 * record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObriZa.ApiSync
{
    public sealed class SyncBracketTarget
    {
        public string FillId;
        public string Symbol;
        public string Group;
        public decimal StopLoss;
        public decimal ProfitTarget;
    }

    public sealed class SyncBracketTracker
    {
        /// <summary>
        /// Quantity is the signed size summed from fills, with long positive. NativeQuantity is the
        /// size the platform reports, and it is set together with Confirmed. Anchor is the fill id
        /// that the bracket is tied to.
        /// </summary>
        private sealed class PositionState
        {
            public decimal Quantity;
            public decimal NativeQuantity;
            public bool Confirmed;
            public string Anchor;
        }

        private readonly Dictionary<string, PositionState> positions = new Dictionary<string, PositionState>(StringComparer.Ordinal);
        private readonly HashSet<string> fills = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, SyncOrderSnapshot> orders = new Dictionary<string, SyncOrderSnapshot>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> published = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Creates and stores an empty state on first lookup, so even a Candidate call leaves an
        /// entry for the symbol.
        /// </summary>
        private PositionState Position(string symbol)
        {
            PositionState state;
            if (!positions.TryGetValue(symbol, out state))
            {
                state = new PositionState();
                positions.Add(symbol, state);
            }
            return state;
        }

        public bool ObserveFill(SyncFill fill)
        {
            // A fill id that was seen before is ignored and returns false, so replayed fills are
            // not counted twice.
            if (!fills.Add(fill.NativeFillId)) return false;
            PositionState state = Position(fill.Symbol);
            decimal delta = fill.Side == "buy" ? fill.Quantity : -fill.Quantity;
            decimal previous = state.Quantity;
            state.Quantity += delta;
            // The anchor moves to this fill when opening from flat, flipping side or adding to the
            // same side, and stays on a partial reduction. From long 2, buying 1 gives 3 and
            // re-anchors, selling 1 gives 1 and keeps the anchor, and selling 3 gives -1 and
            // re-anchors.
            if (state.Quantity == 0)
            {
                state.Anchor = null;
                published.Remove(fill.Symbol);
            }
            else if (previous == 0 || Math.Sign(previous) != Math.Sign(state.Quantity) || Math.Sign(delta) == Math.Sign(state.Quantity))
            {
                state.Anchor = fill.NativeFillId;
            }
            return true;
        }
        public void ConfirmPosition(string symbol, decimal signedQuantity)
        {
            PositionState state = Position(symbol);
            state.NativeQuantity = signedQuantity;
            state.Confirmed = true;
        }
        public void ObserveOrder(string key, SyncOrderSnapshot value)
        {
            value.Fingerprint();
            // Stores a field-by-field copy, so later edits to the caller's object do not change
            // the stored one; a repeated key replaces its entry.
            orders[key] = new SyncOrderSnapshot
            {
                Account=value.Account, Symbol=value.Symbol, OrderId=value.OrderId, Oco=value.Oco, FromEntrySignal=value.FromEntrySignal,
                Name=value.Name, Action=value.Action, OrderType=value.OrderType, OrderState=value.OrderState, Quantity=value.Quantity,
                Filled=value.Filled, StopPrice=value.StopPrice, LimitPrice=value.LimitPrice, AverageFillPrice=value.AverageFillPrice,
                ObservedAtUtc=value.ObservedAtUtc
            };
            // Past 10000 entries every inactive order is dropped, while active ones stay even if
            // the count remains above the limit.
            if (orders.Count > 10000)
                foreach (string oldKey in orders.Where(pair => !Active(pair.Value)).Select(pair => pair.Key).ToArray()) orders.Remove(oldKey);
        }
        private static bool Active(SyncOrderSnapshot order)
        {
            return order.OrderState=="Accepted" || order.OrderState=="Working" || order.OrderState=="PartFilled" || order.OrderState=="TriggerPending";
        }
        public SyncBracketTarget Candidate(string symbol)
        {
            // Returns no bracket unless the size from fills is non-zero, anchored and equal to the
            // confirmed platform size.
            PositionState state = Position(symbol); if (!state.Confirmed || state.Quantity==0 || state.Quantity!=state.NativeQuantity || state.Anchor==null) return null;
            bool longPosition=state.Quantity>0;
            SyncOrderSnapshot[] exits=orders.Values.Where(o=>o.Symbol==symbol && Active(o) && o.Quantity>o.Filled && (longPosition? o.Action=="Sell" : o.Action=="BuyToCover" || o.Action=="Buy")).ToArray();
            // Exactly two closing-side exits must share one non-blank OCO id, and each must have
            // remaining size equal to the whole position.
            if(exits.Length!=2 || string.IsNullOrWhiteSpace(exits[0].Oco) || exits[0].Oco!=exits[1].Oco || exits.Any(o=>o.Quantity-o.Filled!=Math.Abs(state.Quantity))) return null;
            SyncOrderSnapshot[] stops=exits.Where(o=>o.OrderType=="StopMarket" || o.OrderType=="StopLimit").ToArray();
            SyncOrderSnapshot[] targets=exits.Where(o=>o.OrderType=="Limit").ToArray();
            // The stop must lie on the losing side. For a long of 2, a Sell stop at 95 with a Sell
            // limit at 105 passes, but a stop at 105 or higher fails.
            if(stops.Length!=1 || targets.Length!=1 || stops[0].StopPrice<=0 || targets[0].LimitPrice<=0 || (longPosition?stops[0].StopPrice>=targets[0].LimitPrice:stops[0].StopPrice<=targets[0].LimitPrice)) return null;
            return new SyncBracketTarget { FillId=state.Anchor, Symbol=symbol, Group=exits[0].Oco, StopLoss=stops[0].StopPrice, ProfitTarget=targets[0].LimitPrice };
        }
        private static string Key(SyncBracketTarget target)
        {
            // Invariant formatting keeps the key the same on every locale, so an unchanged bracket
            // gives an unchanged key.
            return target.FillId + "\n" + target.Group + "\n" + target.StopLoss.ToString(CultureInfo.InvariantCulture) + "\n" + target.ProfitTarget.ToString(CultureInfo.InvariantCulture);
        }
        public bool NeedsPublish(SyncBracketTarget target)
        {
            string previous;
            // A moved price, a new OCO group or a new anchor changes the key and triggers another
            // publish.
            return target != null && (!published.TryGetValue(target.Symbol, out previous) || previous != Key(target));
        }
        public void Published(SyncBracketTarget target) { published[target.Symbol] = Key(target); }
    }
}
