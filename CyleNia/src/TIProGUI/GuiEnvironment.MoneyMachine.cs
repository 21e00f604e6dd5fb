/*
 * Keeps the Money Machine's positions in one shared list and turns changes to that list into three
 * static events that charts subscribe to. The subscribe method hooks two list notifications, once
 * for the whole program. Adds and edits come from ListChanged and are reported after they happen.
 * Removals come from BeforeRemove, so the departing item's stop data can still be read and passed
 * on.
 */
using System;
using System.ComponentModel;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The Money Machine's positions with their temporary stops, which the charts draw.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static BindingListWithRemoving<MoneyMachineChartPositionData> MoneyMachineChartPositionDataList = new BindingListWithRemoving<MoneyMachineChartPositionData>();

        public delegate void ChartTemporaryStopLossChange(string symbol, string account, double? price, MoneyMachineChartPositionStopType? stopType, MoneyMachineChartPositionSource source, double? minMaxStopPrice, DateTime entryTime);
        public delegate void ChartTemporaryStopLossRemoval(string symbol, string account, double? price, MoneyMachineChartPositionStopType? stopType, MoneyMachineChartPositionSource source, double? minMaxStopPrice);

        public static event ChartTemporaryStopLossChange ChartTemporaryStopLossAdded;
        public static event ChartTemporaryStopLossChange ChartTemporaryStopLossUpdated;
        public static event ChartTemporaryStopLossRemoval ChartTemporaryStopLossRemoved;

        /// <summary>
        /// Set by the first subscribe call, so that later calls add no second pair of handlers;
        /// otherwise every event would fire once per chart that subscribed.
        /// </summary>
        private static bool _moneyMachineChartPositionEventsSubscribed;

        /// <summary>
        /// Turns changes of MoneyMachineChartPositionDataList into the three events above. Every
        /// chart calls this; the list is watched once.
        /// </summary>
        public static void SubscribeMoneyMachineChartPositionDataListEvents()
        {
            if (_moneyMachineChartPositionEventsSubscribed)
                return;
            _moneyMachineChartPositionEventsSubscribed = true;
            MoneyMachineChartPositionDataList.ListChanged += (sender, e) =>
            {
                // BindingList reports a Reset with NewIndex -1, and an ItemDeleted index can equal
                // Count after the removal; both are skipped here.
                if (e.NewIndex < 0 || e.NewIndex >= MoneyMachineChartPositionDataList.Count)
                    return;
                MoneyMachineChartPositionData p = MoneyMachineChartPositionDataList[e.NewIndex];
                // Only ItemAdded and ItemChanged raise events here; resets, moves and deletions
                // raise nothing, since removals are reported from BeforeRemove below.
                if (e.ListChangedType == ListChangedType.ItemAdded)
                    ChartTemporaryStopLossAdded?.Invoke(p.Symbol, p.AccountName, p.StopPrice, p.StopType, p.Source, p.MinMaxStopPrice, p.EntryTime);
                else if (e.ListChangedType == ListChangedType.ItemChanged)
                    ChartTemporaryStopLossUpdated?.Invoke(p.Symbol, p.AccountName, p.StopPrice, p.StopType, p.Source, p.MinMaxStopPrice, p.EntryTime);
            };
            // The handler reads the item at e.NewIndex, so subscribers get its symbol, account and
            // stop before it leaves the list.
            MoneyMachineChartPositionDataList.BeforeRemove += (sender, e) =>
            {
                MoneyMachineChartPositionData p = MoneyMachineChartPositionDataList[e.NewIndex];
                ChartTemporaryStopLossRemoved?.Invoke(p.Symbol, p.AccountName, p.StopPrice, p.StopType, p.Source, p.MinMaxStopPrice);
            };
        }
    }
}
