using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoTia
{
    /// <summary>
    /// The Money Machine's halt check before it exits a position: no exit while the symbol is
    /// halted, nor within the given minutes after it resumed, when prices are not yet reliable.
    /// </summary>
    public static class HaltResume
    {
        /// <summary>
        /// True (and a Money Machine message says why) when the exit must wait.
        /// </summary>
        public static bool PositionExitNotValid(IEnumerable<DalneVia.Clients.MarketData.HaltResume> haltsResumes, int maximumHaltResumeMinutes, Account account, string symbol, MoneyMachineSymbolPositionClass position = null)
        {
            if (haltsResumes == null)
                return false;
            DateTime now = DateTime.UtcNow;
            foreach (DalneVia.Clients.MarketData.HaltResume halt in haltsResumes.Where(x => x != null))
            {
                DateTime resume = halt.ResumeDate.Kind == DateTimeKind.Local ? halt.ResumeDate.ToUniversalTime() : halt.ResumeDate;
                bool stillHalted = resume <= new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc) || resume > now;
                bool justResumed = !stillHalted && maximumHaltResumeMinutes > 0 && (now - resume).TotalMinutes < maximumHaltResumeMinutes;
                if (stillHalted || justResumed)
                {
                    Robot robot = RobotUtils.FindExistingRobotForm();
                    if (robot != null)
                        robot.AddMoneyMachineMessage(account, symbol + (stillHalted ? " is halted" : " resumed less than " + maximumHaltResumeMinutes + " minutes ago") + ", so it is not exited now.");
                    return true;
                }
            }
            return false;
        }
    }
}
