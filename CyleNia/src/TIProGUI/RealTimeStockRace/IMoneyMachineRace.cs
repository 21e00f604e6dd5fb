/*
 * Declares the contract a race window exposes: theme and accent, attach flags, running and replay
 * state, sorted race rows, the start and stop action, and the launch button switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    // The race window's surface as seen by the money machine.
    public interface IMoneyMachineRace
    {
        string ThemeName { get; }
        Color? AccentColor { get; }
        /// <summary>
        /// Both attach flags have setters, so the consumer can change them as well as read them.
        /// </summary>
        bool CanAttachToMoneyMachine { get; set; }
        bool AttachedToMoneyMachine { get; set; }
        bool RaceRunning { get; }
        bool Replaying { get; }

        void AlsoFetch(string column);
        string BaseWindowTitle { get; }
        /// <summary>
        /// The setter lets a caller assign its own string-to-bool check.
        /// </summary>
        Func<string, bool> CheckRacePositionFunction { get; set; }
        List<RowData> GetSortedRaceData();
        void StartStopRaceClick();
        void EnableDisableLaunchMoneyMachineButton(bool enable);
        /// <summary>
        /// IsDisposed and Text match members a Windows Forms form already has, so a form can meet
        /// these two with its inherited properties.
        /// </summary>
        bool IsDisposed { get; }
        string Text { get; set; }
    }
}
