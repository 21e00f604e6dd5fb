using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// What a configuration is, read out of the server's own reply.
    /// </summary>
    public sealed class CollaborateReading
    {
        /// <summary>
        /// Set when the configuration could not be had, and why.
        /// </summary>
        public string Failed { get; set; }

        public string Name { get; set; }
        public int Alerts { get; set; }
        public int Filters { get; set; }
        public bool Sorted { get; set; }
        public bool LooksRight { get; set; }

        /// <summary>
        /// Text shown instead of the counts, when set.
        /// </summary>
        public string CountsOverride { get; set; }

        /// <summary>
        /// How many alerts and filters a configuration has, as words: "2 alerts · 35 filters",
        /// and "1 alert" when there is one. Without alerts only the filters are given.
        /// </summary>
        public string CountsText
        {
            get
            {
                if (CountsOverride != null)
                {
                    return CountsOverride;
                }
                // For example 1 alert and 35 filters gives "1 alert · 35 filters"; 0 alerts and 1
                // filter gives "1 filter".
                string filters = (Filters == 1) ? "1 filter" : (Filters.ToString() + " filters");
                if (Alerts == 0)
                {
                    return filters;
                }
                return ((Alerts == 1) ? "1 alert" : (Alerts.ToString() + " alerts")) + " · " + filters;
            }
        }

        /// <summary>
        /// What the summary cards show for this configuration.
        /// </summary>
        public IReadOnlyList<SummarySection> Sections { get; set; } = Enumerable.Empty<SummarySection>().ToList();

        /// <summary>
        /// Whether this looks like a configuration rather than like a mistake.
        ///
        /// A top list is judged on having filters or a sort; anything else on having alerts or
        /// filters.
        /// </summary>
        public static bool LooksRightFor(ConfigurationType type, int alerts, int filters, bool sorted)
        {
            switch (type)
            {
                case ConfigurationType.TopList:
                    // Filters, or a list that is sorted by something.
                    return ((filters > 0) || sorted);
                default:
                    return ((alerts > 0) || (filters > 0));
            }
        }

        public static CollaborateReading Failure(string reason)
        {
            return new CollaborateReading { Failed = reason };
        }

        public static CollaborateReading From(PrepairedStrategy setup, ConfigurationType type)
        {
            if (setup == null)
            {
                return Failure("The server did not recognize it.");
            }
            AlertStrategy strategy = setup as AlertStrategy;
            int alerts = (strategy == null) ? 0 : strategy.Alerts.Count();
            // A field with both a minimum and a maximum is counted once, as one filter.
            int filters = setup.MinFilters.Keys.Union(setup.MaxFilters.Keys).Count();
            // A sort counts only for a top list strategy that has SortBy set.
            bool sorted = ((setup as TopListStrategy) != null) && (((TopListStrategy)setup).SortBy != null);
            return new CollaborateReading
            {
                Name = setup.WindowName,
                Alerts = alerts,
                Filters = filters,
                Sorted = sorted,
                LooksRight = LooksRightFor(type, alerts, filters, sorted),
                Sections = ConfigSummary.For(setup),
            };
        }
    }

    /// <summary>
    /// Reads a configuration off the server into something that can be looked at and adopted.
    /// </summary>
    public static class CollaborateReader
    {
        /// <summary>
        /// How long the server is given to give the configuration back before the reading is
        /// given up as failed.
        /// </summary>
        private static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(20);

        public static void Read(IConnectionMaster connection, ConfigurationType type, string config,
                                Dispatcher ui, Action<CollaborateReading> done)
        {
            if (connection == null)
            {
                done(CollaborateReading.Failure("There is no connection to read it with."));
                return;
            }
            // `LoadFromServer` calls back on the response and this also has to stop waiting for
            // it, and whichever gets there first must be the only one to speak.
            object once = new object();
            bool answered = false;
            Action<CollaborateReading> answer = delegate(CollaborateReading reading)
            {
                lock (once)
                {
                    if (answered)
                    {
                        return;
                    }
                    answered = true;
                }
                // done always runs on the given dispatcher, whichever path answers.
                ui.BeginInvoke(new Action(delegate() { done(reading); }));
            };
            try
            {
                ConfigurationWindowManager reader = new ConfigurationWindowManager();
                reader.LoadFromServer(connection, type, delegate(ConfigurationWindowManager manager)
                {
                    answer(CollaborateReading.From(reader.CurrentSettings, type));
                }, config, null, true);
                // The timer is not cancelled when the reply comes; answer ignores it because
                // answered is already set.
                System.Threading.Tasks.Task.Delay(GiveUpAfter).ContinueWith(delegate(System.Threading.Tasks.Task task)
                {
                    // The load is abandoned on timeout, even if it would still have come back.
                    reader.Abandon();
                    answer(CollaborateReading.Failure("The server did not answer."));
                });
            }
            catch (Exception exp)
            {
                // A throw while starting gives a failure through the same once-only path, so a
                // later reply or timeout is ignored.
                answer(CollaborateReading.Failure(exp.Message));
            }
        }
    }
}
